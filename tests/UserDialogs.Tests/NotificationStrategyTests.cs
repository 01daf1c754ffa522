/*
 * Checks the texts, button flags and colours that each download notification strategy gives for a
 * download job. Job builds a DownloadJob named Editor that sets only the fields the strategies
 * read. Each call therefore varies just the flag, failure reason, byte count or speed under test.
 * There is one test per strategy: in progress, paused, complete, cancelled and failed.
 */
using UserDialogs;
using Xunit;

namespace Tests
{
    public class NotificationStrategyTests
    {
        /// <summary>
        /// Defaults: not a user action, an empty failure reason, and zero for both byte counts.
        /// </summary>
        static DownloadJob Job(bool bIsUserAction = false, string strFailureReason = "", long i64AdditionalBytesRequired = 0, long i64BytesPerSecond = 0)
        {
            return new DownloadJob
            {
                strPackageName = "Editor",
                bIsUserAction = bIsUserAction,
                strFailureReason = strFailureReason,
                i64AdditionalBytesRequired = i64AdditionalBytesRequired,
                i64BytesPerSecond = i64BytesPerSecond
            };
        }

        [Fact]
        public void InProgressShowsTheSpeedWithPauseAndCancel()
        {
            var strategy = new NotificationInProgress();

            // The status message puts the job's package name after the verb.
            Assert.Equal("Downloading Editor", strategy.GetStatusMessage(Job()));
            Assert.Equal("Downloading...", strategy.GetProgressTitle(Job()));
            // With a speed, the title gets two spaces and a per-second size: 1536 × 1024 bytes is
            // 1.5 MB, as in UtilsTests. With a speed of 0 the title has no speed part.
            Assert.Equal("Downloading...  1.5 MB/s", strategy.GetProgressTitle(Job(i64BytesPerSecond: 1536 * 1024)));
            Assert.Equal("Download will continue and application will launch after download is complete.", strategy.GetCtrlMessage(Job()));
            Assert.True(strategy.bShowPauseCancelButtons);
            // Combining the flags with || asserts in one line that all three are false.
            Assert.False(strategy.bShowPlayButton || strategy.bAutoClose || strategy.bReshowStatus);
            // The colours are compared with the shared constants on NotificationStrategy, not with
            // literal colour texts.
            Assert.Equal(NotificationStrategy.strCustomBlueFaint, strategy.strProgressDialogBackgroundColor);
        }

        [Fact]
        public void PausedShowsPlayInGrey()
        {
            var strategy = new NotificationPaused();

            Assert.Equal("Download paused...", strategy.GetProgressTitle(Job()));
            Assert.Equal("Application will launch after download is complete.", strategy.GetCtrlMessage(Job()));
            Assert.True(strategy.bShowPlayButton);
            Assert.Equal(NotificationStrategy.strCustomGreyBold, strategy.strProgressDialogForegroundColor);
        }

        [Fact]
        public void CompletedClosesItsWindow()
        {
            var strategy = new NotificationComplete();

            Assert.Equal("Editor Download Completed", strategy.GetStatusMessage(Job()));
            Assert.Equal("Downloaded Editor", strategy.GetJobDetail(Job()));
            // Combining the flags with && asserts in one line that all three are true.
            Assert.True(strategy.bAutoClose && strategy.bCompleteStatus && strategy.bDeleteWindowAfterClose);
            Assert.False(strategy.bShowPauseCancelButtons);
        }

        [Fact]
        public void CancelledIsReshownInRedAndSaysWhoCancelled()
        {
            var strategy = new NotificationCancelled();

            Assert.Equal("Editor Download Cancelled", strategy.GetStatusMessage(Job()));
            // The control message depends on bIsUserAction: true names the user as the cause, and
            // false names a change in the applications assigned to the user.
            Assert.Equal("Download cancelled due to manual cancellation by the user.", strategy.GetCtrlMessage(Job(bIsUserAction: true)));
            Assert.Equal("Download cancelled due to changes in the list of applications assigned to you.", strategy.GetCtrlMessage(Job()));
            Assert.True(strategy.bAlertStatus && strategy.bReshowStatus && strategy.bDeleteWindowAfterClose);
            Assert.False(strategy.bShowPauseCancelButtons || strategy.bAutoClose);
            Assert.Equal(NotificationStrategy.strCustomRedFaint, strategy.strProgressDialogBackgroundColor);
        }

        [Fact]
        public void FailedExplainsEachReason()
        {
            var strategy = new NotificationFailed();

            // 1 GiB plus one byte is just over 1024 MB, and the expected text shows 1,025 MB. The
            // required amount is therefore rounded up to a whole megabyte and printed with a
            // thousands separator.
            Assert.Equal("Insufficient free disk space according to the policy set by your administrator.  1,025 MB is required.",
                strategy.GetProgressTitle(Job(strFailureReason: "disk_usage_policy_exceeded", i64AdditionalBytesRequired: 1024L * 1024 * 1024 + 1)));
            // 2560 × 1024 bytes is exactly 2.5 MB, which the text shows with two decimals.
            Assert.Equal("Not enough disk space. An extra 2.50 MB of free disk space is required.",
                strategy.GetProgressTitle(Job(strFailureReason: "insufficient_disk_space", i64AdditionalBytesRequired: 2560 * 1024)));
            Assert.Equal("File share authentication failed. Please contact your administrator.", strategy.GetProgressTitle(Job(strFailureReason: "authentication_failed")));
            Assert.Equal("File share network path could not be reached. Please contact your administrator.", strategy.GetProgressTitle(Job(strFailureReason: "network_unavailable")));
            // A reason without a text of its own falls back to the generic failure title.
            Assert.Equal("Download failed.", strategy.GetProgressTitle(Job(strFailureReason: "timeout")));

            // For a network failure the job detail says the download could not be done, but for an
            // unlisted reason such as timeout it keeps the in-progress wording.
            Assert.Equal("Unable to download Editor", strategy.GetJobDetail(Job(strFailureReason: "network_unavailable")));
            Assert.Equal("Downloading Editor", strategy.GetJobDetail(Job(strFailureReason: "timeout")));
            Assert.Equal("Editor Download Failed", strategy.GetStatusMessage(Job()));
            // The failed strategy shares the alert and reshow flags with the cancelled one.
            Assert.True(strategy.bAlertStatus && strategy.bReshowStatus);
            Assert.False(strategy.bShowPauseCancelButtons);
        }
    }
}
