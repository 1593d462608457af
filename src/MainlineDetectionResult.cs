/*
 * A result container with no logic of its own: it groups string id sets, a string-keyed dictionary
 * of MainlineSegmentRecord values, integer counters, a flag and a summary string, all filled and
 * read by other code.
 */
using System;
using System.Collections.Generic;

namespace MapEnhancer
{
    public class MainlineDetectionResult
    {
        /// <summary>
        /// Ordinal comparison matches ids by exact characters, case-sensitive and
        /// culture-independent, so "A1" and "a1" are separate entries. Adding an id already present
        /// is ignored. The getter-only set keeps the same instance while its contents change.
        /// </summary>
        public HashSet<string> ConfirmedMainlineSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ConfirmedMainlineSwitchIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> CtcCandidateSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> MowYardSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> InterchangeSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> PassengerStopSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> YardSwitchingSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ExcludedMowYardSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ExcludedIndustrySegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> UnclassifiedSegmentIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys use the same ordinal matching as the sets. Add throws on a duplicate key, while the
        /// indexer overwrites it.
        /// </summary>
        public Dictionary<string, MainlineSegmentRecord> Provenance { get; } = new Dictionary<string, MainlineSegmentRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Counters start at zero until a caller sets them.
        /// </summary>
        public int TimetableStationPairCount { get; set; }
        public int TimetableStationPairSuccessCount { get; set; }
        public int TimetableSegmentsFound { get; set; }
        public int CtcBlocksScanned { get; set; }
        public int CtcCandidatesFound { get; set; }
        public int CtcConfirmedFound { get; set; }
        public int FallbackSegmentsFound { get; set; }
        public bool UsedCustomMapFallback { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string DiagnosticSummary { get; set; } = "";
    }
}
