using System;

namespace Beet
{
    /// <summary>
    /// One-shot timer that turns the hotspot off after Properties.Settings.Default.AutoDeactivateMinutes
    /// (0 = never), counted from when it was turned on.
    /// </summary>
    class AutoDeactivation : IAutoDeactivation
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("AutoDeactivation");

        private readonly ITetheringController controller;
        private readonly SchedulerX scheduler = new SchedulerX();

        // UTC time the timer fires at, null while disarmed.
        private DateTime? fireTime = null;

        public AutoDeactivation(ITetheringController controller)
        {
            this.controller = controller;
        }

        public bool Armed
        {
            get { lock (this) return fireTime != null; }
        }

        /// <summary>
        /// Whole minutes left, rounded up; 0 while disarmed.
        /// </summary>
        public int MinutesToFire
        {
            get
            {
                lock (this)
                    return fireTime == null ? 0 : (int)Math.Ceiling((fireTime.Value - DateTime.UtcNow).TotalMinutes);
            }
        }

        /// <summary>
        /// Called when the hotspot is turned on; with the setting at 0 the timer stays disarmed.
        /// </summary>
        public void Arm()
        {
            int minutes = Properties.Settings.Default.AutoDeactivateMinutes;
            if (minutes > 0)
                ScheduleAt(DateTime.UtcNow.AddMinutes(minutes));
        }

        /// <summary>
        /// Called when the hotspot is turned off.
        /// </summary>
        public void Disarm()
        {
            lock (this)
            {
                fireTime = null;
                scheduler.Cancel();
            }
        }

        /// <summary>
        /// Postpones an armed timer; 0 (the Extend dialog's value for bad input) changes nothing.
        /// </summary>
        public void Extend(int minutes)
        {
            lock (this)
            {
                if (fireTime != null && minutes > 0)
                    ScheduleAt(fireTime.Value.AddMinutes(minutes));
            }
        }

        private void ScheduleAt(DateTime time)
        {
            lock (this)
            {
                fireTime = time;
                scheduler.Schedule(Fire, time - DateTime.UtcNow);
            }
        }

        private void Fire()
        {
            logger.Info("auto deactivation fired");
            controller.Active = false;
        }
    }
}
