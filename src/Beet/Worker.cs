/*
 * Runs one Action on the thread pool, with at most one run per Worker at a time. executingThread
 * is the shared state: _execute claims it atomically, each exit path clears it, Executing reports
 * it, and Cancel aborts the thread it holds. A queued run that finds it taken only logs and
 * returns.
 */
using System;
using System.Threading;

namespace Beet
{
    class Worker
    {
        static readonly NLog.Logger logger = NLog.LogManager.GetLogger("Worker");

        private readonly string name;
        private readonly Action action;
        /// <summary>
        /// Volatile so Executing and Cancel, called from other threads, see the latest value. It
        /// stays non-null from the claim until the run's exit path clears it.
        /// </summary>
        private volatile Thread executingThread = null;

        public bool Executing { get { return executingThread != null; } }

        public Worker(string name, Action action)
        {
            this.action = action;
            this.name = name;
        }

        /// <summary>
        /// Queues the work and returns at once; a failure is logged and handed to onError.
        /// </summary>
        public void Execute(Action<Exception> onError = null)
        {
            LogActiveThreads();
            ThreadPool.QueueUserWorkItem(_execute, onError);
        }

        public void Cancel()
        {
            // Copied to a local so the null check and Abort use the same thread even if the run
            // ends in between.
            var t = executingThread;
            if( t != null )
                t.Abort();
        }

        private void _execute(object param)
        {
            // The check and the assignment are one atomic step, so of two runs queued close together
            // only one passes.
            if( Interlocked.CompareExchange(ref executingThread, Thread.CurrentThread, null) != null)
            {
                logger.Debug("'" + name + "' already started");
                return;
            }

            try
            {
                logger.Debug("'" + name + "' starting");
                action();
                executingThread = null;
                logger.Debug("'" + name + "' completed");
            }
            catch(ThreadAbortException)
            {
                logger.Info("'" + name + "' aborted");
                executingThread = null;
            }
            catch(Exception ex)
            {
                // Cleared before onError runs, so a handler that calls Execute again is not turned
                // away as already started.
                executingThread = null;
                logger.ErrorException("'" + name + "' failed", ex);
                var onError = param as Action<Exception>;
                if (onError != null)
                {
                    onError(ex);
                }
            }
        }

        static void LogActiveThreads()
        {
            int minThreads, minCompletionPorts;
            ThreadPool.GetMinThreads(out minThreads, out minCompletionPorts);

            int availWorkerThreads, availCompletionPortThreads;
            ThreadPool.GetAvailableThreads(out availWorkerThreads, out availCompletionPortThreads);

            int maxWorkerThreads, maxCompletionPortThreads;
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);

            // Workers in use are the maximum minus those available; for example, a maximum of 1023
            // with 1020 available logs 3.
            int threadsUsed = maxWorkerThreads - availWorkerThreads;

            logger.Info("threadpool: using " + threadsUsed + " from " + minThreads + " to " + maxWorkerThreads + " threads");
        }
    }
}
