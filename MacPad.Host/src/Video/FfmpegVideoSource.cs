/*
 * Runs an external ffmpeg process that captures the desktop and encodes it as H.264 or HEVC, reads
 * the AVI stream it writes to stdout, splits it into NAL units and raises FormatChanged with
 * parameter sets and AccessUnit with AVCC-framed pictures. A background probe finds which capture
 * backends (Windows Graphics Capture, Desktop Duplication, GDI) and hardware encoders work. At
 * runtime, failures demote one pipeline step at a time, and timers later retry the GPU backends or
 * re-run the probe. All mutable state is guarded by _lifecycle. Every stop or pause bumps
 * _startEpoch, so stdout, stderr and timer work belonging to a superseded process is dropped.
 * Start must run before anything is produced, and bitrate or frame-rate changes are debounced into
 * one restart.
 */
using System.Diagnostics;
using MacPad.Core;
using MacPad.Host.Native;
using Timer = System.Threading.Timer;

namespace MacPad.Host.Video;

public sealed class FfmpegVideoSource : IAdaptiveVideoSource
{
    /// <summary>
    /// Uses an ffmpeg.exe that sits next to the application if there is one; otherwise returns the
    /// bare name and leaves lookup of that name to process start.
    /// </summary>
    static string ResolveFfmpeg()
    {
        string bundledPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        return File.Exists(bundledPath) ? bundledPath : "ffmpeg";
    }

    /// <summary>
    /// Read by every probe and every encoder launch when the process is created, so changing it
    /// affects only processes started afterwards.
    /// </summary>
    public static string FfmpegPath { get; set; } = ResolveFfmpeg();

    /// <summary>
    /// The probe walks this list in order and stops at the first encoder that can encode a short
    /// test clip. HEVC is tried before H.264, and within each codec NVENC, QSV, AMF and Media
    /// Foundation are tried in turn. EncoderProbeOrder can move the previously working encoder to
    /// the front.
    /// </summary>
    static readonly string[] HardwareEncoderCandidates =
    {
        "hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_mf",
        "h264_nvenc", "h264_qsv", "h264_amf", "h264_mf",
    };

    /// <summary>
    /// SnapTier rounds a request down to the largest tier that does not exceed it. For example,
    /// 4700 becomes 4500 and 12000 stays 12000. Anything below 1500, including the 800 floor used
    /// by the callers' clamp, snaps up to 1500.
    /// </summary>
    static readonly int[] KbpsTiers =
    {
        1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 5500, 6000, 6500, 8000, 9000, 12000,
    };

    /// <summary>
    /// Arguments are codec, VPS (empty for H.264), SPS, PPS, format generation and capture session
    /// generation. The handler is always invoked outside _lifecycle, after the epoch has been
    /// re-checked.
    /// </summary>
    public event Action<VideoCodec, byte[], byte[], byte[], uint, uint>? FormatChanged;
    /// <summary>
    /// Arguments are the AVCC-framed picture NALs, the keyframe flag, a host timestamp in
    /// nanoseconds taken when the publication is built, the current format generation and the
    /// capture session generation.
    /// </summary>
    public event Action<byte[], bool, ulong, uint, uint>? AccessUnit;
    /// <summary>
    /// Raised by the continuation of the current probe on every outcome, and also from the thread
    /// pool after a demotion or recovery. Subscribers re-read GpuCaptureAvailable,
    /// HardwareAccelerated and the related properties.
    /// </summary>
    public event Action? ProbeCompleted;

    /// <summary>
    /// Only stores the flag. BuildArgs reads it at the next process start to letterbox the content
    /// into the external display's fixed frame; no restart is triggered here.
    /// </summary>
    public void SetFixedExternalOutput(bool enabled)
    {
        lock (_lifecycle)
        {
            _fixedExternalOutput = enabled;
        }
    }

    public FfmpegVideoSource()
        : this(null)
    {
    }

    /// <summary>
    /// Encode size passed to Start. When fixed external output is on, BuildArgs uses the letterbox
    /// content size instead and pads it out.
    /// </summary>
    public int Width { get; private set; } = 1920;
    public int Height { get; private set; } = 1080;

    /// <summary>
    /// The one lock for process, timer, probe and capability state. Timer callbacks, stderr
    /// classification, packet handling and the public setters all take it, and event handlers run
    /// only after it is released.
    /// </summary>
    readonly object _lifecycle = new();

    /// <summary>
    /// Each timer records the _startEpoch it was armed for, with -1 meaning unarmed. A callback
    /// whose recorded epoch no longer equals _startEpoch returns without acting, because the
    /// process it was meant for is gone.
    /// </summary>
    int _restartArmedEpoch = -1;
    int _bitrateRestartArmedEpoch = -1;
    int _bitrateReviewArmedEpoch = -1;
    /// <summary>
    /// Accumulates the byte size of each emitted access unit. It is reset at every process start
    /// and read over OutputMeterWindowMs to decide whether a bitrate change needs a restart.
    /// </summary>
    readonly OutputRateMeter _outputMeter = new();
    /// <summary>
    /// Holds the last bitrate decision text so that the periodic "review" evaluations log only when
    /// the decision changes.
    /// </summary>
    string _lastBitrateDecisionLog = "";
    int _healthArmedEpoch = -1;
    /// <summary>
    /// The _captureTargetGeneration value the GPU retry timer was armed for, or -1 when no retry is
    /// pending. A region change bumps the target generation, which makes an older retry stale.
    /// </summary>
    long _captureRetryTargetGeneration = -1;

    /// <summary>
    /// These are requested values; the running process uses _appliedFps and _appliedKbps. DXGI
    /// indices of -1 mean unresolved, which keeps ddagrab out of backend selection.
    /// </summary>
    int _fps = 30, _kbps = 4000, _ddaAdapterIndex = -1, _ddaOutputIndex = -1;
    bool _captureCursor = true;
    readonly BlackFrameTracker _blackFrames = new();

    /// <summary>
    /// The backend the current (or last) process was started with. Demotion decisions and log lines
    /// use it rather than the backend the next start would pick.
    /// </summary>
    CaptureBackend _procCaptureBackend = CaptureBackend.Gdigrab;

    /// <summary>
    /// Incremented by StopProcessLocked and PauseUntilDisplayRecoveryLocked. Reader and stderr
    /// threads capture the value current at launch and compare against it before touching shared
    /// state.
    /// </summary>
    int _startEpoch;
    /// <summary>
    /// Bumped by Start, Stop and Dispose and never left at 0. It is returned from Start and
    /// attached to every published event, so consumers can discard output from an earlier capture
    /// request.
    /// </summary>
    uint _captureSessionGeneration;
    readonly Timer _restartTimer;
    readonly Timer _bitrateRestartTimer;
    readonly Timer _bitrateReviewTimer;
    long _procStartedTick;
    int _restartCount;
    readonly Timer _healthTimer;
    readonly Timer _sessionWatchTimer;
    uint _sessionWatchCaptureGeneration;
    readonly Timer _captureRetryTimer;
    long _captureTargetGeneration;
    int _captureRetryAttempt;
    /// <summary>
    /// 0 or 1, swapped atomically, so that a burst of capability changes queues at most one
    /// notification work item at a time.
    /// </summary>
    int _capabilityNotificationPending;
    Process? _proc;
    bool _disposed;
    bool _captureRequested;
    volatile bool _running;
    DateTime _procStartedUtc;
    /// <summary>
    /// Together with _consecutiveUnstableDeaths below, this drives the restart backoff and the
    /// decision to demote after repeated unexpected exits.
    /// </summary>
    DateTime _lastUnexpectedExitUtc;
    int _consecutiveUnstableDeaths;
    long _procAccessUnitCount;
    /// <summary>
    /// The demotion flags are volatile because public properties read them without taking the lock.
    /// Every write to them happens under _lifecycle.
    /// </summary>
    volatile bool _gfxCaptureBroken;
    volatile bool _gfxCaptureAbortsFfmpeg;
    volatile bool _ddagrabBroken;
    volatile bool _hardwareEncoderBroken;
    FfmpegStderrSignature _procStderrSignature;
    volatile bool _gpuScaleBroken;
    volatile bool _waitingForDisplayRecovery;
    bool _pausedForDisconnectedRdp;
    int _displayRecoveryAttempt;
    int _appliedFps;
    int _appliedKbps;
    int _appliedGopSeconds;
    /// <summary>
    /// Volatile because AppliedKeyFrameSchedule reads it without the lock. It is replaced whenever
    /// a process is started.
    /// </summary>
    volatile PeriodicKeyFrameSchedule? _appliedKeyFrameSchedule;
    /// <summary>
    /// The capture region in desktop pixels and the crop inside it. A crop with zero width or
    /// height means no crop.
    /// </summary>
    int _capX, _capY, _capW, _capH;
    int _cropX, _cropY, _cropW, _cropH;
    long _monitorHandle;
    int _displayRefreshHz;
    bool _parityAssisted;
    CaptureBackendPreference _capturePreference;
    bool _fixedExternalOutput;
    /// <summary>
    /// The parameter sets most recently seen in the stream, and the last set actually published.
    /// Comparing the two suppresses duplicate FormatChanged events while the encoder repeats
    /// headers in-band.
    /// </summary>
    byte[]? _vps, _sps, _pps;
    bool _procIsHevc;
    byte[]? _lastEmittedVps, _lastEmittedSps, _lastEmittedPps;
    /// <summary>
    /// Incremented each time a changed parameter set is published, so access units can be matched
    /// to the format they were encoded with.
    /// </summary>
    uint _formatGeneration;
    long _auCount;
    bool _firstBytesLogged;
    bool _aviResyncLogged;
    bool _blackSuspectReported;
    bool _blackSecureDesktopReported;
    bool _blackContentReported;
    bool _secureDesktopPollLogged;
    bool _procUsedHardwareEncoder;
    /// <summary>
    /// Always the newest probe. Completion handlers compare their task with this field by reference
    /// and ignore themselves once a newer probe has replaced them.
    /// </summary>
    volatile Task<Capabilities> _probeTask;
    bool _probeRefreshPending;
    bool _probeRefreshDeferredUntilFirstFrame;
    long _lastProbeCompletedTick;
    readonly FfmpegProbeCache? _probeCache;
    /// <summary>
    /// The last successfully completed probe result, or before that the plan loaded from the cache.
    /// It is the fallback while a newer probe is still running.
    /// </summary>
    volatile Capabilities? _lastGoodCaps;
    bool _lowLatencyGop;
    bool _procIsSoftware;
    bool _procUsedGpuScale;
    bool _procGfxUpdateIntervalUnavailable;
    bool _gfxCaptureSucceededForTarget;
    int _gfxNoAccessUnitRetryCount;

    /// <summary>
    /// Probe frames are scaled to this size, and a capture probe counts as GPU-scaling only if
    /// "512x288" appears in ffmpeg's output.
    /// </summary>
    const int ProbeScaleWidth = 512;
    const int ProbeScaleHeight = 288;
    const int SecureDesktopPollMs = 1000;
    /// <summary>
    /// Ten minutes. A refresh requested sooner than this after a complete, all-available probe is
    /// skipped as redundant.
    /// </summary>
    const int ProbeRefreshMinimumIntervalMs = 600000;
    /// <summary>
    /// Five seconds. A process that has produced no access unit by then is handed to OnHealthTimer.
    /// </summary>
    const int NoAccessUnitTimeoutMs = 5000;
    /// <summary>
    /// Decreases are debounced 600 ms and increases 4 s. Restarts are spaced at least 2.5 s apart
    /// for an unmeasured decrease, 10 s for a measured one and 60 s for an increase. The ratios
    /// below set the headroom and utilization tests in ComputeBitrateRestartDelayMs.
    /// </summary>
    const int BitrateDecreaseDebounceMs = 600;
    const int BitrateIncreaseDebounceMs = 4000;
    const int BitrateDecreaseMinimumRestartIntervalMs = 2500;
    const int BitrateDecreaseMeasuredMinimumIntervalMs = 10000;
    const int BitrateIncreaseMinimumRestartIntervalMs = 60000;
    const double BitrateDecreaseHeadroom = 1.1;
    const double BitrateIncreaseUtilization = 0.8;
    const double BitrateIncreaseMinimumRatio = 1.3;
    const double FrameRateRestartActivity = 0.5;
    const int OutputMeterWindowMs = 2000;
    const int BitrateReviewIntervalMs = 1000;
    /// <summary>
    /// Backoff for GPU retries and paused-capture restarts: 30 s, doubling per attempt, capped at 5
    /// minutes.
    /// </summary>
    const int CaptureRetryInitialDelayMs = 30000;
    const int CaptureRetryMaximumDelayMs = 300000;
    const int DisconnectedRdpPollMs = 2000;

    public FfmpegVideoSource(FfmpegProbeCache? probeCache)
    {
        _probeCache = probeCache;
        // All timers are created disarmed, with Infinite due time and period, and are only ever
        // armed one-shot through Change.
        _restartTimer = new Timer(OnRestartTimer, null, Timeout.Infinite, Timeout.Infinite);
        _bitrateRestartTimer = new Timer(OnBitrateRestartTimer, null, Timeout.Infinite, Timeout.Infinite);
        _bitrateReviewTimer = new Timer(OnBitrateReviewTimer, null, Timeout.Infinite, Timeout.Infinite);
        _healthTimer = new Timer(OnHealthTimer, null, Timeout.Infinite, Timeout.Infinite);
        _sessionWatchTimer = new Timer(OnSessionWatchTimer, null, Timeout.Infinite, Timeout.Infinite);
        _captureRetryTimer = new Timer(OnCaptureRetryTimer, null, Timeout.Infinite, Timeout.Infinite);
        // A cached plan lets the first Start pick a GPU backend and encoder before the slow probe
        // finishes. CurrentCaps falls back to _lastGoodCaps until then.
        FfmpegProbeCache.Entry? cached = probeCache?.TryLoad();
        if (cached is not null)
        {
            // Start with last time's worked-out plan; the real probe in the
            // background confirms or corrects it.
            _lastGoodCaps = new Capabilities(
                cached.HasGfxCapture, cached.HasDdagrab, cached.HwEncoder,
                cached.HasGfxCaptureScaling, cached.HasD3d11Scale);
            Session.Log.Line($"ffmpeg probe cache: gfxcapture={cached.HasGfxCapture} " +
                $"(gpu scaling={cached.HasGfxCaptureScaling}) " +
                $"ddagrab={cached.HasDdagrab} (scale_d3d11={cached.HasD3d11Scale}) " +
                $"hwEncoder={cached.HwEncoder ?? "none (libx264)"} saved={cached.SavedUtc:u}; verifying in the background");
            // The abort mark applies only if it was recorded for the same gfxcapture invocation
            // style, GfxCaptureInvocation. A mark for a different invocation leaves Windows
            // Graphics Capture available.
            if (string.Equals(cached.GfxCaptureAbortedWith, GfxCaptureInvocation, StringComparison.Ordinal))
            {
                // Persisted observation: this ffmpeg build's gfxcapture aborts
                // on every start (filter-graph assertion) — never start it here.
                _gfxCaptureAbortsFfmpeg = true;
                Session.Log.Line("ffmpeg probe cache: gfxcapture aborted this ffmpeg build before " +
                    "(filter-graph assertion); Windows Graphics Capture stays off, Desktop Duplication/GDI is used");
            }
        }
        // The cached encoder is passed as a hint so the probe tries it first, which usually
        // shortens the encoder loop to one successful run.
        string? encoderHint = cached?.HwEncoder;
        _probeTask = Task.Run(() => ProbeCapabilities(encoderHint));
        // At startup nothing has been demoted yet, so this completion only adopts, persists and
        // notifies; it does not try to recover demotions.
        WireProbeCompletion(_probeTask, recoverCaptureDemotions: false);
    }

