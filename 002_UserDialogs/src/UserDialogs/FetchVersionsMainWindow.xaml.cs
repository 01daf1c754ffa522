/*
 * Shows a centered waiting dialog with an animated spinner. The first argument sets the title,
 * which is "Application delivery" when it is missing or empty. The second argument, if given and
 * not empty, is a full path to an icon file.
 */
using System.Windows;
using System.Windows.Media;
using UIHelpers;

namespace UserDialogs
{
    public partial class FetchVersionsMainWindow : Window
    {
        public FetchVersionsMainWindow(string[] args)
        {
            InitializeComponent();
            WindowPositioner.CenterWindowHorizontally(this, WindowPositioner.TWENTY_PERCENT);

            string strProductName = "Application delivery";
            string strIconString = null;

            if (args != null)
            {
                if (args.Length > 0)
                {
                    if (!string.IsNullOrEmpty(args[0]))
                    {
                        strProductName = args[0];
                    }
                    if (args.Length > 1)
                    {
                        strIconString = args[1];
                    }
                }
            }

            Title = strProductName;

            // A null or empty icon argument keeps the window's default icon.
            if (!string.IsNullOrEmpty(strIconString))
            {
                Icon = (ImageSource)Images.InitImageFromString(strIconString, ImageStringType.FullPathToIcon);
            }

            Images.AnimateEmbeddedGif(this.FindName("Spinner") as System.Windows.Controls.Image, "avSpinner.gif", 1);

            Log.WriteLog("Animation dialog is running.", ".ctor");
        }

    }
}
