using System;
using System.Reflection;
using System.Threading;

using Welrano.Net.LoggingFramework;

namespace Welrano.Net
{
    /// <summary>
    /// A pool of background worker threads that run dispatched ITasks in the order they were
    /// dispatched. It starts minThreads workers and grows towards maxThreads while tasks wait
    /// and no worker is idle. A pool of one thread runs its tasks one at a time.
    /// </summary>
    public class ThreadPool
    {
        #region Private Members
        private DataStructures.LockFree.Queue _tasks = new DataStructures.LockFree.Queue();
        private SemaphoreSlim _pending = new SemaphoreSlim(0);
        private short _maxThreads;
        private int _threadCount;
        private int _idleCount;
        private volatile bool _closed;
        #endregion

        #region Constructors
        public ThreadPool(short maxThreads, short minThreads)
        {
            _maxThreads = Math.Max((short)1, maxThreads);

            for (int i = 0; i < Math.Max(1, Math.Min((int)minThreads, _maxThreads)); i++)
            {
                StartWorker();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Queues the task; a worker calls Execute(this) and then Done() when the task is active.
        /// </summary>
        public void Dispatch(ITask task)
        {
            if (_closed)
            {
                return;
            }

            _tasks.Enqueue(task);

            if (Volatile.Read(ref _idleCount) == 0 && Volatile.Read(ref _threadCount) < _maxThreads)
            {
                StartWorker();
            }

            _pending.Release();
        }

        /// <summary>
        /// Stops the workers; tasks still queued are dropped.
        /// </summary>
        public void Close()
        {
            _closed = true;
            _pending.Release(Math.Max(1, Volatile.Read(ref _threadCount)));
        }
        #endregion

        #region Private Methods
        private void StartWorker()
        {
            if (Interlocked.Increment(ref _threadCount) > _maxThreads)
            {
                Interlocked.Decrement(ref _threadCount);
                return;
            }

            Thread worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Start();
        }

        private void Run()
        {
            while (!_closed)
            {
                Interlocked.Increment(ref _idleCount);
                _pending.Wait();
                Interlocked.Decrement(ref _idleCount);

                bool empty = false;
                ITask task = _closed ? null : _tasks.Dequeue(ref empty) as ITask;

                if (task == null || !task.Active)
                {
                    continue;
                }

                try
                {
                    task.Execute(this);
                    task.Done();
                }
                catch (Exception e)
                {
                    if (LoggerSink.IsErrorEnabled)
                    {
                        LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Error, "Exception occurred [Message={0}][Trace={1}]", e.Message, e.StackTrace);
                    }
                }
            }

            Interlocked.Decrement(ref _threadCount);
        }
        #endregion
    }
}
