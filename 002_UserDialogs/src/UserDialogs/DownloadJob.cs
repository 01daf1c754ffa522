/*
 * Holds the identity, state and transfer figures of one download, and turns user actions in its
 * progress dialog into calls on its manager. Pause, Play and Cancel send suspend, resume and
 * cancel together with the job itself, and closing the dialog frees the job's window slot.
 */
namespace UserDialogs {
	using System;
	using System.Windows;
	using UIHelpers;
	using System.Runtime.InteropServices.ComTypes;
	using System.Runtime.Remoting.Channels;
	using System.Text.Json;

	public class DownloadJob : ProgressJob
    {
		internal DownloadUserNotificationManager manager;
		
		public String strJobId
		{
			get; set;
		} = "";

		public String strPackageName 
		{
			get; set;
		} = "";

        public String strFailureReason
        {
            get; set;
        } = "";

        public Int32 i32PositionSlot
        {
            get; set;
        }

        public Boolean bUserClosedDialog
        {
            get; set;
        }

        public Boolean bDeleteWindowAfterClose
        {
            get; set;
        }

        public Boolean bIsUserAction 
        {
            get; set;
        }

        public Int64 i64BytesPerSecond
        {
            get; set;
        }

		public Int64 i64AdditionalBytesRequired
		{
			get; set;
        }

        /// <summary>
        /// Frees the slot before any removal, and removes the window only when
        /// bDeleteWindowAfterClose was set.
        /// </summary>
        public override void LogUserClosedDialog()
        {
            bUserClosedDialog = true;            
            manager.FreeWindowSlot(this);
            if (bDeleteWindowAfterClose)
            {
                manager.RemoveWindow(this);
            }
        }

		public override void Pause()
		{		
			manager.NotifyBack("suspend", this);
		}

		public override void Play()
		{ 
			manager.NotifyBack("resume", this);
		}

		public override void Cancel()
		{
			manager.NotifyBack("cancel", this);
        }
    }
}
