/*
 * Runs a feedback window for one package. It reads the package name, version, icon, title and
 * question from stdin, shows them, and waits for a thumbs-up or thumbs-down. The first thumb
 * choice grows the window and adds a comments box, character counter and Submit button. Submit
 * writes one line such as thumbs_up=true;comments=... to stdout and exits with success.
 * m_thumbState links these handlers, and closing without submitting sets the cancelled exit code.
 * Comment text is filtered to a restricted ASCII set on every change and again on submit.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UIHelpers;
using System.Windows.Media.Animation;
using AppVolumes.Common.Logging;

namespace UserDialogs
{
    /// <summary>
    /// Interaction logic for UserSentimentPromptMainWindow.xaml
    /// </summary>
    public partial class UserSentimentPromptMainWindow : Window
    {

        const int maxLines = 5;
        /// <summary>
        /// MaxLength of the comments box; appendToCharacterCount repeats the same 300 as text, so
        /// both must change together.
        /// </summary>
        const int maxCharacters = 300;
        const string appendToCharacterCount = "/300 characters";

        /// <summary>
        /// Current thumb choice; set only by ChangeThumbState and read by Submit, which accepts
        /// only Up or Down.
        /// </summary>
        ThumbState m_thumbState;
        /// <summary>
        /// Set just before the success exit so Window_Closing can tell a submit from a plain close.
        /// </summary>
        bool m_bSubmitted;

        public UserSentimentPromptMainWindow()
        {
            InitializeComponent();

            //
            // Wrap the entire function with "catch all" so we can handle it
            // gracefully and exit the app normally.
            //
            try
            {
                //Read stdin for the inputs. Default if not found.
                string strMarker = null;

                // Name is the only mandatory input; an empty or whitespace name exits with
                // ERROR_INVALID_PARAMETER before any UI is filled.
                var strPackageName = StdinHelper.ReadStdinPipeLine("Name", "", true);
                if (string.IsNullOrWhiteSpace(strPackageName))
                {
                    Log.WriteLog("Name is mandatory.  Exiting.", ".ctor");
                    ErrorHandler.ExitWithReturnCode(this, ErrorHandler.ERROR_INVALID_PARAMETER);
                    return;
                }

                var strPackageVersion = StdinHelper.ReadStdinPipeLine("Version", "", true);
                var strIcon = StdinHelper.ReadStdinPipeLine("Icon", "", true);
                // Title and Question fall back to built-in text when absent, while Version and
                // Icon default to empty and are handled below.
                var strHeading = StdinHelper.ReadStdinPipeLine("Title", "Renvivan App Volumes", true);
                var strQuestion = StdinHelper.ReadStdinPipeLine("Question", "What would you like to share about your experience?", true);

                //
                // Populate the UI
                //

                //Title of the notification (visible in taskbar).
                Title = strHeading;

                //Question.
                ((TextBlock)FindName("Question")).Text = strQuestion;

                ((TextBlock)FindName("BigPrompt")).Text = "Give feedback for " + strPackageName;

                //Package we're talking about
                ((TextBlock)FindName("PackageName")).Text = strPackageName;

                //Version of the package.
                var PackageVersion = (TextBlock)FindName("PackageVersion");
                // An empty version collapses its TextBlock instead of showing a blank line.
                if (string.IsNullOrWhiteSpace(strPackageVersion))
                {
                    PackageVersion.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PackageVersion.Text = strPackageVersion;
                }

                //Marker text, hidden when there is none.
                var marker = (TextBlock)FindName("Marker");
                if (!string.IsNullOrWhiteSpace(strMarker))
                {
                    marker.Text = strMarker;
                }
                else
                {
                    marker.Visibility = Visibility.Collapsed;
                    ((Border)FindName("MarkerBorder")).Visibility = Visibility.Collapsed;
                }

                //Icon pass by full path
                if (!string.IsNullOrWhiteSpace(strIcon))
                {
                    Images.SetImageFromString(this, "PackageImage", strIcon, ImageStringType.FullPathToIcon);
                }
                else
                {
                    //Use the icon associated with winlogon.exe as default
                    Images.SetImageFromString(this, "PackageImage", "c:\\windows\\system32\\winlogon.exe", ImageStringType.FullPathToAssociatedIcon);
                }

                // Puts both thumbs in their unselected images and records Unselected, so the first
                // click can trigger the one-time expansion.
                ChangeThumbState(ThumbState.Unselected);
            }
            catch (Exception ex)
            {
                // Any failure while reading input or filling the UI is logged and ends the app
                // with ERROR_INTERNAL_ERROR.
                Log.WriteLog("Unexpected exception " + ex.ToString(), ".ctor");
                ErrorHandler.ExitWithReturnCode(this, ErrorHandler.ERROR_INTERNAL_ERROR);
            }
        }


        /// <summary>
        /// Each thumb click goes through ChangeThumbState, which handles the one-time expansion.
        /// </summary>
        private void ThumbsUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ChangeThumbState(ThumbState.Up);
        }

        private void ThumbsDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ChangeThumbState(ThumbState.Down);
        }

        /// <summary>
        /// Swaps the two thumb images to match the choice and stores it. Only the first move away
        /// from Unselected adds the extra controls. Switching from Up to Down later changes images
        /// only, since adding again would grow the window twice and RegisterName would reject the
        /// duplicate names.
        /// </summary>
        private void ChangeThumbState(ThumbState thumbState)
        {
            switch (thumbState)
            {
                case ThumbState.Unselected:
                    SetThumbsUpImage(false);
                    SetThumbsDownImage(false);
                    break;
                case ThumbState.Up:
                    SetThumbsUpImage(true);
                    SetThumbsDownImage(false);
                    if (m_thumbState == ThumbState.Unselected)
                    {
                        AddAdditionalUIElements();
                    }
                    break;
                case ThumbState.Down:
                    SetThumbsUpImage(false);
                    SetThumbsDownImage(true);
                    if (m_thumbState == ThumbState.Unselected)
                    {
                        AddAdditionalUIElements();
                    }
                    break;
                // Any other value is logged and ends the app with ERROR_INTERNAL_ERROR, leaving
                // m_thumbState unchanged.
                default:
                    Log.WriteLog("Invalid ThumbState: " + m_thumbState.ToString(), "ChangeThumbState");
                    ErrorHandler.ExitWithReturnCode(this, ErrorHandler.ERROR_INTERNAL_ERROR);
                    return;
            }

            //update the current state
            m_thumbState = thumbState;
            Log.WriteLog("Updated ThumbState to: " + m_thumbState.ToString(), "ChangeThumbState");
        }

        /// <summary>
        /// Grows the window and fills the four rows of the AdditionalElements grid with a label,
        /// the comments box, the counter and Submit. The text area takes 85 + 2*20 + 10 = 135, and
        /// the canvas grows by 135 + 40 + 10*4.5 = 220, while the border and inner canvas grow by
        /// 135 only.
        /// </summary>
        private void AddAdditionalUIElements()
        {
            Log.WriteLog("Expanding UI...", "AddAdditionalUIElements");

            //were going to add comments box, counter, and submit button
            var extraBorderHeight = 10;
            var boxHeight = 85;
            var lineHeight = 20;
            var textBoxHeightTotal = boxHeight + (lineHeight * 2) + extraBorderHeight;
            var submitButtonHeight = 40;
            var bottomGap = 3.5;
            var totalAddedHeight = textBoxHeightTotal + submitButtonHeight + extraBorderHeight * (1 + bottomGap);

            //visual style for settings border radius
            var borderWithRadiusStyle = new Style(typeof(Border));
            borderWithRadiusStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3)));

            //expand the box
            var dialogCanvas = (Canvas)FindName("DialogCanvas");
            dialogCanvas.Height = dialogCanvas.Height + totalAddedHeight;

            var dialogBorder = (Border)FindName("DialogBorder");
            dialogBorder.Height = dialogBorder.Height + textBoxHeightTotal;

            var innerCanvas = (Canvas)FindName("InnerCanvas");
            innerCanvas.Height = innerCanvas.Height + textBoxHeightTotal;

            //add a grid for the new elements
            var additionalElements = (Grid)FindName("AdditionalElements");
            // Each row is sized to its control plus the 10-pixel top margin, giving rows of 30,
            // 95, 30 and 40 + 35 = 75 pixels.
            additionalElements.RowDefinitions[0].Height = new GridLength(lineHeight + extraBorderHeight, GridUnitType.Pixel);

            //// add row 0
            //Add a "Comments (optional)" TextBlock
            var commentsLabel = new TextBlock();
            commentsLabel.Text = "Comments (optional)";
            commentsLabel.Margin = new Thickness(0, extraBorderHeight, 0, 0);
            commentsLabel.Width = innerCanvas.Width;
            commentsLabel.Height = lineHeight;
            additionalElements.Children.Add(commentsLabel);
            Grid.SetRow(commentsLabel, 0);

            //add row 1
            additionalElements.RowDefinitions[1].Height = new GridLength(boxHeight + extraBorderHeight, GridUnitType.Pixel);

            //add a entry textbox
            var commentsTextBox = new TextBox();
            commentsTextBox.Margin = new Thickness(0, extraBorderHeight, 0, 0);
            commentsTextBox.Width = innerCanvas.Width;
            commentsTextBox.Height = boxHeight;
            commentsTextBox.AcceptsReturn = true;
            commentsTextBox.TextChanged += TextBox_TextChanged;
            // MaxLength caps typed or pasted input at 300 characters, so the counter tops out at
            // 300/300.
            commentsTextBox.MaxLength = maxCharacters;
            commentsTextBox.TextWrapping = TextWrapping.Wrap;
            commentsTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            commentsTextBox.SpellCheck.IsEnabled = true;
            // Adding the style under typeof(Border) as its key makes it the implicit style for
            // Borders inside the TextBox template, rounding their corners to 3.
            commentsTextBox.Resources.Add(borderWithRadiusStyle.TargetType, borderWithRadiusStyle);

            commentsTextBox.Name = "Comments";
            // Registered so TextBox_TextChanged and SubmitButton_Clicked can find these
            // runtime-created controls by name with FindName.
            RegisterName(commentsTextBox.Name, commentsTextBox);

            additionalElements.Children.Add(commentsTextBox);
            Grid.SetRow(commentsTextBox, 1);

            //add row 2
            additionalElements.RowDefinitions[2].Height = new GridLength(lineHeight + extraBorderHeight, GridUnitType.Pixel);

            //Add number count markup
            var characterCount = new TextBlock();
            characterCount.Text = "0" + appendToCharacterCount;
            characterCount.Margin = new Thickness(0, extraBorderHeight, 0, 0);
            characterCount.Width = innerCanvas.Width;
            characterCount.Height = lineHeight;
            characterCount.Name = "CharacterCount";
            RegisterName(characterCount.Name, characterCount);
            additionalElements.Children.Add(characterCount);
            Grid.SetRow(characterCount, 2);

            //add row 3
            additionalElements.RowDefinitions[3].Height = new GridLength(submitButtonHeight + extraBorderHeight * bottomGap, GridUnitType.Pixel);

            //add a submit button
            var submitButton = new Button();
            submitButton.Content = "Submit";
            submitButton.Click += SubmitButton_Clicked;
            // The top margin is 10 * 3.5 = 35 pixels, matching the extra height given to row 3.
            submitButton.Margin = new Thickness(0, extraBorderHeight * bottomGap, 0, 0);
            submitButton.Width = innerCanvas.Width;
            submitButton.Height = submitButtonHeight;

            //try to make the button color remain the same as the background when "focused"
            submitButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9F9F9"));
            submitButton.Resources.Add(borderWithRadiusStyle.TargetType, borderWithRadiusStyle);

            additionalElements.Children.Add(submitButton);
            Grid.SetRow(submitButton, 3);

            Log.WriteLog("...UI Expanded!", "AddAdditionalUIElements");
        }

        /// <summary>
        /// Removes every run of characters outside the allowed set, which also keeps ';' and line
        /// breaks out of the single stdout line that Submit writes.
        /// </summary>
        private void FilterComments(TextBox textBoxComments)
        {
            string text = textBoxComments.Text;
            string filteredText = Regex.Replace(text, @"[^\x20\x21\x23-\x2E\x30-\x3A\x3C-\x5B\x5D-\x7E]+", ""); // Allow only ASCII printable characters except " / ; and \
            // For example, text a"bc with the caret at 4 filters to abc, so the caret moves to 4 -
            // 1 = 3, still after c.
            int caretIndex = textBoxComments.CaretIndex;
            textBoxComments.Text = filteredText;
            // Setting Text puts the caret at the start: keep it where it was, less the characters taken out before it
            textBoxComments.CaretIndex = Math.Max(0, caretIndex - (text.Length - filteredText.Length));
        }

        /// <summary>
        /// Runs on each edit: filters the text, then shows its length, such as 42/300 characters.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBoxComments = (TextBox)sender;
            FilterComments(textBoxComments);
            var characterCount = (TextBlock)FindName("CharacterCount");
            characterCount.Text = textBoxComments.Text.Length + appendToCharacterCount;
        }

        /// <summary>
        /// Filters once more, then builds thumbs_up=true or thumbs_up=false, appending
        /// ;comments=&lt;text&gt; only when the text is not blank.
        /// </summary>
        private void SubmitButton_Clicked(object sender, RoutedEventArgs e)
        {
            TextBox textBoxComments = (TextBox)FindName("Comments");
            FilterComments(textBoxComments);

            //output we'll use to communicate back
            const string ThumbsUp = "true";
            const string ThumbsDown = "false";
            var output = "thumbs_up=";

            switch (m_thumbState)
            {
                case ThumbState.Up:
                    output += ThumbsUp;
                    break;
                case ThumbState.Down:
                    output += ThumbsDown;
                    break;
                default:
                    Log.WriteLog("Invalid ThumbState: " + m_thumbState.ToString(), "SubmitButton_Clicked");
                    ErrorHandler.ExitWithReturnCode(this, ErrorHandler.ERROR_INTERNAL_ERROR);
                    return;
            }

            //handle comments
            if (!string.IsNullOrWhiteSpace(textBoxComments.Text))
            {
                // The log shows the comment as [private]; only stdout carries its text.
                Log.WriteLog("Submitting: \"" + output + ";comments=[private]\"", "SubmitButton_Clicked");
                output += ";comments=" + textBoxComments.Text;
            }
            else
            {
                Log.WriteLog("Submitting: \"" + output + "\"", "SubmitButton_Clicked");
            }

            // This one stdout line carries the result, and the exit code follows it.
            Console.WriteLine(output);

            m_bSubmitted = true;
            ErrorHandler.ExitWithReturnCode(this, ErrorHandler.ERROR_SUCCESS);
        }

        private void SetThumbsUpImage(bool select)
        {
            SetThumbsImage(true, select);
        }
        private void SetThumbsDownImage(bool select)
        {
            SetThumbsImage(false, select);
        }

        /// <summary>
        /// Builds the embedded resource name and target element from the two flags, so up=true with
        /// select=true loads thumbs-Up-selected.png into ThumbsUp.
        /// </summary>
        private void SetThumbsImage(bool up, bool select)
        {
            var upOrDown = up ? "Up" : "Down";
            var selected = select ? "-selected" : "";
            var resourceString = "thumbs-"+upOrDown+selected+".png";

            Images.SetImageFromString(this, "Thumbs"+upOrDown, resourceString, ImageStringType.Embedded);
        }

        /// <summary>
        /// A close while ExitCode is still ERROR_SUCCESS and nothing was submitted counts as a
        /// cancel and gets ERROR_CANCELLED. A close after another code was set keeps that code.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Environment.ExitCode == ErrorHandler.ERROR_SUCCESS && !m_bSubmitted)
            {
                Log.WriteLog("The operation was canceled", "Window_Closing");
                Environment.ExitCode = ErrorHandler.ERROR_CANCELLED;
            }
        }
    }
}
