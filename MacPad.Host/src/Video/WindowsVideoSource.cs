/*
 * Exposes the Windows capture and encode pipeline through the adaptive video source interface by
 * delegating every event, property and command to one FfmpegVideoSource, built with a probe cache
 * at its default path and the graphics adapter description from Monitors. Events use add and
 * remove accessors, so handlers attach directly to the pipeline's events and are raised by the
 * pipeline itself, not by this class. The class keeps no state of its own, so call order and
 * threading rules are those of the pipeline.
 */
using MacPad.Core;
using MacPad.Host.Native;

namespace MacPad.Host.Video;

public sealed class WindowsVideoSource : IAdaptiveVideoSource
{
    private readonly FfmpegVideoSource _pipeline = new(new FfmpegProbeCache(FfmpegProbeCache.DefaultPath, Monitors.DescribeGraphicsAdapters));

    public event Action<VideoCodec, byte[], byte[], byte[], uint, uint> FormatChanged
    {
        add => _pipeline.FormatChanged += value;
        remove => _pipeline.FormatChanged -= value;
    }

    public event Action<byte[], bool, ulong, uint, uint> AccessUnit
    {
        add => _pipeline.AccessUnit += value;
        remove => _pipeline.AccessUnit -= value;
    }

    public event Action ProbeCompleted
    {
        add => _pipeline.ProbeCompleted += value;
        remove => _pipeline.ProbeCompleted -= value;
    }

    public int Width => _pipeline.Width;
    public int Height => _pipeline.Height;

    public bool HardwareAccelerated => _pipeline.HardwareAccelerated;
    public bool GpuCaptureAvailable => _pipeline.GpuCaptureAvailable;
    public bool HevcAvailable => _pipeline.HevcAvailable;

    public bool IsRunningSoftwareEncoder => _pipeline.IsRunningSoftwareEncoder;
    public bool WaitingForDisplayRecovery => _pipeline.WaitingForDisplayRecovery;

    public string BackendDescription => _pipeline.BackendDescription;

    public int RestartCount => _pipeline.RestartCount;

    public bool CaptureDegraded => _pipeline.CaptureDegraded;

    public int MeasuredOutputKbps => _pipeline.MeasuredOutputKbps;
    public int AppliedFrameRate => _pipeline.AppliedFrameRate;
    public int AppliedBitrateKbps => _pipeline.AppliedBitrateKbps;
    public PeriodicKeyFrameSchedule AppliedKeyFrameSchedule => _pipeline.AppliedKeyFrameSchedule;

    /// <summary>
    /// The uint returned by the pipeline's Start is handed back to the caller unchanged.
    /// </summary>
    public uint Start(int width, int height, int fps, int kbps)
    {
        return _pipeline.Start(width, height, fps, kbps);
    }

    public void RequestKeyframe()
    {
        _pipeline.RequestKeyframe();
    }

    public void SetBitrate(int kbps)
    {
        _pipeline.SetBitrate(kbps);
    }

    public void Stop()
    {
        _pipeline.Stop();
    }

    public void RefreshProbe()
    {
        _pipeline.RefreshProbe();
    }

    public void SetLowLatencyGop(bool enabled)
    {
        _pipeline.SetLowLatencyGop(enabled);
    }

    public void SetFrameRate(int fps)
    {
        _pipeline.SetFrameRate(fps);
    }

    public void SetParityAssisted(bool enabled)
    {
        _pipeline.SetParityAssisted(enabled);
    }

    public void SetCaptureCursor(bool draw)
    {
        _pipeline.SetCaptureCursor(draw);
    }

    public void SetCapturePreference(CaptureBackendPreference preference)
    {
        _pipeline.SetCapturePreference(preference);
    }

    public void SetFixedExternalOutput(bool enabled)
    {
        _pipeline.SetFixedExternalOutput(enabled);
    }

    public void RestartForKeyframe(string reason)
    {
        _pipeline.RestartForKeyframe(reason);
    }

    /// <summary>
    /// Optional arguments default to 0 or -1 and are forwarded as given, so callers that omit them
    /// get whatever the pipeline does with those values.
    /// </summary>
    public void SetCaptureRegion(int x, int y, int width, int height, long monitorHandle = 0, int ddaAdapterIndex = -1, int ddaOutputIndex = -1, int displayRefreshHz = 0)
    {
        _pipeline.SetCaptureRegion(x, y, width, height, monitorHandle, ddaAdapterIndex, ddaOutputIndex, displayRefreshHz);
    }

    public void SetCaptureCrop(int x, int y, int width, int height)
    {
        _pipeline.SetCaptureCrop(x, y, width, height);
    }

    /// <summary>
    /// Disposing this wrapper disposes the pipeline it created, since the wrapper is that
    /// pipeline's only holder here.
    /// </summary>
    public void Dispose() => _pipeline.Dispose();
}
