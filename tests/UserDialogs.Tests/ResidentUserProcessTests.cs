/*
 * Runs ResidentUserProcess against a NamedPipeServerStream that the test owns, with a thread of
 * its own acting as the UI thread. The constructor starts that thread, which calls Run and then
 * pumps its dispatcher in a DispatcherFrame. The constructor returns only after Run has been
 * called and the client has connected, so each test can write to or read from the server end at
 * once. Dispose ends the frame on the UI thread, joins the thread and closes the server end.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using UserDialogs;
using Xunit;

namespace Tests
{
    // The "stayresident" pipe, with this test as svservice's end of it.
    public class ResidentUserProcessTests : IDisposable
    {
        class RecordingManager : UserNotificationManager
        {
            /// <summary>
            /// A thread-safe queue, because Notify runs on the UI thread while the test thread
            /// waits on it with a timeout. Each entry holds the raw JSON, the flags and the id of
            /// the thread that made the call.
            /// </summary>
            public readonly BlockingCollection<Tuple<string, uint, int>> Received = new BlockingCollection<Tuple<string, uint, int>>();

            public override void Notify(JsonDocument jsonDoc, uint uiFlags)
            {
                Received.Add(Tuple.Create(jsonDoc.RootElement.GetRawText(), uiFlags, Thread.CurrentThread.ManagedThreadId));
            }
        }

        private readonly string m_strPipeName = "avtest-" + Guid.NewGuid().ToString("N");
        private readonly NamedPipeServerStream m_server;
        private readonly ResidentUserProcess m_process = new ResidentUserProcess();
        private readonly RecordingManager m_subscriber = new RecordingManager();
        private readonly DispatcherFrame m_uiFrame = new DispatcherFrame();
        private Dispatcher m_uiDispatcher;
        private readonly Thread m_uiThread;

        public ResidentUserProcessTests()
        {
            m_server = new NamedPipeServerStream(m_strPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Subscribed before Run, so no message can arrive before its subscriber exists.
            m_process.AddSubscriber("app_download_progress", m_subscriber);

            var started = new ManualResetEventSlim();
            m_uiThread = new Thread(() =>
            {
                m_uiDispatcher = Dispatcher.CurrentDispatcher;
                // Run records this thread's dispatcher, so later deliveries are queued to this
                // thread; the flags value 3 must reach Notify unchanged.
                m_process.Run(m_strPipeName, 4096, 3);
                started.Set();
                // Pumps this thread's dispatcher queue until m_uiFrame.Continue becomes false.
                Dispatcher.PushFrame(m_uiFrame);
            });
            m_uiThread.Start();
            // Waiting here ensures m_uiDispatcher is set before Dispose can use it.
            started.Wait();
            // Returns once ReadMessages, running on the thread pool, has connected within its
            // connect timeout.
            m_server.WaitForConnection();
        }

        public void Dispose()
        {
            // Continue is cleared through the UI thread's own queue; that ends PushFrame, so the
            // thread finishes and Join can return.
            m_uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => m_uiFrame.Continue = false));
            m_uiThread.Join();
            m_server.Dispose();
        }

        [Fact]
        public void MessagesGoToTheSubscriberOfTheirTypeOnTheUIThread()
        {
            var writer = new StreamWriter(m_server) { AutoFlush = true };
            // Dispatch logs and drops both a message of another type and a line that is not JSON,
            // so only the third line should reach the subscriber.
            writer.WriteLine("{\"type\":\"other\",\"n\":1}");
            writer.WriteLine("not json");
            writer.WriteLine("{\"type\":\"app_download_progress\",\"n\":2}");

            Tuple<string, uint, int> received;
            Assert.True(m_subscriber.Received.TryTake(out received, 5000));
            Assert.Equal(Tuple.Create("{\"type\":\"app_download_progress\",\"n\":2}", 3u, m_uiThread.ManagedThreadId), received);
            // No second delivery within 200 ms shows that the first two lines were not passed on.
            Assert.False(m_subscriber.Received.TryTake(out received, 200));
        }

        [Fact]
        public void JobButtonsAreSentBackOnThePipe()
        {
            var job = new DownloadJob { strJobId = "job-7", manager = new DownloadUserNotificationManager(m_process) };
            var reader = new StreamReader(m_server);

            // Each button call writes one JSON line to the pipe, in call order, carrying its type
            // and the job id as parent_job_id.
            job.Pause();
            job.Play();
            job.Cancel();

            Assert.Equal("{\"type\":\"suspend\",\"parent_job_id\":\"job-7\"}", reader.ReadLine());
            Assert.Equal("{\"type\":\"resume\",\"parent_job_id\":\"job-7\"}", reader.ReadLine());
            Assert.Equal("{\"type\":\"cancel\",\"parent_job_id\":\"job-7\"}", reader.ReadLine());
        }
    }
}