    /// <summary>
    /// Probe completion work, identical for the startup probe and later validation
    /// refreshes: adopt and persist the result, recover capture capability from a
    /// verified Console/display when nothing is capturing, and apply a promotion
    /// (better backend or hardware encoder) the probe has now unlocked while capturing.
    /// </summary>
    void WireProbeCompletion(Task<Capabilities> task, bool recoverCaptureDemotions)
    {
        // The continuation runs on the default scheduler for success, fault and cancellation
        // alike. The local flags record what happened under the lock, and logging, file I/O and
        // the event are done after the lock is released.
        _ = task.ContinueWith(t =>
        {
            bool capabilitiesIncreased = false;
            bool requestWakeOnConsoleRecovery = false;
            bool restartForUnlockedPromotion = false;
            bool startedQueuedProbeRefresh = false;
            // Starts as true, so a failed or stale probe is never persisted. Only the success path
            // below can clear it.
            bool deferPersistence = true;
            if (t.IsCompletedSuccessfully)
            {
                lock (_lifecycle)
                {
                    // A newer probe has replaced this one, or the source is disposed. The result
                    // is dropped and ProbeCompleted is not raised for it.
                    if (_disposed || !ReferenceEquals(_probeTask, t))
                        return;
                    _lastGoodCaps = t.Result;
                    _lastProbeCompletedTick = Environment.TickCount64;
                    // Never persist a plan measured while a secure desktop or a
                    // disconnected RDP session is active.
                    deferPersistence = HeadlessDesktop.IsDisconnectedRemoteSession || HeadlessDesktop.IsSecureInputDesktopActive;
                    // Only refresh probes recover demotions, and never while the RDP session is
                    // disconnected, because a probe measured there cannot be trusted to clear a
                    // failure.
                    if (recoverCaptureDemotions && !HeadlessDesktop.IsDisconnectedRemoteSession)
                    {
                        if (_gfxCaptureBroken && t.Result.HasGfxCapture)
                        { _gfxCaptureBroken = false; capabilitiesIncreased = true; }
                        if (_ddagrabBroken && t.Result.HasDdagrab)
                        { _ddagrabBroken = false; capabilitiesIncreased = true; }
                        if (_hardwareEncoderBroken && t.Result.HwEncoder is not null)
                        { _hardwareEncoderBroken = false; capabilitiesIncreased = true; }
                        // GPU scaling is recovered only if the probe shows scaling for the backend
                        // that would now be chosen. For example, restored ddagrab scaling does not
                        // help while gfxcapture remains selected.
                        if (_gpuScaleBroken && GpuScaleSupported(t.Result, CurrentCaptureBackend(t.Result)))
                        { _gpuScaleBroken = false; capabilitiesIncreased = true; }
                        // With both GPU backends healthy again, the retry backoff resets and any
                        // pending retry is cancelled. Otherwise a running capture gets a retry
                        // scheduled.
                        if (!_gfxCaptureBroken && !_ddagrabBroken)
                        {
                            _captureRetryAttempt = 0;
                            CancelCaptureBackendRetryLocked();
                        }
                        else if (_captureRequested && _running)
                        {
                            ScheduleCaptureBackendRetryLocked("probe left one or more GPU backends unavailable");
                        }
                        // A capture paused for display recovery is woken immediately.
                        // OnRestartTimer then takes the RestartPausedPipeline path.
                        requestWakeOnConsoleRecovery = _captureRequested
                            && !_running
                            && _waitingForDisplayRecovery;
                        if (requestWakeOnConsoleRecovery)
                        {
                            // Capability recovered while capture was paused: restart now.
                            ArmRestartLocked(0);
                        }

                        // Compares backend ranks. For example, a process running on GDI (rank 0)
                        // when the probe now allows gfxcapture (rank 2) gives true and triggers a
                        // restart onto the better backend.
                        bool newPipelineAvailable =
                            CaptureBackendRank(CurrentCaptureBackend(t.Result))
                                > CaptureBackendRank(_procCaptureBackend);
                        // Counts only when the running process uses libx264 and a hardware encoder
                        // is now usable. Switching between hardware encoders never triggers this.
                        bool promotedEncoderAvailable =
                            !_procUsedHardwareEncoder && EffectiveEncoder(t.Result) is not null;
                        restartForUnlockedPromotion = _captureRequested
                            && _running
                            && (newPipelineAvailable || promotedEncoderAvailable);
                        if (restartForUnlockedPromotion)
                        {
                            _waitingForDisplayRecovery = false;
                            _pausedForDisconnectedRdp = false;
                            ArmRestartLocked(0);
                        }
                    }

                    // A refresh requested while this probe was running was queued. It is either
                    // dropped because this result already makes it redundant, or started now with
                    // demotion recovery enabled.
                    if (_probeRefreshPending)
                    {
                        _probeRefreshPending = false;
                        // A queued refresh right behind a complete, recent probe
                        // would only repeat it.
                        if (ShouldSkipProbeRefreshLocked(out _))
                        {
                            Session.Log.Line("capture probe refresh queued behind a complete probe; dropped as redundant");
                        }
                        else
                        {
                            StartProbeLocked(recoverPipelineDemotions: true);
                            startedQueuedProbeRefresh = true;
                        }
                    }
                }
            }
            else
            {
                // A refresh failing must not strand a queued refresh with no further
                // trigger until the next pipeline failure.
                lock (_lifecycle)
                {
                    if (_disposed || !ReferenceEquals(_probeTask, t))
                        return;
                    // A refresh queued behind the failed probe is started unconditionally, without
                    // the redundancy check, because the failed probe added no new evidence.
                    if (_probeRefreshPending)
                    {
                        _probeRefreshPending = false;
                        StartProbeLocked(recoverPipelineDemotions: true);
                        startedQueuedProbeRefresh = true;
                    }
                }
            }

            if (!deferPersistence)
            {
                // Outside the lock (file I/O): persist the verified result.
                var caps = t.Result;
                // Store receives the verified capability set. Its true result is used only to
                // decide whether to log.
                if (_probeCache?.Store(
                        caps.HasGfxCapture,
                        caps.HasDdagrab,
                        caps.HwEncoder,
                        caps.GfxCaptureScales,
                        caps.HasD3d11Scale) == true)
                    Session.Log.Line("ffmpeg probe result persisted for the next start");
            }

            if (capabilitiesIncreased)
                Session.Log.Line(
                    "capture probe recovered pipeline capability; host re-profile requested");
            if (requestWakeOnConsoleRecovery)
                Session.Log.Line(
                    "capture probe completed on an available desktop; paused capture wake requested");
            if (restartForUnlockedPromotion)
                Session.Log.Line(
                    "capture probe unlocked a better live pipeline; source restart requested");
            if (startedQueuedProbeRefresh)
                Session.Log.Line(
                    "capture probe refresh was queued behind an older probe; fresh probe started");

            // Raised for the current probe whether it succeeded or failed, so subscribers can
            // re-read the capability properties.
            ProbeCompleted?.Invoke();
        }, TaskScheduler.Default);
    }

    // Valid means the background probe finished — its answer may equal the
    // startup fallback guess (no hardware encoder found), which is fine: the
    // fallback only exists before the probe has answered once.
    Capabilities CurrentCaps
    {
        get
        {
            // Takes one read of the volatile field so the completion check and the Result read
            // refer to the same task.
            Task<Capabilities> probe = _probeTask;
            // With no completed probe and no cached plan, the fallback claims no GPU capture and
            // no encoder, which means GDI capture plus libx264.
            return probe.IsCompletedSuccessfully
                ? probe.Result
                : _lastGoodCaps ?? new Capabilities(false, false, null);
        }
    }

    /// <summary>
    /// Re-runs the ffmpeg capability probe in the background (GPU/driver/ffmpeg
    /// changed at runtime) and adopts the result for the next encoder start.
    /// </summary>
    public void RefreshProbe()
    {
        lock (_lifecycle)
        {
            if (_disposed)
                return;
            RefreshProbeLocked();
        }
    }

    /// <summary>
    /// Caller holds _lifecycle. A running probe only queues the request, a recent complete result
    /// skips it, and a process that has not yet produced its first frame defers it. Only otherwise
    /// is a new probe started.
    /// </summary>
    void RefreshProbeLocked()
    {
        if (!_probeTask.IsCompleted)
        {
            _probeRefreshPending = true;
            return;
        }
        // Adopts the finished result first, so the skip decision below judges the newest
        // measurement.
        if (_probeTask.IsCompletedSuccessfully)
            _lastGoodCaps = _probeTask.Result;
        if (ShouldSkipProbeRefreshLocked(out string skipWhy))
        {
            // A complete probe measured moments ago already found every GPU
            // pipeline the hardware supports and no pipeline demotion was
            // recorded since.
            Session.Log.Line($"capture probe refresh skipped: {skipWhy}");
            return;
        }
        // Running ffmpeg probes beside a capture that has not produced a frame yet would compete
        // with it. The refresh resumes from CreateAccessUnitPublicationLocked on the first frame,
        // or from Stop.
        if (_running && _procAccessUnitCount == 0)
        {
            if (!_probeRefreshDeferredUntilFirstFrame)
                Session.Log.Line(
                    "capture probe refresh deferred until the first picture is out");
            _probeRefreshDeferredUntilFirstFrame = true;
            return;
        }
        _probeRefreshDeferredUntilFirstFrame = false;
        StartProbeLocked(recoverPipelineDemotions: true);
    }

    bool ShouldSkipProbeRefreshLocked(out string why)
    {
        // A last-completed tick of 0 means no probe has completed, which is passed as
        // long.MaxValue so the age test never skips.
        return ShouldSkipProbeRefresh(
            _lastGoodCaps,
            _gfxCaptureBroken || _ddagrabBroken || _hardwareEncoderBroken || _gpuScaleBroken,
            _lastProbeCompletedTick == 0
                ? long.MaxValue
                : Environment.TickCount64 - _lastProbeCompletedTick,
            out why);
    }

    /// <summary>
    /// Example: a result with gfxcapture, ddagrab and an encoder, no demotion, 120000 ms old
    /// returns true with "last probe 120s ago found every backend available". At 600000 ms or more,
    /// or with any demotion, it returns false and the probe runs.
    /// </summary>
    internal static bool ShouldSkipProbeRefresh(
        Capabilities? lastGood,
        bool anyPipelineDemotion,
        long millisecondsSinceLastProbe,
        out string why)
    {
        why = "";
        if (lastGood is null || anyPipelineDemotion)
            return false;
        // Only a complete all-available result counts as evidence: a partial
        // result (missing GPU capture or hardware encoder) could be a transient
        // false negative, and re-running the probe is the repair for those.
        if (!lastGood.HasGfxCapture || !lastGood.HasDdagrab || lastGood.HwEncoder is null)
            return false;
        if (millisecondsSinceLastProbe >= ProbeRefreshMinimumIntervalMs)
            return false;
        why = $"last probe {millisecondsSinceLastProbe / 1000}s ago found every backend available";
        return true;
    }

    /// <summary>
    /// Caller holds _lifecycle. The new task is stored in _probeTask before its continuation is
    /// wired, so the older probe's continuation already sees the mismatch and drops its result.
    /// </summary>
    void StartProbeLocked(bool recoverPipelineDemotions)
    {
        string? encoderHint = _lastGoodCaps?.HwEncoder;
        Task<Capabilities> task = Task.Run(() => ProbeCapabilities(encoderHint));
        _probeTask = task;
        WireProbeCompletion(task, recoverPipelineDemotions);
    }

    /// <summary>
    /// True when GPU encoding will be used on the next encoder start.
    /// </summary>
    public bool HardwareAccelerated => CurrentCaps.HwEncoder is not null && !_hardwareEncoderBroken;
    /// <summary>
    /// True if at least one GPU backend is usable by capability flags alone. Backend selection
    /// additionally needs a monitor handle or DXGI indices, which this property does not check.
    /// </summary>
    public bool GpuCaptureAvailable =>
        (CurrentCaps.HasGfxCapture && !_gfxCaptureBroken && !_gfxCaptureAbortsFfmpeg)
        || (CurrentCaps.HasDdagrab && !_ddagrabBroken);
    /// <summary>
    /// True only when the probed encoder's name starts with "hevc" and the hardware encoder has not
    /// been demoted.
    /// </summary>
    public bool HevcAvailable
    {
        get
        {
            if (_hardwareEncoderBroken) return false;
            return CurrentCaps.HwEncoder?.StartsWith("hevc", StringComparison.Ordinal) == true;
        }
    }
    /// <summary>
    /// Describes the running process, set at launch; GpuCaptureAvailable and HardwareAccelerated
    /// describe the next start instead.
    /// </summary>
    public bool IsRunningSoftwareEncoder
    {
        get { lock (_lifecycle) { return _procIsSoftware; } }
    }

    public bool WaitingForDisplayRecovery => _waitingForDisplayRecovery;

    /// <summary>
    /// Reports only backend and encoder demotions. A GPU scaling demotion, or gfxcapture being off
    /// for this ffmpeg build, does not count as degraded.
    /// </summary>
    public bool CaptureDegraded => _gfxCaptureBroken || _ddagrabBroken || _hardwareEncoderBroken;

    /// <summary>
    /// Describes the pipeline the next start would choose from the current capabilities and flags,
    /// which may differ from the running process until it restarts.
    /// </summary>
    public string BackendDescription
    {
        get
        {
            Capabilities caps = CurrentCaps;
            CaptureBackend backend = CurrentCaptureBackend(caps);
            string capture = backend switch
            {
                CaptureBackend.GfxCapture => "Windows Graphics Capture (HMONITOR"
                    + (GpuScaleAvailable(caps, backend) ? ", GPU scaling" : "") + ")",
                CaptureBackend.Ddagrab => $"DXGI Desktop Duplication ({_ddaAdapterIndex}/{_ddaOutputIndex}"
                    + (GpuScaleAvailable(caps, backend) ? ", GPU scaling" : "") + ")",
                _ => "GDI fallback",
            };
            string? effective = EffectiveEncoder(caps);
            string encoder = effective switch
            {
                "hevc_mf" or "h264_mf" => $"Media Foundation ({effective})",
                null => "libx264 fallback",
                _ => effective,
            };
            return capture + " + " + encoder;
        }
    }

    /// <summary>
    /// Stored only; it takes effect through PeriodicKeyFrameSeconds at the next process start.
    /// </summary>
    public void SetLowLatencyGop(bool on)
    {
        lock (_lifecycle) _lowLatencyGop = on;
    }

    public void SetParityAssisted(bool enabled)
    {
        lock (_lifecycle) _parityAssisted = enabled;
    }

    /// <summary>
    /// Changing cursor drawing restarts a running process at once, because the flag is part of the
    /// capture arguments.
    /// </summary>
    public void SetCaptureCursor(bool draw)
    {
        lock (_lifecycle)
        {
            if (_captureCursor == draw)
                return;
            _captureCursor = draw;
            if (_running)
                StartProcessLocked();
        }
    }

    /// <summary>
    /// Restarts only if the backend that would be chosen differs from the running one. For example,
    /// preferring GDI while already on GDI changes nothing.
    /// </summary>
    public void SetCapturePreference(CaptureBackendPreference preference)
    {
        lock (_lifecycle)
        {
            if (_capturePreference == preference)
                return;
            _capturePreference = preference;
            Session.Log.Line($"capture preference={preference}");
            if (_running && CurrentCaptureBackend(CurrentCaps) != _procCaptureBackend)
                StartProcessLocked();
        }
    }

    /// <summary>
    /// Relies on a fresh encoder process, whose stream begins with a key frame. It is ignored when
    /// nothing is running.
    /// </summary>
    public void RestartForKeyframe(string reason)
    {
        lock (_lifecycle)
        {
            if (!_running || _disposed)
                return;
            Session.Log.Line("encoder restart for a key frame: " + reason);
            StartProcessLocked();
        }
    }

    /// <summary>
    /// Counts only starts that replaced an existing process, so the first start of a session adds
    /// nothing.
    /// </summary>
    public int RestartCount { get { lock (_lifecycle) return _restartCount; } }

    /// <summary>
    /// Average over the last two seconds. It is meaningful only after a process has run that long,
    /// because the meter is reset at every start.
    /// </summary>
    public int MeasuredOutputKbps
    {
        get
        {
            lock (_lifecycle)
                return _outputMeter.KbpsOver(OutputMeterWindowMs, Environment.TickCount64);
        }
    }

    /// <summary>
    /// Returns 0 when no process is running, so callers can tell the requested rate from the one
    /// actually in effect.
    /// </summary>
    public int AppliedFrameRate
    {
        get { lock (_lifecycle) return _running ? _appliedFps : 0; }
    }

    public int AppliedBitrateKbps
    {
        get { lock (_lifecycle) return _running ? _appliedKbps : 0; }
    }

    /// <summary>
    /// Read without the lock, relying on the volatile fields. It can therefore briefly return the
    /// previous schedule during a restart.
    /// </summary>
    public PeriodicKeyFrameSchedule? AppliedKeyFrameSchedule
    {
        get
        {
            if (!_running)
                return null;
            return _appliedKeyFrameSchedule;
        }
    }

    Capabilities CapsNowOrFallback() => CurrentCaps;

    /// <summary>
    /// Preferred encoder first, the rest in candidate order.
    /// </summary>
    internal static string[] EncoderProbeOrder(string? preferredEncoder)
    {
        if (preferredEncoder is null || Array.IndexOf(HardwareEncoderCandidates, preferredEncoder) < 0)
            return HardwareEncoderCandidates;
        string[] ordered = new string[HardwareEncoderCandidates.Length];
        ordered[0] = preferredEncoder;
        int write = 1;
        foreach (string candidate in HardwareEncoderCandidates)
            if (candidate != preferredEncoder)
                ordered[write++] = candidate;
        return ordered;
    }

