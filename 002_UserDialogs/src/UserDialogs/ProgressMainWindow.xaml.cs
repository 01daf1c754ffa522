/*
 * Shows the state of one progress job in a window and lets the user play, pause or cancel it.
 * SetJob stores the job and copies its title, detail, progress value, colours, texts and button
 * visibility onto the controls, reading most of them from the job's notification strategy. The
 * button handlers and OnClose call into the stored job, so SetJob is expected to run before the
 * window can be clicked or closed. AutoClose raises a flag before closing, so OnClose logs a
 * user-closed dialog only when the window was shut some other way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UIHelpers;

namespace UserDialogs
{
    public partial class ProgressMainWindow : Window, INotificationWindow
    {
        /// <summary>
        /// Set only by AutoClose, so OnClose can tell a close made by code from one made by the
        /// user.
        /// </summary>
        private bool bIsAutoClosed = false;
        private ProgressJob progressJob;

        public ProgressMainWindow()
        {
            InitializeComponent();

            Style borderStyle = new Style(typeof(Border));
            borderStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3)));
            // Keyed by the Border type, the style becomes the implicit style for each Border
            // inside the button's template, which rounds its corners to a radius of 3.
            foreach (Button button in new[] { PlayButton, PauseButton, CancelButton })
            {
                button.Resources.Add(borderStyle.TargetType, borderStyle);
            }
            PlayButton.Click += PlayButton_Clicked;
            PauseButton.Click += PauseButton_Clicked;
            CancelButton.Click += CancelButton_Clicked;

            Closed += OnClose;
        }

        public Window AsWindow
        {
            get
            {
                return this;
            }
        }

        public void SetJob(ProgressJob job)
        {
            progressJob = job;
            NotificationStrategy notificationStrat = job.notificationStrat;
            // The cast throws InvalidCastException unless the job is a DownloadJob; the strategy's
            // text getters below take the DownloadJob.
            DownloadJob dJob = (DownloadJob)job;
            this.Title = job.strDialogTitle;
            // ColorConverter takes a string such as "#FF202020" or a colour name, and throws on
            // one it cannot parse.
            this.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(notificationStrat.strProgressDialogBackgroundColor));
            this.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(notificationStrat.strProgressDialogForegroundColor));
            this.StatusMessage.Text = notificationStrat.GetStatusMessage(dJob);
            this.JobDetail.Text = job.strJobDetail;
            this.ProgressTitle.Text = notificationStrat.GetProgressTitle(dJob);
            this.CtrlMessage.Text = notificationStrat.GetCtrlMessage(dJob);
            this.Progress.Foreground = this.Foreground;
            this.Progress.Value = job.lfProgressValue;

            Visibility pauseCancelVisibility = notificationStrat.bShowPauseCancelButtons ? Visibility.Visible : Visibility.Collapsed;
            this.PauseButton.Visibility = pauseCancelVisibility;
            this.CancelButton.Visibility = pauseCancelVisibility;
            this.PlayButton.Visibility = notificationStrat.bShowPlayButton ? Visibility.Visible : Visibility.Collapsed;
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

        void PlayButton_Clicked(Object sender, EventArgs e)
        {
            progressJob.Play();
        }

        void PauseButton_Clicked(Object sender, EventArgs e)
        {
            progressJob.Pause();
        }

        void CancelButton_Clicked(Object sender, EventArgs e)
        {
            progressJob.Cancel();
        }

        void OnClose(Object sender, EventArgs e)
        {
            if (!bIsAutoClosed)
            {
                progressJob.LogUserClosedDialog();
            }
        }
    }
}
