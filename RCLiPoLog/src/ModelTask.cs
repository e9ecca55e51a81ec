/*
 * Tracks a maintenance task that can fall due by date, by a count of flights or by accumulated
 * flight time. Each trigger is checked and reset on its own. A disabled trigger is marked by a
 * 1900 date, -1 remaining flights, or DueAfterTimeEnabled set to false. Flights feed the task
 * through DecrementRemainingFlights and AddFlightTime, and the Reset methods rearm or clear a
 * trigger after the task is done.
 */
using System;
using Newtonsoft.Json;

namespace RCLiPoLog
{
    public class ModelTask
    {
        public string text { get; set; }
        public int DueAfterFlights;
        public int RemainingFlights;
        public bool DueAfterRepeat;
        public DateTime DueDate;
        public int DateRepeatEveryDays;
        public bool DueAfterTimeEnabled;
        public TimeSpan DueAfterTime;
        public TimeSpan RepeatAfterTime;

		[JsonIgnore]
		public double fontsize { get; set; }

		[JsonIgnore]
		public string details
		{
			get
			{
				string s = string.Empty;
				if( DueDate.Year > 1900)
					s += Data.Translate("DueDate") + " " + DueDate.ToString("D") + ". ";

				if( RemainingFlights >= 0)
					s += string.Format(Data.Translate("DueInNFlights"), RemainingFlights) + ".";

				if ( DueAfterTimeEnabled)
					s += Data.Translate("After") + " " + Util.TimeSpanToString(DueAfterTime) + ".";

				return s;
			}
		}

		public ModelTask(string s)
        {
            text = s;
            DueDate = new DateTime(1900, 1, 1);
            RemainingFlights = -1;
            DueAfterFlights = 28;
            DueAfterTimeEnabled = false;
            DueAfterTime = new TimeSpan(10, 0, 0);
            RepeatAfterTime = new TimeSpan(10, 0, 0);
        }

        [JsonIgnore]
        public bool HasDueDateElapsed { get { return DueDate.Year > 1900 && DateTime.Now >= DueDate; } }
        public void ResetDueDate()
        {
            // The repeat is added to the old due date, not to today: due 1 March with 30 days
            // gives 31 March.
            if (DateRepeatEveryDays > 0)
                DueDate += new TimeSpan(DateRepeatEveryDays, 0, 0, 0);
            else
                DueDate = new DateTime(1900, 1, 1);
        }

        [JsonIgnore]
        public bool HasFlightCountElapsed { get { return RemainingFlights == 0; } }
        public void ResetRemainingFlights()
        {
            // A task not counting flights (-1) is left alone. A counting one goes back to
            // DueAfterFlights only when it repeats; otherwise it stops counting.
            if (RemainingFlights >= 0)
            {
                if (DueAfterRepeat)
                    RemainingFlights = DueAfterFlights;
                else
                    RemainingFlights = -1;
            }
        }
        public void DecrementRemainingFlights()
        {
            // Stops at 0, so the task stays due until it is reset.
            if (RemainingFlights > 0)
                RemainingFlights--;
        }

        [JsonIgnore]
        public bool HasFlightTimeElapsed { get { return DueAfterTimeEnabled && DueAfterTime <= new TimeSpan(0); } }
        public void ResetFlightTime()
        {
            if (DueAfterTime < new TimeSpan(0))
                DueAfterTime = new TimeSpan(0);

            if (DueAfterTimeEnabled)
            {
                // Rearms from RepeatAfterTime, back to 10 hours in the example above. A zero
                // repeat turns the time trigger off.
                if (RepeatAfterTime > new TimeSpan(0))
                    DueAfterTime = new TimeSpan(RepeatAfterTime.Ticks);
                else
                    DueAfterTimeEnabled = false;
            }
        }
        public void AddFlightTime(System.TimeSpan t)
        {
            if( DueAfterTimeEnabled)
                DueAfterTime -= t;
        }

    }
}
