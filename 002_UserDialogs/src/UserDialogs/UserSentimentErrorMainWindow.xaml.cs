/*
 * Builds an error dialog whose window title and heading come from the "Title" line read from
 * stdin, with a default when none is given, and whose body comes from the "Message" line. Its
 * close button hands the window and ERROR_SUCCESS to ErrorHandler.ExitWithReturnCode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UIHelpers;

namespace UserDialogs
{
    /// <summary>
    /// The error counterpart of UserSentimentPromptMainWindow: shows the title and the message read from stdin.
    /// </summary>
    public partial class UserSentimentErrorMainWindow : Window
    {
        public UserSentimentErrorMainWindow()
        {
            InitializeComponent();

            var strHeading = StdinHelper.ReadStdinPipeLine("Title", "Renvivan App Volumes", true);
            var strMessage = StdinHelper.ReadStdinPipeLine("Message", "", true);

            Title = strHeading;
            Heading.Text = strHeading;
            ErrorMessage.Text = strMessage;

            // The same implicit Border style as the progress window, giving the close button
            // corners of radius 3.
            Style borderStyle = new Style(typeof(Border));
            borderStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3)));
            CloseButton.Resources.Add(borderStyle.TargetType, borderStyle);
            CloseButton.Click += CloseButton_Clicked;
        }

        void CloseButton_Clicked(Object sender, EventArgs e)
        {
            ErrorHandler.ExitWithReturnCode(this, ErrorHandler.ERROR_SUCCESS);
        }
    }
}
