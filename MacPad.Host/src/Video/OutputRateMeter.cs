namespace MacPad.Host.Video;

/// <summary>
/// Keeps recent output sizes for a few seconds and reports the bitrate over a window.
/// </summary>
internal sealed class OutputRateMeter
{
    private const int RetainMs = 4000;

    private readonly Queue<(long atMs, int bytes)> _samples = new();

    public void Reset() => _samples.Clear();

    public void Add(int bytes, long nowMs)
    {
        _samples.Enqueue((nowMs, bytes));
        Trim(nowMs);
    }

    public int KbpsOver(int windowMs, long nowMs)
    {
        Trim(nowMs);
        long bytes = 0;
        foreach (var (atMs, b) in _samples)
        {
            if (nowMs - atMs <= windowMs)
                bytes += b;
        }
        return (int)Math.Min(int.MaxValue, bytes * 8L / Math.Max(1, windowMs));
    }

    private void Trim(long nowMs)
    {
        while (_samples.Count > 0 && nowMs - _samples.Peek().atMs > RetainMs)
            _samples.Dequeue();
    }
}
