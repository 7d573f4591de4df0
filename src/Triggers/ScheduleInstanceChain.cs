using System;
using System.Collections.Generic;
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Utilities.v11;

namespace BelveNex.Triggers.Stock.Runtime
{
    /// <summary>
    /// The server's schedule triggers, each under its InstanceID. A trigger added with AddConstruct
    /// runs once Enable turns it on; the chain runs once Initialize has been called and while
    /// IsEnabled is set (it starts off). Each Poll fires every running trigger whose
    /// NextLaunchDate (server local time) has come and that has not fired for it yet: TriggerFired
    /// and then TriggerUpdate, with LastLaunchDate set to the firing time and NextLaunchDate to the
    /// trigger's next run after it; a trigger with no next run is turned off. Exclusion periods are
    /// not applied here: whoever starts the trigger's workflows checks them.
    /// Events are raised on the polling thread, outside the chain's lock; what a handler throws is
    /// reported to the Callback.
    /// </summary>
    public class ScheduleInstanceChain : IDisposable
    {
        #region Fields
        private readonly Dictionary<string, ScheduleTriggerConstruct> m_Triggers = new Dictionary<string, ScheduleTriggerConstruct>();
        private ITriggerRuntimeCallback m_Callback = null;
        private bool m_Initialized = false;
        private volatile bool m_IsEnabled = false;
        #endregion

        #region Events
        public event TriggerFiredHandler TriggerFired;
        public event TriggerUpdateHandler TriggerUpdate;
        #endregion

        #region Properties
        public ITriggerRuntimeCallback Callback { get { return m_Callback; } set { m_Callback = value; } }
        public bool IsEnabled { get { return m_IsEnabled; } set { m_IsEnabled = value; } }
        #endregion

        #region Public Methods
        public void Initialize()
        {
            lock (m_Triggers)
            {
                m_Initialized = true;
            }
        }

        /// <summary>
        /// Keeps a copy of the trigger, not yet running. A trigger without a NextLaunchDate gets its
        /// first run after its LastLaunchDate.
        /// </summary>
        public void AddConstruct(TriggerConstruct Trigger)
        {
            ScheduleBinder theBinder = new ScheduleBinder();
            theBinder.Load(Trigger);
            ScheduleTriggerConstruct theCopy = new ScheduleTriggerConstruct();
            theBinder.Save(theCopy);
            theCopy.Enabled = false;

            if (theCopy.NextLaunchDate == DateTime.MinValue)
            {
                DateTime? theNext = GetNextLaunchDate(theCopy, theCopy.LastLaunchDate);
                if (theNext.HasValue)
                    theCopy.NextLaunchDate = theNext.Value;
            }

            lock (m_Triggers)
            {
                m_Triggers[Trigger.InstanceID] = theCopy;
            }
        }

        public bool Contains(string InstanceID)
        {
            lock (m_Triggers)
            {
                return m_Triggers.ContainsKey(InstanceID);
            }
        }

        public void Remove(string InstanceID)
        {
            lock (m_Triggers)
            {
                m_Triggers.Remove(InstanceID);
            }
        }

        public void Enable(string InstanceID, bool Enabled)
        {
            lock (m_Triggers)
            {
                ScheduleTriggerConstruct theTrigger;
                if (m_Triggers.TryGetValue(InstanceID, out theTrigger))
                    theTrigger.Enabled = Enabled;
            }
        }

        /// <summary>
        /// Fires the triggers that are due now (see the class summary).
        /// </summary>
        public void Poll()
        {
            DateTime theNow = DateTime.Now;
            List<ScheduleBinder> theFired = new List<ScheduleBinder>();
            List<string> theTurnedOff = new List<string>();

            lock (m_Triggers)
            {
                if (!m_Initialized || !m_IsEnabled)
                    return;

                foreach (ScheduleTriggerConstruct theTrigger in m_Triggers.Values)
                {
                    if (!theTrigger.Enabled || theTrigger.NextLaunchDate > theNow || theTrigger.NextLaunchDate <= theTrigger.LastLaunchDate)
                        continue;

                    theTrigger.LastLaunchDate = theNow;
                    DateTime? theNext = GetNextLaunchDate(theTrigger, theNow);
                    if (theNext.HasValue)
                    {
                        theTrigger.NextLaunchDate = theNext.Value;
                    }
                    else
                    {
                        theTrigger.Enabled = false;
                        theTurnedOff.Add(theTrigger.SerializeToXml());
                    }

                    ScheduleBinder theBinder = new ScheduleBinder();
                    theBinder.Load(theTrigger);
                    theFired.Add(theBinder);
                }
            }

            foreach (ScheduleBinder theBinder in theFired)
            {
                RaiseEvent(theBinder, () => TriggerFired?.Invoke(this, new TriggerFiredEventArgs(theBinder, theNow)));
                RaiseEvent(theBinder, () => TriggerUpdate?.Invoke(this, new TriggerUpdateEventArgs(theBinder)));
            }

            ITriggerRuntimeCallback theCallback = m_Callback;
            if (theCallback != null)
            {
                foreach (string theAml in theTurnedOff)
                    theCallback.WriteToLogEvent(theAml, "The schedule trigger has no further run and is turned off.", LogLevel.Information);
            }
        }

        /// <summary>
        /// Stops the chain: it forgets its triggers and fires no more.
        /// </summary>
        public void Dispose()
        {
            lock (m_Triggers)
            {
                m_Initialized = false;
                m_Triggers.Clear();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The first run after After: StartDateTime, then every Interval IntervalUnits from it;
        /// null when there is none (an Interval of 0 runs only at StartDateTime).
        /// </summary>
        private static DateTime? GetNextLaunchDate(ScheduleTriggerConstruct Trigger, DateTime After)
        {
            if (After < Trigger.StartDateTime)
                return Trigger.StartDateTime;
            if (Trigger.Interval <= 0)
                return null;

            long theStep = GetIntervalTicks(Trigger.Interval, Trigger.IntervalUnit);
            long theCount = (After - Trigger.StartDateTime).Ticks / theStep + 1;
            return Trigger.StartDateTime.AddTicks(theCount * theStep);
        }

        private static long GetIntervalTicks(int Interval, TimeMeasure Unit)
        {
            switch (Unit)
            {
                case TimeMeasure.Seconds:
                    return TimeSpan.FromSeconds(Interval).Ticks;
                case TimeMeasure.Minutes:
                    return TimeSpan.FromMinutes(Interval).Ticks;
                case TimeMeasure.Hours:
                    return TimeSpan.FromHours(Interval).Ticks;
                default:
                    return TimeSpan.FromDays(Interval).Ticks;
            }
        }

        private void RaiseEvent(ScheduleBinder Binder, Action Raise)
        {
            try
            {
                Raise();
            }
            catch (Exception ex)
            {
                ITriggerRuntimeCallback theCallback = m_Callback;
                if (theCallback != null)
                {
                    ScheduleTriggerConstruct theTrigger = new ScheduleTriggerConstruct();
                    Binder.Save(theTrigger);
                    theCallback.TriggerErrorEvent(theTrigger.SerializeToXml(), ex.HResult, ex.Message);
                }
            }
        }
        #endregion
    }
}
