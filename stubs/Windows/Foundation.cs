// Stand-in for the Windows Runtime's Windows.Foundation asynchronous operation types,
// with only the members that MSIXAppAttach calls. An operation runs on the thread pool;
// setting Completed on an operation that has already finished calls the handler at once.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(
        IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }

    internal class AsyncOperationWithProgress<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly object m_lock = new object();
        private AsyncOperationWithProgressCompletedHandler<TResult, TProgress> m_completed;
        private TResult m_result;

        // The work returns its result, and the error that ended it or null.
        public AsyncOperationWithProgress(Func<Tuple<TResult, Exception>> work)
        {
            Status = AsyncStatus.Started;
            Task.Run(() =>
            {
                var outcome = work();
                AsyncOperationWithProgressCompletedHandler<TResult, TProgress> handler;
                lock (m_lock)
                {
                    m_result = outcome.Item1;
                    ErrorCode = outcome.Item2;
                    Status = outcome.Item2 == null ? AsyncStatus.Completed : AsyncStatus.Error;
                    handler = m_completed;
                }
                handler?.Invoke(this, Status);
            });
        }

        public AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed
        {
            get { return m_completed; }
            set
            {
                bool bFinished;
                lock (m_lock)
                {
                    m_completed = value;
                    bFinished = Status != AsyncStatus.Started;
                }
                if (bFinished)
                {
                    value?.Invoke(this, Status);
                }
            }
        }

        public AsyncStatus Status { get; private set; }

        public Exception ErrorCode { get; private set; }

        public TResult GetResults()
        {
            return m_result;
        }
    }
}
