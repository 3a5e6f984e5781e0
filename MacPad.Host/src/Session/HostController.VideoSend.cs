namespace MacPad.Host.Session;

using System.Diagnostics;
using System.Threading;
using MacPad.Core;
using MacPad.Host.Input;
using MacPad.Host.Native;
using MacPad.Host.Video;

public sealed partial class HostController
{
    /// <summary>
    /// Slices one encoded frame, adds parity when the lane carries datagrams, and queues it
    /// for the pacer. Frames from a stopped session or a stale capture or format generation
    /// are dropped.
    /// </summary>
    private void OnVideoAccessUnit(byte[] avcc, bool keyframe, ulong ptsNanos, uint formatGeneration, uint captureSessionGeneration)
    {
        lock (_gate)
        {
            if (_stopping || _sessionLocked || !_streaming || _active == Origin.None || _cipher is null ||
                captureSessionGeneration == 0 || captureSessionGeneration != _activeVideoCaptureSessionGeneration ||
                formatGeneration == 0 || formatGeneration != _activeVideoFormatGeneration)
            {
                return;
            }
            _displayWakeRecovery.Complete();
            SetCapturePowerActive(true);
            Interlocked.Exchange(ref _lastVideoFrameTick, Environment.TickCount64);
            _highFrameRateMonitor.NoteFrame(avcc.Length, Environment.TickCount64);
            var channel = _cipher is null ? null : ActiveChannel;
            if (channel is null)
            {
                return;
            }
            uint frameId = _videoFrameId++;
            if (!keyframe)
            {
                _framesSinceKeyFrame++;
            }
            var frameType = keyframe ? VideoFrameType.Key : VideoFrameType.Delta;
            long timeNow = Environment.TickCount64;
            // The first frame out clears the no-connection notice.
            if (_firstFrameSentTick == 0)
            {
                _firstFrameSentTick = timeNow;
                ClearHostNoticeLocked(HostNoticeCode.NoConnection);
            }
            if (keyframe)
            {
                _lastKeyFrameSentTick = timeNow;
                _framesSinceKeyFrame = 0;
                if (_encoderRestartNoticePending)
                {
                    _encoderRestartNoticePending = false;
                    ClearHostNoticeLocked(HostNoticeCode.EncoderRestarted);
                }
            }
            var slices = _slicer.Slice(avcc, frameId, frameType, ptsNanos);
            int paritySize = channel.SupportsDatagrams ? ParityGroupSizeLocked(keyframe) : 0;
            if (paritySize > 0)
            {
                // One XOR parity slice per group of data slices.
                slices.AddRange(_slicer.Parity(slices, paritySize));
            }
            _pacer.Enqueue(slices, keyframe);
            if (channel.SupportsDatagrams)
            {
                ArmTailRetransmitLocked(slices, keyframe);
            }
            else
            {
                CancelTailRetransmitLocked();
            }
            if (frameId == 0 || frameId % 120 == 0)
            {
                Log.Line($"frame {frameId} queued ({avcc.Length}B, {slices.Count} slices, key={keyframe}, parity={paritySize}, " +
                         $"lane={(channel.SupportsDatagrams ? "udp" : "reliable")})");
            }
        }
    }

    /// <summary>Whether the deck draws the host's cursor.</summary>
    private bool CursorChannelNegotiated => (_clientCapabilities & ClientCapabilities.LocalCursor) != 0;

    /// <summary>
    /// Parity group size for the next frame, 0 for none. Needs the deck's parity
    /// capability. Keyframes always carry parity: 1 per 8 slices, or 1 per 4 after
    /// three or more loss reports within 10 seconds. Other frames carry it on the relay
    /// path always, and otherwise only while a reported loss is being held.
    /// </summary>
    private int ParityGroupSizeLocked(bool keyframe = false)
    {
        if ((_clientCapabilities & ClientCapabilities.VideoParityFEC) == 0)
        {
            return 0;
        }
        long now = Environment.TickCount64;
        _recentLossReportTicks.RemoveAll(tick => now - tick > HeavyLossWindowMs);
        bool recentLoss = _recentLossReportTicks.Count >= HeavyLossReports;
        if (keyframe)
        {
            return recentLoss ? 4 : VideoSlicer.MaxParityGroupSize;
        }
        if (_active != Origin.Relay && now >= _lossObservedUntilTick)
        {
            return 0;
        }
        return recentLoss ? 4 : VideoSlicer.MaxParityGroupSize;
    }

