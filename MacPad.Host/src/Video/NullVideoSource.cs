/*
 * Implements IVideoSource without producing frames or raising events. Start records the requested
 * size, and both Start and Stop advance a generation counter.
 */
using MacPad.Core;

namespace MacPad.Host.Video;

/// <summary>
/// Video source that produces no frames; Start and Stop only advance the
/// capture session generation.
/// </summary>
public sealed class NullVideoSource : IVideoSource
{
    public int Width { get; private set; } = 1920;
    public int Height { get; private set; } = 1080;
    private uint _captureSessionGeneration;
#pragma warning disable CS0067 // Events required by IVideoSource; this source raises none.
    public event Action<VideoCodec, byte[], byte[], byte[], uint, uint>? FormatChanged;
    public event Action<byte[], bool, ulong, uint, uint>? AccessUnit;
#pragma warning restore CS0067

    public uint Start(int width, int height, int fps, int kbps)
    {
        Width = width;
        Height = height;
        return AdvanceCaptureSession();
    }

    public void RequestKeyframe() {}
    public void SetBitrate(int kbps) {}
    public void Stop()
    {
        AdvanceCaptureSession();
    }

    public void Dispose() {}

    private uint AdvanceCaptureSession()
    {
        // The counter wraps without an overflow check and then skips zero, so it is never zero.
        // After uint.MaxValue the next value is 1.
        _captureSessionGeneration = unchecked(_captureSessionGeneration + 1);
        if (_captureSessionGeneration == 0)
            _captureSessionGeneration = 1;
        return _captureSessionGeneration;
    }
}
