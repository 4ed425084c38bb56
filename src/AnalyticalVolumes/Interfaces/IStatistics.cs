using System;

namespace AnalyticalVolumes.Interfaces
{
    public interface IStatistics
    {
        // Something to count.
        int Count { get; set; }

        // Log a message.
        void Log(string msg);

        // Timer functionality.

        int StartTimer();
        /// <summary>
        /// Takes the id returned by StartTimer to address that timer.
        /// </summary>
        long ElapsedTicks(int timerId);
        TimeSpan EndTimer(int timerId);
        long AggregatedTicks { get; }   // total number of ticks in all regions

        // We can also accumulate values (e.g. times) by name, 
        // and report on how many measurements went into them.

        void Accumulate(string AccumulatorName, double value);
        void LogAccumulators();

        long AggregatedMemoryAllocated { get; }

        /// <summary>
        /// Pair with EndMemoryAllocationTracking, which returns its result as a long.
        /// </summary>
        void StartMemoryAllocationTracking();

        long EndMemoryAllocationTracking();
    }
}
