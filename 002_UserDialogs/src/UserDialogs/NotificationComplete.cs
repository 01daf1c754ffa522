/*
 * Status handling for a completed download in blue. Because bAutoClose is set, the manager closes
 * any existing window for the job instead of showing a new one.
 */
using System.Windows;

namespace UserDialogs
{
    internal class NotificationComplete : NotificationStrategy
    {
        public NotificationComplete()
        {
            strProgressDialogBackgroundColor = strCustomBlueFaint;
            strProgressDialogForegroundColor = strCustomBlueBold;
            bCompleteStatus = true;
            bDeleteWindowAfterClose = true;
            bShowPauseCancelButtons = false;
            bAutoClose = true;
        }
        public override string GetStatusMessage(DownloadJob job)
        {
            return (job.strPackageName + " Download Completed");
        }
        public override string GetJobDetail(DownloadJob job)
        {
            return "Downloaded " + job.strPackageName;
        }
        public override string GetProgressTitle(DownloadJob job)
        {
            return "Downloaded";
        }
        public override string GetCtrlMessage(DownloadJob job)
        {
            return "";
        }
    }
}