    /// <summary>Encoder budget after the fixed parity carve-out; total path budget is unchanged.</summary>
    private int EncoderKbpsLocked(int targetKbps)
    {
        int g = ParityGroupSizeLocked(keyframe: false);
        return g <= 0 ? targetKbps : targetKbps * g / (g + 1);
    }

    /// <summary>
    /// Restarts the encoder to answer a keyframe request, but only while streaming,
    /// when the last keyframe is over a second old, no such restart happened in the
    /// last three seconds, and no periodic keyframe is about to arrive anyway.
    /// </summary>
    private bool RestartEncoderForKeyframeLocked()
    {
        if (!_streaming || _cipher is null || _firstFrameSentTick == 0)
        {
            return false;
        }
        var adaptiveVideo = AdaptiveVideo;
        if (adaptiveVideo is null)
        {
            return false;
        }
        long ticks = Environment.TickCount64;
        if (ticks - _lastKeyFrameSentTick < KeyframeRestartAfterMs)
        {
            return false;
        }
        // Once per gap: a second request inside the window changes nothing.
        if (_lastKeyframeRestartTick != 0 && ticks - _lastKeyframeRestartTick < KeyframeRestartMinimumIntervalMs)
        {
            return false;
        }
        var schedule = adaptiveVideo.AppliedKeyFrameSchedule;
        if (schedule is not null
            && KeyframeRequestPolicy.PeriodicKeyFrameIsImminent(
                ticks,
                Interlocked.Read(ref _lastVideoFrameTick),
                _lastKeyFrameSentTick,
                schedule.GopSeconds,
                _framesSinceKeyFrame,
                schedule.MinimumFrames))
        {
            if (_periodicKeyframeWaitLoggedFor != _lastKeyFrameSentTick)
            {
                _periodicKeyframeWaitLoggedFor = _lastKeyFrameSentTick;
                Log.Line("key frame request: frames flowing, periodic IDR due in " +
                         $"{_lastKeyFrameSentTick + schedule.GopSeconds * KeyframeRestartAfterMs - ticks} ms " +
                         $"(GOP {schedule.GopSeconds}s, {_framesSinceKeyFrame}/{schedule.MinimumFrames} frames) — no encoder restart");
            }
            return false;
        }
        _lastKeyframeRestartTick = ticks;
        NoteEncoderRestartLocked();
        ThreadPool.QueueUserWorkItem(_ =>
                adaptiveVideo.RestartForKeyframe("deck asked, none sent for over a second"));
        return true;
    }

    /// <summary>
    /// Announces an encoder restart. The notice is cleared by the next keyframe sent,
    /// which shows the restart produced video again.
    /// </summary>
    private void NoteEncoderRestartLocked()
    {
        _encoderRestartNoticePending = true;
        SendHostNoticeLocked(HostNoticeSeverity.Info, HostNoticeCode.EncoderRestarted,
            "编码器已重启，画面会中断 1–2 秒。");
    }

    private void NoteKeyframeRequestLocked()
    {
        // A keyframe request counts as a loss report once streaming is past its grace period.
        if (!_streaming || _firstFrameSentTick == 0)
        {
            return;
        }
        long now = Environment.TickCount64;
        if (now - _firstFrameSentTick < KeyframeRequestLossGraceMs)
        {
            return;
        }
        int oldSize = ParityGroupSizeLocked();
        _lossObservedUntilTick = now + ParityHoldAfterLossMs;
        _recentLossReportTicks.Add(now);
        _recentLossReportTicks.RemoveAll(tick => now - tick > HeavyLossWindowMs);
        int newSize = ParityGroupSizeLocked();
        if (oldSize != newSize)
        {
            Log.Line($"video loss reported; parity group size {oldSize} -> {newSize}");
        }
    }

    private void NoteApplied(uint seq)
    {
        Volatile.Write(ref _lastAppliedInputSeq, seq);
    }

    private void NoteInputActivity()
    {
        Interlocked.Exchange(ref _lastInputTick, Environment.TickCount64);
    }

    private void StartCursorTrackerLocked()
    {
        if (_cursorTracker is not null || _selectedDisplay < 0 || _selectedDisplay >= _monitors.Count)
        {
            return;
        }
        var (x, y, width, height) = PointerRegionLocked(_monitors[_selectedDisplay]);
        ulong generation = _cursorPublication.Start();
        var tracker = new CursorTracker
        {
            LastAppliedInputSeq = () => Volatile.Read(ref _lastAppliedInputSeq),
            HasDatagramLane = () => _datagramLaneReady,
            LastPointerInjectionTick = () => _injector.LastPointerInjectionTick,
            LocalPointerMoved = () => Interlocked.Exchange(ref _lastLocalPointerTick, Environment.TickCount64),
            SendPosition = sample => SendCursorPosition(generation, sample),
            SendShape = shape => SendCursorMessage(generation, shape),
        };
        _cursorTracker = tracker;
        tracker.Start(x, y, width, height);
        Log.Line("cursor channel started: the deck draws the pointer");
    }

