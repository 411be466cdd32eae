/*
 * Holds the last three latency samples for one line code, with null marking a sample that has no
 * value, and derives a success count, a median and a latest-success flag from them. Instances
 * never change: Append and Unchanged return new readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GartaRio.Launcher
{
    internal sealed class LineReading
    {
        internal readonly string Code;
        internal readonly int Successful;
        internal readonly TimeSpan? Median;
        internal readonly bool Attempted;
        internal readonly bool LatestSucceeded;
        readonly TimeSpan?[] samples;

        /// <summary>
        /// Batch form: up to three completed times are padded with nulls to fill three slots; more
        /// than three makes the repeat count negative and throws.
        /// </summary>
        internal LineReading(string code, List<TimeSpan> completed)
            : this(code, completed.Select(t => (TimeSpan?)t)
                .Concat(Enumerable.Repeat<TimeSpan?>(null, 3 - completed.Count)).ToArray(),
                true, true)
        { }

        internal LineReading(string code, TimeSpan?[] samples, bool attempted, bool batch)
        {
            Code = code;
            this.samples = samples;
            Attempted = attempted;
            var values = samples.Where(t => t.HasValue).Select(t => t.Value).OrderBy(t => t).ToArray();
            Successful = values.Length;
            // A median needs at least two successes; index Successful/2 picks the middle of three
            // or the larger of two, for example 40 ms, null, 25 ms gives 40 ms.
            Median = Successful >= 2 ? (TimeSpan?)values[Successful / 2] : null;
            // A batch counts as succeeded when it produced a median, while an appended reading
            // looks only at the newest slot.
            LatestSucceeded = attempted && (batch ? Median.HasValue : samples[2].HasValue);
        }

        internal LineReading Append(TimeSpan? sample)
        {
            // Slides the window: the oldest sample is dropped and the new one goes last.
            return new LineReading(Code, new TimeSpan?[] { samples[1], samples[2], sample }, true, false);
        }

        internal LineReading Unchanged()
        {
            // Clears Attempted, which also forces LatestSucceeded to false; a reading that is
            // already unattempted is returned as is.
            return Attempted ? new LineReading(Code, samples, false, false) : this;
        }
    }
}
