/*
 * Holds the state of a host session that streams a Windows display to a paired client and injects
 * that client's input, and starts and stops video capture. Its fields cover LAN and relay
 * transports, pairing, the session cipher, video pacing, focus mode, clipboard and timers; the
 * shown methods guard them with _gate, and members ending in Locked read that state without taking
 * the lock themselves. StartVideo checks the session and desktop conditions, snapshots the
 * requested capture profile, configures the adaptive source and pacer, then starts capture and the
 * video handshake. ApplyEncodeProfile and ResolveFrameRateLocked derive resolution, bitrate bounds
 * and frame rate from link kind, encoder capabilities and the selected monitor.
 * OnVideoProbeCompleted reruns that derivation and restarts capture when the result changes.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using MacPad.Core;
using MacPad.Host.Input;
using MacPad.Host.Native;
using MacPad.Host.Video;

namespace MacPad.Host.Session;

public sealed partial class HostController
{
    private readonly IdentityStore _store;
    private readonly DisplayBrightnessController _brightness;
    private readonly IVideoSource _video;
    private readonly VideoSendPacer _pacer;
    /// <summary>
    /// Volatile because the brightness callback and OnElevatedForegroundChanged read it before, or
    /// without, taking _gate.
    /// </summary>
    private volatile bool _stopping;
    private TcpHostListener? _lanListener;
    private MdnsAdvertiser? _mdns;
    private string? _lanSignature;
    private UdpHostLane? _lanUdp;
    private MessageChannel? _lanChannel;
    private TcpTransport? _lanTcp;
    private RelayTransport? _relayTransport;
    private MessageChannel? _relayChannel;
    private RelayTransport? _activeRelayTransport;
    private MessageChannel? _activeRelayChannel;
    private RelayTransport? _pendingRelayTransport;
    private MessageChannel? _pendingRelayChannel;
    private Hello? _pendingRelayHello;
    private RelayUdpLane? _relayUdpLane;
    private RelayDatagramLaneHealth? _relayLaneHealth;
    private System.Threading.Timer? _relayLaneWatchdogTimer;
    private long _relayLaneGeneration;
    private bool _relayHelloRejected;
    private bool _relayHelloRejectionNoticed;
    private Origin _active;
    private PairingStateMachine? _pairing;
    private SessionCipher? _cipher;
    private MessageChannel? _pendingChannel;
    private TcpTransport? _pendingTcp;
    private Hello? _pendingHello;
    private System.Threading.Timer? _relayReopenTimer;
    private System.Threading.Timer? _pendingTimeoutTimer;
    private System.Threading.Timer? _pendingRelayTimeoutTimer;
    private System.Threading.Timer? _livenessTimer;
    private System.Threading.Timer? _videoHoldTimer;
    private System.Threading.Timer? _videoReadyTimer;
    private long _relayReopenGeneration;
    private long _relayRegistrationOpenedTick;
    private long _videoHoldGeneration;
    private long _lastVideoFrameTick;
    private long _lastVideoWatchdogRestartTick;
    private int _displayRecoveryInFlight;
    private bool _displayRecoveryPending;
    private bool _pendingDisplayMoveToConsole;
    private bool _pendingDisplayRequestElevation;
    private bool _pendingDisplayForceConsoleMove;
    private bool _pendingDisplayEnableExtendedDesktop;
    private bool _displayRecoveryCaptureSuspended;
    private long _lastAutomaticConsoleMoveTick;
    private const long AutomaticConsoleMoveRetryCooldownMs = 15000L;
    private const int ConsoleDesktopStabilizationTimeoutMs = 12000;
    private const int ConsoleDesktopStableSamples = 2;
    private const long RelayRegistrationRecycleMs = 120000L;
    private const long VideoNoFrameTimeoutMs = 8000L;
    private const long VideoWatchdogCooldownMs = 20000L;
    private const int VideoWarmHoldMs = 12000;
    private const int FlushCloseDelayMs = 3000;
    private const int FailedPairingCloseDelayMs = 60000;
    private string _relayCode;
    private string _relayPin;
    private string _lanPin;
    private int _observedLockouts;
    private PairingStateMachine? _pendingPairing;
    private bool _pendingPairingIsRelay;
    private bool _pairingReceivedBegin;
    private bool _pendingPairingReceivedBegin;
    private const int PendingPairingTimeoutMs = 90000;
    private const double HandshakeHoldSeconds = 10d;
    private string? _peerFingerprint;
    private uint _videoFrameId;
    private uint _videoStreamEpoch;
    private uint _awaitingVideoReadyEpoch;
    private int _videoReadyAttempts;
    private bool _streaming;
    /// <summary>
    /// Stored as an int so SetCapturePowerActive can swap it atomically with Interlocked.Exchange;
    /// 1 means capture power is on and 0 means off.
    /// </summary>
    private int _capturePowerActive;
    private bool _sessionLocked;
    private uint _clientCapabilities;
    private uint _lastAppliedInputSeq;
    private long _lastInputTick;
    private long _lastLocalPointerTick;
    private CursorTracker? _cursorTracker;
    private volatile bool _datagramLaneReady;
    private DatagramLaneState _datagramLaneState;
    private long _sessionPairedTick;
    private bool _encoderRestartNoticePending;
    private FocusCropEncoding.CropRect? _focusCropRect;
    private FocusCropEncoding.CropSource _focusCropSource;
    private long _lossObservedUntilTick;
    private long _videoStreamStartedTick;
    private long _firstFrameSentTick;
    private long _lastKeyFrameSentTick;
    private int _framesSinceKeyFrame;
    private long _lastKeyframeRestartTick;
    private long _periodicKeyframeWaitLoggedFor;
    private const long KeyframeRequestLossGraceMs = 150L;
    private const long KeyframeRestartAfterMs = 1000L;
    private const long KeyframeRestartMinimumIntervalMs = 3000L;
    private readonly System.Threading.Timer _tailRetransmitTimer;
    private List<VideoDatagram>? _tailFrameSlices;
    private bool _tailFrameIsKey;
    private long _tailRetransmits;
    private long _lastDiagnosticsLogTick;
    private const long ParityHoldAfterLossMs = 90000L;
    private const int HeavyLossReports = 3;
    private const long HeavyLossWindowMs = 10000L;
    private const int TailRetransmitDelayMs = 120;
    private const int TailRetransmitMaxBytes = 65536;
    private const long DiagnosticsIntervalMs = 10000L;
    private const long ActivityWithoutFramesMinMs = 400L;
    private const long ActivityWithoutFramesMaxMs = 3000L;
    /// <summary>
    /// Bitwise union of the host capability flags; HighFrameRatePolicy.Negotiated compares it with
    /// the flags the client reports in _clientCapabilities.
    /// </summary>
    public const uint AdvertisedCapabilities = HostCapabilities.PointerMotion | HostCapabilities.VideoParityFEC
        | HostCapabilities.CursorChannel | HostCapabilities.HostNotices | HostCapabilities.AppIconsOnDemand
        | HostCapabilities.HighFrameRate | HostCapabilities.ExternalDisplay1080p;
    private uint _activeVideoCaptureSessionGeneration;
    private uint _activeVideoFormatGeneration;
    private Clipboard? _pendingClipboard;
    private uint? _clipboardSequenceBeforeCopy;
    private int _clipboardCopyGeneration;
    private uint _clipboardOperationGeneration;
    private bool _clipboardLocalPasteWaitActive;
    private int _queuedLocalPasteCount;
    private Clipboard? _clipboardFiles;
    private readonly GateDispatcher _mainDispatcher;
    private int _selectedDisplay;
    private string? _currentDisplayStableKey;
    private string? _preferredDisplayStableKey;
    private bool _preferVirtualDisplay;
    private bool _externalDisplay1080p;
    private WindowsEncodeCapabilities _encodeCapabilities;
    private VideoCaptureProfile? _runningCaptureProfile;
    public Action<string>? OnStatus;
    public Action<bool>? OnCaptureActiveChanged;
    public Func<bool>? OnDisplayWakeRequested;
    public Action<string>? OnDisplayControlFeedback;
    public Action? OnPairingSecretsChanged;
    public Action<string>? OnUserNotice;
    private WindowFocusMode? _focusMode;
    private System.Threading.Timer? _focusTimer;
    private System.Threading.Timer? _focusSettleTimer;
    private long _focusGeneration;
    private int _focusSettleAttemptsRemaining;
    private (int, int, int, int)? _focusSentRect;
    private (int, int, int, int)? _focusRequestedRect;
    private (int, int, int, int)? _focusSettleLastObservedRect;
    private int _focusSettleStableObservationCount;
    private bool _focusSettleExpansionAttempted;
    private int _focusSettleExpansionWriteAttempts;
    private bool _focusRelayoutPending;
    private System.Threading.Timer? _activateRetryTimer;

    private readonly InputInjector _injector = new();
    private readonly VideoSlicer _slicer = new(1200);
    private readonly ReliableVideoFallbackPolicy _reliableVideoFallback = new();
    private readonly object _gate = new();
    private readonly object _lanRebuildLock = new();
    private readonly ConditionalWeakTable<RelayTransport, DatagramLaneGate> _relayLaneGates = new();
    private DateTime _lastInboundAt = DateTime.UtcNow;
    private readonly object _displayRecoveryRequestGate = new();
    private string _pendingDisplayRecoveryReason = "";
    private readonly Dictionary<System.Threading.Timer, Action> _closeTimers = new();
    private readonly PairingAttemptLimiter _pairingLimiter = new();
    private readonly DeferredSessionRequests _preAuthRequests = new();
    private bool _automaticConsoleMoveEnabled = true;
    private string _clientName = "deck";
    private readonly PointerPositionSequenceGate _pointerPositionGate = new();
    private readonly PointerAbsoluteSequenceBarrier _pointerAbsoluteBarrier = new();
    /// <summary>
    /// Every use clamps this into [_minKbps, _maxKbps]; with the defaults below, Math.Clamp(1200,
    /// 2500, 3500) gives 2500 until a profile or a change of target moves it.
    /// </summary>
    private int _targetKbps = 1200;
    private readonly DisplayWakeRecovery _displayWakeRecovery = new();
    private readonly PointerMotionTracker _pointerMotionTracker = new();
    private readonly CursorPublicationState _cursorPublication = new(0u);
    private readonly HostNoticeCenter _notices = new();
    /// <summary>
    /// Ordinal comparison, so app ids that differ only in letter case count as distinct.
    /// </summary>
    private HashSet<string> _announcedAppIds = new(StringComparer.Ordinal);
    private FocusCropEncodingMode _focusCropMode = FocusCropEncodingMode.RelayOnly;
    private readonly List<long> _recentLossReportTicks = new();
    private List<MonitorInfo> _monitors = new();
    /// <summary>
    /// Defaults that stay in use until ApplyEncodeProfile overwrites them from the selected link
    /// and monitor.
    /// </summary>
    private int _encodeWidth = 1280;
    private int _encodeHeight = 720;
    private int _encodeFps = 24;
    private int _minKbps = 2500;
    private int _maxKbps = 3500;
    private int _profileFps = 24;
    private readonly HighFrameRateSustainMonitor _highFrameRateMonitor = new();
    public string LanEndpoint { get; private set; } = "";
    private nint _focusWindow = IntPtr.Zero;
    private nint _focusPointerCenteredWindow = IntPtr.Zero;
    private readonly Dictionary<nint, WindowPlacementSnapshot> _focusSavedPlacements = new();
    private readonly PointerSeqDeduper _pointerDeltaDeduper = new();

    /// <summary>
    /// Wires up the collaborators: a brightness controller whose result callback logs, a dispatcher
    /// bound to _gate, a pacer that sends through SendVideoDatagram, the tail retransmit timer and
    /// the injector's elevated-window listener.
    /// </summary>
    public HostController(IdentityStore store, IVideoSource video)
    {
        _store = store;
        _video = video;
        _brightness = new DisplayBrightnessController(new WindowsDisplayBrightnessBackend(), result =>
        {
            // Results that arrive while shutting down are dropped, so no feedback reaches the UI
            // after stop begins.
            if (_stopping)
            {
                return;
            }
            Log.Line("brightness: " + result.Message);
            // Only failures reach OnDisplayControlFeedback; successful changes are only logged.
            if (!result.Succeeded)
            {
                OnDisplayControlFeedback?.Invoke(result.Message);
            }
        }, 120);
        // The relay PIN comes from the relay code through NormalizePairingCode, so the two are one
        // secret in two forms, while the LAN PIN is drawn on its own.
        _relayCode = PairingCrypto.RandomPairingCode();
        _relayPin = PairingCrypto.NormalizePairingCode(_relayCode);
        _lanPin = PairingCrypto.RandomPin();
        _mainDispatcher = new GateDispatcher(_gate);
        _pacer = new VideoSendPacer(SendVideoDatagram);
        // Created disarmed: Timeout.Infinite for both due time and period means it fires only
        // after something reschedules it.
        _tailRetransmitTimer = new System.Threading.Timer(OnTailRetransmitTimer, null, Timeout.Infinite, Timeout.Infinite);
        _injector.SetElevatedForegroundListener(OnElevatedForegroundChanged);
        // Only adaptive sources raise probe results; a plain IVideoSource never triggers the
        // mid-session re-profiling path.
        if (video is IAdaptiveVideoSource adaptive)
        {
            adaptive.ProbeCompleted += OnVideoProbeCompleted;
        }
    }

    /// <summary>
    /// Scales ElapsedTicks by 1e9 / Stopwatch.Frequency; at a 10 MHz frequency one tick is 100 ns,
    /// so 25 ticks give 2500. The product is a double before the cast, so very large values lose
    /// low-order nanoseconds.
    /// </summary>
    public static ulong NowNanos() => (ulong)(Clock.ElapsedTicks * (1e9 / Stopwatch.Frequency));

    private IAdaptiveVideoSource? AdaptiveVideo => _video as IAdaptiveVideoSource;

    /// <summary>
    /// The clamp keeps the cast in byte range: 300 monitors would report 255, and an empty list
    /// reports 0.
    /// </summary>
    private byte CurrentDisplayCount => (byte)Math.Clamp(_monitors.Count, 0, 255);

    /// <summary>
    /// Builds a new profile on every read from the current encode fields; parity assistance is
    /// requested only when the client advertised VideoParityFEC.
    /// </summary>
    private VideoCaptureProfile RequestedCaptureProfile => new(
        _encodeWidth, _encodeHeight, EffectiveEncodeFpsLocked(), _maxKbps,
        CursorChannelNegotiated, (_clientCapabilities & ClientCapabilities.VideoParityFEC) != 0);

    /// <summary>
    /// True only when the datagram lane is known to be unavailable, so video falls back to the
    /// reliable channel; fps and bitrate below are then adjusted by ReliableVideoLanePolicy.
    /// </summary>
    private bool ReliableLaneOnlyLocked => _datagramLaneState == DatagramLaneState.Unavailable;

    private int EffectiveEncodeFpsLocked() => ReliableVideoLanePolicy.TargetFps(_encodeFps, ReliableLaneOnlyLocked);

    /// <summary>
    /// The target is clamped to the profile's bounds first, and the reliable-lane policy is applied
    /// to that clamped value.
    /// </summary>
    private int EffectiveTargetKbpsLocked() => ReliableVideoLanePolicy.TargetKbps(
        Math.Clamp(_targetKbps, _minKbps, _maxKbps),
        ReliableLaneOnlyLocked);

    /// <summary>
    /// Each early exit turns capture power off; all except the first also zero _lastVideoFrameTick,
    /// so no last-frame time is kept while capture is deferred.
    /// </summary>
    private void StartVideo()
    {
        lock (_gate)
        {
            // Video needs an unstopped host, streaming requested, an established cipher and an
            // active origin; anything less returns quietly.
            if (_stopping || !_streaming || _cipher == null || _active == Origin.None)
            {
                SetCapturePowerActive(false);
                return;
            }
            if (_sessionLocked)
            {
                SetCapturePowerActive(false);
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                Log.Line("video start deferred: Windows session is locked");
                return;
            }
            if (_displayRecoveryCaptureSuspended)
            {
                SetCapturePowerActive(false);
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                Log.Line("video start deferred: display/input desktop recovery is in progress");
                return;
            }
            if (_monitors.Count == 0)
            {
                SetCapturePowerActive(false);
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                Log.Line("video start deferred: no active Windows display");
                return;
            }
            if (HeadlessDesktop.IsDisconnectedRemoteSession)
            {
                SetCapturePowerActive(false);
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                Log.Line("video start deferred: confirmed RDP desktop is disconnected");
                return;
            }

            // Recorded before Start so UpdateFrameRateLocked can later adjust the fps of the
            // profile that is actually running.
            _runningCaptureProfile = RequestedCaptureProfile;
            // Both generations stay 0 until Start returns; a 0 session generation below is treated
            // as a failed start.
            _activeVideoCaptureSessionGeneration = 0u;
            _activeVideoFormatGeneration = 0u;
            // Seeds the last-frame time with now, so time without frames is measured from capture
            // start and not from an older session.
            Interlocked.Exchange(ref _lastVideoFrameTick, Environment.TickCount64);
            var cursorChannel = CursorChannelNegotiated;
            AdaptiveVideo?.SetParityAssisted((_clientCapabilities & ClientCapabilities.VideoParityFEC) != 0);
            // The cursor is drawn into frames only when no separate cursor channel was negotiated;
            // otherwise the cursor tracker started below carries it.
            AdaptiveVideo?.SetCaptureCursor(!cursorChannel);
            var targetKbps = EffectiveTargetKbpsLocked();
            _pacer.SetTargetBitrate(targetKbps);
            _videoStreamStartedTick = Environment.TickCount64;
            _firstFrameSentTick = 0L;
            _lastKeyFrameSentTick = 0L;
            _framesSinceKeyFrame = 0;
            // Wake requests stop once display wake recovery reports exhaustion, and capture power
            // is reported active only while recovery is not exhausted.
            _displayWakeRecovery.EnsureStarted(Environment.TickCount64);
            if (!_displayWakeRecovery.IsExhausted)
            {
                RequestDisplayWakeLocked("capture start");
            }
            SetCapturePowerActive(!_displayWakeRecovery.IsExhausted);
            // On an exception capture power is switched off before rethrowing, so the UI is not
            // left showing capture as active; the exception then leaves the lock to the caller.
            try
            {
                _activeVideoCaptureSessionGeneration = _video.Start(
                    _encodeWidth, _encodeHeight, EffectiveEncodeFpsLocked(), EncoderKbpsLocked(targetKbps));
                if (_activeVideoCaptureSessionGeneration == 0u)
                {
                    SetCapturePowerActive(false);
                }
            }
            catch
            {
                SetCapturePowerActive(false);
                throw;
            }
            UpdateCaptureDegradedNoticeLocked();
            if (cursorChannel)
            {
                StartCursorTrackerLocked();
            }
            // Checked again here; with both true the handshake with the client begins right after
            // capture starts.
            if (_streaming && _cipher != null)
            {
                BeginVideoHandshakeLocked("capture started");
            }
        }
    }

    /// <summary>
    /// Generations are zeroed first and the pacer and tail retransmit are cleared before the source
    /// stops, so queued slices and retransmits from the old stream are discarded.
    /// </summary>
    private void StopVideoCapture()
    {
        lock (_gate)
        {
            _activeVideoCaptureSessionGeneration = 0u;
            _activeVideoFormatGeneration = 0u;
            _pacer.Reset();
            CancelTailRetransmitLocked();
            StopCursorTrackerLocked();
            SetCapturePowerActive(false);
            _video.Stop();
        }
    }

    /// <summary>
    /// Raises OnCaptureActiveChanged only on a transition: calling with true twice makes the second
    /// Exchange return 1, equal to value, so it returns silently. The callback runs on the calling
    /// thread, which here often holds _gate.
    /// </summary>
    private void SetCapturePowerActive(bool active)
    {
        var value = active ? 1 : 0;
        if (Interlocked.Exchange(ref _capturePowerActive, value) == value)
        {
            return;
        }
        OnCaptureActiveChanged?.Invoke(active);
    }

    /// <summary>
    /// A wake is attempted only for an authenticated, active session with a live channel, and
    /// CapturePowerPolicy may still refuse based on whether this is a remote session; the outcome
    /// is only logged.
    /// </summary>
    private void RequestDisplayWakeLocked(string reason)
    {
        if (!CapturePowerPolicy.CanWakeDisplay(
                !_stopping && _active != Origin.None && _cipher != null && ActiveChannel != null,
                HeadlessDesktop.IsRemoteSession))
        {
            return;
        }
        var requested = OnDisplayWakeRequested?.Invoke() ?? false;
        Log.Line($"authenticated display wake ({reason}): {(requested ? "requested" : "unavailable or timed out")}; "
            + "does not unlock or capture a secure desktop");
    }

    /// <summary>
    /// Takes no lock of its own; the caller shown here holds _gate. Capabilities come from the
    /// adaptive source, or all false when the source is not adaptive.
    /// </summary>
    private void ApplyEncodeProfile(Origin origin)
    {
        var adaptive = AdaptiveVideo;
        var capabilities = new WindowsEncodeCapabilities(
            adaptive?.HardwareAccelerated ?? false,
            adaptive?.GpuCaptureAvailable ?? false,
            adaptive?.HevcAvailable ?? false);
        var profile = VideoQualityPolicy.WindowsProfile(LinkKindFor(origin), capabilities);
        // With a valid selected monitor the profile is cropped to the focus rectangle if one is
        // set, otherwise fitted to the monitor size; an out-of-range index keeps the unfitted link
        // profile.
        if (_selectedDisplay >= 0 && _selectedDisplay < _monitors.Count)
        {
            var monitor = _monitors[_selectedDisplay];
            profile = _focusCropRect is { } crop
                ? FocusCropEncoding.EncodeProfile(profile, crop)
                : VideoQualityPolicy.FitWindowsProfileToSource(profile, monitor.Width, monitor.Height);
        }
        // External 1080p mode overrides both dimensions with the fixed external display size,
        // whatever the profile chose.
        _encodeWidth = _externalDisplay1080p ? ExternalDisplayVideoPolicy.Width : profile.Width;
        _encodeHeight = _externalDisplay1080p ? ExternalDisplayVideoPolicy.Height : profile.Height;
        adaptive?.SetFixedExternalOutput(_externalDisplay1080p);
        _profileFps = profile.Fps;
        _encodeCapabilities = capabilities;
        _minKbps = profile.MinimumKbps;
        _maxKbps = profile.MaximumKbps;
        // Resolved last because ResolveFrameRateLocked reads _encodeCapabilities, _minKbps,
        // _maxKbps and _profileFps, which are assigned just above.
        _encodeFps = ResolveFrameRateLocked();
        adaptive?.SetLowLatencyGop(true);
    }

    /// <summary>
    /// Any origin other than Lan, including None, is treated as a relay WebSocket link.
    /// </summary>
    private static VideoLinkKind LinkKindFor(Origin origin) =>
        origin == Origin.Lan ? VideoLinkKind.LanWireless : VideoLinkKind.RelayWebSocket;

    private bool HighFrameRateNegotiated =>
        HighFrameRatePolicy.Negotiated(_clientCapabilities, AdvertisedCapabilities);

    /// <summary>
    /// Yields 0 when no valid monitor is selected, which the frame-rate policies receive as an
    /// unknown refresh rate.
    /// </summary>
    private int SelectedDisplayRefreshHz =>
        _selectedDisplay < 0 || _selectedDisplay >= _monitors.Count ? 0 : _monitors[_selectedDisplay].RefreshHz;

    private bool HighFrameRateEligibleLocked => HighFrameRatePolicy.Eligible(
        LinkKindFor(_active), _encodeCapabilities, SelectedDisplayRefreshHz, HighFrameRateNegotiated);

    /// <summary>
    /// While the source runs a software encoder, the hardware flag is cleared before the policy
    /// sees the capabilities. High frame rate is requested only when both sides negotiated it and
    /// the sustain monitor currently allows it; the current _encodeFps is passed as the previous
    /// value.
    /// </summary>
    private int ResolveFrameRateLocked()
    {
        var capabilities = _encodeCapabilities;
        if (AdaptiveVideo?.IsRunningSoftwareEncoder ?? false)
        {
            capabilities.HardwareEncoder = false;
        }
        return HighFrameRatePolicy.TargetFrameRate(
            LinkKindFor(_active),
            capabilities,
            SelectedDisplayRefreshHz,
            HighFrameRateNegotiated && _highFrameRateMonitor.AllowsHighFrameRate(Environment.TickCount64),
            Math.Clamp(_targetKbps, _minKbps, _maxKbps),
            _maxKbps,
            _profileFps,
            _encodeFps);
    }

    /// <summary>
    /// No-op when the resolved rate equals the current one. Otherwise the source receives the
    /// capture rate, which the reliable-lane policy may set below the encode rate, and that same
    /// rate is written back into the running profile.
    /// </summary>
    private void UpdateFrameRateLocked(string reason)
    {
        var resolved = ResolveFrameRateLocked();
        if (resolved == _encodeFps)
        {
            return;
        }
        var captureFps = ReliableVideoLanePolicy.TargetFps(resolved, ReliableLaneOnlyLocked);
        Log.Line($"frame rate {_encodeFps} -> {resolved} fps ({reason}; capture {captureFps} fps; "
            + $"target={Math.Clamp(_targetKbps, _minKbps, _maxKbps)}kbps ceiling={_maxKbps}kbps)");
        _encodeFps = resolved;
        AdaptiveVideo?.SetFrameRate(captureFps);
        if (_runningCaptureProfile is { } running)
        {
            running.Fps = captureFps;
            _runningCaptureProfile = running;
        }
    }

    /// <summary>
    /// Only reviewed while an authenticated deck is streaming. When Review reports a failure, the
    /// hold is logged in whole seconds (14999 ms prints as 14); the frame rate is re-resolved
    /// either way.
    /// </summary>
    private void ReviewHighFrameRateLocked(long now)
    {
        if (!AuthenticatedDeckStreamingLocked)
        {
            return;
        }
        var appliedFps = AdaptiveVideo?.AppliedFrameRate ?? 0;
        var appliedKbps = AdaptiveVideo?.AppliedBitrateKbps ?? 0;
        if (_highFrameRateMonitor.Review(now, appliedFps, appliedKbps))
        {
            Log.Line("high frame rate: pipeline stayed bitrate-bound below 60 fps "
                + $"(encoder at {appliedFps} fps, {appliedKbps} kbps); "
                + $"back to {_profileFps} fps for {_highFrameRateMonitor.HoldRemainingMs(now) / 1000}s "
                + $"(failure #{_highFrameRateMonitor.Failures})");
        }
        UpdateFrameRateLocked("review");
    }

    public string Fingerprint => _store.Fingerprint;

    public string RelayCode => _relayCode;

    public string LanPin => _lanPin;

    /// <summary>
    /// Connected means both an active origin and a cipher; an origin whose handshake has not yet
    /// produced a cipher still reads false.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                return _active != Origin.None && _cipher != null;
            }
        }
    }

    public string ConnectedClientName
    {
        get
        {
            lock (_gate)
            {
                return _clientName;
            }
        }
    }

    private static TimeSpan MonotonicNow => TimeSpan.FromMilliseconds(Environment.TickCount64);

    public IReadOnlyList<TrustedDeviceRecord> TrustedDevices() => _store.TrustedDevices();

    /// <summary>
    /// The session ends only when the removed fingerprint matches the connected peer, compared
    /// without regard to case; revoking another device leaves the session running.
    /// </summary>
    public bool RevokeTrustedDevice(string fingerprint)
    {
        lock (_gate)
        {
            var removed = _store.Untrust(fingerprint);
            Log.Line("trusted device revocation from device manager: " + (removed ? "removed" : "not listed"));
            if (removed && _peerFingerprint != null
                && string.Equals(_peerFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                EndSession("trust revoked from device manager", false, false);
            }
            return removed;
        }
    }

    public void SetAutomaticConsoleMoveEnabled(bool enabled)
    {
        lock (_gate)
        {
            _automaticConsoleMoveEnabled = enabled;
            Log.Line("automatic console move after RDP disconnect: " + (enabled ? "enabled" : "disabled") + " (tray)");
        }
    }

    /// <summary>
    /// Called with null when the elevated window no longer blocks input, which restores the paired
    /// status and clears the notice. An empty name is replaced by a generic target label, and the
    /// status line, a local user notice and a warning notice to the client are each sent.
    /// </summary>
    private void OnElevatedForegroundChanged(string? blockedProcess)
    {
        if (_stopping)
        {
            return;
        }
        lock (_gate)
        {
            if (blockedProcess == null)
            {
                SetStatus(PairedStatusText());
                ClearHostNoticeLocked(HostNoticeCode.InputBlockedByElevatedWindow);
                return;
            }
            var target = blockedProcess.Length == 0 ? "当前窗口" : blockedProcess;
            SetStatus(target + " 以管理员身份运行，普通权限的 MacPad Host 无法向它输入。");
            OnUserNotice?.Invoke(target + " 以管理员身份运行，iPad 的键盘和点击不会送达该窗口。请在托盘菜单启用“以管理员身份开机自启动”并重新登录，或以管理员身份运行 MacPad Host。");
            SendHostNoticeLocked(HostNoticeSeverity.Warning, HostNoticeCode.InputBlockedByElevatedWindow,
                target + " 以管理员身份运行，iPad 的键盘和点击不会送达该窗口。请在电脑上以管理员身份运行 MacPad Host（托盘菜单可启用“以管理员身份开机自启动”）。",
                HostNoticeAction.None);
        }
    }

    /// <summary>
    /// Any origin other than Lan is labelled internet.
    /// </summary>
    private string PairedStatusText() =>
        $"Paired with {_clientName} ({(_active == Origin.Lan ? "LAN" : "internet")})";

    /// <summary>
    /// Ignored unless a session is authenticated and streaming. The previous profile fields are
    /// snapshotted so the re-derived profile can be compared; capture restarts only when one of
    /// them changed or when a software encoder is running although hardware encoding is now
    /// available.
    /// </summary>
    private void OnVideoProbeCompleted()
    {
        lock (_gate)
        {
            if (_stopping || _active == Origin.None || _cipher == null || !_streaming)
            {
                return;
            }
            UpdateCaptureDegradedNoticeLocked();
            var previousWidth = _encodeWidth;
            var previousHeight = _encodeHeight;
            var previousFps = _encodeFps;
            var previousMinKbps = _minKbps;
            var previousMaxKbps = _maxKbps;
            ApplyEncodeProfile(_active);
            var adaptive = AdaptiveVideo;
            var profileChanged = _encodeWidth != previousWidth || _encodeHeight != previousHeight
                || _encodeFps != previousFps || _minKbps != previousMinKbps || _maxKbps != previousMaxKbps;
            var encoderUpgrade = adaptive != null && adaptive.IsRunningSoftwareEncoder && adaptive.HardwareAccelerated;
            if (!profileChanged && !encoderUpgrade)
            {
                return;
            }
            Log.Line($"probe completed mid-session -> re-profiling {_active} to {_encodeWidth}x{_encodeHeight}@{_encodeFps} (encoderUpgrade={encoderUpgrade})");
            var focusMode = _focusMode;
            // Geometry is sent again before the restart: through the focus layout when focus mode
            // is on with a tracked window, otherwise as a full-screen viewport.
            if (focusMode != null && focusMode.Enabled && _focusWindow != IntPtr.Zero)
            {
                ApplyFocusLayout(_focusWindow, null);
            }
            else
            {
                SendGeometry(VideoViewport.Fullscreen, false);
            }
            // StartVideo takes _gate again on this thread, which works because Monitor locks are
            // reentrant; the new capture uses the profile just applied.
            StopVideoCapture();
            _pacer.Reset();
            StartVideo();
        }
    }
}
