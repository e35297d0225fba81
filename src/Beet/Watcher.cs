using System;
using System.Threading;

namespace Beet
{
    /// <summary>
    /// Runs one action on its own background thread whenever woken and every few seconds, one run
    /// at a time, until cancelled.
    /// </summary>
    class Watcher
    {
        static readonly NLog.Logger logger = NLog.LogManager.GetLogger("Watcher");

        /// <summary>
        /// Without a wake-up the action still runs this often, so that timeouts, traffic and
        /// adapter changes are noticed.
        /// </summary>
        private const int intervalMillis = 2000;

        private readonly string name;
        private readonly Action action;
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private volatile bool cancelled = false;

        public Watcher(string name, Action action)
        {
            this.name = name;
            this.action = action;
            new Thread(Watch) { Name = name, IsBackground = true }.Start();
        }

        /// <summary>
        /// Has the action run soon; a wake-up during a run leads to one more run after it.
        /// </summary>
        public void WakeUp()
        {
            wakeUp.Set();
        }

        /// <summary>
        /// Ends the thread: a run in progress completes, no further run starts.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
            wakeUp.Set();
        }

        private void Watch()
        {
            while (true)
            {
                wakeUp.WaitOne(intervalMillis);
                if (cancelled)
                    break;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // Logged only; the thread goes on with the next run.
                    logger.Error(ex, "'" + name + "' failed");
                }
            }
            logger.Debug("'" + name + "' cancelled");
        }
    }
}