    private void StopCursorTrackerLocked()
    {
        _cursorPublication.Stop();
        var tracker = _cursorTracker;
        if (tracker is null)
        {
            return;
        }
        _cursorTracker = null;
        tracker.Stop();
    }

    /// <summary>Maps a cursor sample into the video content viewport and sends it.</summary>
    private void SendCursorPosition(ulong generation, CursorSample sample)
    {
        lock (_gate)
        {
            if (_cipher is null || !_streaming)
            {
                return;
            }
            var viewport = CurrentVideoContentViewport();
            sample.X = viewport.X + sample.X * viewport.Width;
            sample.Y = viewport.Y + sample.Y * viewport.Height;
            var position = _cursorPublication.CreatePosition(generation, sample);
            if (position is not null)
            {
                ActiveChannel?.Send(position);
            }
        }
    }

    private void SendCursorMessage<M>(ulong generation, M message) where M : IWireMessage
    {
        lock (_gate)
        {
            if (_cipher is not null && _streaming && _cursorPublication.IsCurrent(generation))
            {
                if (message is CursorShape shape && _externalDisplay1080p)
                {
                    var viewport = CurrentVideoContentViewport();
                    shape.DisplayWidth /= viewport.Width;
                    shape.DisplayHeight /= viewport.Height;
                }
                ActiveChannel?.Send(message);
            }
        }
    }

    /// <summary>Keeps a small frame's slices for one resend if no newer frame follows in time.</summary>
    private void ArmTailRetransmitLocked(List<VideoDatagram> slices, bool isKey)
    {
        int totalBytes = 0;
        foreach (var slice in slices)
        {
            totalBytes += slice.Payload.Length;
        }
        if (totalBytes > TailRetransmitMaxBytes)
        {
            _tailFrameSlices = null;
            return;
        }
        _tailFrameSlices = slices;
        _tailFrameIsKey = isKey;
        _tailRetransmitTimer.Change(TailRetransmitDelayMs, Timeout.Infinite);
    }

