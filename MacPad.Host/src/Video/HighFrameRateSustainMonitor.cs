namespace MacPad.Host.Video;

/// <summary>
/// Watches delivered frames while running at the high frame rate. When the
/// bitrate is bound yet the delivered cadence stays materially below target
/// for several reviews, it demotes and holds off the high rate for a period
/// that grows with each failure, up to a maximum.
/// </summary>
internal sealed class HighFrameRateSustainMonitor
{
    public const int WindowMs = 2000;
    public const double BitrateBoundShare = 0.85;
    public const double ShortfallShare = 0.75;
    public const int ShortfallReviewsToDemote = 3;
    public const long InitialHoldMs = 300_000;
    public const long MaximumHoldMs = 2_400_000;

    private readonly Queue<(long atMs, int bytes)> _frames = new();
    private int _shortfallReviews;
    private int _failures;
    private long _holdUntilTick;

    public int Failures => _failures;

    public void Reset()
    {
        _frames.Clear();
        _shortfallReviews = 0;
        _failures = 0;
        _holdUntilTick = 0;
    }

    public void NoteFrame(int bytes, long nowMs)
    {
        _frames.Enqueue((nowMs, bytes));
        Trim(nowMs);
    }

    public void NoteEncoderRestart()
    {
        _frames.Clear();
        _shortfallReviews = 0;
    }

    public bool AllowsHighFrameRate(long nowMs) => _holdUntilTick == 0 || nowMs >= _holdUntilTick;

    public long HoldRemainingMs(long nowMs) => Math.Max(0, _holdUntilTick - nowMs);

    public bool Review(long nowMs, int appliedFps, int appliedKbps)
    {
        Trim(nowMs);
        if (appliedFps < HighFrameRatePolicy.HighFps || !AllowsHighFrameRate(nowMs))
        {
            _shortfallReviews = 0;
            return false;
        }

        var frames = 0;
        long bytes = 0;
        foreach (var (_, value) in _frames)
        {
            frames++;
            bytes += value;
        }
        var measuredFps = frames * 1000d / WindowMs;
        var measuredKbps = bytes * 8d / WindowMs;
        var bound = appliedKbps > 0 && measuredKbps >= appliedKbps * BitrateBoundShare;
        var shortfall = bound && measuredFps < appliedFps * ShortfallShare;
        _shortfallReviews = shortfall ? _shortfallReviews + 1 : 0;
        if (_shortfallReviews < ShortfallReviewsToDemote)
            return false;

        _shortfallReviews = 0;
        _failures++;
        var hold = Math.Min(MaximumHoldMs, InitialHoldMs << Math.Min(_failures - 1, 3));
        _holdUntilTick = nowMs + hold;
        return true;
    }

    private void Trim(long nowMs)
    {
        while (_frames.Count > 0 && nowMs - _frames.Peek().atMs > WindowMs)
            _frames.Dequeue();
    }
}
