/*
 * Tests of the schedule trigger chain: a due trigger fires once and its next launch moves on by
 * its interval, a disabled chain fires nothing, a trigger with no further run is turned off, and
 * exclusion periods exclude times. NewChain builds a chain straight from the stock runtime
 * library. The first test instead takes the chain that a SystemTriggersThread instance sets up,
 * waiting until that field is no longer null. AddDueTrigger subscribes to TriggerUpdate and keeps
 * a saved copy of each update, so the tests check the chain's results through that list after Poll
 * or a wait.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BelveNex.Constructs.v11;
using BelveNex.Triggers;
using BelveNex.Triggers.Stock.Binders.Schedule;
using BelveNex.Triggers.Stock.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Utilities.v11;
using Xunit;

namespace BelveNex.BPAServer.Execution.Tests.Triggers
{
    public class ScheduleTriggerTests
    {
        /// <summary>A chain made as SystemTriggersThread makes it.</summary>
        private static ScheduleInstanceChain NewChain()
        {
            StockRuntimeLibrary theLibrary = new StockRuntimeLibrary();
            theLibrary.Initialize();
            // The active trigger licence ids are set before InstantiateChain asks for the schedule
            // chain.
            theLibrary.SetActiveTriggerLicenseIds("0B1406BC-1418-4BC6-B14F-A47972D0EB5F");
            ScheduleInstanceChain theChain = (ScheduleInstanceChain)theLibrary.InstantiateChain("AMSCHEDULETRIGGER");
            theChain.Initialize();
            return theChain;
        }

        /// <summary>Adds a trigger that was due a minute ago and records what the chain reports of it.</summary>
        private static List<ScheduleTriggerConstruct> AddDueTrigger(ScheduleInstanceChain Chain, int Interval, out DateTime Start)
        {
            // The start lies a minute in the past, so the first poll finds the trigger due.
            Start = DateTime.Now.AddMinutes(-1);
            // NextLaunchDate equals Start, and the interval is counted in hours; an interval of 0
            // is how a test makes a trigger with no further run.
            ScheduleTriggerConstruct theTrigger = new ScheduleTriggerConstruct { ID = "{T1}", StartDateTime = Start, NextLaunchDate = Start, Interval = Interval, IntervalUnit = TimeMeasure.Hours };
            // InstanceID equals ID, so Enable and Remove reach the same entry whichever of the two
            // they are given.
            theTrigger.InstanceID = theTrigger.ID;
            List<ScheduleTriggerConstruct> theUpdates = new List<ScheduleTriggerConstruct>();
            Chain.TriggerUpdate += (sender, args) =>
            {
                ScheduleTriggerConstruct theUpdate = new ScheduleTriggerConstruct();
                // Save copies the binder's state into a new construct, so each list entry keeps
                // the state at the time of its update.
                args.Binder.Save(theUpdate);
                // The lock guards the list because the thread test's updates are raised off the
                // test thread.
                lock (theUpdates) theUpdates.Add(theUpdate);
            };
            Chain.AddConstruct(theTrigger);
            Chain.Enable(theTrigger.ID, true);
            return theUpdates;
        }

        [Fact]
        public void SystemTriggersThreadFiresADueTriggerOnceAndMovesItOnByItsInterval()
        {
            Type theThreadType = typeof(InfoManager).Assembly.GetType("BelveNex.BPAServer.Execution.SystemTriggersThread");
            // Passing true lets Activator use a non-public constructor.
            object theThread = Activator.CreateInstance(theThreadType, true);
            try
            {
                ScheduleInstanceChain theChain;
                // Polls every millisecond until the thread has set the public field.
                while ((theChain = (ScheduleInstanceChain)theThreadType.GetField("theScheduleInstanceChain").GetValue(theThread)) == null)
                    Thread.Sleep(1);
                int nFired = 0;
                // Interlocked keeps the count correct when the thread raises TriggerFired.
                theChain.TriggerFired += (sender, args) => Interlocked.Increment(ref nFired);
                List<ScheduleTriggerConstruct> theUpdates = AddDueTrigger(theChain, 1, out DateTime theStart);
                // The chain is switched on only after the trigger is added and enabled.
                theChain.IsEnabled = true;

                // 1.5 seconds gives the thread time to poll; exactly one firing is expected.
                Thread.Sleep(1500);
                Assert.Equal(1, nFired);
                ScheduleTriggerConstruct theUpdate = Assert.Single(theUpdates);
                // The next launch is the start plus the interval, not the firing time plus the
                // interval: a start at 10:00 with a 1-hour interval gives 11:00.
                Assert.Equal(theStart.AddHours(1), theUpdate.NextLaunchDate);
                Assert.True(theUpdate.LastLaunchDate >= theStart && theUpdate.Enabled);
            }
            finally
            {
                // Stop runs in finally, so the thread is stopped even when an assertion fails.
                theThreadType.GetMethod("Stop").Invoke(theThread, null);
            }
        }

        [Fact]
        public void DisabledChainFiresNothing()
        {
            ScheduleInstanceChain theChain = NewChain();
            List<ScheduleTriggerConstruct> theUpdates = AddDueTrigger(theChain, 1, out DateTime theStart);

            // The chain's IsEnabled is still false, so a poll leaves the list empty.
            theChain.Poll();
            Assert.Empty(theUpdates);

            theChain.IsEnabled = true;
            theChain.Poll();
            Assert.Single(theUpdates);
        }

        [Fact]
        public void TriggerWithNoFurtherRunIsTurnedOffAndFiresNoMoreWhenAddedAgain()
        {
            ScheduleInstanceChain theChain = NewChain();
            theChain.IsEnabled = true;
            // Interval 0 means the trigger has no further run after its first.
            List<ScheduleTriggerConstruct> theUpdates = AddDueTrigger(theChain, 0, out DateTime theStart);

            theChain.Poll();
            ScheduleTriggerConstruct theUpdate = Assert.Single(theUpdates);
            // The single update after the firing has the trigger disabled.
            Assert.False(theUpdate.Enabled);

            // The disabled construct is removed, added again and enabled by its instance id, and
            // the poll still leaves only the one update.
            theChain.Remove(theUpdate.InstanceID);
            theChain.AddConstruct(theUpdate);
            theChain.Enable(theUpdate.InstanceID, true);
            theChain.Poll();
            Assert.Single(theUpdates);
        }

        [Fact]
        public void TimeInsideAnExclusionPeriodIsExcluded()
        {
            DateTime theNow = DateTime.Now;
            // The exclusion window runs from one hour before now to one hour after.
            ScheduleExclusion theExclusion = ScheduleExclusion.FromExclusionPeriod(new ExclusionPeriod { StartDateTime = theNow.AddHours(-1), EndDateTime = theNow.AddHours(1) });

            // Now lies inside the window, so the time is excluded.
            Assert.True(ScheduleInstance.IsInsideExcludeSchedule(new DateTimeOffset(theNow), theExclusion, InfoManager.HolidayFile));
            // The window's end point itself is not inside; this call passes a DateTime, with the
            // holiday file in an array.
            Assert.False(ScheduleInstance.IsInsideExcludeSchedule(theNow.AddHours(1), theExclusion, new[] { InfoManager.HolidayFile }));
        }
    }
}
