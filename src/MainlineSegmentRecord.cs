namespace MapEnhancer
{
    public enum TrackFunctionalCategory
    {
        Unclassified,
        Mainline,
        PassengerStop,
        Interchange,
        Industry,
        MOWYardTrack,
        YardSwitchingTrack
    }

    /// <summary>
    /// Strongest first: AddConfirmedMainline replaces a record only when the new source compares
    /// lower. None is last, so any tier upgrades it.
    /// </summary>
    public enum MainlineClassificationSource
    {
        TimetableCorridor,
        CTCBlock,
        VerifiedFallback,
        None
    }

    /// <summary>
    /// How one track segment was classified, and by which tier.
    /// </summary>
    public sealed class MainlineSegmentRecord
    {
        public MainlineSegmentRecord(string segmentId, TrackFunctionalCategory category, MainlineClassificationSource source, string reason)
        {
            SegmentId = segmentId;
            Category = category;
            Source = source;
            Reason = reason;
        }

        public string SegmentId { get; }
        public TrackFunctionalCategory Category { get; }
        public MainlineClassificationSource Source { get; }
        public string Reason { get; }
    }
}
