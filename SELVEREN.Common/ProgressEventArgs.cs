/*
 * Carries a progress snapshot for event handlers: work done, total work, an optional status text
 * and a percentage worked out once in the constructor.
 */
using System;

namespace SELVEREN.Common
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(long current, long total)
            : this(current, total, string.Empty)
        {
        }

        public ProgressEventArgs(long current, long total, string status)
        {
            // CurrentWork is capped at total, and ProgressPercent below uses it, so 150 of 100
            // gives 100 percent.
            CurrentWork = (current > total) ? total : current;
            TotalWork = total;
            Status = status;
            // A zero or negative total would give NaN, infinity or a meaningless ratio, so the
            // percentage is set to 0; 5 of 0 caps current to 0 and reports 0.
            if (total <= 0)
            {
                this.ProgressPercent = 0;
            }
            else
            {
                // Computed in double precision, so 25 of 200 gives 12.5.
                this.ProgressPercent = (double)CurrentWork / total * 100;
            }
        }

        public long CurrentWork { get; private set; }

        public long TotalWork { get; private set; }

        public string Status { get; private set; }

        public double ProgressPercent { get; private set; }
    }
}
