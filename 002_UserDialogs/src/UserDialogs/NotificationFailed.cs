/*
 * Status handling for a failed download in red. The failure reason from the update decides both
 * the text and the window kind: the four known reasons get the detailed ErrorMainWindow, and any
 * other reason, including none, gets the default progress window with a generic message.
 * GetWindowType and CreateWindow share IsDetailedFailure, so the type reported always matches the
 * window built, and the manager does not rebuild the window on every update.
 */
using System;
using System.Windows;
using UIHelpers;

namespace UserDialogs
{
    internal class NotificationFailed : NotificationStrategy
    {
        /// <summary>
        /// These must equal the failure.reason values in the JSON update exactly; the comparison is
        /// case-sensitive.
        /// </summary>
        const string strReasonInsufficientDiskSpace = "insufficient_disk_space";
        const string strReasonDiskUsagePolicyExceeded = "disk_usage_policy_exceeded";
        const string strReasonAuthenticationFailed = "authentication_failed";
        const string strReasonNetworkUnavailable = "network_unavailable";

        public NotificationFailed()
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
            return (job.strPackageName + " Download Failed");
        }
        public override string GetJobDetail(DownloadJob job)
        {
            if (IsDetailedFailure(job))
            {
                return "Unable to download " + job.strPackageName;
            }
            else
            {
                return "Downloading " + job.strPackageName;
            }
        }
        public override string GetProgressTitle(DownloadJob job)
        {
            // The bytes needed are rounded up to whole MiB with thousands separators: for example,
            // 1,572,864 bytes is 1.5 and shows as 2, and 2,147,483,648 bytes shows as 2,048.
            if (job.strFailureReason == strReasonDiskUsagePolicyExceeded)
            {
                return "Insufficient free disk space according to the policy set by your administrator.  " + Math.Ceiling(((double)job.i64AdditionalBytesRequired) / (1024 * 1024)).ToString("#,##0") + " MB is required.";
            }
            else if (job.strFailureReason == strReasonInsufficientDiskSpace)
            {
                return "Not enough disk space. An extra " + Utils.GetMegabyteStringFromBytes(job.i64AdditionalBytesRequired) + " MB of free disk space is required.";
            }
            else if (job.strFailureReason == strReasonAuthenticationFailed)
            {
                return "File share authentication failed. Please contact your administrator.";
            }
            else if (job.strFailureReason == strReasonNetworkUnavailable)
            {
                return "File share network path could not be reached. Please contact your administrator.";
            }
            else
            {
                return "Download failed.";
            }
        }
        public override string GetCtrlMessage(DownloadJob job)
        {
            return "Download failed.  Try again later or contact your administrator.";
        }
        public override Type GetWindowType(DownloadJob job)
        {
            if (!IsDetailedFailure(job))
            {
                return base.GetWindowType(job);
            }
            return typeof(ErrorMainWindow);
        }
        public override INotificationWindow CreateWindow(DownloadJob job)
        {
            if (!IsDetailedFailure(job))
            {
                return base.CreateWindow(job);
            }
            return new ErrorMainWindow();
        }
        bool IsDetailedFailure(DownloadJob job)
        {
            return (job.strFailureReason == strReasonInsufficientDiskSpace ||
                    job.strFailureReason == strReasonDiskUsagePolicyExceeded ||
                    job.strFailureReason == strReasonAuthenticationFailed ||
                    job.strFailureReason == strReasonNetworkUnavailable);
        }
    }
}
