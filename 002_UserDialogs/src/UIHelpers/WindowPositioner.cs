/*
 * Places a window centred across the screen work area, with its top at a given fraction of the
 * work-area height.
 */
namespace UIHelpers
{
	using System.Windows;
	using System.Windows.Media.Animation;

	public static class WindowPositioner
	{
	  public const double TWENTY_PERCENT = 0.2;


      public static void CenterWindowHorizontally(Window window, double dPercentFromTopOfScreen)
      {
			window.WindowStartupLocation = WindowStartupLocation.Manual;
            double ScreenWidth = System.Windows.SystemParameters.WorkArea.Width;
            double HalfWindowWidth = window.Width / 2.0;
            // With a 1920-wide work area and a 600-wide window, Left is 660; 0.2 of a 1040 height
            // puts Top at 208.
            double X = ScreenWidth / 2.0 - HalfWindowWidth;
            window.Left = X;
            double ScreenHeight = System.Windows.SystemParameters.WorkArea.Height;
            double Y = dPercentFromTopOfScreen * ScreenHeight;
            window.Top = Y;
      }

    }

}