    /// <summary>
    /// Runs up to four capture probes, then encoder probes in order until one succeeds, all
    /// sequentially and each bounded by RunProbe's 15 s timeout. The result separates "backend
    /// works" from "backend works with GPU scaling".
    /// </summary>
    static Capabilities ProbeCapabilities(string? preferredEncoder)
    {
        // Info level is needed here because the scaled frame size must appear in the output for
        // ProbeOutputShowsScaledFrames. The fallback probes use error level and rely on the exit
        // code.
        const string loud = "-hide_banner -loglevel info ";
        bool gfx = RunProbe(loud +
            GfxCaptureInput("gfxcapture=monitor_idx=0:capture_cursor=1:display_border=0:max_framerate=5" +
                $":width={ProbeScaleWidth}:height={ProbeScaleHeight}:resize_mode=scale") +
            "-filter_complex [0:v]hwdownload,format=bgra -frames:v 1 -f null -", out string gfxOut)
            // Never trust an exit code proof alone: a lavfi console can exit 0 with
            // no produced output when none of the filters at all are understood.
            && ProbeOutputShowsScaledFrames(gfxOut);
        // Without GPU scaling, a bare capture still proves gfxcapture itself
        // works; GPU scaling is optional, not required.
        bool gfxAny = gfx || RunProbe("-hide_banner -loglevel error " +
            GfxCaptureInput("gfxcapture=monitor_idx=0:capture_cursor=1:display_border=0:max_framerate=5") +
            "-filter_complex [0:v]hwdownload,format=bgra -frames:v 1 -f null -", out _);
        // Scaling proof for Desktop Duplication: one frame through scale_d3d11 to NV12 at the
        // probe size, downloaded to system memory.
        bool dda = RunProbe("-hide_banner -loglevel info "
            + "-filter_complex ddagrab=output_idx=0:framerate=5,"
            + $"scale_d3d11=width={ProbeScaleWidth}:height={ProbeScaleHeight}:format=nv12,"
            + "hwdownload,format=nv12 -frames:v 1 -f null -", out string ddaOut)
            && ProbeOutputShowsScaledFrames(ddaOut);
        // A bare ddagrab frame downloaded as BGRA proves the backend without GPU scaling. It is
        // run only when the scaled probe failed.
        bool ddaAny = dda || RunProbe("-hide_banner -loglevel error "
            + "-filter_complex ddagrab=output_idx=0:framerate=5,hwdownload,format=bgra "
            + "-frames:v 1 -f null -", out _);

        string? enc = null;
        foreach (string candidate in EncoderProbeOrder(preferredEncoder))
        {
            // Media Foundation encoders are probed with NV12 input and the same hardware,
            // display-remoting and CBR options that EncoderArguments uses, so a passing probe
            // means the real launch options work.
            string mf = candidate.EndsWith("_mf", StringComparison.Ordinal)
                ? "-pix_fmt nv12 -hw_encoding 1 -scenario display_remoting "
                  + "-rate_control cbr -b:v 1000k -maxrate 1000k -bufsize 500k -g 10 -bf 0 "
                : "";
            // Encodes three frames of a 256x256 black test source. Exit code 0 alone counts as
            // success for encoders.
            if (RunProbe("-hide_banner -loglevel error -f lavfi -i color=black:s=256x256:r=10 "
                + $"-frames:v 3 -c:v {candidate} {mf}-f null -", out string _))
            {
                enc = candidate;
                break;
            }
        }

        Session.Log.Line($"ffmpeg probe: gfxcapture={gfxAny} (gpu scaling={gfx}) " +
            $"ddagrab={ddaAny} (scale_d3d11={dda}) hwEncoder={enc ?? "none (libx264)"}");
        // gfxAny and ddaAny say the backend works at all; gfx and dda say GPU scaling works, and
        // fill the optional scaling fields of the record.
        return new Capabilities(gfxAny, ddaAny, enc, gfx, dda);
    }

    /// <summary>
    /// Scaling proof for a probe whose process exited 0: only real pipeline
    /// output — never command echo — counts (a lavfi console can exit 0 with
    /// no produced output when a filter is not understood).
    /// </summary>
    internal static bool ProbeOutputShowsScaledFrames(string output)
        => output.Contains($"{ProbeScaleWidth}x{ProbeScaleHeight}", StringComparison.Ordinal);

    /// <summary>
    /// Returns false on launch failure, timeout or any exception. On success the output is stdout
    /// followed by stderr and the result is whether the exit code is 0.
    /// </summary>
    static bool RunProbe(string args, out string output)
    {
        output = "";
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = FfmpegPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (p is null)
                return false;
            // Both streams are drained asynchronously before waiting. Otherwise a full pipe could
            // block ffmpeg so that it never exits within the timeout.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            // After 15 s the whole process tree is killed and briefly awaited, and the probe
            // counts as failed.
            if (!p.WaitForExit(15000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                try { p.WaitForExit(1000); } catch { }
                return false;
            }
            output = outTask.Result + errTask.Result;
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Begins a new capture session. Returns its generation, which every later FormatChanged and
    /// AccessUnit event carries.
    /// </summary>
    public uint Start(int width, int height, int fps, int kbps)
    {
        lock (_lifecycle)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A new session generation lets consumers reject events still in flight from the
            // previous capture request.
            AdvanceCaptureSessionLocked();
            _captureRequested = true;
            _displayRecoveryAttempt = 0;
            Width = width;
            Height = height;
            _fps = fps;
            // Example: 20000 is clamped to 12000 and stays 12000; 3200 snaps to 3000; 500 is
            // clamped to 800, which snaps to 1500.
            _kbps = SnapTier(Math.Clamp(kbps, 800, 12000));
            StartProcessLocked();
            // The session watch polls every two seconds for as long as capture is requested, even
            // while no process runs.
            ArmSessionWatchLocked();
            // A demotion left over from an earlier session gets a GPU retry scheduled right away
            // instead of waiting for the next failure.
            if (_gfxCaptureBroken || _ddagrabBroken)
                ScheduleCaptureBackendRetryLocked("capture started with a demoted GPU backend");
            return _captureSessionGeneration;
        }
    }

    /// <summary>
    /// Ends the capture request: no timer may restart the process afterwards, because
    /// StopProcessLocked bumps the epoch and the request flag is cleared.
    /// </summary>
    public void Stop()
    {
        lock (_lifecycle)
        {
            if (_disposed)
                return;
            AdvanceCaptureSessionLocked();
            _captureRequested = false;
            _displayRecoveryAttempt = 0;
            CancelSessionWatchLocked();
            CancelCaptureBackendRetryLocked();
            StopProcessLocked();
            // The deferred refresh was waiting for a first frame that will no longer come, so it
            // is run now.
            if (_probeRefreshDeferredUntilFirstFrame)
            {
                // No further frame will arrive to trigger the deferred refresh.
                _probeRefreshDeferredUntilFirstFrame = false;
                RefreshProbeLocked();
            }
        }
    }

    /// <summary>
    /// Idempotent. Everything Stop does is done under the lock, and the timers are then disposed
    /// outside it.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycle)
        {
            if (_disposed)
                return;
            _disposed = true;
            AdvanceCaptureSessionLocked();
            _captureRequested = false;
            _displayRecoveryAttempt = 0;
            CancelSessionWatchLocked();
            CancelCaptureBackendRetryLocked();
            StopProcessLocked();
        }
        // Dispose timers outside _lifecycle: TimerQueueTimer.Dispose takes the
        // global timer-queue lock, which a firing callback may be waiting on
        // (callbacks take _lifecycle), deadlocking under contention.
        _restartTimer.Dispose();
        _bitrateRestartTimer.Dispose();
        _bitrateReviewTimer.Dispose();
        _healthTimer.Dispose();
        _sessionWatchTimer.Dispose();
        _captureRetryTimer.Dispose();
    }

    /// <summary>
    /// Parameters identical to the current ones make this a no-op. Any change gives a new target
    /// generation, clears GPU demotions, and restarts a running process on the new target.
    /// </summary>
    public void SetCaptureRegion(int x, int y, int width, int height,
        long monitorHandle = 0, int ddaAdapterIndex = -1, int ddaOutputIndex = -1,
        int displayRefreshHz = 0)
    {
        lock (_lifecycle)
        {
            if (x == _capX && y == _capY && width == _capW && height == _capH
                && monitorHandle == _monitorHandle
                && ddaAdapterIndex == _ddaAdapterIndex && ddaOutputIndex == _ddaOutputIndex
                && displayRefreshHz == _displayRefreshHz)
                return;
            _capX = x;
            _capY = y;
            _capW = width;
            _capH = height;
            _monitorHandle = monitorHandle;
            _ddaAdapterIndex = ddaAdapterIndex;
            _ddaOutputIndex = ddaOutputIndex;
            _displayRefreshHz = displayRefreshHz;
            // Bumping the generation makes a GPU retry that was armed for the old target ignore
            // itself when it fires.
            _captureTargetGeneration++;
            ResetCaptureFailureDemotionsLocked();
            if (_running)
                StartProcessLocked();
        }
    }

    /// <summary>
    /// Region of a captured panel (video pixels of the adapter panel) that is
    /// this session's desktop. Cropped on the GPU before scaling where the
    /// backend supports it; cleared to the whole capture region with zero
    /// width/height. The rect aspect becomes the encoded video format, so the
    /// viewer must Fit/pillarbox exactly as for a non-16:9 external display.
    /// </summary>
    public void SetCaptureCrop(int x, int y, int width, int height)
    {
        // Does nothing when the crop is unchanged; otherwise a running process is restarted so the
        // new crop becomes part of its filter graph.
        lock (_lifecycle)
        {
            if (x == _cropX && y == _cropY && width == _cropW && height == _cropH)
                return;
            _cropX = x;
            _cropY = y;
            _cropW = width;
            _cropH = height;
            Session.Log.Line(width > 0 && height > 0
                ? $"capture crop={width}x{height}@{x},{y}"
                : "capture crop cleared");
            if (_running)
                StartProcessLocked();
        }
    }

    /// <summary>
    /// A new capture target may fix GPU capture paths that failed on the previous
    /// target (console session switch, crop to another monitor), so the GPU
    /// backend demotions recorded for the old target are cleared.
    /// </summary>
    void ResetCaptureFailureDemotionsLocked()
    {
        // The hardware encoder demotion and the gfxcapture abort mark are left in place, because
        // neither depends on which monitor is captured.
        bool wasDegraded = _gfxCaptureBroken || _ddagrabBroken || _gpuScaleBroken;
        _gfxCaptureBroken = false;
        _ddagrabBroken = false;
        _gpuScaleBroken = false;
        _gfxCaptureSucceededForTarget = false;
        _gfxNoAccessUnitRetryCount = 0;
        _captureRetryAttempt = 0;
        CancelCaptureBackendRetryLocked();
        if (wasDegraded)
        {
            Session.Log.Line("capture target changed; GPU backend demotions cleared");
            QueueCapabilitiesChangedNotificationLocked();
        }
    }

    // Client encoder ceilings
    internal static int SnapTier(int kbps)
    {
        // Scans every tier and keeps the last one that is not above the request. Because the tiers
        // are ascending, that is the largest fitting tier.
        int snapped = KbpsTiers[0];
        foreach (int t in KbpsTiers)
            if (t <= kbps) snapped = t;
        return snapped;
    }

    /// <summary>
    /// Only the requested value changes here. Whether and when the running encoder restarts is
    /// decided by EvaluateBitrateRestartLocked, so a stream of hints can settle without restarts.
    /// </summary>
    public void SetBitrate(int kbps)
    {
        lock (_lifecycle)
        {
            int clamped = SnapTier(Math.Clamp(kbps, 800, 12000));
            if (clamped == _kbps)
                return;
            _kbps = clamped;
            if (!_running)
            {
                Session.Log.Line($"bitrate requested={clamped}kbps applied=none (next capture start)");
                return;
            }
            // "hint" never matches "review", so each hint's decision is always logged.
            EvaluateBitrateRestartLocked("hint");
        }
    }

    /// <summary>
    /// A new frame-rate ceiling must reach the encoder too: capture rate
    /// and GOP are built from the start-time rate. The same debounce / min-interval /
    /// measured-output policy as a bitrate change applies.
    /// </summary>
    public void SetFrameRate(int fps)
    {
        lock (_lifecycle)
        {
            // Rates outside 1 to 240 are clamped. An unchanged rate returns without re-evaluating.
            int clamped = Math.Clamp(fps, 1, 240);
            if (clamped == _fps)
                return;
            _fps = clamped;
            if (!_running)
            {
                Session.Log.Line($"frame rate requested={clamped}fps applied=none (next capture start)");
                return;
            }
            EvaluateBitrateRestartLocked("frame rate");
        }
    }

    /// <summary>
    /// Evaluates whether the running encoder should restart to reach the requested
    /// bitrate: a differing request is always debounced (see <see cref="BitrateDecreaseDebounceMs"/>
    /// and <see cref="BitrateIncreaseDebounceMs"/>), a request equal to the applied one cancels any
    /// pending change, and a request that needs no restart yet is reviewed again periodically.
    /// Caller holds <c>_lifecycle</c>.
    /// </summary>
    void EvaluateBitrateRestartLocked(string reason)
    {
        // Caller holds _lifecycle. A bitrate or frame-rate difference is turned into either one
        // debounced restart or a one-second review cycle.
        if (!_running)
            return;
        bool frameRateChanged = _fps != _appliedFps;
        // The request matches what is running again, so a pending restart or review is cancelled.
        if (_kbps == _appliedKbps && !frameRateChanged)
        {
            CancelBitrateTimersLocked();
            return;
        }

        long now = Environment.TickCount64;
        long sinceRestart = Math.Max(0, now - _procStartedTick);
        int measuredOutputKbps = _outputMeter.KbpsOver(OutputMeterWindowMs, now);
        // Output counts as measured only after a full two-second window since the start and at
        // least one access unit. Before that, the meter would understate the real bitrate.
        bool measuredValid = sinceRestart >= OutputMeterWindowMs && _procAccessUnitCount > 0;

        // Example: applied 6000, requested 4000, measured 5000, 3000 ms after start gives 7000 ms.
        // Measured 4200 is within 4400 (4000 × 1.1) and gives -1, meaning review instead.
        int bitrateDelayMs = ComputeBitrateRestartDelayMs(
            _kbps, _appliedKbps, measuredOutputKbps, measuredValid, sinceRestart);
        // A frame-rate change can bring the restart forward but never cancel a bitrate-driven
        // restart, because SoonerRestartDelay ignores -1.
        if (frameRateChanged)
            bitrateDelayMs = SoonerRestartDelay(
                bitrateDelayMs,
                ComputeFrameRateRestartDelayMs(
                    _fps, _appliedFps, measuredOutputKbps, _appliedKbps, measuredValid, sinceRestart));
        string frameRateDetail = frameRateChanged ? $" fps requested={_fps} applied={_appliedFps}" : "";
        string decision;
        // No restart yet: the restart timer is disarmed and a one-second review re-runs this
        // evaluation with fresher measurements.
        if (bitrateDelayMs == -1)
        {
            // No restart yet: review again once more output has been measured.
            _bitrateRestartArmedEpoch = -1;
            _bitrateRestartTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _bitrateReviewArmedEpoch = _startEpoch;
            _bitrateReviewTimer.Change(BitrateReviewIntervalMs, Timeout.Infinite);
            decision =
                $"bitrate requested={_kbps}kbps applied={_appliedKbps}kbps{frameRateDetail} " +
                $"output={measuredOutputKbps}kbps{(measuredValid ? "" : " (unmeasured)")}" +
                $" -> no restart, reviewing";
        }
        else
        {
            _bitrateReviewArmedEpoch = -1;
            _bitrateReviewTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Re-arming replaces any earlier due time, so a burst of hints coalesces into one
            // restart at the latest computed delay.
            _bitrateRestartArmedEpoch = _startEpoch;
            _bitrateRestartTimer.Change(bitrateDelayMs, Timeout.Infinite);
            decision =
                $"bitrate requested={_kbps}kbps applied={_appliedKbps}kbps{frameRateDetail} " +
                $"output={measuredOutputKbps}kbps -> restartIn={bitrateDelayMs}ms";
        }
        // Review decisions repeat every second; they are logged only when the text changes.
        // Decisions with any other reason are always logged.
        if (decision != _lastBitrateDecisionLog || reason != "review")
        {
            _lastBitrateDecisionLog = decision;
            Session.Log.Line(decision + " (" + reason + ")");
        }
    }

