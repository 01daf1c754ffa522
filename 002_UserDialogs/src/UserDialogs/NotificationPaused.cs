/*
 * Supplies the paused state of a download dialog: grey colours, the play button shown, and fixed
 * texts that do not depend on the download rate.
 */
namespace UserDialogs
{
	using System;

    internal class NotificationPaused : NotificationStrategy
    {
		public NotificationPaused()
		{
			bShowPlayButton = true;
			strProgressDialogBackgroundColor = strCustomGreyFaint;
            strProgressDialogForegroundColor = strCustomGreyBold;
        }
		public override String GetStatusMessage(DownloadJob job) {
			return "Downloading " + job.strPackageName;
		}

		public override String GetJobDetail(DownloadJob job) {
			return "Downloading " + job.strPackageName;
        }

		public override String GetProgressTitle(DownloadJob job) {
			// Unlike the in-progress title, this title ignores the job's rate.
			return "Download paused...";
        }		
		
		public override String GetCtrlMessage(DownloadJob job) {
			return "Application will launch after download is complete.";
		}
    }
}
