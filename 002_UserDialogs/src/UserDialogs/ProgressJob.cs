/*
 * Base for jobs shown in notification windows; a window keeps the job it was given and calls
 * LogUserClosedDialog when the user closes it.
 */
using System;

namespace UserDialogs
{
    public abstract class ProgressJob
    {
        public String strDialogTitle { set; get; }
        public String strJobDetail { set; get; }
        public Double lfProgressValue { set; get; }

        public NotificationStrategy notificationStrat { set; get; }
        public abstract void LogUserClosedDialog();
        public abstract void Pause();
        public abstract void Play();
        public abstract void Cancel();
    }
}
