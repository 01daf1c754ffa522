using System;
using System.Windows;

namespace UserDialogs
{
    /// <summary>
    /// Base for the per-status behaviour. The texts come from the abstract methods, and the flags
    /// and colours are set by each subclass's constructor. The manager reads bAutoClose,
    /// bReshowStatus and bDeleteWindowAfterClose, and compares a window's runtime type with
    /// GetWindowType. An override of CreateWindow must therefore return exactly the type
    /// GetWindowType reports, or the window is replaced on every update.
    /// </summary>
    public abstract class NotificationStrategy
    {
        public static string strCustomBlueBold = "#1858D2";
        public static string strCustomBlueFaint = "#EBF2FE";
        public static string strCustomGreyBold = "#807F89";
        public static string strCustomGreyFaint = "#F6F5FB";
        public static string strCustomRedBold = "#B7014D";
        public static string strCustomRedFaint = "#FEEDEF";

        public string strProgressDialogBackgroundColor = "";
        public string strProgressDialogForegroundColor = "";

        public bool bAutoClose;
        public bool bAlertStatus;
        public bool bCompleteStatus;
        public bool bReshowStatus;
        public bool bDeleteWindowAfterClose;
        /// <summary>
        /// This is true by default; the Failed, Cancelled and Completed strategies turn it off.
        /// </summary>
        public bool bShowPauseCancelButtons = true;
        public bool bShowPlayButton;

        protected NotificationStrategy()
        {
        }
        public abstract string GetStatusMessage(DownloadJob job);
        public abstract string GetJobDetail(DownloadJob job);
        public abstract string GetProgressTitle(DownloadJob job);
        public abstract string GetCtrlMessage(DownloadJob job);
        public virtual Type GetWindowType(DownloadJob job)
        {
            return typeof(ProgressMainWindow);
        }
        public virtual INotificationWindow CreateWindow(DownloadJob job)
        {
            return new ProgressMainWindow();
        }
    }
}
