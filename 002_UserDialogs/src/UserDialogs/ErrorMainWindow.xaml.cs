/*
 * Shows a download failure that has a known reason: the title, the status, the job detail and the
 * reason text all come from the job's strategy. Closing by the button is reported to the job as a
 * user close, while a close through AutoClose is not.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UIHelpers;

namespace UserDialogs
{
    public partial class ErrorMainWindow : Window, INotificationWindow
    {
        private bool bIsAutoClosed = false;
        private ProgressJob progressJob;

        public ErrorMainWindow()
        {
            InitializeComponent();

            Style borderStyle = new Style(typeof(Border));
            // The style is keyed by the Border type in the button's resources, so it rounds the
            // button's inner border.
            borderStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3)));
            CloseButton.Resources.Add(borderStyle.TargetType, borderStyle);
            CloseButton.Click += CloseButton_Clicked;

            Closed += OnClose;
        }

        public Window AsWindow
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// The cast assumes the job is a DownloadJob; any other ProgressJob throws here.
        /// </summary>
        public void SetJob(ProgressJob job)
        {
            progressJob = job;
            NotificationStrategy notificationStrat = job.notificationStrat;
            DownloadJob dJob = (DownloadJob)job;
            this.Title = job.strDialogTitle;
            this.Message1.Text = notificationStrat.GetStatusMessage(dJob);
            this.Message2.Text = job.strJobDetail;
            this.ErrorMessage.Text = notificationStrat.GetProgressTitle(dJob);
        }

        public ProgressJob GetJob()
        {
            return progressJob;
        }

        public void AutoClose()
        {
            bIsAutoClosed = true;
            this.Close();
        }

        void CloseButton_Clicked(Object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Closed fires for both kinds of close, and the flag set by AutoClose is the only thing
        /// that tells them apart.
        /// </summary>
        void OnClose(Object sender, EventArgs e)
        {
            if (!bIsAutoClosed)
            {
                progressJob.LogUserClosedDialog();
            }
        }
    }
}
