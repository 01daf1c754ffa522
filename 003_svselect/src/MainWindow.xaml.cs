/*
 * Shows a chooser of up to five bordered tiles, one per package held by the application object,
 * and turns the user's pick into the process exit code. The constructor fills in the title, the
 * message lines and each tile's name, version and icon. It then sets a named global event that
 * must already exist; if the event does not exist, the window shuts down with
 * ERROR_INVALID_PARAMETER. Hovering over a tile, or pressing an arrow key or Tab, moves the
 * highlight through iCurrentUserSelection. A click or Return calls Launch, which writes the exit
 * code and closes the window, and Window_Closing turns a still-zero exit code into
 * ERROR_CANCELLED.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace svselect
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Only five tile borders are handled by the switch statements below, so iTotalSelection is
		/// capped at this value.
		/// </summary>
		const int MAX_PACKAGE_OPTIONS = 5;
        const int MIN_PACKAGE_OPTIONS = 2;
		int iTotalSelection = MAX_PACKAGE_OPTIONS;
		/// <summary>
		/// Zero-based index of the highlighted tile. It starts at 0, matching the constructor
		/// painting Border1 as selected, and Launch maps it to an exit code.
		/// </summary>
		int iCurrentUserSelection = 0;

		/// <summary>
		/// Used when the application's bLaunchApp flag is true, and astrNoLaunchMessages otherwise;
		/// each entry becomes one line of the Message text block.
		/// </summary>
		string[] astrLaunchMessages = {
			"There are multiple versions of this application available to you.",
			"Select the version you want to deliver."
		};
		string[] astrNoLaunchMessages = {
			"There are multiple versions of this application available to you.",
			"Select the version you want to deliver."
		};

		private CAppOptInPackages cAppData;
		public MainWindow()
		{
			InitializeComponent();
			cAppData = ((ISvselectApp)Application.Current).oPackagesData;
			if (cAppData.packages.Count() > 0)
            {
                // The title comes from the first package only and prefers display_app_name (set at
                // startup from a shortcut name) over display_name; a value wrapped in braces loses
                // them, so "{Editor}" becomes "Editor".
                string strTitle = (cAppData.packages[0].display_app_name.Length != 0) ? cAppData.packages[0].display_app_name : cAppData.packages[0].display_name;
                if (strTitle.StartsWith("{") && strTitle.EndsWith("}"))
                    strTitle = strTitle.Substring(1, strTitle.Length - 2);
				Title = strTitle;
            }

			var messageElement = (TextBlock)FindName("Message");
			var strMessages = ((ISvselectApp)Application.Current).bLaunchApp == true ? astrLaunchMessages : astrNoLaunchMessages;
			// LineBreak inlines go only between entries, so two messages give text, break, text,
			// with no trailing break.
			for (int iMessageIndex = 0; iMessageIndex < strMessages.Length; iMessageIndex++)
			{
				messageElement.Inlines.Add(strMessages[iMessageIndex]);
				if (iMessageIndex != strMessages.Length - 1)
				{
					messageElement.Inlines.Add(new LineBreak());
				}
			}

            // Show Border element based on the num of versions
            iTotalSelection = cAppData.packages.Count();
            // Fewer than two packages is only logged; the window still opens with whatever tiles
            // it has.
            if (iTotalSelection < MIN_PACKAGE_OPTIONS)
            {
                Log.WriteLog("Total package number is less than " + MIN_PACKAGE_OPTIONS + ". Package number: " + iTotalSelection);
            }
            // These checks cascade without else, so a count of 5 or more shows Borders 5, 4 and 3,
            // a count of 4 shows 4 and 3, and a count of 3 shows only Border3; Border1 and Border2
            // keep their declared visibility. A count of 7 is cut to 5, so packages 6 and 7 get no
            // tile.
            if (iTotalSelection >= MAX_PACKAGE_OPTIONS)
            {
                iTotalSelection = MAX_PACKAGE_OPTIONS;
                Border5.Visibility = Visibility.Visible;
            }
            if (iTotalSelection >= 4)
            {
                Border4.Visibility = Visibility.Visible;
            }
            if (iTotalSelection >= 3)
            {
                Border3.Visibility = Visibility.Visible;
            }
            // Tile elements are found by name (NameN, DescriptionN, ImageN), so 1-based tile
            // iIndex shows package iIndex - 1; each element is filled only when it is visible and
            // that package exists.
            for (int iIndex = 1; iIndex <= iTotalSelection; iIndex++)
            {
                // Set app name from the JSON file
                string strNameXAMLElement = "Name" + iIndex;
                int iPackageIndex = iIndex - 1;
                if (FindName(strNameXAMLElement) is TextBlock textBlock && textBlock.Visibility == Visibility.Visible && iPackageIndex < cAppData.packages.Count)
				{
                    string strName = cAppData.packages[iPackageIndex].display_name;
                    if (strName.StartsWith("{") && strName.EndsWith("}"))
                        strName = strName.Substring(1, strName.Length - 2);
					textBlock.Text = strName;
				}

                // Set app version from the JSON file
                string strVersionXAMLElement = "Description" + iIndex;
                if (FindName(strVersionXAMLElement) is TextBlock textBlockVersion && textBlockVersion.Visibility == Visibility.Visible && iPackageIndex < cAppData.packages.Count)
				{
					textBlockVersion.Text = cAppData.packages[iPackageIndex].version;
				}

                // Set app icon from the JSON file
                string strIconXAMLElement = "Image" + iIndex;
                if (FindName(strIconXAMLElement) is Image image && image.Visibility == Visibility.Visible && iPackageIndex < cAppData.packages.Count)
				{
					// Icon is needed for 1 or multiple versions of the package. fallback to the first element if no available icon field
                    string strIcon = cAppData.packages[iPackageIndex].icon;
					// A package with an empty icon borrows the first package's icon; if both are
					// empty, the Image is left unset.
					if (strIcon.Length == 0)
						strIcon = cAppData.packages[0].icon;

					if (strIcon.Length != 0)
					{
						// Convert Base64 string to byte array
						byte[] imageBytes = Convert.FromBase64String(strIcon);

						// Create BitmapImage from byte array
						var bitmap = new BitmapImage();
						// BeginInit and EndInit bracket the StreamSource assignment so the bitmap
						// is built from the decoded bytes in one step.
						bitmap.BeginInit();
						bitmap.StreamSource = new MemoryStream(imageBytes);
						bitmap.EndInit();

						image.Source = bitmap;

                        // Set the first icon as the window icon
                        if (iIndex == 1)
                        {
							// Only tile 1 sets the window icon, and only when its image is visible
							// and has icon data.
							this.Icon = bitmap;
						}
					}
				}
			}

			// Border1 is painted as selected up front because iCurrentUserSelection starts at 0;
			// these colors must stay in step with SetSelectedColor.
			Border1.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0079BB"));
			Border1.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4EA"));
            try
            {
                Boolean bCreatedNew;
				// Escape some characters so that it can be used to create an event in Session 0
				string strCleanedPath = ((ISvselectApp)Application.Current).strJsonFilePath.Replace('\\', '.').Replace('{', '.').Replace('}', '.');
                string strEventName = @"Global\svselect." + ((ISvselectApp)Application.Current).sessionId + "." + strCleanedPath;
                Log.WriteLog(@"Signalling svservice.exe using """ + strEventName + @"""");
				// bCreatedNew is true when no process had created this event yet, which the code
				// treats as an error and routes to the catch below.
				EventWaitHandle eventLaunchApp = new EventWaitHandle(false, EventResetMode.ManualReset, strEventName, out bCreatedNew);
                if (bCreatedNew)
                {
                    throw new ArgumentException("Unexpectedly created a new event.)");
                }
                eventLaunchApp.Set();
            }
            catch (Exception e)
            {
                // Any failure in the block ends the application with ERROR_INVALID_PARAMETER, and
                // because ExitCode is non-zero, Window_Closing will not replace it.
                Log.WriteLog("Unable to set event. Exception: " + e);
				Environment.ExitCode = ErrorCode.ERROR_INVALID_PARAMETER;
				Application.Current.Shutdown(ErrorCode.ERROR_INVALID_PARAMETER);
			}
		}
		/// <summary>
		/// Repaints the currently highlighted tile with the unselected colors unless it is the tile
		/// about to be selected. It returns false when nothing was repainted: either the indices
		/// match, or iCurrentUserSelection is outside 0..4. The default of -1 never equals a tile
		/// index in 0..4.
		/// </summary>
		bool ResetBorderColor(int iSelectedBorder = -1)
		{
			if (iSelectedBorder == iCurrentUserSelection)
				return false;
			switch (iCurrentUserSelection)
			{
				case 0:
					Border1.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCCCC"));
					Border1.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
					break;
				case 1:
					Border2.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCCCC"));
					Border2.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
					break;
				case 2:
					Border3.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCCCC"));
					Border3.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
					break;
				case 3:
					Border4.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCCCC"));
					Border4.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
					break;
				case 4:
					Border5.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCCCC"));
					Border5.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
					break;
				default:
					return false;
			}
			return true;
		}
		/// <summary>
		/// Paints the tile at iCurrentUserSelection with the selected colors; an index outside 0..4
		/// paints nothing, yet the method still returns true.
		/// </summary>
		bool SetSelectedColor()
		{
			switch (iCurrentUserSelection)
			{
				case 0:
					Border1.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0079BB"));
					Border1.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4EA"));
					break;
				case 1:
					Border2.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0079BB"));
					Border2.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4EA"));
					break;
				case 2:
					Border3.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0079BB"));
					Border3.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4EA"));
					break;
				case 3:
					Border4.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0079BB"));
					Border4.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4EA"));
					break;
				case 4:
					Border5.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0079BB"));
					Border5.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9E4EA"));
					break;
				default:
					break;
			}
			return true;
		}
		/// <summary>
		/// A click selects this tile and goes straight to Launch, without repainting the highlight.
		/// </summary>
		private void Border1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			iCurrentUserSelection = 0;
			Launch();
		}

		private void Border2_MouseDown(object sender, MouseButtonEventArgs e)
		{
			iCurrentUserSelection = 1;
			Launch();
		}

		private void Border3_MouseDown(object sender, MouseButtonEventArgs e)
		{
            iCurrentUserSelection = 2;
			Launch();
		}
		private void Border4_MouseDown(object sender, MouseButtonEventArgs e)
		{
            iCurrentUserSelection = 3;
			Launch();
		}
		private void Border5_MouseDown(object sender, MouseButtonEventArgs e)
		{
            iCurrentUserSelection = 4;
			Launch();
		}

		/// <summary>
		/// Order matters: ResetBorderColor must run while iCurrentUserSelection still holds the old
		/// index, because that is the border it clears; only then is the new index stored and
		/// painted.
		/// </summary>
		private void ChangeSelectionAndColorIfNeeded(int iNewUserSelection)
		{
			ResetBorderColor(iNewUserSelection);
			// No reason to change the color if the old and new selections are the same.
			iCurrentUserSelection = iNewUserSelection;
			SetSelectedColor();
		}
		private void Border1_MouseEnter(object sender, MouseEventArgs e)
		{
			ChangeSelectionAndColorIfNeeded(0);
		}

		private void Border2_MouseEnter(object sender, MouseEventArgs e)
		{
			ChangeSelectionAndColorIfNeeded(1);
		}

		private void Border3_MouseEnter(object sender, MouseEventArgs e)
		{
			ChangeSelectionAndColorIfNeeded(2);
		}
		private void Border4_MouseEnter(object sender, MouseEventArgs e)
		{
			ChangeSelectionAndColorIfNeeded(3);
		}
		private void Border5_MouseEnter(object sender, MouseEventArgs e)
		{
			ChangeSelectionAndColorIfNeeded(4);
		}

		/// <summary>
		/// PreviewKeyDown sees keys before the focused control does; only Tab, the four arrow keys
		/// and Return are acted on, and e.Handled is left unset.
		/// </summary>
		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Tab && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Right && e.Key != Key.Left && e.Key != Key.Return)
				return;

			if (e.Key == Key.Return)
			{
				Launch();
				return;
			}


			// Selection wraps around iTotalSelection: with three tiles, Up from 0 gives -1 + 3 =
			// 2, and Down from 2 gives 3 - 3 = 0. Tab steps forward like Down and Right.
			int iNewUserSelection = iCurrentUserSelection;
			if (e.Key == Key.Up || e.Key == Key.Left)
			{
				iNewUserSelection--;
				if (iNewUserSelection < 0)
					iNewUserSelection += iTotalSelection;
			}
			else if (e.Key == Key.Down || e.Key == Key.Right || e.Key == Key.Tab)
			{
				iNewUserSelection++;
				if (iNewUserSelection >= iTotalSelection)
					iNewUserSelection -= iTotalSelection;
			}

			ChangeSelectionAndColorIfNeeded(iNewUserSelection);
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{

		}

		/// <summary>
		/// The chosen tile is encoded as (index + 1) * 1000, so the third tile gives 3000; an index
		/// past the package list gives ERROR_INVALID_PARAMETER instead. ExitCode is set before
		/// Close so that Window_Closing sees a non-zero value and keeps it.
		/// </summary>
		private void Launch()
		{
			if (iCurrentUserSelection < cAppData.packages.Count)
			{
				Environment.ExitCode = (iCurrentUserSelection + 1) * 1000;
			}
			else
			{
				Log.WriteLog("The package was not available. Selection: " + iCurrentUserSelection + " Total: " + cAppData.packages.Count);
				Environment.ExitCode = ErrorCode.ERROR_INVALID_PARAMETER;
			}
			Close();
		}

		/// <summary>
		/// Closing without Launch leaves ExitCode at zero, which becomes ERROR_CANCELLED here; any
		/// non-zero code that is already set is kept.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (Environment.ExitCode == ErrorCode.ERROR_SUCCESS)
			{
				Log.WriteLog("The operation was canceled");
				Environment.ExitCode = ErrorCode.ERROR_CANCELLED;
			}
		}
	};
}
