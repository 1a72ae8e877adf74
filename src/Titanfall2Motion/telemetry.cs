namespace Titanfall2Motion
{
    /// <summary>What one mapping poll resolved to.</summary>
    internal enum FeedStatus
    {
        /// <summary>
        /// Set by the read loop whenever polling throws; this state and WrongAbi count as the game
        /// not being up.
        /// </summary>
        NoMapping,
        WrongAbi,
        Unstable,
        NotYetWritten,
        NoGame,
        Stale,
        TooOld,
        NoPlayer,
        NonFinite,
        Live,
    }

    /// <summary>One poll of the telemetry feed.</summary>
    internal struct Observation
    {
        /// <summary>
        /// Only Live means Frame holds a usable player state.
        /// </summary>
        public FeedStatus Status;
        public TelemetryFrame Frame;
        public bool NewSample;
        public bool Reset;
    }
}
