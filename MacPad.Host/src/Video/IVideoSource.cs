using MacPad.Core;

namespace MacPad.Host.Video;

/// <summary>Produces the encoded desktop stream the session sends.</summary>
public interface IVideoSource : IDisposable
{
    /// <summary>Codec, VPS, SPS, PPS, format generation and capture-session generation.</summary>
    event Action<VideoCodec, byte[], byte[], byte[], uint, uint> FormatChanged;

    /// <summary>AVCC access unit, key frame, timestamp in ns, format generation and capture-session generation.</summary>
    event Action<byte[], bool, ulong, uint, uint> AccessUnit;

    /// <summary>Starts a capture session and returns its generation (0 when it did not start).</summary>
    uint Start(int width, int height, int fps, int kbps);

    void Stop();

    void RequestKeyframe();

    void SetBitrate(int kbps);
}

/// <summary>A video source whose capture and encoder the session tunes while it runs.</summary>
public interface IAdaptiveVideoSource : IVideoSource
{
    event Action ProbeCompleted;

    bool HardwareAccelerated { get; }
    bool GpuCaptureAvailable { get; }
    bool HevcAvailable { get; }
    bool IsRunningSoftwareEncoder { get; }
    bool WaitingForDisplayRecovery { get; }
    bool CaptureDegraded { get; }
    string BackendDescription { get; }
    int RestartCount { get; }
    int MeasuredOutputKbps { get; }
    int AppliedFrameRate { get; }
    int AppliedBitrateKbps { get; }
    PeriodicKeyFrameSchedule? AppliedKeyFrameSchedule { get; }

    void RefreshProbe();
    void SetLowLatencyGop(bool enabled);
    void SetFrameRate(int fps);
    void SetParityAssisted(bool enabled);
    void SetCaptureCursor(bool draw);
    void SetCapturePreference(CaptureBackendPreference preference);
    void SetFixedExternalOutput(bool enabled);
    void RestartForKeyframe(string reason);
    void SetCaptureRegion(int x, int y, int width, int height, long monitorHandle = 0, int ddaAdapterIndex = -1,
        int ddaOutputIndex = -1, int displayRefreshHz = 0);
    void SetCaptureCrop(int x, int y, int width, int height);
}
