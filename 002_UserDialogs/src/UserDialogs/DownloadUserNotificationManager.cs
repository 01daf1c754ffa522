/*
 * Turns JSON status updates about a download job into on-screen notification windows, one per job
 * id, and reports user choices back through a ResidentUserProcess. Notify parses the update, picks
 * a NotificationStrategy by the first package's status and then reuses, replaces, closes or
 * creates the job's window. Windows are stacked in numbered screen slots above the bottom-right
 * corner of the work area. The slot counts and the window dictionary are shared state: when a
 * window goes away, FreeWindowSlot and RemoveWindow must both be called to keep them in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using UIHelpers;

namespace UserDialogs
{
    internal class DownloadUserNotificationManager : UserNotificationManager
    {
        public ResidentUserProcess Messenger { get; }

        /// <summary>
        /// Holds at most one window per job id, so later updates for the same job go to the same
        /// window.
        /// </summary>
        private Dictionary<string, INotificationWindow>           m_progressWindows;
        /// <summary>
        /// Keyed by the exact status string from packages[0].status; a status missing from this
        /// table makes Notify ignore the update.
        /// </summary>
        private Dictionary<string, NotificationStrategy>          m_notificationStrategies;
        /// <summary>
        /// Counts how many windows sit in each screen slot: slot n is counted at index n-1, and a
        /// job slot of 0 means no slot is held.
        /// </summary>
        private readonly int[]                                    m_anSlotCount = new int[9];

        public DownloadUserNotificationManager(ResidentUserProcess messenger)
        {
            m_progressWindows = new Dictionary<string, INotificationWindow>();
            m_notificationStrategies = new Dictionary<string, NotificationStrategy>();
            Messenger = messenger;            

            m_notificationStrategies["In Progress"] = new NotificationInProgress();
            m_notificationStrategies["Paused"]      = new NotificationPaused();
            m_notificationStrategies["Completed"]   = new NotificationComplete();
            m_notificationStrategies["Failed"]      = new NotificationFailed();
            m_notificationStrategies["Cancelled"]   = new NotificationCancelled();
        }

        /// <summary>
        /// Resetting the job's slot to 0 after the decrement makes a second call on the same job do
        /// nothing, so a count is not lowered twice.
        /// </summary>
        public void FreeWindowSlot(DownloadJob job)
        {
            if (job.i32PositionSlot <= 0)
            {
                return;
            }
            m_anSlotCount[job.i32PositionSlot - 1]--;

            job.i32PositionSlot = 0;
        }

        public void RemoveWindow(DownloadJob job)
        {
            m_progressWindows.Remove(job.strJobId);
        }

        /// <summary>
        /// Tags a new notification with the job id and sends it; if sending fails, the messenger is
        /// terminated and false is returned.
        /// </summary>
        public bool NotifyBack(string strNotificationType, DownloadJob job)
        {
            Messenger.CreateNotification(strNotificationType)["parent_job_id"] = job.strJobId;
            bool result = Messenger.SendNotification();
            if (!result)
            {
                Log.WriteLog("Failed to send notification of type " + strNotificationType + " for job " + job.strJobId, "NotifyBack");
                Messenger.Terminate();
            }
            return result;
        }

        /// <summary>
        /// Any required property that is missing or of the wrong type throws inside the try, so a
        /// malformed update is logged and dropped before any window is touched; packages must have
        /// at least one element.
        /// </summary>
        public override void Notify(JsonDocument jsonDoc, uint uiFlags)
        {
            DownloadJob                 job = new DownloadJob();
            job.manager = this;

            bool            bValidJson = false;
            string          strPackageName = "";
            string          strCurrentStatus = "";
            int             i32PackageCount = 0;
            long            i64ReceivedBytes = 0;
            long            i64TotalBytes = 0;
            bool            bUserAction = false;
            string          strFailureReason = "";
            long            i64AdditionalBytesRequired = 0;
            long            i64BytesPerSecond = 0;

            try
            {
                var jsonRoot = jsonDoc.RootElement;

                job.strJobId    = jsonRoot.GetProperty("parent_job_id").GetString();
                bUserAction     = jsonRoot.GetProperty("is_user_action").GetBoolean();

                job.strDialogTitle = jsonRoot.GetProperty("product_name").GetString();
                strCurrentStatus = jsonRoot.GetProperty("packages")[0].GetProperty("status").GetString();

                strPackageName   = jsonRoot.GetProperty("packages")[0].GetProperty("package_name").GetString();
                i32PackageCount = jsonRoot.GetProperty("package_count").GetInt32();

                i64ReceivedBytes = jsonRoot.GetProperty("downloaded_size").GetInt64();
                i64TotalBytes = jsonRoot.GetProperty("size").GetInt64();
                // bytes_per_second and the failure reason and detail are optional and keep their
                // defaults (0 or empty) when absent.
                if (jsonRoot.GetProperty("packages")[0].TryGetProperty("bytes_per_second", out var bytesPerSecondProp))
                {
                    i64BytesPerSecond = bytesPerSecondProp.GetInt64();
                }

                if (jsonRoot.GetProperty("packages")[0].TryGetProperty("failure", out var failureProp))
                {
                    if (failureProp.TryGetProperty("reason", out var reasonProp))
                    {
                        strFailureReason = reasonProp.GetString();
                    }
                    if (failureProp.TryGetProperty("detail", out var detailProp))
                    {
                        if (detailProp.TryGetProperty("additional_bytes_required", out var additionalBytesRequired))
                        {
                            i64AdditionalBytesRequired = additionalBytesRequired.GetInt64();
                        }
                    }
                }

                bValidJson = true;
            }
            catch (Exception ex)
            {
                Log.WriteLog("Error: Invalid JSON, error: " + ex.ToString(), "Notify");
            }

            if (!bValidJson)
            {
                return;
            }

            // "Not Started" is shown with the In Progress strategy, but the flag stops the old
            // window's progress from being carried over, so a restarted download begins again from
            // 0.
            bool bDownloadStart = false;
            if (strCurrentStatus == "Not Started")
            {
                bDownloadStart = true;
                strCurrentStatus = "In Progress";
            }

            INotificationWindow                       window    = null;
            DownloadJob                               windowJob = null;
            // The new job object replaces the window's current one, so its slot and progress are
            // copied forward from it.
            if (m_progressWindows.TryGetValue(job.strJobId, out window))
            {
                windowJob = window.GetJob() as DownloadJob;

                job.i32PositionSlot = windowJob.i32PositionSlot;
                if (!bDownloadStart)
                {
                    job.lfProgressValue = windowJob.lfProgressValue;
                }
            }

            NotificationStrategy      strategy = null;

            if (!m_notificationStrategies.TryGetValue(strCurrentStatus, out strategy))
            {
                return;
            }

            job.bIsUserAction                = bUserAction;
            job.notificationStrat            = strategy;
            job.strFailureReason             = strFailureReason;
            job.i64AdditionalBytesRequired   = i64AdditionalBytesRequired;
            job.i64BytesPerSecond            = i64BytesPerSecond;

            // With auto-close (Completed), a loaded window is closed and its slot and entry are
            // released; without an existing window, nothing is shown.
            if (strategy.bAutoClose)
            {
                if (window != null)
                {
                    if (window.AsWindow.IsLoaded)
                    {
                        window.AutoClose();
                    }
                    FreeWindowSlot(job);
                    RemoveWindow(job);
                }
                return;
            }

            // Failed and Cancelled set bReshowStatus, so they always bring the window back into
            // view.
            bool bResetPosition = strategy.bReshowStatus;

            if (windowJob != null)
            {
                // For other statuses, a user action also forces the window back; otherwise, if the
                // user closed this job's dialog earlier, the update is dropped so the dialog stays
                // closed.
                if (!bResetPosition && bUserAction != false)
                {
                    bResetPosition = true;
                }
                else if (!bResetPosition && windowJob.bUserClosedDialog)
                {
                    return;
                }
            }

            job.strPackageName = strPackageName;
            // Names over 25 characters are cut to 22 plus "...", which is 25 in total; for
            // example, a 30-character name keeps its first 22 characters.
            if (job.strPackageName.Length > 25)
            {
                job.strPackageName = job.strPackageName.Substring(0, 22) + "...";
            }
            job.bDeleteWindowAfterClose = strategy.bDeleteWindowAfterClose;

            // The user closed the old window, so its entry is dropped and a new window is built
            // below; the job keeps the old slot number, so the new window takes the same place.
            if (bResetPosition && windowJob != null && windowJob.bUserClosedDialog)
            {
                RemoveWindow(windowJob);
                window = null;
            }

            // The window type depends on the strategy and job: for example, a ProgressMainWindow
            // receiving a Failed update with reason insufficient_disk_space must become an
            // ErrorMainWindow, so the old window is closed and replaced.
            if (window != null && window.GetType() != strategy.GetWindowType(job))
            {
                if (window.AsWindow.IsLoaded)
                {
                    window.AutoClose();
                }
                RemoveWindow(job);
                window = null;
                bResetPosition = true;
            }

            // window does not exist yet, or it has a window type that does not apply to the
            // current (or new) strategy type
            if (window == null)
            {
                window = strategy.CreateWindow(job);

                m_progressWindows[job.strJobId] = window;

                // A slot copied from a previous window is reused as is, and only a job with no
                // slot is given a new one.
                int iSlot = job.i32PositionSlot;
                if (iSlot <= 0)
                {
                    int i;
                    // The loop takes the lowest free slot from 1 to 8; if all are taken, it ends
                    // with i = 9, and every extra window shares slot 9.
                    for (i = 1; i < m_anSlotCount.Count(); i++)
                    {
                        if (m_anSlotCount[i - 1] == 0)
                            break;
                    }
                    iSlot = i;

                    job.i32PositionSlot = i;
                    m_anSlotCount[job.i32PositionSlot - 1]++;
                }

                Window topWindow = window.AsWindow;
                topWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                // Slots 1 to 3 stack upward with a 5-pixel gap: with a work area 1000 high and
                // windows 100 high, the tops are 895, 790 and 685.
                if (iSlot <= 3)
                {
                    topWindow.Left = SystemParameters.WorkArea.Width - topWindow.Width - 5;
                    topWindow.Top = SystemParameters.WorkArea.Height - (topWindow.Height + 5) * iSlot;
                }
                else
                {
                    // From slot 4 on, windows cascade from slot 3's place, 5 pixels further left
                    // and up per slot: slot 5 is moved by 10.
                    double height_step = 5;
                    double mod = (iSlot - 3) * height_step;
                    topWindow.Left = SystemParameters.WorkArea.Width - topWindow.Width - 5 - mod;
                    topWindow.Top = SystemParameters.WorkArea.Height - (topWindow.Height + 5) * 3 - mod;
                }
            }

            job.strJobDetail = strategy.GetJobDetail(job);
            // A package_count of 3 adds " and 2 dependent application package(s)".
            if (i32PackageCount > 1)
            {
                job.strJobDetail = job.strJobDetail + " and " + (i32PackageCount - 1).ToString() + " dependent application package(s)";
            }

            if (i64TotalBytes > 0)
            {
                string strTotalSize = Utils.GetMegabyteStringFromBytes(i64TotalBytes);
                job.strJobDetail = job.strJobDetail + " (" + strTotalSize + " MB)";

                // Percent received: for example, 25 MB of 100 MB gives 25; the value only rises,
                // so an update reporting fewer bytes never moves the bar back.
                double lfProgressValue = (double)i64ReceivedBytes / i64TotalBytes;
                lfProgressValue *= 100;

                if (job.lfProgressValue < lfProgressValue)
                {
                    job.lfProgressValue = lfProgressValue;
                }
            }
            else
            {
                // Without a known total size, the progress is reset to 0 and the size is shown as
                // a placeholder.
                job.strJobDetail += " (--.- MB)";
                job.lfProgressValue = 0;
            }

            window.SetJob(job);

            Window top = window.AsWindow;
            if (bResetPosition && top.WindowState == WindowState.Minimized)
            {
                top.WindowState = WindowState.Normal;
            }

            // Setting Topmost, then Show, then clearing it brings a new or reshown window to the
            // front without keeping it above other windows.
            if (windowJob == null || bResetPosition)
            {
                top.Topmost = true;
            }
            top.Show();
            top.Topmost = false;
        }
    }
}