    private void CancelTailRetransmitLocked()
    {
        _tailFrameSlices = null;
        try
        {
            _tailRetransmitTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void OnTailRetransmitTimer(object? state)
    {
        lock (_gate)
        {
            if (_stopping || !_streaming || _cipher is null || _tailFrameSlices is null)
            {
                return;
            }
            if (Environment.TickCount64 - Interlocked.Read(ref _lastVideoFrameTick) < 110)
            {
                return;
            }
            var slices = _tailFrameSlices;
            _tailFrameSlices = null;
            _pacer.Enqueue(slices, _tailFrameIsKey);
            _tailRetransmits++;
        }
    }

    /// <summary>Writes one line of video pipeline counters to the log.</summary>
    private void LogVideoDiagnosticsLocked()
    {
        var stats = _pacer.Snapshot();
        long udpSendFailures = (_lanUdp?.SendFailures ?? 0) + (_relayUdpLane?.SendFailures ?? 0);
        string crop = _focusCropRect is { } c ? $"{c.Width}x{c.Height}@{c.X},{c.Y}" : "none";
        Log.Line("video stats: " +
                 $"sent={stats.SentFrames} bytes={stats.SentBytes} dropped={stats.DroppedFrames} " +
                 $"overflow={stats.OverflowEvents} superseded={stats.SupersededFrames} maxKey={stats.MaxKeyFrameBytes}B " +
                 $"queued={stats.QueuedFrames} tailRetransmits={_tailRetransmits} " +
                 $"encoderRestarts={AdaptiveVideo?.RestartCount ?? 0} output={AdaptiveVideo?.MeasuredOutputKbps ?? 0}kbps " +
                 $"target={Math.Clamp(_targetKbps, _minKbps, _maxKbps)}kbps parity={ParityGroupSizeLocked()} " +
                 $"cursorChannel={_cursorTracker is not null} udpSendFailures={udpSendFailures} " +
                 $"lane={(ActiveChannel?.SupportsDatagrams == true ? "udp" : "reliable")} laneState={_datagramLaneState} " +
                 $"relayDirect={_relayLaneHealth?.Direct ?? false} fps={_runningCaptureProfile?.Fps ?? 0} " +
                 $"appliedFps={AdaptiveVideo?.AppliedFrameRate ?? 0} crop={crop} " +
                 $"reliableBacklog={ActiveChannel?.ReliableBacklogBytes ?? 0} reliableVideoDrops={_reliableVideoFallback.DroppedFrames}");
    }

    // ---- Notices --------------------------------------------------------------------
    // Gaps the deck might be asked about are sent as explicit notices with plain-language
    // Chinese text; the bookkeeping lives in HostNoticeCenter.
    /// <summary>True when the deck's capabilities include host notices.</summary>
    private bool HostNoticesNegotiated
        => (_clientCapabilities & ClientCapabilities.HostNotices) != 0;

    /// <summary>Sends a notice at most once per code's repeat interval; silent otherwise.</summary>
    private void SendHostNoticeLocked(HostNoticeSeverity severity, HostNoticeCode code, string text,
        HostNoticeAction action = HostNoticeAction.None)
    {
        if (_cipher is null || _active == Origin.None || !HostNoticesNegotiated)
        {
            return;
        }
        var notice = _notices.Prepare(severity, code, text, action, Environment.TickCount64);
        if (notice is null)
        {
            return;
        }
        ActiveChannel?.Send(notice);
        Log.Line($"host notice {code} ({severity}, id={notice.NoticeId}, action={action}): {text}");
    }

    /// <summary>Retracts a notice that is currently showing.</summary>
    private void ClearHostNoticeLocked(HostNoticeCode code)
    {
        if (_cipher is null || _active == Origin.None || !HostNoticesNegotiated)
        {
            return;
        }
        var notice = _notices.PrepareClear(code);
        if (notice is null)
        {
            return;
        }
        ActiveChannel?.Send(notice);
        Log.Line($"host notice {code} cleared");
    }

    /// <summary>Sends a notice under the session lock unless the session is stopping.</summary>
    private void NotifyDeck(HostNoticeSeverity severity, HostNoticeCode code, string text)
    {
        lock (_gate)
        {
            if (_stopping)
            {
                return;
            }
            SendHostNoticeLocked(severity, code, text);
        }
    }

    /// <summary>Shows or clears the notice that capture runs inside a live RDP session.</summary>
    private void NoteRdpCaptureLocked()
    {
        if (_cipher is null || _active == Origin.None)
        {
            return;
        }
        bool captured = _selectedDisplay >= 0 && _selectedDisplay < _monitors.Count &&
                        _monitors[_selectedDisplay].IsRemote && HeadlessDesktop.IsRemoteSession &&
                        !HeadlessDesktop.IsDisconnectedRemoteSession;
        if (!captured)
        {
            ClearHostNoticeLocked(HostNoticeCode.CapturingRdpSession);
            return;
        }
        // Logged once when the notice first shows, not on every repeat.
        if (!_notices.IsShowing(HostNoticeCode.CapturingRdpSession))
        {
            Log.Line("capturing a live RDP session (frame rate, DDA, brightness and resolution " +
                     "limited); offering the console move to the deck");
        }
        SendHostNoticeLocked(HostNoticeSeverity.Warning, HostNoticeCode.CapturingRdpSession,
            "正通过远程桌面（RDP）会话采集画面：帧率、显卡采集、亮度和分辨率调节都受限。" +
            "切到本机控制台可解除限制，但会断开当前的远程桌面连接。",
            HostNoticeAction.MoveToConsole);
    }

    /// <summary>Shows or clears the notice that capture fell back to a compatibility backend.</summary>
    private void UpdateCaptureDegradedNoticeLocked()
    {
        IAdaptiveVideoSource? adaptive = AdaptiveVideo;
        if (adaptive is null || _cipher is null)
        {
            return;
        }
        if (adaptive.CaptureDegraded)
        {
            SendHostNoticeLocked(HostNoticeSeverity.Warning, HostNoticeCode.CaptureBackendDegraded,
                "屏幕采集已降级为兼容模式（" + adaptive.BackendDescription + "），画面可能更慢或更模糊；稍后会自动尝试恢复。");
        }
        else
        {
            ClearHostNoticeLocked(HostNoticeCode.CaptureBackendDegraded);
        }
    }

    /// <summary>
    /// Executes a button the deck rendered because a notice asked. Only
    /// moveToConsole is handled, and only for the RDP notice currently showing;
    /// anything else is logged and ignored.
    /// </summary>
    private void HandleDeckActionLocked(DeckAction action)
    {
        if (_cipher is null || !HostNoticesNegotiated)
        {
            return;
        }
        if (action.Action == HostNoticeAction.MoveToConsole)
        {
            if (_notices.IsCurrent(HostNoticeCode.CapturingRdpSession, action.NoticeId))
            {
                Log.Line($"deck ({_clientName}) asked to move the Windows session to the console");
                SetStatus("iPad 请求切到本机控制台；当前 RDP 连接可能会断开。");
                RecoverDisplayEnvironment(true, true, "deck requested console move", true, false);
            }
            else
            {
                Log.Line($"deck action moveToConsole ignored: notice {action.NoticeId} is not the " +
                         "current RDP notice");
            }
        }
        else
        {
            Log.Line($"deck action {action.Action} (notice {action.NoticeId}) not handled by this host");
        }
    }

    /// <summary>
    /// Sends one paced datagram on the active channel, unless the pacer generation is
    /// stale, the session is no longer streaming, or the reliable fallback policy drops it.
    /// </summary>
    private void SendVideoDatagram(VideoDatagram datagram, uint pacerGeneration)
    {
        lock (_gate)
        {
            if (pacerGeneration != _pacer.Generation)
            {
                return;
            }
            var live = !_stopping && _streaming && !_sessionLocked && _active != Origin.None &&
                       _activeVideoCaptureSessionGeneration != 0 && _cipher is not null
                ? ActiveChannel
                : null;
            if (live is null)
            {
                return; // cancelled or disconnected
            }
            if (!_reliableVideoFallback.ShouldSend(
                pacerGeneration,
                datagram.FrameId,
                datagram.FrameType == VideoFrameType.Key,
                live.SupportsDatagrams,
                live.ReliableBacklogBytes))
            {
                return;
            }
            live.Send(datagram);
        }
    }

    private void SetStatus(string s) => OnStatus?.Invoke(s);

    /// <summary>Decodes a message, returning null instead of throwing when the data is malformed.</summary>
    private static T? SafeDecode<T>(Func<T> decode) where T : class
    {
        try
        {
            return decode();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Monotonic host clock.</summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>Runs the focus tick under the session lock.</summary>
    private void OnFocusTimer(object? state) { lock (_gate) { FocusTick(); } }

    /// <summary>
    /// Sliding duplicate filter for pointer sequence numbers. Bit i of the bitmap marks
    /// sequence number highest - i as seen, over a window of 1024. A newer sequence
    /// moves the window forward; older ones are accepted once while inside it.
    /// </summary>
    private sealed class PointerSeqDeduper
    {
        private readonly ulong[] _bitmap = new ulong[16];
        private uint _highest;
        private bool _receivedAny;

        public void Reset()
        {
            _highest = 0;
            _receivedAny = false;
            Array.Clear(_bitmap);
        }

        public bool Accept(uint seq)
        {
            if (!_receivedAny)
            {
                _receivedAny = true;
                _highest = seq;
                Array.Clear(_bitmap);
                _bitmap[0] = 1UL; // bit 0 == seq (highest)
                return true;
            }

            int delta = unchecked((int)(seq - _highest));
            if (delta > 0)
            {
                ShiftLeft((ulong)delta);
                _bitmap[0] |= 1UL;
                _highest = seq;
                return true;
            }

            ulong d = unchecked((uint)(-delta));
            if (d >= (ulong)(_bitmap.Length * 64))
                return false;

            int limb = (int)(d / 64);
            int bit = (int)(d % 64);
            ulong mask = 1UL << bit;
            if ((_bitmap[limb] & mask) != 0)
                return false;
            _bitmap[limb] |= mask;
            return true;
        }

        private void ShiftLeft(ulong by)
        {
            const int Total = 1024;
            if (by >= Total)
            {
                Array.Clear(_bitmap);
                return;
            }

            int limbShift = (int)(by / 64);
            int bitShift = (int)(by % 64);
            for (int i = _bitmap.Length - 1; i >= 0; i--)
            {
                ulong cur = 0;
                int src = i - limbShift;
                if (src >= 0)
                {
                    cur = (_bitmap[src] << bitShift);
                    if (bitShift > 0 && src - 1 >= 0)
                        cur |= (_bitmap[src - 1] >> (64 - bitShift));
                }
                _bitmap[i] = cur;
            }
        }
    }

    private enum DatagramLaneState
    {
        Pending = 0,
        Ready = 1,
        Unavailable = 2,
    }

    private enum Origin
    {
        None = 0,
        Lan = 1,
        Relay = 2,
    }
}