    void CancelBitrateTimersLocked()
    {
        _bitrateRestartArmedEpoch = -1;
        _bitrateRestartTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _bitrateReviewArmedEpoch = -1;
        _bitrateReviewTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Debounce and cost policy for converging on a newly requested bitrate.
    /// Returns the delay before the coalesced restart (never below 600ms, so a
    /// burst of updates still coalesces into one restart), or -1 when the
    /// request needs no encoder restart.
    /// </summary>
    internal static int ComputeBitrateRestartDelayMs(
        int requestedKbps, int appliedKbps, int measuredOutputKbps,
        bool measuredValid, long millisecondsSinceRestart)
    {
        // Example decrease: applied 6000, requested 4000, unmeasured, 500 ms after start gives
        // max(600, 2500 - 500) = 2000. Example increase: applied 3000, requested 4000, measured
        // 2500 (at least 2400), 20000 ms after start gives max(4000, 60000 - 20000) = 40000.
        // Requested 3500 is below 3900 and gives -1.
        if (requestedKbps == appliedKbps)
            return -1;

        // With no applied bitrate yet (0 or less), any request takes the cheaper decrease path.
        bool decrease = appliedKbps <= 0 || requestedKbps < appliedKbps;
        long sinceRestart = Math.Max(0, millisecondsSinceRestart);

        if (decrease)
        {
            // Measured output already within the new limit: a restart would
            // change nothing the encoder actually emits.
            if (measuredValid && measuredOutputKbps <= requestedKbps * BitrateDecreaseHeadroom)
                return -1;

            int cooldown = measuredValid
                ? BitrateDecreaseMeasuredMinimumIntervalMs
                : BitrateDecreaseMinimumRestartIntervalMs;
            long remaining = Math.Max(0, cooldown - sinceRestart);
            // The cast is bounded by int.MaxValue, and the debounce sets the floor even once the
            // cooldown has fully elapsed.
            return (int)Math.Min(int.MaxValue, Math.Max(BitrateDecreaseDebounceMs, remaining));
        }

        // Increases require measured output good enough to prove the encoder is
        // the limit: not unmeasured, being mostly used, and a meaningful up-tier.
        if (!measuredValid)
            return -1;
        if (measuredOutputKbps < appliedKbps * BitrateIncreaseUtilization)
            return -1;
        if (requestedKbps < appliedKbps * BitrateIncreaseMinimumRatio)
            return -1;

        long increaseRemaining = Math.Max(0, BitrateIncreaseMinimumRestartIntervalMs - sinceRestart);
        return (int)Math.Min(int.MaxValue, Math.Max(BitrateIncreaseDebounceMs, increaseRemaining));
    }

    /// <summary>
    /// Restart timing for a frame-rate change: only with measured,
    /// active output; decreases use the shorter measured decrease cooldown,
    /// increases the longer increase interval.
    /// </summary>
    internal static int ComputeFrameRateRestartDelayMs(
        int requestedFps, int appliedFps, int measuredOutputKbps, int appliedKbps,
        bool measuredValid, long millisecondsSinceRestart)
    {
        // Example: applied 30 fps at 4000 kbps, requested 60, measured 2500 (at least 2000), 10000
        // ms after start gives max(4000, 50000) = 50000. Lowering to 15 fps at that point gives
        // max(600, 0) = 600. With output below half the applied bitrate, it gives -1.
        if (requestedFps == appliedFps || appliedFps <= 0)
            return -1;

        if (!measuredValid || measuredOutputKbps < appliedKbps * FrameRateRestartActivity)
            return -1;

        long sinceRestart = Math.Max(0, millisecondsSinceRestart);
        if (requestedFps < appliedFps)
        {
            long cooldownRemaining = Math.Max(0, BitrateDecreaseMeasuredMinimumIntervalMs - sinceRestart);
            return (int)Math.Min(int.MaxValue, Math.Max(BitrateDecreaseDebounceMs, cooldownRemaining));
        }

        long increaseRemaining = Math.Max(0, BitrateIncreaseMinimumRestartIntervalMs - sinceRestart);
        return (int)Math.Min(int.MaxValue, Math.Max(BitrateIncreaseDebounceMs, increaseRemaining));
    }

    /// <summary>
    /// The sooner of two restart delays, where -1 (no restart) never wins.
    /// </summary>
    internal static int SoonerRestartDelay(int first, int second)
    {
        // Example: (-1, 4000) gives 4000, (7000, 600) gives 600, and (-1, -1) stays -1, meaning no
        // restart.
        if (first == -1)
            return second;
        if (second == -1)
            return first;
        return Math.Min(first, second);
    }

    /// <summary>
    /// Fires after the bitrate debounce delay: applies the newest requested bitrate
    /// with one encoder restart.
    /// </summary>
    void OnBitrateRestartTimer(object? state)
    {
        // Fires once the debounce delay has passed. It restarts only if the timer still belongs to
        // the current process and the request still differs from what is applied.
        lock (_lifecycle)
        {
            if (!_running || _bitrateRestartArmedEpoch != _startEpoch)
                return;
            if (_kbps == _appliedKbps && _fps == _appliedFps)
                return;
            int requested = _kbps;
            int previous = _appliedKbps;
            // Disarmed before StartProcessLocked, whose StopProcessLocked also cancels all bitrate
            // timers for the new epoch.
            _bitrateRestartArmedEpoch = -1;
            _bitrateRestartTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Session.Log.Line($"bitrate applying requested={requested}kbps previous={previous}kbps " +
                $"fps={_fps} (coalesced encoder restart)");
            StartProcessLocked();
        }
    }

    /// <summary>
    /// Periodic review of a pending request that needed no restart yet.
    /// </summary>
    void OnBitrateReviewTimer(object? state)
    {
        // Clears its own armed epoch first. The evaluation then re-arms either the review or the
        // restart timer.
        lock (_lifecycle)
        {
            if (!_running || _bitrateReviewArmedEpoch != _startEpoch)
                return;
            _bitrateReviewArmedEpoch = -1;
            EvaluateBitrateRestartLocked("review");
        }
    }

    /// <summary>
    /// Caller holds _lifecycle. Binds the restart timer to the current epoch, so any stop or pause
    /// before it fires turns it into a no-op.
    /// </summary>
    void ArmRestartLocked(int delayMs)
    {
        _restartArmedEpoch = _startEpoch;
        _restartTimer.Change(delayMs, Timeout.Infinite);
    }

    /// <summary>
    /// One timer serves crash restarts, paused-capture recovery, secure-desktop polling and
    /// update-driven idle polling. DecideRestartTimerAction picks which of these applies from the
    /// current flags.
    /// </summary>
    void OnRestartTimer(object? state)
    {
        lock (_lifecycle)
        {
            // While the secure desktop (UAC prompt, Ctrl+Alt+Del screen, lock
            // screen) is active, a paused capture stays paused and the timer keeps
            // polling; returning to the user desktop resumes through the
            // display-recovery path.
            // Disconnected RDP sessions must return to the dedicated capture wait
            // path immediately.
            bool disconnectedRemote = HeadlessDesktop.IsDisconnectedRemoteSession;
            // The secure desktop is queried only for a paused, not-running pipeline. A
            // disconnected RDP session takes priority and skips the query.
            bool secureDesktop = !disconnectedRemote
                && _waitingForDisplayRecovery
                && !_running
                && HeadlessDesktop.IsSecureInputDesktopActive;
            RestartTimerAction action = DecideRestartTimerAction(
                _captureRequested, _running, _waitingForDisplayRecovery,
                disconnectedRemote, secureDesktop, _restartArmedEpoch == _startEpoch);
            if (action == RestartTimerAction.Ignore)
                return;
            if (action == RestartTimerAction.PollSecureDesktop)
            {
                if (!_secureDesktopPollLogged)
                {
                    _secureDesktopPollLogged = true;
                    Session.Log.Line("capture paused: secure desktop (UAC/Winlogon) is active; polling for the user desktop");
                }
                // Polls every second without bumping the recovery attempt, so the backoff does not
                // grow while the user sits on the secure desktop.
                ArmRestartLocked(SecureDesktopPollMs);
                return;
            }
            if (action == RestartTimerAction.PollDisconnectedSession)
            {
                // A process is still marked running, so it is paused and killed now. An already
                // paused capture just re-polls every two seconds.
                if (_running)
                {
                    PauseUntilDisplayRecoveryLocked(
                        "RDP disconnected before the scheduled FFmpeg restart", true);
                }
                else
                {
                    ArmRestartLocked(DisconnectedRdpPollMs);
                }
                return;
            }
            // gfxcapture is alive but idle. The process is kept and checked again in two seconds;
            // the first new access unit clears the wait and cancels this timer.
            if (action == RestartTimerAction.MonitorUpdateDrivenIdle)
            {
                ArmRestartLocked(2000);
                return;
            }
            if (action == RestartTimerAction.RestartPausedPipeline)
            {
                // The attempt count feeds ComputeCaptureRetryDelayMs if this start pauses again.
                // It resets to 0 as soon as an access unit is emitted.
                _displayRecoveryAttempt++;
                _secureDesktopPollLogged = false;
                Session.Log.Line($"display/session recovered — restarting paused capture " +
                    $"attempt={_displayRecoveryAttempt}");
                // Recovery is a good moment to re-measure capabilities. The refresh may be
                // deferred until the restarted process produces its first frame.
                RefreshProbeLocked();
                // waitForFirstAccessUnit keeps the pipeline marked as recovering until a frame
                // arrives, so an exit before that is treated by ReadLoop as part of recovery.
                StartProcessLocked(waitForFirstAccessUnit: true);
                if (_running && (_gfxCaptureBroken || _ddagrabBroken))
                    ScheduleCaptureBackendRetryLocked(
                        "paused capture restarted with a demoted GPU backend");
                return;
            }
            // Reached for RestartUnexpectedExit: ReadLoop leaves _running set after a crash and
            // arms this timer, so the dead process is replaced here.
            Session.Log.Line($"ffmpeg restart -> {_kbps}kbps");
            StartProcessLocked();
        }
    }

    /// <summary>
    /// Decides what the restart timer does. States that need no capture process
    /// (not requested, stale epoch, desktop disconnected) are checked first so a
    /// timer armed just before a disconnect can never start capture on the
    /// secure input desktop.
    /// </summary>
    internal static RestartTimerAction DecideRestartTimerAction(
        bool captureRequested, bool processRunning, bool waitingForDisplayRecovery,
        bool disconnectedRdp, bool epochMatches)
        => DecideRestartTimerAction(
            captureRequested, processRunning, waitingForDisplayRecovery,
            disconnectedRdp, secureDesktopActive: false, epochMatches);

    /// <summary>
    /// Secure-desktop-aware decision: a paused pipeline stays
    /// paused and the timer keeps polling while a secure desktop is active, so the
    /// recovery restart happens on the user desktop, never on the Winlogon one.
    /// </summary>
    internal static RestartTimerAction DecideRestartTimerAction(
        bool captureRequested, bool processRunning, bool waitingForDisplayRecovery,
        bool disconnectedRdp, bool secureDesktopActive, bool epochMatches)
    {
        // Order matters: a stale epoch or a cancelled request is rejected before any session
        // check, so an old timer can never start capture.
        if (!captureRequested || !epochMatches)
            return RestartTimerAction.Ignore;
        if (disconnectedRdp)
            return RestartTimerAction.PollDisconnectedSession;
        // Only a paused pipeline polls the secure desktop. A running process there is left to the
        // health timer and ReadLoop.
        if (secureDesktopActive && waitingForDisplayRecovery && !processRunning)
            return RestartTimerAction.PollSecureDesktop;
        // Waiting while running is the update-driven idle state set by OnHealthTimer. Waiting
        // while not running means a paused pipeline that should now restart.
        if (waitingForDisplayRecovery && processRunning)
            return RestartTimerAction.MonitorUpdateDrivenIdle;
        if (waitingForDisplayRecovery)
            return RestartTimerAction.RestartPausedPipeline;
        // Not waiting and not running means the process was stopped deliberately, so a stray timer
        // is ignored.
        return processRunning
            ? RestartTimerAction.RestartUnexpectedExit
            : RestartTimerAction.Ignore;
    }

    /// <summary>
    /// Caller holds _lifecycle. Records the session generation so a poll that outlives its session
    /// ignores itself.
    /// </summary>
    void ArmSessionWatchLocked()
    {
        if (!_captureRequested)
            return;
        _sessionWatchCaptureGeneration = _captureSessionGeneration;
        _sessionWatchTimer.Change(2000, Timeout.Infinite);
    }

    /// <summary>
    /// Generation 0 never matches, because AdvanceCaptureSessionLocked skips 0.
    /// </summary>
    void CancelSessionWatchLocked()
    {
        _sessionWatchCaptureGeneration = 0;
        _sessionWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Polls the target's interactive Windows session while capture is requested —
    /// not only while FFmpeg is running. A running process is paused on a
    /// disconnected RDP session; a capture paused for that reason is woken once
    /// the session is no longer disconnected.
    /// </summary>
    void OnSessionWatchTimer(object? state)
    {
        lock (_lifecycle)
        {
            // Discards polls from an earlier capture session, or after Stop.
            if (!_captureRequested || _sessionWatchCaptureGeneration != _captureSessionGeneration)
                return;
            bool disconnected = HeadlessDesktop.IsDisconnectedRemoteSession;
            SessionWatchAction action = DecideSessionWatchAction(
                _captureRequested, _running, _waitingForDisplayRecovery,
                _pausedForDisconnectedRdp, disconnected);
            if (action == SessionWatchAction.PauseForDisconnectedRdp)
            {
                Session.Log.Line("capture session watch detected disconnected RDP; pausing FFmpeg");
                PauseUntilDisplayRecoveryLocked("session watch detected disconnected RDP", true);
            }
            else if (action == SessionWatchAction.WakeAfterConsoleRecovery)
            {
                Session.Log.Line("capture session watch detected Console recovery; waking FFmpeg");
                ArmRestartLocked(0);
            }
            // The poll is one-shot and re-armed on every pass, so it keeps running every two
            // seconds while capture stays requested.
            ArmSessionWatchLocked();
        }
    }

    /// <summary>
    /// Pure decision for the session watch poll. Only the RDP-disconnected wait may
    /// be woken without another capability change (the Console is render capable).
    /// </summary>
    internal static SessionWatchAction DecideSessionWatchAction(
        bool captureRequested, bool processRunning, bool waitingForDisplayRecovery,
        bool pausedForDisconnectedRdp, bool disconnectedRdp)
    {
        // Only a pause that was caused by an RDP disconnect is woken here. Pauses for other
        // reasons wait for their own restart timer.
        if (!captureRequested)
            return SessionWatchAction.None;
        if (disconnectedRdp && processRunning)
            return SessionWatchAction.PauseForDisconnectedRdp;
        if (!disconnectedRdp && !processRunning && waitingForDisplayRecovery
            && pausedForDisconnectedRdp)
            return SessionWatchAction.WakeAfterConsoleRecovery;
        return SessionWatchAction.None;
    }

    /// <summary>
    /// Fires once, NoAccessUnitTimeoutMs after a start. It acts only if the process is current and
    /// has emitted nothing, by pausing, idling, retrying or demoting.
    /// </summary>
    void OnHealthTimer(object? state)
    {
        lock (_lifecycle)
        {
            if (!_running || _healthArmedEpoch != _startEpoch)
                return;
            // Normally already disarmed by the first access unit; this check covers a frame
            // arriving while the timer was firing.
            if (_procAccessUnitCount > 0)
                return;
            _healthArmedEpoch = -1;
            _healthTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // A disconnected session explains the silence, so nothing is demoted; capture pauses
            // and the RDP poll takes over.
            if (HeadlessDesktop.IsDisconnectedRemoteSession)
            {
                Session.Log.Line("capture health: no access units while the RDP desktop is disconnected; pausing until Console/display recovery");
                PauseUntilDisplayRecoveryLocked("RDP desktop is disconnected", true);
                return;
            }
            if (HeadlessDesktop.IsSecureInputDesktopActive)
            {
                // Demoting backends while the secure desktop is shown just delays
                // recovery: wait for the user desktop instead.
                Session.Log.Line("capture health: no access units while the secure desktop is active; waiting for the user desktop");
                PauseUntilDisplayRecoveryLocked(
                    "secure desktop (UAC/Winlogon) is active", false, SecureDesktopPollMs);
                return;
            }

            string noFrameReason = $"no valid access unit within {NoAccessUnitTimeoutMs / 1000}s";
            // gfxcapture may legitimately produce nothing on unchanged content, so it gets its own
            // policy before generic demotion.
            if (_procCaptureBackend == CaptureBackend.GfxCapture)
            {
                switch (DecideGfxNoAccessUnitAction(
                    _gfxCaptureSucceededForTarget,
                    _procGfxUpdateIntervalUnavailable,
                    _gfxNoAccessUnitRetryCount))
                {
                    case GfxNoAccessUnitAction.TreatAsUpdateDrivenIdle:
                        // A target that produced frames before looks like an
                        // update-driven Windows Graphics Capture session on unchanged
                        // content. Keep monitoring at low frequency and keep the backend live.
                        _waitingForDisplayRecovery = true;
                        // The process keeps running. The restart timer polls through
                        // MonitorUpdateDrivenIdle until a frame arrives or the process exits.
                        ArmRestartLocked(2000);
                        Session.Log.Line(
                            $"capture health: gfxcapture is alive with {noFrameReason}; " +
                            "treating the selected RDP/virtual display as update-driven idle");
                        return;
                    case GfxNoAccessUnitAction.RetrySameBackend:
                        // Marks the single allowed retry. The next silent start then gets
                        // DemoteTemporarily.
                        _gfxNoAccessUnitRetryCount = 1;
                        Session.Log.Line(
                            $"capture health: gfxcapture {noFrameReason}; retrying the same target " +
                            "once after clean resource release");
                        StartProcessLocked();
                        return;
                    case GfxNoAccessUnitAction.DemoteTemporarily:
                        break;
                }
            }

            // Demotes one step (GPU scaling, backend or encoder) and restarts at once on the next
            // pipeline down.
            if (TryDemoteCurrentPipelineLocked(noFrameReason))
            {
                StartProcessLocked();
                return;
            }
            // GDI with libx264 has nothing left to demote, so capture pauses with the capture
            // retry backoff.
            Session.Log.Line($"capture health: {noFrameReason} on terminal GDI + libx264 fallback; waiting for display/session recovery");
            PauseUntilDisplayRecoveryLocked($"terminal GDI + libx264: {noFrameReason}", false);
        }
    }

    /// <summary>
    /// Policy for a gfxcapture process that is still producing nothing. A target
    /// that produced frames before is treated as idle; a target that never produced
    /// a frame gets one same-target retry, then demotion.
    /// </summary>
    internal static GfxNoAccessUnitAction DecideGfxNoAccessUnitAction(
        bool targetPreviouslyProducedFrames,
        bool updateIntervalUnavailable,
        int sameBackendRetryCount)
    {
        // Example: a target that has never produced a frame gets RetrySameBackend on a retry count
        // of 0, then DemoteTemporarily on 1. Any target that has produced frames is treated as
        // idle regardless of the count.
        if (targetPreviouslyProducedFrames)
            return GfxNoAccessUnitAction.TreatAsUpdateDrivenIdle;
        if (sameBackendRetryCount > 0)
            return GfxNoAccessUnitAction.DemoteTemporarily;
        return GfxNoAccessUnitAction.RetrySameBackend;
    }

    /// <summary>
    /// Caller holds _lifecycle. Works like StopProcessLocked but leaves the pipeline marked as
    /// waiting for recovery and, while capture is requested, arms the restart timer for the new
    /// epoch.
    /// </summary>
    void PauseUntilDisplayRecoveryLocked(string reason, bool disconnectedRdp, int? retryDelayMs = null)
    {
        _waitingForDisplayRecovery = true;
        _pausedForDisconnectedRdp = disconnectedRdp;
        if (disconnectedRdp)
        {
            // A disconnect invalidates the gfxcapture target identity: frames
            // after reconnecting must prove the target again.
            _gfxCaptureSucceededForTarget = false;
            _gfxNoAccessUnitRetryCount = 0;
        }
        // The epoch is bumped before the process is killed, so its reader and stderr threads stop
        // acting on shared state.
        _startEpoch++;
        _restartArmedEpoch = -1;
        _restartTimer.Change(Timeout.Infinite, Timeout.Infinite);
        CancelBitrateTimersLocked();
        _healthArmedEpoch = -1;
        _healthTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _running = false;
        TerminateAndDisposeProcessLocked();
        _proc = null;
        if (_captureRequested)
        {
            // Example: an RDP pause re-polls after 2000 ms. Other pauses use the backoff: attempt
            // 0 gives 30000 ms and attempt 2 gives 120000 ms. An explicit delay such as the 1000
            // ms secure-desktop poll overrides both.
            int delayMs = retryDelayMs
                ?? (disconnectedRdp ? DisconnectedRdpPollMs : ComputeCaptureRetryDelayMs(_displayRecoveryAttempt));
            ArmRestartLocked(delayMs);
            Session.Log.Line($"capture paused: {reason}; automatic retry in {delayMs}ms");
        }
    }

    /// <summary>
    /// Which capture step failed for an unexpected process exit, in the order
    /// demotion is attempted: an evidenced encoder failure first, then a
    /// gfxcapture filter-graph assertion (gfxcapture off for this ffmpeg build),
    /// then GPU scaling (keeps the fast backend), then the backend's own chain
    /// (gfxcapture → ddagrab → gdigrab), then the hardware encoder.
    /// </summary>
    internal static PipelineDemotion DecidePipelineDemotion(
        FfmpegStderrSignature signature,
        CaptureBackend backend,
        bool usedGpuScale,
        bool usedHardwareEncoder,
        bool gpuScaleBroken,
        bool gfxCaptureBroken,
        bool ddagrabBroken,
        bool hardwareEncoderBroken)
    {
        // Example: an NVENC process whose stderr showed an encoder failure while it also used GPU
        // scaling on gfxcapture demotes the encoder, not the scaling. Without that evidence the
        // same process would first lose GPU scaling, then gfxcapture on the next failure.
        bool evidencedEncoderFailure = (signature & FfmpegStderrSignature.EncoderFailure) != 0
            && usedHardwareEncoder && !hardwareEncoderBroken;
        if (evidencedEncoderFailure)
            return PipelineDemotion.HardwareEncoder;

        bool filterGraphRefusal = (signature & FfmpegStderrSignature.FilterGraphInputAssertion) != 0
            && backend == CaptureBackend.GfxCapture;
        if (filterGraphRefusal)
            return PipelineDemotion.GfxCaptureForThisFfmpeg;

        // Scaling is removed before the backend, so the fast capture path survives a scaling-only
        // fault.
        if (usedGpuScale && !gpuScaleBroken)
            return PipelineDemotion.GpuScaling;
        if (backend == CaptureBackend.GfxCapture && !gfxCaptureBroken)
            return PipelineDemotion.GfxCapture;
        if (backend == CaptureBackend.Ddagrab && !ddagrabBroken)
            return PipelineDemotion.Ddagrab;
        if (usedHardwareEncoder && !hardwareEncoderBroken)
            return PipelineDemotion.HardwareEncoder;
        // None means GDI with libx264, or everything already demoted. The caller owns the terminal
        // state.
        return PipelineDemotion.None;
    }

    /// <summary>
    /// Demotes the pipeline step that actually failed. Returns <c>false</c> when
    /// nothing is left to demote, so the caller owns the terminal state.
    /// </summary>
    bool TryDemoteCurrentPipelineLocked(string symptom)
    {
        // Uses what the failed process actually used, recorded at its launch, plus the stderr
        // signature it accumulated.
        PipelineDemotion decision = DecidePipelineDemotion(
            _procStderrSignature, _procCaptureBackend, _procUsedGpuScale, _procUsedHardwareEncoder,
            _gpuScaleBroken, _gfxCaptureBroken, _ddagrabBroken, _hardwareEncoderBroken);
        // Any demotion restarts the unstable-death count, so the next process gets the shortest
        // restart delay.
        if (decision != PipelineDemotion.None)
            _consecutiveUnstableDeaths = 0;
        switch (decision)
        {
            case PipelineDemotion.GpuScaling:
                _gpuScaleBroken = true;
                Session.Log.Line($"{_procCaptureBackend} with GPU scaling {symptom} — retrying it with CPU scaling");
                // CPU scaling still on the GPU backend: the encoder stays up.
                return true;
            case PipelineDemotion.GfxCapture:
                _gfxCaptureBroken = true;
                Session.Log.Line($"gfxcapture {symptom} — demoting this target to Desktop Duplication/GDI");
                ScheduleCaptureBackendRetryLocked(symptom);
                QueueCapabilitiesChangedNotificationLocked();
                return true;
            case PipelineDemotion.GfxCaptureForThisFfmpeg:
                _gfxCaptureAbortsFfmpeg = true;
                Session.Log.Line(
                    $"gfxcapture {symptom} — this ffmpeg build aborts on it " +
                    "(filter-graph assertion best_input >= 0); Windows Graphics Capture is off " +
                    "for this ffmpeg build (persisted, no GPU retry), using Desktop Duplication/GDI");
                // The persistent abort mark is written on the thread pool to keep file I/O out of
                // the lock. Nothing in this class clears _gfxCaptureAbortsFfmpeg once it is set.
                if (_probeCache is { } probeCache)
                    ThreadPool.QueueUserWorkItem(_ =>
                        probeCache.MarkGfxCaptureAborted(GfxCaptureInvocation));
                QueueCapabilitiesChangedNotificationLocked();
                return true;
            case PipelineDemotion.Ddagrab:
                _ddagrabBroken = true;
                Session.Log.Line($"ddagrab {symptom} — demoting this target to GDI capture");
                ScheduleCaptureBackendRetryLocked(symptom);
                QueueCapabilitiesChangedNotificationLocked();
                return true;
            case PipelineDemotion.HardwareEncoder:
                // Hardware encoder demotion is not cleared by a target change. Only a refresh
                // probe that finds an encoder recovers it.
                _hardwareEncoderBroken = true;
                Session.Log.Line(
                    (_procStderrSignature & FfmpegStderrSignature.EncoderFailure) != 0
                        ? $"{_procCaptureBackend} + hardware encoder {symptom} — the encoder failed; " +
                          "keeping the capture backend, forcing libx264 software encoding"
                        : $"hardware pipeline {symptom} — forcing libx264 software encoding");
                QueueCapabilitiesChangedNotificationLocked();
                return true;
            default:
                return false;
        }
    }

    internal enum PipelineDemotion
    {
        None,
        GpuScaling,
        GfxCapture,
        GfxCaptureForThisFfmpeg,
        Ddagrab,
        HardwareEncoder,
    }

    /// <summary>
    /// Backoff for consecutive capture retries: 30 s, doubling to a 5 min cap.
    /// </summary>
    internal static int ComputeCaptureRetryDelayMs(int retryAttempt) =>
        Math.Min(CaptureRetryMaximumDelayMs,
            CaptureRetryInitialDelayMs << Math.Clamp(retryAttempt, 0, 4));

    /// <summary>
    /// Does nothing unless a GPU backend is demoted. Re-arming replaces any pending due time.
    /// Example: attempt 0 gives 30000 ms, 1 gives 60000, 3 gives 240000, and 4 or more gives 300000
    /// (480000 capped).
    /// </summary>
    void ScheduleCaptureBackendRetryLocked(string reason)
    {
        if (!_gfxCaptureBroken && !_ddagrabBroken)
            return;
        int delayMs = ComputeCaptureRetryDelayMs(_captureRetryAttempt);
        _captureRetryTargetGeneration = _captureTargetGeneration;
        _captureRetryTimer.Change(delayMs, Timeout.Infinite);
        Session.Log.Line($"capture GPU retry scheduled in {delayMs}ms target={_captureTargetGeneration} " +
            $"reason={reason}");
    }

    void CancelCaptureBackendRetryLocked()
    {
        _captureRetryTargetGeneration = -1;
        _captureRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Retries a demoted GPU backend on the same target, but only once the current capabilities say
    /// it works. Each pass increments the attempt, so waits lengthen up to five minutes.
    /// </summary>
    void OnCaptureRetryTimer(object? state)
    {
        lock (_lifecycle)
        {
            // A stale target generation, a cancelled capture request, or nothing left to retry
            // ends the timer chain.
            if (!_captureRequested || _captureRetryTargetGeneration != _captureTargetGeneration
                || (!_gfxCaptureBroken && !_ddagrabBroken))
                return;
            // Retrying during a disconnect is pointless, so the retry is only pushed back, with a
            // longer delay.
            if (HeadlessDesktop.IsDisconnectedRemoteSession)
            {
                _captureRetryAttempt++;
                int delayMs = ComputeCaptureRetryDelayMs(_captureRetryAttempt);
                _captureRetryTimer.Change(delayMs, Timeout.Infinite);
                Session.Log.Line($"capture GPU retry deferred {delayMs}ms: RDP desktop is disconnected");
                return;
            }
            // A paused capture is not restarted from here. Re-probing updates the capabilities
            // that the paused pipeline's own restart will use.
            if (!_running)
            {
                _captureRetryAttempt++;
                RefreshProbeLocked();
                ScheduleCaptureBackendRetryLocked("capture remains paused while GPU capability is re-probed");
                return;
            }

            Capabilities caps = CurrentCaps;
            // gfxcapture also needs a monitor handle and ddagrab needs resolved DXGI indices; a
            // backend without its target cannot be retried.
            bool retryGfx = _gfxCaptureBroken && caps.HasGfxCapture && _monitorHandle != 0;
            bool retryDda = _ddagrabBroken && caps.HasDdagrab && _ddaAdapterIndex >= 0
                && _ddaOutputIndex >= 0;
            if (!retryGfx && !retryDda)
            {
                _captureRetryAttempt++;
                RefreshProbeLocked();
                ScheduleCaptureBackendRetryLocked("no demoted GPU backend is currently probe-verified");
                return;
            }

            _captureRetryAttempt++;
            if (retryGfx) _gfxCaptureBroken = false;
            if (retryDda) _ddagrabBroken = false;
            _gfxNoAccessUnitRetryCount = 0;
            Session.Log.Line($"capture GPU retry starting target={_captureTargetGeneration} " +
                $"gfx={retryGfx} dda={retryDda}");
            // Restarts on the best backend now allowed. Another failure demotes it again and
            // schedules the next, longer retry.
            StartProcessLocked();
            if (_gfxCaptureBroken || _ddagrabBroken)
                ScheduleCaptureBackendRetryLocked("another demoted GPU backend remains after retry");
            else
                CancelCaptureBackendRetryLocked();
            QueueCapabilitiesChangedNotificationLocked();
        }
    }

    /// <summary>
    /// Caller holds _lifecycle, but the event runs on the thread pool. The pending flag is cleared
    /// before invoking, so a change during the handler queues one more notification.
    /// </summary>
    void QueueCapabilitiesChangedNotificationLocked()
    {
        if (Interlocked.Exchange(ref _capabilityNotificationPending, 1) != 0)
            return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Interlocked.Exchange(ref _capabilityNotificationPending, 0);
            try { ProbeCompleted?.Invoke(); }
            catch (Exception ex)
            {
                Session.Log.Line("capture capability notification failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Wraps past uint.MaxValue to 1, never 0, because 0 is the session watch's "cancelled" value.
    /// </summary>
    void AdvanceCaptureSessionLocked()
    {
        _captureSessionGeneration++;
        if (_captureSessionGeneration == 0)
            _captureSessionGeneration = 1;
    }

    /// <summary>
    /// Caller holds _lifecycle. The epoch is bumped first and every timer disarmed, then the
    /// process is killed. Threads of the old process see the mismatch and stop, and the stop is not
    /// counted as a crash.
    /// </summary>
    void StopProcessLocked()
    {
        _waitingForDisplayRecovery = false;
        _pausedForDisconnectedRdp = false;
        _startEpoch++;
        _restartArmedEpoch = -1;
        _restartTimer.Change(Timeout.Infinite, Timeout.Infinite);
        CancelBitrateTimersLocked();
        _healthArmedEpoch = -1;
        _healthTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _running = false;
        TerminateAndDisposeProcessLocked();
        _proc = null;
    }

    /// <summary>
    /// Terminates and disposes the current encoder process (held in a local so a
    /// supersession between the two can never dispose a process that is still
    /// alive). Bounded wait: a stuck process must not stall capture start or
    /// dispose behind the lifecycle lock.
    /// </summary>
    void TerminateAndDisposeProcessLocked()
    {
        // Kill and dispose work on a local copy of the process. Exceptions from an already exited
        // process are swallowed, and dispose always runs.
        Process? old = _proc;
        if (old is null)
            return;
        try
        {
            if (!old.HasExited)
            {
                old.Kill(entireProcessTree: true);
                // Waits at most a second, so a process stuck in the driver cannot stall the lock
                // for long; it is only logged.
                if (!old.WaitForExit(1000))
                    Session.Log.Line($"ffmpeg pid={old.Id} did not exit within 1000ms after kill");
            }
        }
        catch
        {
        }
        finally
        {
            old.Dispose();
        }
    }

    /// <summary>
    /// Caller holds _lifecycle. Stops any current process, freezes the requested values as the
    /// applied ones, builds arguments, launches, and starts one stderr thread and one stdout thread
    /// bound to the new epoch.
    /// </summary>
    void StartProcessLocked(bool waitForFirstAccessUnit = false)
    {
        // Captured before StopProcessLocked clears _proc, so only replacements increase
        // RestartCount.
        bool hadProcess = _proc is not null;
        StopProcessLocked();
        // Set after StopProcessLocked, which clears the flag. A recovery start keeps it set until
        // its first access unit.
        _waitingForDisplayRecovery = waitForFirstAccessUnit;

        Capabilities caps = CapsNowOrFallback();
        string? effective = EffectiveEncoder(caps);
        int previousApplied = _appliedKbps;
        _appliedKbps = _kbps;
        _appliedFps = _fps;
        // Example: 4000 kbps without the low-latency GOP gives 2 s; with the low-latency GOP and
        // parity assistance off it gives 1 s.
        _appliedGopSeconds = PeriodicKeyFrameSeconds(
            _lowLatencyGop, _parityAssisted, _appliedKbps);
        // Example: a 2 s GOP at 30 fps requires at least 15 source frames between forced key
        // frames.
        _appliedKeyFrameSchedule = new PeriodicKeyFrameSchedule(
            _appliedGopSeconds,
            ForcedKeyFrameMinimumFrames(_appliedGopSeconds, _fps));
        // The stderr signature starts empty for each process, so demotion decisions use only the
        // failed process's own errors.
        _procStderrSignature = FfmpegStderrSignature.None;
        _procStartedTick = Environment.TickCount64;
        _outputMeter.Reset();
        _lastBitrateDecisionLog = "";
        if (hadProcess)
            _restartCount++;
        // BuildArgs reads the applied values just set. It also picks the backend with
        // CurrentCaptureBackend on the same caps under the lock, so it agrees with
        // _procCaptureBackend below.
        string args = BuildArgs(caps, effective);

        var psi = new ProcessStartInfo
        {
            FileName = FfmpegPath,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Old parameter sets are forgotten, so the new encoder's first SPS/PPS is always published
        // as a format change.
        _vps = _sps = _pps = _lastEmittedVps = _lastEmittedSps = _lastEmittedPps = null;
        _blackFrames.Reset();
        _blackSuspectReported = false;
        _blackSecureDesktopReported = false;
        _blackContentReported = false;
        _procCaptureBackend = CurrentCaptureBackend(caps);
        _procUsedGpuScale = GpuScaleAvailable(caps, _procCaptureBackend);
        _procUsedHardwareEncoder = effective is not null;
        _procGfxUpdateIntervalUnavailable = false;
        // Reset so the health timer, the deferred probe and ReadLoop judge the new process alone.
        _procAccessUnitCount = 0;
        if (previousApplied != _appliedKbps)
            Session.Log.Line($"bitrate applied={_appliedKbps}kbps requested={_kbps}kbps " +
                $"previous={previousApplied}kbps");
        Session.Log.Line($"ffmpeg start: {Width}x{Height}@{_fps} requested={_kbps}kbps " +
            $"applied={_appliedKbps}kbps " +
            $"capture={_procCaptureBackend} hmonitor=0x{_monitorHandle:X} " +
            $"dxgi={_ddaAdapterIndex}/{_ddaOutputIndex} " +
            $"scaling={(_procUsedGpuScale ? "gpu" : "cpu")} " +
            $"crop={(_cropW > 0 && _cropH > 0 ? $"{_cropW}x{_cropH}@{_cropX},{_cropY}" : "none")} " +
            $"blackframeStep={BlackFrameSampleInterval} " +
            $"encoder={effective ?? "libx264"} cursor={_captureCursor} " +
            $"parity={_parityAssisted} restarts={_restartCount}");

        Process proc;
        try
        {
            proc = new Process { StartInfo = psi };
            proc.Start();
        }
        catch (Exception ex)
        {
            Session.Log.Line("ffmpeg launch FAILED: " + ex.Message);
            _running = false;
            _waitingForDisplayRecovery = true;
            if (_captureRequested)
            {
                int retryDelayMs = ComputeCaptureRetryDelayMs(_displayRecoveryAttempt);
                ArmRestartLocked(retryDelayMs);
                Session.Log.Line($"ffmpeg launch retry scheduled in {retryDelayMs}ms");
            }
            return;
        }
        _proc = proc;
        // Raising priority is best effort; any failure is ignored.
        try { proc.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }

        _procStartedUtc = DateTime.UtcNow;
        _procIsHevc = IsHevcEncoder(effective);
        _procIsSoftware = effective is null;
        // Set last, after everything the reader and stderr threads check has been initialised for
        // this process.
        _running = true;

        // The epoch snapshot given to both threads. Anything they do is void once a stop bumps
        // _startEpoch.
        int epoch = _startEpoch;
        _healthArmedEpoch = epoch;
        _healthTimer.Change(NoAccessUnitTimeoutMs, Timeout.Infinite);
        int pid = proc.Id;
        Session.Log.Line($"ffmpeg started pid={pid}");

        // Drains stderr so ffmpeg cannot block on a full pipe. It classifies each line and finally
        // logs the throttle's summary for this process.
        var errThread = new Thread(() =>
        {
            var stderrThrottle = new FfmpegStderrThrottle();
            try
            {
                string? l;
                while ((l = proc.StandardError.ReadLine()) != null)
                    HandleStderrLine(l, epoch, proc, stderrThrottle);
            }
            catch { }
            foreach (string line in stderrThrottle.Finish(pid))
                Session.Log.Line(line);
        })
        { IsBackground = true, Name = "ffmpeg-stderr" };
        errThread.Start();

        // Receives the stderr thread so ReadLoop can wait briefly for it before judging an exit.
        var reader = new Thread(() => ReadLoop(proc, epoch, errThread))
        { IsBackground = true, Name = "ffmpeg-reader" };
        reader.Start();
    }

    /// <summary>
    /// A demoted hardware encoder forces libx264 (null) even when the probe found one.
    /// </summary>
    string? EffectiveEncoder(Capabilities caps) =>
        _hardwareEncoderBroken ? null : caps.HwEncoder;

    /// <summary>
    /// An explicit preference wins only if that backend is usable; otherwise selection falls to
    /// gfxcapture, then ddagrab, then GDI. Example: preferring Desktop Duplication with DXGI
    /// indices of -1 yields gfxcapture if a monitor handle is set, else GDI.
    /// </summary>
    CaptureBackend CurrentCaptureBackend(Capabilities caps)
    {
        // gfxcapture needs the probe verdict, no demotion, no abort mark for this ffmpeg build,
        // and a monitor handle.
        bool gfxAvailable = caps.HasGfxCapture && !_gfxCaptureBroken && !_gfxCaptureAbortsFfmpeg && _monitorHandle != 0;
        // ddagrab needs the probe verdict and resolved DXGI adapter/output indices.
        bool ddaAvailable = caps.HasDdagrab && !_ddagrabBroken
            && _ddaAdapterIndex >= 0 && _ddaOutputIndex >= 0;
        switch (_capturePreference)
        {
            case CaptureBackendPreference.DesktopDuplication:
                if (ddaAvailable) return CaptureBackend.Ddagrab;
                break;
            case CaptureBackendPreference.GraphicsCapture:
                if (gfxAvailable) return CaptureBackend.GfxCapture;
                break;
            case CaptureBackendPreference.Gdi:
                // A GDI preference is honoured unconditionally, since GDI needs no capability.
                return CaptureBackend.Gdigrab;
        }
        if (gfxAvailable) return CaptureBackend.GfxCapture;
        if (ddaAvailable) return CaptureBackend.Ddagrab;
        return CaptureBackend.Gdigrab;
    }

    static bool GpuScaleSupported(Capabilities caps, CaptureBackend backend) => backend switch
    {
        CaptureBackend.GfxCapture => caps.GfxCaptureScales,
        CaptureBackend.Ddagrab => caps.HasD3d11Scale,
        _ => false,
    };

    /// <summary>
    /// Scaling must be probe-supported for that backend and not demoted since.
    /// </summary>
    bool GpuScaleAvailable(Capabilities caps, CaptureBackend backend) =>
        !_gpuScaleBroken && GpuScaleSupported(caps, backend);

    /// <summary>
    /// Higher is better. Only used to decide whether a probe unlocked a better backend than the
    /// running one.
    /// </summary>
    static int CaptureBackendRank(CaptureBackend backend) => backend switch
    {
        CaptureBackend.GfxCapture => 2,
        CaptureBackend.Ddagrab => 1,
        _ => 0,
    };

    internal enum CaptureBackend
    {
        GfxCapture,
        Ddagrab,
        Gdigrab,
    }

    /// <summary>
    /// The encoder name prefix decides how HandlePacket parses NAL headers for the process.
    /// </summary>
    static bool IsHevcEncoder(string? encoder) =>
        encoder != null && encoder.StartsWith("hevc", StringComparison.Ordinal);


    /// <summary>
    /// Caller holds _lifecycle. Assembles the full ffmpeg command line from the applied bitrate,
    /// GOP, backend, scaling, crop and letterbox. Output is an AVI stream on stdout.
    /// </summary>
    string BuildArgs(Capabilities caps, string? effectiveEncoder)
    {
        int encodeKbps = _appliedKbps; // bitrate in effect is bitrate built
        int gopSeconds = _appliedGopSeconds;
        CaptureBackend backend = CurrentCaptureBackend(caps);
        (int captureFps, int gop) = FrameRateArguments(
            backend, _fps, _displayRefreshHz, gopSeconds);
        // VBV buffer of one eighth of a second of bitrate, at least 150 kbit. Example: 4000 kbps
        // gives 500.
        int bufKbits = Math.Max(150, encodeKbps / 8);
        int cursor = _captureCursor ? 1 : 0;
        bool gpuScale = GpuScaleAvailable(caps, backend);

        string capture, filters;
        // Decided before the graph is built, because GPU-scaled ddagrab already yields NV12 and
        // needs no CPU conversion.
        string pixelFormat = EncoderPixelFormat(effectiveEncoder, backend, gpuScale);
        // External displays are reported with their fixed 1080p aspect, but
        // the source capture can have a different shape.
        FocusRect? letterbox = _fixedExternalOutput
            ? ExternalDisplayVideoPolicy
                .ContentRect(new FocusSize(_cropW > 0 ? _cropW : _capW, _cropH > 0 ? _cropH : _capH))
            : null;
        // With letterboxing, the encoder sees the content rectangle's size, and FilterGraph pads
        // it out to the external display size.
        int outputWidth = letterbox.HasValue
            ? (int)letterbox.Value.Width
            : Width;
        int outputHeight = letterbox.HasValue
            ? (int)letterbox.Value.Height
            : Height;
        // GDI gets no crop plan here; its crop is applied through the grab region arguments
        // instead.
        FocusCropEncoding.CropPlan? crop = CropPlanLocked(backend, gpuScale, outputWidth, outputHeight);

        if (backend == CaptureBackend.GfxCapture)
        {
            // max_framerate is a ceiling derived from the display refresh rate
            // (or the session budget when no usable refresh rate is known).
            capture = GfxCaptureInput(
                $"gfxcapture=hmonitor={(ulong)_monitorHandle}:capture_cursor={cursor}:" +
                $"display_border=0:max_framerate={captureFps}" +
                GfxCaptureScaleOptions(gpuScale, outputWidth, outputHeight, crop))
                + "-filter_complex ";
            filters = FilterGraph(
                backend,
                gpuScale,
                "[0:v]",
                outputWidth,
                outputHeight,
                pixelFormat,
                crop,
                letterbox);
        }
        else if (backend == CaptureBackend.Ddagrab)
        {
            // Desktop Duplication runs on the selected adapter's D3D11 device;
            // scaling happens on the GPU when available, on the CPU otherwise.
            capture = $"-init_hw_device d3d11va=macpadCapture:{_ddaAdapterIndex} " +
                $"-filter_hw_device macpadCapture " +
                $"-filter_complex ";
            filters = FilterGraph(
                backend,
                gpuScale,
                $"ddagrab=output_idx={_ddaOutputIndex}:framerate={captureFps}:draw_mouse={cursor}",
                outputWidth,
                outputHeight,
                pixelFormat,
                crop,
                letterbox);
        }
        else
        {
            // Offsets and size select the region, and the crop is folded into them, so GDI grabs
            // only the cropped pixels.
            string regionArguments = GdigrabRegionArguments(_capX, _capY, _capW, _capH, _cropX, _cropY, _cropW, _cropH);
            capture = $"-f gdigrab -draw_mouse {cursor} -framerate {captureFps} {regionArguments}-i desktop -filter_complex ";
            filters = FilterGraph(
                backend,
                false,
                "[0:v]",
                outputWidth,
                outputHeight,
                pixelFormat,
                null,
                letterbox);
        }

        // The arguments disable input buffering and probing to cut startup latency. Removing the
        // global header keeps parameter sets in-band, where HandlePacket finds them. Packets are
        // flushed at once into AVI on stdout.
        return "-hide_banner -nostats -loglevel info -fflags nobuffer -probesize 32 -analyzeduration 0 " +
            $"{capture}{filters} {EncoderArguments(effectiveEncoder, encodeKbps, bufKbits, gop)} " +
            $"-force_key_frames expr:{ForcedKeyFrameExpression(gopSeconds, _fps)} " +
            "-flags -global_header -fps_mode vfr -flush_packets 1 -f avi pipe:1";
    }

    /// <summary>
    /// Recorded with the persisted gfxcapture abort mark and compared with it at startup, so the
    /// mark applies only to this way of invoking gfxcapture.
    /// </summary>
    internal const string GfxCaptureInvocation = "lavfi-input";

    /// <summary>
    /// gfxcapture is opened as a lavfi input by both the probe and the real launch, keeping them
    /// consistent.
    /// </summary>
    internal static string GfxCaptureInput(string source) => "-f lavfi -i " + source + " ";

    internal static string GfxCaptureScaleOptions(bool gpuScale, int width, int height, FocusCropEncoding.CropPlan? crop)
        => gpuScale
            ? $":width={(crop?.PrescaledWidth ?? width)}:height={(crop?.PrescaledHeight ?? height)}:resize_mode=scale"
            : "";

    /// <summary>
    /// A quarter of a GOP in frames, at least 1. Example: a 2 s GOP at 30 fps gives 15; a 1 s GOP
    /// at 2 fps gives 0, raised to 1.
    /// </summary>
    internal static int ForcedKeyFrameMinimumFrames(int gopSeconds, int fps) =>
        Math.Max(1, fps * gopSeconds / 4);

    /// <summary>
    /// Periodic I-frame interval in seconds: 2 for higher bitrates without the
    /// low-latency GOP, otherwise 1, or 2 when parity assistance is on.
    /// </summary>
    internal static int PeriodicKeyFrameSeconds(
        bool lowLatencyGop, bool parityAssisted, int encodeKbps)
    {
        // Example: 3000 kbps without the low-latency GOP gives 2. With the low-latency GOP, or at
        // 2500 kbps or less, it gives 1, or 2 if parity assistance is on.
        if (!lowLatencyGop && encodeKbps > 2500)
            return 2;
        if (!parityAssisted)
            return 1;
        return 2;
    }

    /// <summary>
    /// Appended to every encoder's arguments so the stream signals BT.709 limited range, matching
    /// the CPU conversion in FilterGraph.
    /// </summary>
    internal const string ColorTagArguments =
        "-colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv";

    /// <summary>
    /// Converts captured RGB to BT.709 limited-range YCbCr, matching <see cref="ColorTagArguments"/>.
    /// </summary>
    internal const string CpuColorConversion = "out_color_matrix=bt709:out_range=tv";

    /// <summary>
    /// Encoder options per codec: constant bitrate, no B-frames, forced IDR key
    /// frames, and BT.709 limited-range color tags.
    /// </summary>
    internal static string EncoderArguments(string? effectiveEncoder, int encodeKbps,
        int bufKbits, int gop)
    {
        // An unknown or null encoder name falls through to libx264 baseline with repeated headers
        // and one thread, so the software path also carries in-band parameter sets.
        string args = effectiveEncoder switch
        {
            "hevc_nvenc" => $"-c:v hevc_nvenc -preset p1 -tune ll -rc cbr -b:v {encodeKbps}k " +
                $"-maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -bf 0 -rc-lookahead 0 -delay 0 -zerolatency 1 -forced-idr 1",
            "hevc_qsv" => $"-c:v hevc_qsv -preset veryfast -b:v {encodeKbps}k " +
                $"-maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -bf 0 -async_depth 1 -forced_idr 1",
            "hevc_amf" =>
                $"-c:v hevc_amf -usage lowlatency -quality speed -rc cbr -b:v {encodeKbps}k " +
                $"-maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -bf 0 -forced_idr 1",
            "hevc_mf" =>
                $"-c:v hevc_mf -hw_encoding 1 -scenario display_remoting -rate_control cbr " +
                $"-b:v {encodeKbps}k -maxrate {encodeKbps}k -bufsize {bufKbits}k -g {gop} -bf 0",
            "h264_nvenc" => $"-c:v h264_nvenc -preset p1 -tune ll -rc cbr -b:v {encodeKbps}k " +
                $"-maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -bf 0 -rc-lookahead 0 -delay 0 -zerolatency 1 -forced-idr 1",
            "h264_qsv" => $"-c:v h264_qsv -preset veryfast -b:v {encodeKbps}k " +
                $"-maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -bf 0 -async_depth 1 -forced_idr 1",
            "h264_amf" =>
                $"-c:v h264_amf -usage lowlatency -quality speed -rc cbr -b:v {encodeKbps}k " +
                $"-maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -bf 0 -forced_idr 1",
            "h264_mf" =>
                $"-c:v h264_mf -hw_encoding 1 -scenario display_remoting -rate_control cbr " +
                $"-b:v {encodeKbps}k -maxrate {encodeKbps}k -bufsize {bufKbits}k -g {gop} -bf 0",
            _ => $"-c:v libx264 -preset ultrafast -tune zerolatency -profile:v baseline " +
                $"-x264-params \"repeat-headers=1:scenecut=0:sliced-threads=0:threads=1\" " +
                $"-b:v {encodeKbps}k -maxrate {encodeKbps}k -bufsize {bufKbits}k " +
                $"-g {gop} -keyint_min 1 -forced-idr 1",
        };
        // The colour tags are appended after each encoder block, so every encoder signals the same
        // colour description.
        return args + " " + ColorTagArguments;
    }

    /// <summary>
    /// Pixel format handed to the encoder: NV12 for GPU-scaled Desktop
    /// Duplication and for Media Foundation encoders, yuv420p otherwise.
    /// </summary>
    internal static string EncoderPixelFormat(
        string? effectiveEncoder, CaptureBackend backend, bool gpuScale)
    {
        // scale_d3d11 already produces NV12 on the GPU.
        if (backend == CaptureBackend.Ddagrab && gpuScale)
            return "nv12";
        // Media Foundation encoders are probed and launched with NV12 input; all other encoders
        // receive yuv420p.
        return effectiveEncoder?.EndsWith("_mf", StringComparison.Ordinal) == true
            ? "nv12"
            : "yuv420p";
    }

    /// <summary>
    /// GDI grabs the capture region, cropped and offset before encode.
    /// </summary>
    internal static string GdigrabRegionArguments(
        int capX, int capY, int capW, int capH, int cropX, int cropY, int cropW, int cropH)
    {
        // An empty region gives no arguments, so the whole desktop is grabbed. Example without
        // crop: a 1920x1080 region at 0,0 gives "-offset_x 0 -offset_y 0 -video_size 1920x1080 ".
        if (capW <= 0 || capH <= 0)
            return "";
        if (cropW <= 0 || cropH <= 0)
            return $"-offset_x {capX} -offset_y {capY} -video_size {capW}x{capH} ";
        // The crop offsets returned by the plan are relative to the region and are added to its
        // origin for GDI.
        var plan = FocusCropEncoding.CpuCrop(capW, capH, new FocusCropEncoding.CropRect(cropX, cropY, cropW, cropH));
        return $"-offset_x {capX + plan.CropX} -offset_y {capY + plan.CropY} " +
               $"-video_size {plan.CropWidth}x{plan.CropHeight} ";
    }

    /// <summary>
    /// Returns null when there is no crop, no region, or GDI capture. GPU scaling gets a plan that
    /// prescales before cropping; CPU scaling gets a plain crop.
    /// </summary>
    FocusCropEncoding.CropPlan? CropPlanLocked(CaptureBackend backend, bool gpuScale, int width, int height)
    {
        if (_cropW <= 0 || _cropH <= 0 || _capW <= 0 || _capH <= 0)
            return null;
        if (backend == CaptureBackend.Gdigrab)
            return null;
        var zone = new FocusCropEncoding.CropRect(_cropX, _cropY, _cropW, _cropH);
        return gpuScale
            ? FocusCropEncoding.GpuPrescale(_capW, _capH, zone, width, height)
            : FocusCropEncoding.CpuCrop(_capW, _capH, zone);
    }

    /// <summary>
    /// Filter graph: capture source, crop/scale/color conversion, optional
    /// letterbox padding to 1920x1080, and a periodic blackness watchdog branch
    /// next to the encoder branch.
    /// </summary>
    internal static string FilterGraph(
        CaptureBackend backend, bool gpuScale, string captureFilter,
        int width, int height, string pixelFormat,
        FocusCropEncoding.CropPlan? crop = null, FocusRect? letterbox = null)
    {
        // Builds capture, conversion, optional pad, and then a split. One branch feeds the
        // blackframe watchdog and the other branch is what gets encoded.
        string convert;
        // An empty string when there is no crop, so the graph branches below compose the same way
        // with or without one.
        string cropFilter = crop is { } plan ? $",crop={plan.CropWidth}:{plan.CropHeight}:{plan.CropX}:{plan.CropY}" : "";
        // With a crop, GPU scaling targets the prescaled size, and the crop then cuts the final
        // region from that.
        int effectiveWidth = crop?.PrescaledWidth ?? width;
        int effectiveHeight = crop?.PrescaledHeight ?? height;
        switch (backend)
        {
            // With GPU scaling, the scale filter only converts colour, because gfxcapture already
            // scaled the frames; without it, the CPU scales to the output size.
            case CaptureBackend.GfxCapture:
                // gfxcapture frames live on the GPU: download them as BGRA and
                // convert to BT.709 limited range on the CPU.
                convert = gpuScale
                    ? $"hwdownload,format=bgra{cropFilter},scale={CpuColorConversion},format={pixelFormat}"
                    : $"hwdownload,format=bgra{cropFilter},scale={width}:{height}:{CpuColorConversion},format={pixelFormat}";
                break;
            // Starts with a comma because it chains directly onto the ddagrab source filter.
            // scale_d3d11 outputs NV12, so no CPU colour conversion follows.
            case CaptureBackend.Ddagrab when gpuScale:
                convert = $",scale_d3d11=width={effectiveWidth}:height={effectiveHeight}:format=nv12," +
                    $"hwdownload,format=nv12{cropFilter}";
                break;
            case CaptureBackend.Gdigrab:
                convert = $"scale={width}:{height}:{CpuColorConversion},format={pixelFormat}";
                break;
            // Covers ddagrab without GPU scaling: the frame is downloaded as BGRA, cropped, and
            // scaled on the CPU, again chained onto the source filter.
            default:
                convert = $",hwdownload,format=bgra{cropFilter},scale={width}:{height}:{CpuColorConversion},format={pixelFormat}";
                break;
        }
        // Pads the content rectangle to the external display size at its computed offset, with
        // black borders.
        string pad = letterbox is { } content
            ? $",pad={ExternalDisplayVideoPolicy.Width}:{ExternalDisplayVideoPolicy.Height}:{(int)content.X}:{(int)content.Y}:black"
            : "";
        // The [enc] branch passes through unchanged and is left unlabeled, so ffmpeg maps it to
        // the output. The [bf] branch samples every 15th frame, reports black frames on stderr,
        // and discards them.
        return captureFilter + convert + pad +
               // setsar=1 keeps the decoder's output geometry square-pixel.
               ",setsar=1," +
               "split=2[bf][enc];" +
               $"[bf]framestep={BlackFrameSampleInterval}," +
               $"blackframe=amount={BlackFrameAmount}:threshold=24,nullsink;[enc]null";
    }

    /// <summary>
    /// Percentage of pixels that must be below the brightness threshold for blackframe to report a
    /// frame.
    /// </summary>
    const int BlackFrameAmount = 98;

    /// <summary>
    /// Only every 15th frame is fed to the blackness watchdog.
    /// </summary>
    internal const int BlackFrameSampleInterval = 15;

    /// <summary>
    /// Roughly two seconds of sampled frames, plus one, at least 3. Example: 30 fps gives 1 +
    /// ceil(4) = 5; 60 fps gives 9; 5 fps gives 2, raised to 3.
    /// </summary>
    internal static int BlackFrameDemotionThreshold(int fps) =>
        Math.Max(3, 1 + (int)Math.Ceiling(2.0 * Math.Max(1, fps) / BlackFrameSampleInterval));

    /// <summary>
    /// Example for a 2 s GOP at 30 fps: the first key frame is forced at t ≥ 2, and each later one
    /// needs both 2 s and 15 frames since the previous forced one.
    /// </summary>
    internal static string ForcedKeyFrameExpression(int gopSeconds, int fps)
    {
        int minimumFrames = ForcedKeyFrameMinimumFrames(gopSeconds, fps);
        // FFmpeg's expression constants are source frame numbers. Without the
        // minimum count, compaction/VFR can create thousands of key frames in
        // one wall-clock GOP because the elapsed-time part alone remains true.
        return $"if(isnan(prev_forced_t),gte(t,{gopSeconds})," +
            $"gte(t,prev_forced_t+{gopSeconds})*gte(n,prev_forced_n+{minimumFrames}))";
    }

    /// <summary>
    /// Chooses the source capture rate and the keyframe frame interval together:
    /// gfxcapture gets a ceiling derived from the display refresh rate, the other
    /// backends capture at the requested rate.
    /// </summary>
    internal static (int CaptureFps, int Gop) FrameRateArguments(
        CaptureBackend backend,
        int fps,
        int displayRefreshHz,
        int gopSeconds)
    {
        // The GOP in frames follows the capture rate, not the requested rate. Example: gfxcapture
        // at 30 fps on a 60 Hz display captures at 40, so a 2 s GOP is 80 frames.
        int captureFps = backend == CaptureBackend.GfxCapture
            ? GfxCaptureMaxFramerate(fps, displayRefreshHz)
            : Math.Max(1, fps);
        return (captureFps, captureFps * gopSeconds);
    }

    /// <summary>
    /// WGC's max_framerate ceiling: with an unknown or implausible
    /// refresh rate, 1.5× the target; otherwise derived from a divisor of the
    /// display refresh rate, never below the target and never above 1000.
    /// </summary>
    internal static int GfxCaptureMaxFramerate(int targetFps, int displayRefreshHz)
    {
        // Example: with an unknown refresh rate and a 30 fps target the result is 45. At 144 Hz
        // with a 60 fps target the divisor is 2 and the result is ceil(144 / 1.5) = 96. At 144 Hz
        // with a 95 fps target the divisor moves from 1 to 2, giving 96.
        int target = Math.Max(1, targetFps);
        if (displayRefreshHz < 20 ||
            displayRefreshHz > 1000)
        {
            return (int)Math.Ceiling(target * 1.5);
        }

        int divisor = Math.Max(
            1,
            (int)Math.Floor(
                displayRefreshHz / (double)target + 0.1));
        // Take the next divisor when this one overshoots the target by more
        // than 1.5× and the next still reaches 70% of it.
        if (displayRefreshHz / (double)divisor > target * 1.5
            && displayRefreshHz / (double)(divisor + 1) >= target * 0.7)
        {
            divisor++;
        }

        // Dividing by divisor - 0.5 places the ceiling halfway toward the next faster divisor of
        // the refresh rate. The clamp keeps it at least the target and at most 1000.
        int evenGrid = (int)Math.Ceiling(displayRefreshHz / (divisor - 0.5));
        return Math.Clamp(evenGrid, target, 1000);
    }

    /// <summary>
    /// Secure desktop always wins. Black that followed visible content means the content itself is
    /// black. Black from the first frame demotes the backend unless GDI read the region and also
    /// saw black.
    /// </summary>
    internal static BlackFrameVerdict DecideBlackFrameVerdict(
        bool blackSinceFirstFrame, bool secureDesktopActive, bool? gdiSeesContent)
    {
        if (secureDesktopActive)
            return BlackFrameVerdict.SecureDesktop;
        if (!blackSinceFirstFrame)
            return BlackFrameVerdict.ContentIsBlack;
        // Only a GDI read that positively sees black clears the backend; an
        // unreadable screen still demotes.
        return gdiSeesContent == false
            ? BlackFrameVerdict.ContentIsBlack
            : BlackFrameVerdict.DemoteBackend;
    }

    /// <summary>
    /// Called on the stderr thread for each line. It records error signatures, kills the process on
    /// assertions, notes gfxcapture's update-interval message, throttles ordinary lines, and judges
    /// runs of black frames.
    /// </summary>
    void HandleStderrLine(
        string line, int epoch, Process proc, FfmpegStderrThrottle throttle)
    {
        // `epoch` is an immutable snapshot of the producing process. Without
        // a fresh comparison, output already queued by a superseded process
        // could kill the newly started process or demote the wrong backend.
        if (!_running || epoch != Volatile.Read(ref _startEpoch))
            return;

        // Any classified line is accumulated into the process's signature, which
        // DecidePipelineDemotion reads after the process exits.
        FfmpegStderrSignature signature = FfmpegStderrClassifier.Classify(line);
        if (signature != FfmpegStderrSignature.None)
        {
            lock (_lifecycle)
            {
                if (!_running || epoch != _startEpoch)
                    return;
                _procStderrSignature |= signature;
            }
            Session.Log.Line("ffmpeg! " + line);
            // The kill makes stdout end, and ReadLoop then handles the exit with the signature
            // already recorded, which it waits for by joining this thread.
            if ((signature & FfmpegStderrSignature.Assertion) != 0)
            {
                // A process that hit an internal assertion is ended right away.
                Session.Log.Line(
                    $"ffmpeg pid={SafeProcessId(proc)} hit an internal assertion " +
                    $"({FfmpegStderrClassifier.Describe(signature)}); ending it now");
                try { proc.Kill(entireProcessTree: true); }
                catch { }
            }
            return;
        }
        // This message marks the process as possibly update-driven; it is logged once here and not
        // passed to the throttle.
        if (_procCaptureBackend == CaptureBackend.GfxCapture
            && line.Contains("minimum update interval", StringComparison.OrdinalIgnoreCase))
        {
            lock (_lifecycle)
            {
                if (!_running || epoch != _startEpoch)
                    return;
                _procGfxUpdateIntervalUnavailable = true;
            }
            Session.Log.Line("ffmpeg! " + line + " (gfxcapture may be update-driven on this display)");
            return;
        }
        if (!TryParseBlackFrameNumber(line, out int blackFrame))
        {
            string? summary;
            // The throttle decides whether this line is logged and may also emit a summary of
            // suppressed lines.
            if (throttle.Observe(line, Environment.TickCount64, out summary))
                Session.Log.Line("ffmpeg! " + line);
            if (summary is not null)
                Session.Log.Line(summary);
            return;
        }

        bool demotedBackend = false;
        lock (_lifecycle)
        {
            if (!_running || epoch != _startEpoch)
                return;
            // Observe returns the current run length of consecutive black reports.
            int consecutive = _blackFrames.Observe(blackFrame);
            int demotionThreshold = BlackFrameDemotionThreshold(_fps);
            // Below the threshold nothing happens. After one backend accusation in this process,
            // later runs are ignored.
            if (consecutive < demotionThreshold || _blackSuspectReported)
                return;
            // GDI has no backend to demote and a black screen saver is its
            // normal output, so the first report is enough.
            if (_procCaptureBackend == CaptureBackend.Gdigrab)
            {
                _blackSuspectReported = true;
                Session.Log.Line($"capture health: GDI also emitted {consecutive} " +
                    "consecutive all-black frames; the desktop may be locked, protected, or genuinely black; refreshing GPU capability");
                RefreshProbeLocked();
                return;
            }
            bool secureDesktop = HeadlessDesktop.IsSecureInputDesktopActive;
            // Corroboration: black since the first frame only
            // accuses the backend when a GDI read of the same region does not
            // see a black screen too.
            bool? gdiSeesContent = null;
            // The GDI read runs only for runs that have been black since the first frame. A failed
            // read leaves gdiSeesContent null, which still demotes.
            if (!secureDesktop && _blackFrames.BlackSinceFirstFrame
                && DesktopContentProbe.TryDetectContent(
                    _capX, _capY, _capW, _capH, out bool contentSeen))
            {
                gdiSeesContent = contentSeen;
            }
            switch (DecideBlackFrameVerdict(
                _blackFrames.BlackSinceFirstFrame, secureDesktop, gdiSeesContent))
            {
                case BlackFrameVerdict.SecureDesktop:
                    // Secure-desktop screens are valid output even when they
                    // are all black: never accuse a capture backend, and rearm
                    // the window.
                    _blackFrames.RestartWindow();
                    if (!_blackSecureDesktopReported)
                    {
                        _blackSecureDesktopReported = true;
                        Session.Log.Line($"capture health: {_procCaptureBackend} emitted {consecutive} consecutive " +
                            "all-black frames while the secure desktop (UAC/Winlogon) is active; keeping the backend");
                    }
                    break;
                case BlackFrameVerdict.ContentIsBlack:
                    _blackFrames.RestartWindow();
                    if (!_blackContentReported)
                    {
                        _blackContentReported = true;
                        Session.Log.Line($"capture health: {_procCaptureBackend} emitted {consecutive} consecutive " +
                            $"all-black frames but the screen is black itself " +
                            $"(backend showed content before={!_blackFrames.BlackSinceFirstFrame} " +
                            $"gdiSeesContent={gdiSeesContent?.ToString() ?? "unknown"}); keeping the backend");
                    }
                    break;
                default:
                    // Set before demoting so a second run from the same process cannot demote
                    // twice.
                    _blackSuspectReported = true;
                    string corroboration = "consecutive all-black frames since the first frame while GDI " +
                        (gdiSeesContent == true ? "sees content" : "could not read the screen");
                    switch (_procCaptureBackend)
                    {
                        case CaptureBackend.GfxCapture:
                            _gfxCaptureBroken = true;
                            demotedBackend = true;
                            Session.Log.Line($"capture health: gfxcapture emitted {consecutive} {corroboration}; " +
                                "trying Desktop Duplication/GDI");
                            ScheduleCaptureBackendRetryLocked("consecutive all-black frames");
                            QueueCapabilitiesChangedNotificationLocked();
                            break;
                        case CaptureBackend.Ddagrab:
                            _ddagrabBroken = true;
                            demotedBackend = true;
                            Session.Log.Line($"capture health: ddagrab emitted {consecutive} {corroboration}; trying GDI");
                            ScheduleCaptureBackendRetryLocked("consecutive all-black frames");
                            QueueCapabilitiesChangedNotificationLocked();
                            break;
                    }
                    // The restart happens under the lock. The process is replaced on the next
                    // backend, and the GPU retry scheduled above may bring the demoted backend
                    // back later.
                    if (demotedBackend)
                        StartProcessLocked();
                    break;
            }
        }
    }

    /// <summary>
    /// Process.Id can throw once the process object has been disposed, so 0 stands in for log text
    /// only.
    /// </summary>
    static int SafeProcessId(Process proc)
    {
        try { return proc.Id; }
        catch { return 0; }
    }

    /// <summary>
    /// Takes the decimal digits right after the first "frame:" in a line that mentions blackframe.
    /// Example: "... frame:45 pblack:99 ..." gives 45; no digits, or a value that overflows int,
    /// gives false.
    /// </summary>
    static bool TryParseBlackFrameNumber(string line, out int frameNumber)
    {
        frameNumber = 0;
        if (!line.Contains("blackframe", StringComparison.OrdinalIgnoreCase))
            return false;
        int marker = line.IndexOf("frame:", StringComparison.Ordinal);
        if (marker < 0)
            return false;
        int start = marker + "frame:".Length;
        int end = start;
        while (end < line.Length && char.IsDigit(line[end]))
            end++;
        return end > start && int.TryParse(line.AsSpan(start, end - start), out frameNumber);
    }

    /// <summary>
    /// Runs on its own thread for one process. It parses AVI chunks from stdout into packets until
    /// the stream ends or the epoch changes, and then decides how to react if the exit was not
    /// requested.
    /// </summary>
    void ReadLoop(Process proc, int epoch, Thread stderrThread)
    {
        Stream stdout = proc.StandardOutput.BaseStream;
        var parser = new AviStreamParser();
        var packets = new List<byte[]>(4);
        byte[] buffer = new byte[65536];
        try
        {
            // Unlocked reads here are only an early exit. Every state change after a packet
            // re-checks the epoch under the lock.
            while (_running && epoch == _startEpoch)
            {
                int read = stdout.Read(buffer, 0, buffer.Length);
                // Zero bytes means ffmpeg closed stdout, normally because it exited. The epoch
                // re-check drops a buffer that arrived after a stop.
                if (read <= 0 || epoch != _startEpoch)
                    break;
                // Logged once per source instance, not once per process.
                if (!_firstBytesLogged)
                {
                    _firstBytesLogged = true;
                    Session.Log.Line($"ffmpeg first stdout bytes={read}");
                }
                packets.Clear();
                parser.Push(buffer, 0, read, packets);
                foreach (byte[] packet in packets)
                    HandlePacket(packet, epoch);
                if (parser.ResyncSkippedBytes > 0 && !_aviResyncLogged)
                {
                    _aviResyncLogged = true;
                    Session.Log.Line("ffmpeg output lost AVI chunk framing once; resynchronised");
                }
            }
        }
        catch (Exception)
        {
        }
        // Waits up to half a second, so stderr lines describing the failure are classified before
        // the exit is judged.
        try { stderrThread.Join(500); } catch { }

        lock (_lifecycle)
        {
            // A deliberate stop or pause already changed the epoch, so the exit is not treated as
            // a crash.
            if (!_running || epoch != _startEpoch)
                return;
            // An exit during recovery or idle ends that state. A pending poll for this epoch is
            // disarmed, and the normal restart below replaces it.
            if (_waitingForDisplayRecovery)
            {
                _waitingForDisplayRecovery = false;
                _pausedForDisconnectedRdp = false;
                if (_restartArmedEpoch == epoch)
                {
                    _restartArmedEpoch = -1;
                    _restartTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            _healthArmedEpoch = -1;
            _healthTimer.Change(Timeout.Infinite, Timeout.Infinite);

            DateTime now = DateTime.UtcNow;
            TimeSpan lifetime = now - _procStartedUtc;
            // Lives shorter than three seconds, exits without a frame, and exits within thirty
            // seconds of the previous crash each count as unstable.
            bool diedEarly = lifetime < TimeSpan.FromSeconds(3);
            bool noAccessUnit = _procAccessUnitCount == 0;
            bool recentDeath = _lastUnexpectedExitUtc != default
                && now - _lastUnexpectedExitUtc < TimeSpan.FromSeconds(30);
            bool disconnected = HeadlessDesktop.IsDisconnectedRemoteSession;
            bool secureDesktop = !disconnected && HeadlessDesktop.IsSecureInputDesktopActive;
            // Exits while the secure desktop is shown are expected and do not count toward
            // demotion.
            if (!secureDesktop)
            {
                _lastUnexpectedExitUtc = now;
                // Example: a crash after a long healthy run resets the count to 1. A second crash
                // within 30 s raises it to 2, which triggers a demotion attempt below.
                _consecutiveUnstableDeaths = diedEarly || noAccessUnit || recentDeath
                    ? _consecutiveUnstableDeaths + 1
                    : 1;
            }
            if (disconnected)
            {
                PauseUntilDisplayRecoveryLocked("RDP desktop is disconnected", true);
                return;
            }
            if (secureDesktop)
            {
                Session.Log.Line($"ffmpeg exited after {lifetime.TotalSeconds:F1}s while the secure desktop is active; " +
                    "polling for the user desktop");
                PauseUntilDisplayRecoveryLocked(
                    "secure desktop (UAC/Winlogon) is active", false, SecureDesktopPollMs);
                return;
            }

            // Demotes immediately when the process ran three seconds without a frame, when
            // gfxcapture hit the filter-graph assertion, or after two unstable exits in a row.
            bool producedNothing = noAccessUnit && lifetime >= TimeSpan.FromSeconds(3);
            bool filterGraphAbort = (_procStderrSignature & FfmpegStderrSignature.FilterGraphInputAssertion) != 0
                && _procCaptureBackend == CaptureBackend.GfxCapture;
            if (producedNothing || filterGraphAbort || _consecutiveUnstableDeaths >= 2)
            {
                string symptom = filterGraphAbort
                    ? $"aborted ffmpeg after {lifetime.TotalSeconds:F1}s (filter-graph assertion)"
                    : noAccessUnit
                        ? $"exited after {lifetime.TotalSeconds:F1}s without a valid access unit"
                        : "keeps exiting (" + FfmpegStderrClassifier.Describe(_procStderrSignature) + ")";
                // If nothing could be demoted and the process was already on GDI with libx264,
                // capture pauses with backoff. Otherwise it falls through to a normal restart.
                if (!TryDemoteCurrentPipelineLocked(symptom)
                    && _procCaptureBackend == CaptureBackend.Gdigrab
                    && !_procUsedHardwareEncoder)
                {
                    PauseUntilDisplayRecoveryLocked("terminal GDI + libx264: " + symptom, false);
                    return;
                }
            }

            // Example: count 1 gives 1000 ms, 2 gives 2000, 3 gives 4000, and 6 or more gives
            // 32000, capped at 30000. After a demotion the count is 0, giving 1000.
            int delayMs = Math.Min(CaptureRetryInitialDelayMs,
                1000 << Math.Min(5, Math.Max(0, _consecutiveUnstableDeaths - 1)));
            Session.Log.Line($"ffmpeg exited unexpectedly — restarting in {delayMs}ms");
            ArmRestartLocked(delayMs);
        }
    }

    /// <summary>
    /// Runs on the reader thread. It splits a packet into Annex B NAL units, keeps parameter sets
    /// and picture NALs under the lock, and invokes the resulting publications after releasing it.
    /// </summary>
    void HandlePacket(byte[] packet, int epoch)
    {
        List<byte[]> nals = AnnexB.SplitNals(packet);
        if (nals.Count == 0)
            return;
        Action? publishFormat;
        Action? publishAccessUnit;
        lock (_lifecycle)
        {
            if (!_running || epoch != _startEpoch)
                return;
            var pictureNals = new List<byte[]>(2);
            bool keyframe = false;
            bool parameterSetsSeen = false;
            foreach (byte[] nal in nals)
            {
                if (_procIsHevc)
                {
                    // HEVC carries the NAL type in bits 1 to 6 of the first byte. Types 32, 33 and
                    // 34 are VPS, SPS and PPS, 16 to 21 are IRAP (key) pictures, and other types
                    // above 31 are dropped.
                    int type = (nal[0] >> 1) & 0x3F;
                    switch (type)
                    {
                        case 32:
                            _vps = nal;
                            parameterSetsSeen = true;
                            break;
                        case 33:
                            _sps = nal;
                            parameterSetsSeen = true;
                            break;
                        case 34:
                            _pps = nal;
                            parameterSetsSeen = true;
                            break;
                        default:
                            if (type > 31)
                                break;
                            pictureNals.Add(nal);
                            if (type >= 16 && type <= 21)
                                keyframe = true;
                            break;
                    }
                    continue;
                }
                // H.264 carries the type in the low five bits. 7 and 8 are SPS and PPS, 1 is a
                // non-IDR slice and 5 an IDR slice; all other types, such as SEI, are dropped.
                switch (nal[0] & 0x1F)
                {
                    case 7:
                        _sps = nal;
                        parameterSetsSeen = true;
                        break;
                    case 8:
                        _pps = nal;
                        parameterSetsSeen = true;
                        break;
                    case 1:
                        pictureNals.Add(nal);
                        break;
                    case 5:
                        pictureNals.Add(nal);
                        keyframe = true;
                        break;
                }
            }
            // The format is published before the access unit from the same packet, so a consumer
            // has the parameter sets before the key frame that needs them.
            publishFormat = parameterSetsSeen ? CreateFormatPublicationLocked(epoch) : null;
            publishAccessUnit = pictureNals.Count > 0
                ? CreateAccessUnitPublicationLocked(AnnexB.ToAvcc(pictureNals), keyframe, epoch)
                : null;
        }
        // Re-checked after the lock is released, so a process stopped in between publishes
        // nothing.
        if (!_running || epoch != Volatile.Read(ref _startEpoch))
            return;
        publishFormat?.Invoke();
        publishAccessUnit?.Invoke();
    }

    /// <summary>
    /// Caller holds _lifecycle. Each emitted access unit counts as proof of life: recovery waits
    /// end, backoffs reset, the health timer is disarmed, and a deferred probe runs.
    /// </summary>
    Action? CreateAccessUnitPublicationLocked(byte[] avcc, bool keyframe, int epoch)
    {
        if (!_running || epoch != _startEpoch)
            return null;
        // Counted even when no handler is attached, so bitrate decisions reflect what the encoder
        // emits.
        _outputMeter.Add(avcc.Length, Environment.TickCount64);
        if (_waitingForDisplayRecovery)
        {
            _waitingForDisplayRecovery = false;
            if (_restartArmedEpoch == epoch)
            {
                _restartArmedEpoch = -1;
                _restartTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            Session.Log.Line($"capture resumed on {_procCaptureBackend} after an idle/recovery wait");
        }
        // Any frame ends the recovery backoff, so the next pause starts again at 30 s.
        _displayRecoveryAttempt = 0;
        if (_procCaptureBackend == CaptureBackend.GfxCapture)
        {
            _gfxCaptureSucceededForTarget = true;
            _gfxNoAccessUnitRetryCount = 0;
        }
        // A working GPU backend with no demotion left cancels GPU retries and resets their
        // backoff.
        bool gpuBackend = _procCaptureBackend is CaptureBackend.GfxCapture or CaptureBackend.Ddagrab;
        if (gpuBackend && !_gfxCaptureBroken && !_ddagrabBroken)
        {
            _captureRetryAttempt = 0;
            CancelCaptureBackendRetryLocked();
        }
        _procAccessUnitCount++;
        // Disarms the health timer on the first access unit, so OnHealthTimer never judges a
        // producing process.
        if (_procAccessUnitCount == 1 && _healthArmedEpoch == epoch)
        {
            _healthArmedEpoch = -1;
            _healthTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        if (_procAccessUnitCount == 1 && _probeRefreshDeferredUntilFirstFrame)
        {
            _probeRefreshDeferredUntilFirstFrame = false;
            RefreshProbeLocked();
        }
        _auCount++;
        // Logs the first access unit and every 60th. _auCount is per instance, not per process.
        if (_auCount == 1 || _auCount % 60 == 0)
            Session.Log.Line($"access units emitted={_auCount} (last keyframe={keyframe})");
        Action<byte[], bool, ulong, uint, uint>? handler = AccessUnit;
        if (handler is null)
            return null;
        // The timestamp is taken under the lock when the publication is built, not when the
        // handler finally runs.
        ulong ptsNanos = Session.HostController.NowNanos();
        uint formatGeneration = _formatGeneration;
        uint captureSessionGeneration = _captureSessionGeneration;
        return () => handler(avcc, keyframe, ptsNanos, formatGeneration, captureSessionGeneration);
    }

    /// <summary>
    /// Caller holds _lifecycle. Returns a publication only when a complete parameter set exists and
    /// differs from the last one published, bumping the format generation.
    /// </summary>
    Action? CreateFormatPublicationLocked(int epoch)
    {
        if (!_running || epoch != _startEpoch)
            return null;
        if (_sps is null || _pps is null)
            return null;
        if (_procIsHevc && _vps is null)
            return null;
        // H.264 publishes an empty VPS; HEVC requires a real one, which was checked above.
        byte[] vps = _procIsHevc ? _vps! : Array.Empty<byte>();
        // A null last-published set compares unequal, so the first complete set after a start is
        // always published. For H.264, two empty VPS arrays compare equal.
        if (BytesEqual(vps, _lastEmittedVps ?? Array.Empty<byte>())
            && BytesEqual(_sps, _lastEmittedSps)
            && BytesEqual(_pps, _lastEmittedPps))
            return null;
        _lastEmittedVps = vps;
        _lastEmittedSps = _sps;
        _lastEmittedPps = _pps;
        Action<VideoCodec, byte[], byte[], byte[], uint, uint>? handler = FormatChanged;
        if (handler is null)
            return null;
        VideoCodec codec = _procIsHevc ? VideoCodec.Hevc : VideoCodec.H264;
        byte[] sps = _sps;
        byte[] pps = _pps;
        // The format generation increases only when a handler is attached to receive the change.
        uint generation = ++_formatGeneration;
        uint captureSessionGeneration = _captureSessionGeneration;
        Session.Log.Line($"video format ready codec={(codec == VideoCodec.Hevc ? "hevc" : "h264")} " +
            $"vps={vps.Length} sps={sps.Length} pps={pps.Length} gen={generation}");
        return () => handler(codec, vps, sps, pps, generation, captureSessionGeneration);
    }

    /// <summary>
    /// Null on either side is unequal, two empty arrays are equal, and otherwise the contents are
    /// compared byte by byte.
    /// </summary>
    static bool BytesEqual(byte[]? a, byte[]? b)
    {
        if (a is null || b is null)
            return false;
        if (a.Length == 0 && b.Length == 0)
            return true;
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }

    /// <summary>
    /// Republishes the current parameter sets with the unchanged format generation, so a consumer
    /// can re-initialise its decoder. It does not restart the encoder.
    /// </summary>
    public void RequestKeyframe()
    {
        Action? publish = null;
        int epoch;
        lock (_lifecycle)
        {
            if (!_running)
                return;
            epoch = _startEpoch;
            byte[]? sps = _sps;
            byte[]? pps = _pps;
            // HEVC needs its VPS; until one has been seen, nothing is published.
            byte[]? vps = _procIsHevc ? _vps : Array.Empty<byte>();
            Action<VideoCodec, byte[], byte[], byte[], uint, uint>? handler = FormatChanged;
            if (sps != null && pps != null && vps != null && handler != null)
            {
                VideoCodec codec = _procIsHevc ? VideoCodec.Hevc : VideoCodec.H264;
                uint generation = _formatGeneration;
                uint captureSessionGeneration = _captureSessionGeneration;
                publish = () => handler(codec, vps, sps, pps, generation, captureSessionGeneration);
            }
        }
        // Published outside the lock, and only if the same process is still running.
        if (publish != null && _running && epoch == Volatile.Read(ref _startEpoch))
            publish();
    }

    /// <summary>
    /// The GPU scaling fields default to false, so a two-capability fallback means capture without
    /// GPU scaling.
    /// </summary>
    internal sealed record Capabilities(
        bool HasGfxCapture,
        bool HasDdagrab,
        string? HwEncoder,
        bool GfxCaptureScales = false,
        bool HasD3d11Scale = false);

    /// <summary>
    /// Outcomes of DecideRestartTimerAction, each handled by its own branch in OnRestartTimer.
    /// </summary>
    internal enum RestartTimerAction
    {
        Ignore,
        PollDisconnectedSession,
        PollSecureDesktop,
        MonitorUpdateDrivenIdle,
        RestartPausedPipeline,
        RestartUnexpectedExit,
    }

    /// <summary>
    /// Outcomes of the session watch poll; None re-arms the poll without changing capture.
    /// </summary>
    internal enum SessionWatchAction
    {
        None,
        PauseForDisconnectedRdp,
        WakeAfterConsoleRecovery,
    }

    /// <summary>
    /// Verdict for a black run: secure desktop, genuinely black content, or a
    /// capture-backend failure.
    /// </summary>
    internal enum BlackFrameVerdict
    {
        SecureDesktop,
        ContentIsBlack,
        /// <summary>
        /// DemoteBackend is chosen only for black since the first frame that a GDI read did not
        /// show to be black.
        /// </summary>
        DemoteBackend,
    }

    /// <summary>
    /// Enumerator of the gfxcapture no-access-unit decision for a still-alive process.
    /// </summary>
    internal enum GfxNoAccessUnitAction
    {
        /// <summary>
        /// Only TreatAsUpdateDrivenIdle keeps the process running; the other two replace or demote
        /// it.
        /// </summary>
        TreatAsUpdateDrivenIdle,
        RetrySameBackend,
        DemoteTemporarily,
    }
}
