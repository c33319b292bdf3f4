/*
 * Runs a one-second timer that raises TimePassed once when the wall clock enters a minute matching
 * one of the stored alert times. Times are compared by hour and minute only, with the date fixed
 * to 1/1/1, so each alert recurs daily. LastTime holds the last minute checked, so later ticks in
 * the same minute do nothing. The timer starts disabled, so the caller must enable it after adding
 * times and subscribing.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace ClockTimer_Namespace
{
    public delegate void TimePassedEventHandler(object sender, DateTime TheTime);

    public class ClockTimer : System.Timers.Timer
    {
        List<DateTime> TimeList; // of alert times 
        DateTime LastTime;

        public event TimePassedEventHandler TimePassed;

        public ClockTimer()
        {
            this.Interval = 1000;
            this.Enabled = false;
            TimeList = new List<DateTime>();
            this.Elapsed += CT_Tick;
            // Starts one minute behind the current one (at 10:00 it holds 10:59), so it never
            // equals the current minute and the first tick checks it.
            this.LastTime = new DateTime(1, 1, 1, DateTime.Now.Hour, DateTime.Now.AddMinutes(-1).Minute, 0);
        }

        public int GetCount()
        {
            return TimeList.Count;
        }
        public void AddTime(DateTime NewTime)
        {
            // Normalising to year 1 makes 14:30 on any date the same entry, so a time added twice
            // is stored once.
            if (TimeList.IndexOf(new DateTime(1, 1, 1, NewTime.Hour, NewTime.Minute, 0)) == -1)
            {
                TimeList.Add(new DateTime(1, 1, 1, NewTime.Hour, NewTime.Minute, 0));
                LastTime = DateTime.MaxValue; // never the current minute: the next tick looks at it again
            }
        }
        public void ClearTimes()
        {
            TimeList.Clear();
        }
        public void RemoveSpecificTime(DateTime OldTime)
        {
            // Removes every entry with the same hour and minute, whatever the date on OldTime.
            while (TimeList.IndexOf(new DateTime(1, 1, 1, OldTime.Hour, OldTime.Minute, 0)) > -1)
            {
                TimeList.RemoveAt(TimeList.IndexOf(new DateTime(1, 1, 1, OldTime.Hour, OldTime.Minute, 0)));
            }
        }

        private void CT_Tick(object sender, EventArgs e)
        {
            DateTime TimeNow = new DateTime(1, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, 0);

            // With a 1000 ms interval, about sixty ticks land in each minute, and only the first
            // one gets past this check.
            if (TimeNow.CompareTo(LastTime) != 0)
            {
                LastTime = TimeNow;
                int index;
                index = TimeList.IndexOf(TimeNow);
                if (index > -1) TimePassed(this, TimeList[index]);
            }
        }
    }
}
