namespace MacPad.Host.Video;

/// <summary>The clock the send pacer spaces batches by, in Stopwatch ticks.</summary>
internal interface IVideoSendPacerTiming
{
    long Timestamp { get; }

    long Frequency { get; }

    /// <summary>Blocks until <paramref name="deadline"/> or until <paramref name="wake"/> is signalled.</summary>
    void WaitUntil(AutoResetEvent wake, long deadline);
}
