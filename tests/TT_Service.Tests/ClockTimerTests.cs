/*
 * Checks that a ClockTimer raises TimePassed for a listed minute but not once that minute is
 * removed, and that a whole day of minutes lists without duplicates. The assembly attribute runs
 * every test one at a time, since Hosts changes process-wide state such as the event log variable.
 */
using System;
using System.Threading;
using ClockTimer_Namespace;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TT_Service.Tests
{
    public class ClockTimerTests
    {
        [Fact]
        public void TimePassedIsRaisedForAListedMinuteAndNotForOneRemoved()
        {
            while (DateTime.Now.Second > 55) Thread.Sleep(500);
            // The wait above keeps Now and the 2.5-second sleep inside one minute, so the listed
            // minute is still current while the clocks run.
            DateTime Now = DateTime.Now;
            using (ClockTimer Listed = new ClockTimer())
            using (ClockTimer Removed = new ClockTimer())
            {
                DateTime? ListedTime = null, RemovedTime = null;
                Listed.TimePassed += (sender, TheTime) => ListedTime = TheTime;
                Removed.TimePassed += (sender, TheTime) => RemovedTime = TheTime;
                Listed.AddTime(Now);
                Removed.AddTime(Now);
                Removed.RemoveSpecificTime(Now);
                Listed.Enabled = Removed.Enabled = true;
                Thread.Sleep(2500);
                // The reported time keeps only hour and minute on 0001-01-01: a listing made at
                // 14:37:20 comes back as 0001-01-01 14:37:00.
                Assert.Equal(new DateTime(1, 1, 1, Now.Hour, Now.Minute, 0), ListedTime);
                Assert.Null(RemovedTime);
            }
        }

        [Fact]
        public void EveryMinuteOfTheDayCanBeListedOnce()
        {
            // a send every 5 minutes lists 288 minutes: each AddTime once moved the last tick back a minute, past 0001-01-01
            using (ClockTimer Clock = new ClockTimer())
            {
                for (int Minute = 0; Minute < 1440; Minute++)
                {
                    Clock.AddTime(DateTime.Today.AddMinutes(Minute));
                }
                // Listing midnight a second time leaves the count at 1440, one per minute.
                Clock.AddTime(DateTime.Today);
                Assert.Equal(1440, Clock.GetCount());
            }
        }
    }
}
