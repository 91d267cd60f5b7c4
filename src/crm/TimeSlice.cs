using System;

namespace crm
{
    /// <summary>
    /// A span of work: its start and how long it lasts.
    /// </summary>
    public class TimeSlice
    {
        public TimeSlice(DateTime start, TimeSpan duration)
        {
            Start = start;
            Duration = duration;
        }

        public DateTime Start { get; private set; }

        public TimeSpan Duration { get; private set; }
    }
}
