/*
 * Collects lightweight diagnostics: it counts messages written to the trace output under a fixed
 * prefix, times code sections with numbered timers, measures managed-heap growth between two
 * calls, and keeps named running totals. StartTimer records the current clock ticks under a new
 * id, and EndTimer adds the elapsed ticks to AggregatedTicks and forgets that id. Memory tracking
 * keeps one baseline field, so start and end calls must be paired and not nested. Accumulators are
 * created on first use by name, and LogAccumulators prints them through Log, which also raises
 * Count.
 */
using AnalyticalVolumes.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AnalyticalVolumes
{
    public class MinStatistics : IStatistics
    {
        static readonly string AVHdr = "--- AV: ---";

        public long AggregatedTicks { get; private set; }
        public long AggregatedMemoryAllocated { get; private set; }

        public int Count { get; set; }  // number of log messages

        /// <summary>
        /// Holds only timers that have been started and not yet ended, keyed by the id StartTimer
        /// returned.
        /// </summary>
        private Dictionary<int, long> startTimes = new Dictionary<int, long>();  // map each timerId to its start time
        private int nextTimerId;                                                 // next available timer id

        public MinStatistics()
        {
            Count = 0;
        }
        public virtual void Log(string msg)
        {
            Count++;
            Trace.WriteLine(AVHdr + msg);
        }

        /// <summary>
        /// The id is pre-incremented, so the first timer is 1 and ids are never reused within one
        /// instance.
        /// </summary>
        public int StartTimer()
        {
            startTimes.Add(++nextTimerId, DateTime.Now.Ticks);
            return nextTimerId;
        }

        /// <summary>
        /// Indexing the dictionary throws KeyNotFoundException for an id that was never started or
        /// has already been ended.
        /// </summary>
        public long ElapsedTicks(int timerId)
        {
            return DateTime.Now.Ticks - startTimes[timerId];
        }

        /// <summary>
        /// Elapsed time is measured before the id is removed, so a second EndTimer on the same id
        /// throws instead of double-counting.
        /// </summary>
        public TimeSpan EndTimer(int timerId)
        {
            long elapsedTicks = ElapsedTicks(timerId);

            AggregatedTicks += elapsedTicks;

            TimeSpan ts = new TimeSpan(elapsedTicks);

            // remove from dictionary so no more "EndTimer" calls possible
            startTimes.Remove(timerId);

            return ts;
        }

        long memoryBeforeAllocation;

        /// <summary>
        /// The forced collection keeps earlier garbage out of the baseline; the end call does not
        /// collect, so its delta includes garbage created in between and can be negative if a
        /// collection ran.
        /// </summary>
        public void StartMemoryAllocationTracking()
        {
            GC.Collect();
            memoryBeforeAllocation = GC.GetTotalMemory(false);
        }

        public long EndMemoryAllocationTracking()
        {
            long memoryAfterAllocation = GC.GetTotalMemory(false);
            long memoryAllocationDelta = memoryAfterAllocation - memoryBeforeAllocation;

            AggregatedMemoryAllocated += memoryAllocationDelta;

            return memoryAllocationDelta;
        }

        public class Accumulator
        {
            public string Name;
            public Accumulator(string Name)
            {
                this.Name = Name;
                FormatString = "  {0} = {1}";
                Value = 0.0;
            }
            public override string ToString()
            {
                return string.Format(FormatString, Name, Value);
            }
            public string FormatString { get; set; }
            public double Value { get; set; }
        }

        List<Accumulator> _Accumulators = new List<Accumulator>();

        public List<Accumulator> Accumulators
        {
            get { return _Accumulators; }
        }

        /// <summary>
        /// Linear search by exact name; a name not yet seen gets a new accumulator starting at 0.0,
        /// appended so LogAccumulators prints in first-use order.
        /// </summary>
        public Accumulator GetAccumulator(string name)
        {
            int k;
            for (k = 0; k < _Accumulators.Count; k++)
            {
                if (_Accumulators[k].Name == name)
                {
                    return _Accumulators[k];
                }
            }
            Accumulator accum = new Accumulator(name);
            _Accumulators.Add(accum);
            return accum;
        }
        public void Accumulate(string AccumulatorName, double value)
        {
            Accumulator accum = GetAccumulator(AccumulatorName);
            accum.Value += value;
        }
        public void LogAccumulators()
        {
            foreach (Accumulator accum in Accumulators)
            {
                Log(accum.ToString());
            }
        }
    }
}
