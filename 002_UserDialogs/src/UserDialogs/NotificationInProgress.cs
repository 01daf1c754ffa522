/*
 * Supplies the texts and the faint and bold blue colours that a progress dialog shows while a
 * download runs; the status and detail lines name the package.
 */
namespace UserDialogs
{
	using System;
	using System.Windows;
	using Application = System.Windows.Application;
	using UIHelpers;
	using System.Diagnostics.Eventing.Reader;
    using System.Text.Json;

    internal class NotificationInProgress : NotificationStrategy
    {
		public NotificationInProgress()
		{
            strProgressDialogBackgroundColor = strCustomBlueFaint;
            strProgressDialogForegroundColor = strCustomBlueBold;
        }

		public override String GetStatusMessage(DownloadJob job) {
			return "Downloading " + job.strPackageName;
		}

		public override String GetJobDetail(DownloadJob job) {
			return "Downloading " + job.strPackageName;
        }

		public override String GetProgressTitle(DownloadJob job) {
			// Adds the transfer rate only when it is positive: 1536 bytes per second shows as
			// Downloading...  1.5 KB/s, while zero shows plain Downloading....
			if (job.i64BytesPerSecond > 0)
			{
				return "Downloading...  " + Utils.FormatByteSize(job.i64BytesPerSecond) + "/s";
			} else 
			{
				return "Downloading...";
			}
        }		
		
		public override String GetCtrlMessage(DownloadJob job) {
			return "Download will continue and application will launch after download is complete.";
		}
    }
}
