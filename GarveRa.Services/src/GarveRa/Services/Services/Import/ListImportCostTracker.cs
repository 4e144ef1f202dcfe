using System.Collections.Concurrent;

namespace GarveRa.Services.Services.Import
{
    /// <summary>
    /// Accumulates phase durations and credits of list imports for one <see cref="ImportService"/> instance.
    /// </summary>
    public sealed class ListImportCostTracker
    {
        /// <summary>Credits booked for one lookup resolution phase.</summary>
        public const int LookupResolutionCredits = 1;

        private readonly ConcurrentDictionary<string, TimeSpan> _phaseDurations = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> _credits = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds the duration of a completed phase to its total.</summary>
        public void RecordPhaseComplete(string phase, TimeSpan elapsed) =>
            _phaseDurations.AddOrUpdate(phase, elapsed, (_, total) => total + elapsed);

        /// <summary>Adds credits to a phase's total.</summary>
        public void RecordCreditAllocation(string phase, int credits) =>
            _credits.AddOrUpdate(phase, credits, (_, total) => total + credits);
    }
}
