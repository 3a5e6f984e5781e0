namespace MacPad.Host.Video;

/// <summary>
/// Decides, per slice, whether a completed video frame may be sent on a
/// reliable control stream. Reliable transports deliver every frame, so they
/// never need the pacer's drop-until-keyframe queue caps. Instead an oversized
/// backlog is treated as an encoder failure: the tail of that frame is dropped
/// and the decoder is asked to resume at a fresh keyframe. Isolated from the
/// transport so it tests without a network.
/// </summary>
internal sealed class ReliableVideoFallbackPolicy
{
    /// <summary>
    /// Bound on unsent reliable video in the control connection's outbound
    /// channel. Once a new frame finds at least this much queued, it and every
    /// later non-key frame are dropped until the next keyframe.
    /// </summary>
    internal const long MaximumBacklogBytes = 256 * 1024;

    private uint? _generation;
    private uint? _frameId;
    private bool _sendCurrentFrame;
    private bool _waitingForKey;

    public long DroppedFrames { get; private set; }

    public bool ShouldSend(
        uint pacerGeneration,
        uint frameId,
        bool keyframe,
        bool supportsDatagrams,
        long reliableBacklogBytes)
    {
        if (_generation != pacerGeneration)
        {
            _generation = pacerGeneration;
            _frameId = null;
            _waitingForKey = false;
        }

        if (_frameId == frameId)
        {
            return _sendCurrentFrame;
        }

        _frameId = frameId;

        if (!supportsDatagrams && reliableBacklogBytes >= MaximumBacklogBytes)
        {
            _waitingForKey = true;
            _sendCurrentFrame = false;
        }
        else if (_waitingForKey && !keyframe)
        {
            _sendCurrentFrame = false;
        }
        else
        {
            _waitingForKey = false;
            _sendCurrentFrame = true;
        }

        if (!_sendCurrentFrame)
        {
            DroppedFrames++;
        }

        return _sendCurrentFrame;
    }
}
