/*
 * Status handling for a cancelled download: it resurfaces the window in red, hides the pause and
 * cancel buttons, and marks the window for deletion after closing.
 */
using System.Windows;

namespace UserDialogs
{
    internal class NotificationCancelled : NotificationStrategy
    {
        public NotificationCancelled()
        {
            bAlertStatus = true;
            bDeleteWindowAfterClose = true;
            bReshowStatus = true;
            bShowPauseCancelButtons = false;
            strProgressDialogBackgroundColor = strCustomRedFaint;
            strProgressDialogForegroundColor = strCustomRedBold;
        }
        public override string GetStatusMessage(DownloadJob job)
        {
            return (job.strPackageName + " Download Cancelled");
        }
        public override string GetJobDetail(DownloadJob job)
        {
            return "Downloading " + job.strPackageName;
        }
        public override string GetProgressTitle(DownloadJob job)
        {
            return "Download cancelled.";
        }
        /// <summary>
        /// bIsUserAction comes from is_user_action in the update and tells a manual cancel apart
        /// from a change in the list of assigned applications.
        /// </summary>
        public override string GetCtrlMessage(DownloadJob job)
        {
            if (job.bIsUserAction)
            {
                return "Download cancelled due to manual cancellation by the user.";
            }
            else
            {
                return "Download cancelled due to changes in the list of applications assigned to you.";
            }
        }
    }
}
