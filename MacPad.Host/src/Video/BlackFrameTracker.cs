/*
 * Tracks runs of consecutive frame numbers passed to Observe, reporting the current run length and
 * whether the run began at frame zero. A gap starts a new run at one and clears the frame-zero
 * flag, while RestartWindow zeroes only the count.
 */
namespace MacPad.Host.Video;

/// <summary>
/// Counts suspect frames while their frame numbers form a contiguous run.
/// </summary>
internal sealed class BlackFrameTracker
{
    private const int NoPreviousFrame = -2;
    private const int FirstFrameNumber = 0;

    private int _lastFrameNumber = NoPreviousFrame;
    private int _consecutive;
    private bool _chainFromFirstFrame;

    public int Consecutive => _consecutive;

    public bool BlackSinceFirstFrame => _chainFromFirstFrame;

    public void Reset()
    {
        _lastFrameNumber = NoPreviousFrame;
        _consecutive = 0;
        _chainFromFirstFrame = false;
    }

    public int Observe(int frameNumber)
    {
        var continuesPrevious = frameNumber == _lastFrameNumber + 1;
        if (_lastFrameNumber == NoPreviousFrame)
            _chainFromFirstFrame = frameNumber == FirstFrameNumber;
        else if (!continuesPrevious)
            _chainFromFirstFrame = false;
        // For example, after frames 5 and 6 the count is 2, and observing 8 resets it to 1.
        _consecutive = continuesPrevious ? _consecutive + 1 : 1;
        _lastFrameNumber = frameNumber;
        return _consecutive;
    }

    /// <summary>Resets the consecutive-run count while keeping the frame-number chain.</summary>
    public void RestartWindow() => _consecutive = 0;
}
