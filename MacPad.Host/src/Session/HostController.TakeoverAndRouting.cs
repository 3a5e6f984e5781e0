/*
 * Decides what happens when a second deck connects while a session is live, tears sessions down,
 * and dispatches the frames of the current session. A relay connection moves through three slots:
 * the waiting registration (_relayChannel), a pending candidate (_pendingRelayChannel with its
 * Hello and a timeout timer), and the active relay (_activeRelayChannel). A candidate either
 * activates at once when no session is active, or pairs on its own channel through a separate
 * pending pairing machine. Only when that pairing succeeds is it promoted, which ends the current
 * session. The timer callbacks here take _gate before they touch this state. The methods marked
 * Locked run with that lock already held.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using MacPad.Core;
using MacPad.Host.Input;
using MacPad.Host.Platform;
using MacPad.Host.Services;
using MacPad.Host.Video;

namespace MacPad.Host.Session;

public sealed partial class HostController
{
    #region takeover while another deck is live

    private void InstallActiveRelay(MessageChannel channel, RelayTransport transport)
    {
        // Drops any requests that were deferred before authentication, so nothing remembered under
        // the previous session carries over to the new channel.
        _preAuthRequests.Reset();
        _activeRelayChannel = channel;
        _activeRelayTransport = transport;
    }

    /// <summary>
    /// Non-terminal states are only logged. On Failed or Cancelled the active slot is emptied and a
    /// relay session is ended with the encoder held warm. A pending candidate that has already sent
    /// its Hello is then promoted straight away. Otherwise a new registration opens after 250 ms.
    /// </summary>
    private void ActiveRelayState(MessageChannel channel, TransportState s)
    {
        Log.Line($"active relay state: {s.Kind} {s.Reason}");
        if (s.Kind != TransportStateKind.Failed && s.Kind != TransportStateKind.Cancelled) return;
        _activeRelayChannel = null;
        _activeRelayTransport = null;
        if (_active == Origin.Relay) EndSession(s.Reason ?? s.Kind.ToString(), keepVideoWarm: true);
        channel.Stop();
        if (_pendingRelayChannel is not null && _pendingRelayHello is not null) { ActivatePendingRelaySession(); return; }
        ScheduleRelayOpen(250);
    }

    private void PendingRelayState(MessageChannel channel, TransportState s)
    {
        Log.Line($"pending relay state: {s.Kind} {s.Reason}");
        if (s.Kind != TransportStateKind.Failed && s.Kind != TransportStateKind.Cancelled) return;
        ClearPendingRelaySession(stop: false, reopen: true);
    }

    /// <summary>
    /// Opens a relay registration after delayMs on a single-shot timer. It does nothing while
    /// stopping, or while a waiting registration, a pending relay candidate or a pending LAN
    /// connection exists.
    /// </summary>
    private void ScheduleRelayOpen(int delayMs)
    {
        if (_stopping) return;
        if (_relayChannel is not null || _pendingRelayChannel is not null || _pendingChannel is not null) return;
        CancelRelayReopenLocked();
        // The generation is captured after the cancel above has bumped it. Example: the cancel
        // raises it from 4 to 5 and this timer keeps 5. If a later cancel moves it to 6, this
        // callback returns without opening.
        long generation = _relayReopenGeneration;
        _relayReopenTimer = new Timer(
            _ =>
            {
                lock (_gate)
                {
                    if (generation != _relayReopenGeneration) return;
                    _relayReopenTimer?.Dispose(); _relayReopenTimer = null;
                    OpenRelay();
                }
            },
            null, delayMs, Timeout.Infinite);
    }

    /// <summary>
    /// Bumping the generation, not just disposing the timer, stops a callback that is already
    /// queued from opening a second registration.
    /// </summary>
    private void CancelRelayReopenLocked()
    {
        _relayReopenGeneration++;
        _relayReopenTimer?.Dispose(); _relayReopenTimer = null;
    }

    /// <summary>
    /// Closes the waiting registration and opens a new one.
    /// A live relay session — pending or active — always owns its own channel and
    /// is untouched.
    /// </summary>
    private void RecycleWaitingRelayLocked(string reason)
    {
        MessageChannel? waiting = _relayChannel;
        if (waiting is null) return;
        Log.Line("relay registration recycle: " + reason);
        // The slots are cleared before Stop so that the guard in ScheduleRelayOpen below finds no
        // registration and goes ahead.
        _relayChannel = null;
        _relayTransport = null;
        _relayRegistrationOpenedTick = 0;
        waiting.Stop();
        ScheduleRelayOpen(250);
    }

    /// <summary>Closes every relay-side owner so one socket/session cannot outlive the other.</summary>
    private void RebuildRelayRegistrationLocked(string reason)
    {
        // Recycling the waiting registration schedules a reopen. The final ScheduleRelayOpen then
        // cancels that timer and arms its own, so only one open runs. The final call also covers
        // the case where there was no waiting registration to recycle.
        CancelRelayReopenLocked();
        RecycleWaitingRelayLocked(reason);
        // A relay channel or pending candidate is torn down here only when no session is active,
        // so a live deck keeps its connection.
        if (_active == Origin.None && _activeRelayChannel is not null)
        {
            MessageChannel old = _activeRelayChannel;
            _activeRelayChannel = null;
            _activeRelayTransport = null;
            old.Stop();
        }
        if (_active == Origin.None && _pendingRelayChannel is not null)
            ClearPendingRelaySession(stop: true, reopen: false);
        ScheduleRelayOpen(250);
    }

    /// <summary>
    /// Sets up a relay deck that joined while another deck may still be connected. Any pending LAN
    /// or relay candidate is dropped first, so only one takeover candidate exists at a time.
    /// </summary>
    private void BeginPendingRelaySession(MessageChannel channel, RelayTransport transport)
    {
        ClearPendingSession(stop: true);
        ClearPendingRelaySession(stop: true, reopen: false);
        _pendingRelayChannel = channel;
        _pendingRelayTransport = transport;
        _pendingRelayHello = null;
        _pendingRelayTimeoutTimer?.Dispose();
        // Gives the candidate 45 s. The callback clears the candidate only if the same channel is
        // still pending, so a later candidate is not cut off by an older timer.
        // BeginPendingPairingLocked re-arms this timer with the pairing timeout.
        _pendingRelayTimeoutTimer = new Timer(
            _ =>
            {
                lock (_gate)
                    if (ReferenceEquals(_pendingRelayChannel, channel))
                        ClearPendingRelaySession(stop: true, reopen: true);
            }, null, 45000, Timeout.Infinite);
        Log.Line("remote deck joined standby relay — pending takeover");
        SetStatus($"Another device wants to connect; keeping {_clientName} connected");
    }

    private void PendingRelayMessage(FrameHeader header, ByteReader reader)
    {
        // Only control frames matter for a candidate. Once pairing has started on the relay side,
        // pairing messages are passed to the pending pairing machine.
        if (header.Channel != ChannelId.Control) return;
        if (_pendingPairing is not null && _pendingPairingIsRelay && PreAuthMessagePolicy.Classify(header.Type) == PreAuthMessagePolicy.Disposition.Pairing)
        { ReceivePendingPairing(_pendingPairing, header, reader); return; }
        switch (header.Type)
        {
            case MessageType.Hello:
                // A repeated Hello is ignored once a pending pairing exists.
                if (_pendingPairing is not null) return;
                Hello? hello = SafeDecode(() => Hello.Decode(reader));
                if (hello is null) return;
                // On a protocol mismatch the deck gets an all-zero HelloAck, and the candidate is
                // dropped with a reopen.
                if (hello.ProtocolRevision != ProtocolRevision.Current)
                { _pendingRelayChannel?.Send(MakeHelloAck(0, 0)); ClearPendingRelaySession(stop: true, reopen: true); return; }
                _pendingRelayHello = hello;
                // There are three cases. With no session, the candidate activates. With a session
                // that has no cipher yet, it pairs on its own channel. With an authenticated
                // session, the deck is told the host is busy and may ask to take over.
                if (_active == Origin.None) ActivatePendingRelaySession();
                else if (_cipher is null)
                {
                    BeginPendingPairingLocked(isRelay: true);
                }
                else
                { _pendingRelayChannel?.Send(new SessionBusy(_clientName, allowTakeover: true)); }
                return;
            case MessageType.TakeoverSession:
                TakeoverSession? takeover = SafeDecode(() => TakeoverSession.Decode(reader));
                // Only an unconfirmed reply that decodes drops the candidate. In any other case,
                // if a Hello is stored, the candidate either activates when no session is active
                // or starts pairing to take over.
                if (takeover is not null && !takeover.Confirmed) ClearPendingRelaySession(stop: true, reopen: true);
                else if (_pendingRelayHello is null) return;
                else if (_active == Origin.None) ActivatePendingRelaySession();
                else BeginPendingPairingLocked(isRelay: true);
                return;
        }
    }

    private void ActivatePendingRelaySession()
    {
        // The fields are snapshotted first because ClearPendingRelaySession nulls them, including
        // a relay-side _pendingPairing.
        MessageChannel? channel = _pendingRelayChannel;
        RelayTransport? transport = _pendingRelayTransport;
        Hello? hello = _pendingRelayHello;
        PairingStateMachine? pairing = _pendingPairing;
        if (channel is null || transport is null || hello is null) return;
        // stop: false because the channel lives on as the active relay. CancelRelayReopenLocked
        // discards any reopen armed by the EndSession teardown.
        ClearPendingRelaySession(stop: false, reopen: false);
        EndSession("taken over by another remote deck");
        CancelRelayReopenLocked();
        InstallActiveRelay(channel, transport);
        // A pairing already running on the candidate becomes the session's pairing, and whether
        // its Begin has arrived is carried over. This happens, for example, when the active relay
        // fails while the candidate is mid-pairing.
        if (pairing is not null)
        {
            InstallSessionFromHelloLocked(Origin.Relay, hello);
            _pairing = pairing;
            _pairingReceivedBegin = _pendingPairingReceivedBegin;
        }
        else
        {
            ProcessHello(Origin.Relay, hello);
        }
    }

    private void ClearPendingRelaySession(bool stop, bool reopen)
    {
        // Clears the pending relay slot. A pending pairing is dropped only when it belongs to the
        // relay side, so a LAN candidate's pairing survives. stop is false when the channel is
        // being reused or is already dead.
        _pendingRelayTimeoutTimer?.Dispose(); _pendingRelayTimeoutTimer = null;
        MessageChannel? channel = _pendingRelayChannel; _pendingRelayChannel = null; _pendingRelayTransport = null; _pendingRelayHello = null;
        if (_pendingPairingIsRelay) _pendingPairing = null;
        if (stop) channel?.Stop();
        if (reopen) ScheduleRelayOpen(250);
    }

    /// <summary>
    /// Starts the pairing of a pending LAN or relay candidate without touching the current session.
    /// Only one pending pairing may exist, and a Hello is required first.
    /// </summary>
    private void BeginPendingPairingLocked(bool isRelay)
    {
        MessageChannel? channel = isRelay ? _pendingRelayChannel : _pendingChannel;
        Hello? hello = isRelay ? _pendingRelayHello : _pendingHello;
        if (channel is null || hello is null || _pendingPairing is not null) return;
        string name = string.IsNullOrEmpty(hello.ClientName) ? "deck" : hello.ClientName;
        Origin origin = isRelay ? Origin.Relay : Origin.Lan;
        // The operator ?: binds looser than ??, so the relay always advertises port 0. LAN
        // advertises its UDP port, or 0 when there is no UDP socket.
        channel.Send(MakeHelloAck(isRelay ? (ushort)0 : _lanUdp?.Port ?? 0, AdvertisedCapabilities));
        _pendingPairingIsRelay = isRelay;
        _pendingPairing = NewResponderLocked(origin);
        _pendingPairingReceivedBegin = false;
        (isRelay ? _pendingRelayTimeoutTimer : _pendingTimeoutTimer)?.Change(PendingPairingTimeoutMs, Timeout.Infinite);
        Log.Line($"{name} pairs on the pending {origin} connection before taking over; the current session stays up");
        // The status names the current client only when an authenticated session is still up.
        SetStatus(_cipher is not null
            ? (isRelay ? $"{name} is pairing to take over — enter code {_relayCode}; {_clientName} stays connected until then" : $"{name} is pairing to take over — enter PIN {_lanPin}; {_clientName} stays connected until then")
            : (isRelay ? $"Pairing with {name} — enter code {_relayCode}" : $"Pairing with {name} — enter PIN {_lanPin}"));
    }

    private void EmitPending(List<PairingEvent> events)
    {
        // The side is captured before the loop, because the Completed and Failed cases clear the
        // state this value is read from.
        bool isRelay = _pendingPairingIsRelay;
        MessageChannel? channel = isRelay ? _pendingRelayChannel : _pendingChannel;
        foreach (PairingEvent ev in events)
        {
            switch (ev)
            {
                case PairingEvent.Send s:
                    // Pairing frames are sent raw and reliable on the candidate's channel. They
                    // are dropped if that channel is already gone.
                    if (channel is not null) channel.SendRawReliable(s.Data);
                    break;
                case PairingEvent.Completed c:
                    // Completion promotes the candidate, and any events left in the list are not
                    // processed.
                    PromotePendingSessionLocked(c.Success);
                    return;
                case PairingEvent.Failed f:
                    _pendingPairing = null;
                    string message = NotePairingFailureLocked(f.Reason, isRelay ? Origin.Relay : Origin.Lan);
                    Log.Line($"pending takeover pairing failed ({f.Reason}); the current session is unaffected");
                    // The slot is cleared with stop: false. The channel is then closed after
                    // FailedPairingCloseDelayMs, not stopped at once.
                    if (isRelay) ClearPendingRelaySession(stop: false, reopen: true); else ClearPendingSession(stop: false);
                    if (channel is not null) CloseSoon(channel, FailedPairingCloseDelayMs);
                    SetStatus(_cipher is null ? message : $"{message}; {_clientName} stays connected");
                    return;
            }
        }
    }

    /// <summary>
    /// Turns a successfully paired candidate into the live session. If any snapshot is missing it
    /// returns without installing anything, and the pairing result is discarded.
    /// </summary>
    private void PromotePendingSessionLocked(PairingSuccess success)
    {
        bool isRelay = _pendingPairingIsRelay;
        _pendingPairing = null;
        if (isRelay)
        {
            MessageChannel? channel = _pendingRelayChannel;
            RelayTransport? transport = _pendingRelayTransport;
            Hello? hello = _pendingRelayHello;
            if (channel is null || transport is null || hello is null) return;
            // The relay path matches ActivatePendingRelaySession, but it always installs from the
            // Hello because pairing is already done.
            ClearPendingRelaySession(stop: false, reopen: false);
            EndSession("taken over by another remote deck");
            CancelRelayReopenLocked();
            InstallActiveRelay(channel, transport);
            InstallSessionFromHelloLocked(Origin.Relay, hello);
        }
        else
        {
            MessageChannel? channel = _pendingChannel;
            TcpTransport? tcp = _pendingTcp;
            Hello? hello = _pendingHello;
            if (channel is null || tcp is null || hello is null) return;
            ClearPendingSession(stop: false);
            EndSession("taken over by another deck");
            // The old LAN channel is stopped, and the candidate's TCP transport and channel
            // replace it.
            _lanChannel?.Stop();
            _lanTcp = tcp;
            _lanChannel = channel;
            // Both handlers take _gate and act only while this channel is still the LAN channel.
            // Callbacks from a channel that was replaced later therefore do nothing.
            channel.OnMessage = (h, r) => { lock (_gate) { if (ReferenceEquals(_lanChannel, channel)) Handle(Origin.Lan, h, r); } };
            channel.OnState = s => { lock (_gate) { if (ReferenceEquals(_lanChannel, channel)) LanState(s); } };
            InstallSessionFromHelloLocked(Origin.Lan, hello);
        }
        // Runs only after the new session is installed, so the pairing result applies to the
        // promoted connection.
        CompletePairingLocked(success);
    }

    #endregion

    #region session lifecycle

    /// <summary>
    /// Maps the active origin to its channel. It is null when no session is active.
    /// </summary>
    private MessageChannel? ActiveChannel => _active switch { Origin.Lan => _lanChannel, Origin.Relay => _activeRelayChannel, _ => null };

    /// <summary>
    /// Tears the session down and returns to Waiting.
    /// </summary>
    private void EndSession(string reason, bool keepVideoWarm = false, bool retireChannel = false)
    {
        _brightness.CancelPending();
        Log.Line("session ended: " + reason + (keepVideoWarm ? " (encoder held warm)" : ""));
        CancelVideoHandshakeLocked();
        // The origin is captured before _active is cleared, because the channel cleanup at the end
        // depends on it.
        bool wasLan = _active == Origin.Lan;
        bool wasRelay = _active == Origin.Relay;
        _active = Origin.None;
        _pairing = null;
        _cipher = null;
        _peerFingerprint = null;
        _preAuthRequests.Reset();
        _displayWakeRecovery.Complete();
        SetCapturePowerActive(false);
        _pointerPositionGate.Reset();
        _pointerAbsoluteBarrier.Reset();
        _pointerDeltaDeduper.Reset();
        _pointerMotionTracker.Reset();
        _clientCapabilities = 0;
        _datagramLaneReady = false;
        _datagramLaneState = DatagramLaneState.Pending;
        StopRelayLaneWatchdogLocked();
        _notices.Reset();
        _encoderRestartNoticePending = false;
        // A fresh set with ordinal comparison replaces the previous one.
        _announcedAppIds = new HashSet<string>(StringComparer.Ordinal);
        _recentLossReportTicks.Clear();
        _lossObservedUntilTick = 0;
        Volatile.Write(ref _lastAppliedInputSeq, 0);
        StopCursorTrackerLocked();
        CancelTailRetransmitLocked();
        _injector.ResetSession();
        _pendingClipboard = null;
        _clipboardSequenceBeforeCopy = null;
        // Bumping both clipboard generations makes any copy, read or paste callback still in
        // flight return without acting.
        _clipboardCopyGeneration++;
        _clipboardOperationGeneration++;
        _clipboardLocalPasteWaitActive = false;
        _queuedLocalPasteCount = 0;
        if (keepVideoWarm)
        {
            // keep the encoder running for a grace period so a reconnecting
            // deck can resume the stream
            _pacer.Reset();
            CancelVideoHoldLocked();
            // Only the newest hold timer may stop capture. CancelVideoHoldLocked bumps the
            // generation, so an older timer returns.
            long holdGeneration = _videoHoldGeneration;
            _videoHoldTimer = new Timer(
                _ =>
                {
                    lock (_gate)
                    {
                        if (holdGeneration != _videoHoldGeneration) return;
                        _videoHoldTimer?.Dispose(); _videoHoldTimer = null;
                        // When the timer fires, capture is kept if an authenticated session has
                        // returned by then. Otherwise streaming stops.
                        if (_active != Origin.None && _cipher is not null) return;
                        _streaming = false;
                        StopVideoCapture();
                        _pacer.Reset();
                    }
                },
                null, VideoWarmHoldMs, Timeout.Infinite);
        }
        else
        {
            // Without the warm hold, capture stops now, and the frame and watchdog ticks go back
            // to zero.
            CancelVideoHoldLocked();
            _streaming = false;
            Interlocked.Exchange(ref _lastVideoFrameTick, 0);
            Interlocked.Exchange(ref _lastVideoWatchdogRestartTick, 0);
            StopVideoCapture();
            _pacer.Reset();
        }
        _lanUdp?.ResetFlow();
        _relayUdpLane?.Stop();
        _relayUdpLane = null;
        RestoreFocusedWindowPlacements();
        _focusMode = null;
        _externalDisplay1080p = false;
        _focusCropRect = null;
        _focusGeneration++;
        _focusTimer?.Dispose(); _focusTimer = null;
        StopFocusSettle();
        _activateRetryTimer?.Dispose(); _activateRetryTimer = null;
        _focusWindow = IntPtr.Zero;
        _focusSentRect = null;
        _focusRelayoutPending = false;
        _focusPointerCenteredWindow = IntPtr.Zero;
        if (wasLan)
        {
            MessageChannel? channel = _lanChannel;
            _lanChannel = null;
            _lanTcp = null;
            // retireChannel closes the channel after FailedPairingCloseDelayMs instead of stopping
            // it at once.
            if (channel is not null && retireChannel) CloseSoon(channel, FailedPairingCloseDelayMs);
            else channel?.Stop();
        }
        if (wasRelay)
        {
            MessageChannel? channel = _activeRelayChannel;
            _activeRelayChannel = null;
            _activeRelayTransport = null;
            if (channel is not null && retireChannel) CloseSoon(channel, FailedPairingCloseDelayMs);
            else channel?.Stop();
            // Ending a relay session arms a new registration. ScheduleRelayOpen skips it if a
            // registration or candidate already exists.
            ScheduleRelayOpen(250);
        }
        SetStatus($"Disconnected ({reason}). Waiting — LAN PIN {_lanPin}, relay code {_relayCode}");
    }

    private void CancelVideoHoldLocked()
    {
        // Invalidates any queued hold callback, even one that is racing the Dispose.
        _videoHoldGeneration++;
        _videoHoldTimer?.Dispose(); _videoHoldTimer = null;
    }

    #endregion

    #region session input routing

    /// <summary>
    /// Frames from an origin other than the active one are dropped. Example: with _active = Lan, a
    /// relay frame is ignored. With no active session, frames from any origin get through.
    /// _lastInboundAt is updated only for frames from the active origin.
    /// </summary>
    private void Handle(Origin origin, FrameHeader header, ByteReader reader)
    {
        if (_active != Origin.None && origin != _active) return;
        if (origin == _active) _lastInboundAt = DateTime.UtcNow;
        if (_cipher is null)
        {
            HandleBeforeCipher(origin, header, reader);
            return;
        }
        // While a cipher exists and a pairing is running, pairing messages on the control channel
        // go to that pairing. Every other message falls through to the switch.
        if (_pairing is not null && header.Channel == ChannelId.Control)
        {
            if (PreAuthMessagePolicy.Classify(header.Type) == PreAuthMessagePolicy.Disposition.Pairing)
            { ReceivePairing(_pairing, header, reader); return; }
        }
        switch (header.Type)
        {
            case MessageType.Hello:
                HandleHello(origin, reader);
                break;
            case MessageType.RequestKeyframe:
                // A request that fails to decode counts as a loss request.
                RequestKeyframe? keyframeRequest = SafeDecode(() => RequestKeyframe.Decode(reader)) ?? new RequestKeyframe(KeyframeRequestReason.Loss);
                if (KeyframeRequestPolicy.CountsAsLoss(keyframeRequest.Reason))
                    NoteKeyframeRequestLocked();
                else {
                    Log.Line("key frame request (resync): parameter sets re-published, waiting for the periodic IDR");
                }
                // An encoder restart is tried only when the reason allows it. If the restart does
                // not happen, a keyframe request is queued instead.
                if (KeyframeRequestPolicy.MayRestartEncoder(keyframeRequest.Reason) && RestartEncoderForKeyframeLocked()) break;
                QueueKeyframeRequest();
                break;
            case MessageType.DeckAction:
                DeckAction? action = SafeDecode(() => DeckAction.Decode(reader));
                if (action is null) break;
                HandleDeckActionLocked(action);
                break;
            case MessageType.RequestAppIcons:
                RequestAppIcons? icons = SafeDecode(() => RequestAppIcons.Decode(reader));
                if (icons is null) break;
                SendAppIconsAsync(icons.AppIds);
                break;
            case MessageType.RequestVideoRecovery:
                NoteKeyframeRequestLocked();
                if (RestartEncoderForKeyframeLocked()) break;
                QueueKeyframeRequest();
                break;
            case MessageType.BitrateHint:
                BitrateHint? hint = SafeDecode(() => BitrateHint.Decode(reader));
                if (hint is null) break;
                SetVideoPerformanceTarget((int)hint.TargetKbps);
                break;
            case MessageType.Heartbeat:
                Heartbeat? heartbeat = SafeDecode(() => Heartbeat.Decode(reader));
                if (heartbeat is null) break;
                ActiveChannel?.Send(new HeartbeatAck(heartbeat.Seq, NowNanos()));
                break;
            case MessageType.VideoStreamControl:
                VideoStreamControl? control = SafeDecode(() => VideoStreamControl.Decode(reader));
                if (control is null) break;
                ApplyVideoStreamControl(control);
                break;
            case MessageType.DatagramLaneRequest:
                // The deck asked to leave the datagram lane. The lane is detached, a relay lane's
                // gate is marked unusable, and video falls back to the reliable path.
                if (_active == Origin.Lan) _lanTcp?.DetachDatagramLane();
                else if (_active == Origin.Relay && _activeRelayTransport is not null)
                {
                    if (_relayLaneGates.TryGetValue(_activeRelayTransport, out DatagramLaneGate? routedGate)) routedGate.Usable = false;
                    _activeRelayTransport.DetachDatagramLane();
                }
                NoteDatagramLaneLocked(false, "deck requested reliable video fallback");
                break;
            case MessageType.Clipboard:
                if (_cipher is null) break;
                // The snapshot is held until a Paste command with the same TransferId installs it.
                // Decode failure stores null.
                _pendingClipboard = SafeDecode(() => Clipboard.Decode(reader));
                break;
            case MessageType.ClipboardCommand:
                {
                    if (_cipher is null) break;
                    ClipboardCommand? command = SafeDecode(() => ClipboardCommand.Decode(reader));
                    if (command is null) break;
                    // Each command takes a new operation number. The dispatcher callbacks below
                    // act only if no later command has replaced it.
                    uint operation = ++_clipboardOperationGeneration;
                    if (command.Action == ClipboardCommandAction.Copy)
                    {
                        _pendingClipboard = null;
                        _clipboardCopyGeneration++;
                        _clipboardLocalPasteWaitActive = false;
                        _queuedLocalPasteCount = 0;
                        // Records the clipboard sequence before the copy keystroke, so a later
                        // Read or Paste can wait for the copy to land.
                        _clipboardSequenceBeforeCopy = WindowsClipboardBridge.SequenceNumber;
                        _injector.CopySelection();
                    }
                    else if (command.Action == ClipboardCommandAction.Read)
                    {
                        _pendingClipboard = null;
                        // The sequence recorded at copy time is consumed here, so a second Read
                        // does not wait on the same copy.
                        uint? sequenceBeforeReadCommand = _clipboardSequenceBeforeCopy;
                        _clipboardSequenceBeforeCopy = null;
                        _clipboardCopyGeneration++;
                        _clipboardLocalPasteWaitActive = false;
                        _queuedLocalPasteCount = 0;
                        // The reply goes to the channel that was active when the command arrived,
                        // even if the session has changed by then.
                        MessageChannel? replyChannel = ActiveChannel;
                        WindowsClipboardBridge.CaptureCurrent(
                            sequenceBeforeReadCommand,
                            contents => _ = _mainDispatcher.InvokeAsync(() =>
                            {
                                if (operation != _clipboardOperationGeneration) return;
                                // A null capture is reported to the deck as a failed
                                // ClipboardResult with a message.
                                if (contents is null)
                                {
                                    replyChannel?.Send(new ClipboardResult(
                                        command.TransferId, false,
                                        "iPhone 剪贴板内容超出 Mac 同步上限"));
                                    return;
                                }
                                _pendingClipboard = null;
                                SendClipboardAsync(contents, replyChannel);
                            }));
                    }
                    else if (command.Action == ClipboardCommandAction.Paste && command.TransferId != 0)
                    {
                        _clipboardCopyGeneration++;
                        _clipboardSequenceBeforeCopy = null;
                        _clipboardLocalPasteWaitActive = false;
                        _queuedLocalPasteCount = 0;
                        // A failed/stale transfer must never leave a previous
                        // snapshot pending.
                        Clipboard? contents = _pendingClipboard;
                        // The held snapshot must carry the requested TransferId. Otherwise it is
                        // discarded and the deck gets a failed result.
                        if (contents is null || contents.TransferId != command.TransferId)
                        {
                            _pendingClipboard = null;
                            ActiveChannel?.Send(new ClipboardResult(command.TransferId, false, "目标电脑未收到完整剪贴板内容"));
                            break;
                        }
                        _pendingClipboard = null;
                        MessageChannel? pasteChannel = ActiveChannel;
                        WindowsClipboardBridge.Install(
                            contents,
                            () => _active == Origin.Lan ? _lanChannel is not null : _activeRelayChannel is not null,
                            available => _ = _mainDispatcher.InvokeAsync(() =>
                            {
                                if (operation != _clipboardOperationGeneration) return;
                                if (available)
                                {
                                    // When Send returns false, the local paste is injected and no
                                    // result is sent. When it returns true, or when the install
                                    // was not available, the deck gets a ClipboardResult with the
                                    // availability flag.
                                    if (!CompleteFileTransferService.Send(
                                            pasteChannel, GenerationGate, CipherGate,
                                            CompleteFileTransferService.PayloadPolicy.Relay(_activeRelayTransport is not null),
                                            ref _clipboardFiles))
                                    { _injector.PasteClipboard(); return; }
                                }
                                pasteChannel?.Send(new ClipboardResult(command.TransferId, available));
                            }));
                    }
                    else if (command.Action == ClipboardCommandAction.Paste)
                    {
                        _pendingClipboard = null;
                        // While a copy is still settling, extra pastes are counted, up to 8,
                        // rather than injected.
                        if (_clipboardLocalPasteWaitActive)
                        {
                            _queuedLocalPasteCount = Math.Min(_queuedLocalPasteCount + 1, 8);
                            break;
                        }
                        uint? sequenceBeforeCopy = _clipboardSequenceBeforeCopy;
                        // With no copy recorded, the paste is injected at once.
                        if (sequenceBeforeCopy is null)
                        {
                            _injector.PasteClipboard();
                            break;
                        }
                        int copyGeneration = _clipboardCopyGeneration;
                        _clipboardLocalPasteWaitActive = true;
                        _queuedLocalPasteCount = 1;
                        MessageChannel? sourceChannel = ActiveChannel;
                        // After the copy settles, each queued paste is replayed while the session
                        // stays live. Example: a copy followed by three quick pastes leaves a
                        // count of 3, so three pastes are injected. A newer command, a new copy,
                        // or a missing channel cancels the wait instead.
                        WindowsClipboardBridge.AfterCopySettles(sequenceBeforeCopy, () => _ = _mainDispatcher.InvokeAsync(() =>
                        {
                            if (copyGeneration != _clipboardCopyGeneration ||
                                operation != _clipboardOperationGeneration ||
                                sourceChannel is null)
                            {
                                _clipboardLocalPasteWaitActive = false;
                                _queuedLocalPasteCount = 0;
                                return;
                            }
                            _clipboardLocalPasteWaitActive = false;
                            int queuedPastes = _queuedLocalPasteCount;
                            _queuedLocalPasteCount = 0;
                            for (int i = 0; i < queuedPastes && GenerationGate(); ++i)
                                _injector.PasteClipboard();
                        }));
                    }
                    break;
                }
            case MessageType.VideoStreamReady:
                VideoStreamReady? ready = SafeDecode(() => VideoStreamReady.Decode(reader));
                if (ready is null) break;
                AcknowledgeVideoStreamReadyLocked(ready);
                break;
            case MessageType.TextInput:
                TextInput? text = SafeDecode(() => TextInput.Decode(reader));
                // Text is dropped while capture is suspended for display recovery.
                if (text is null || _displayRecoveryCaptureSuspended) break;
                _injector.ApplyText(text.Text);
                NoteInputActivity();
                break;
            case MessageType.RequestRunningApps:
                SendRunningAppsAsync();
                SendDisplayList();
                break;
            case MessageType.ActivateApp:
                ActivateApp? activate = SafeDecode(() => ActivateApp.Decode(reader));
                if (activate is null) break;
                HandleActivateApp(activate.Pid, activate.BundleIdentifier);
                break;
            case MessageType.WindowFocusMode:
                WindowFocusMode? focusMode = SafeDecode(() => WindowFocusMode.Decode(reader));
                if (focusMode is null) break;
                HandleWindowFocusMode(focusMode);
                break;
            case MessageType.WindowControl:
                WindowControl? windowControl = SafeDecode(() => WindowControl.Decode(reader));
                if (windowControl is null) break;
                HandleWindowControl(windowControl.Action);
                break;
            case MessageType.SelectDisplay:
                SelectDisplay? selectDisplay = SafeDecode(() => SelectDisplay.Decode(reader));
                if (selectDisplay is null) break;
                HandleSelectDisplay(selectDisplay.DisplayID);
                break;
            case MessageType.ClipboardResult:
                break;
            default:
                // All remaining message types are treated as input and passed to RouteInput.
                if (_cipher is not null) RouteInput(header, reader);
                break;
        }
    }

    /// <summary>
    /// Dispatches before the shared cipher exists. Decode failures are ignored.
    /// </summary>
    private void HandleBeforeCipher(Origin origin, FrameHeader header, ByteReader reader)
    {
        // The policy sorts each frame into one of three groups: pairing traffic, messages answered
        // at once, or requests remembered until authentication.
        switch (PreAuthMessagePolicy.Classify(header.Type))
        {
            case PreAuthMessagePolicy.Disposition.Pairing:
                // Pairing frames are acted on only on the control channel while a pairing exists.
                // Otherwise they are dropped.
                if (_pairing is not null && header.Channel == ChannelId.Control)
                    ReceivePairing(_pairing, header, reader);
                return;
            case PreAuthMessagePolicy.Disposition.Handle:
                if (header.Type == MessageType.Hello)
                {
                    // A Hello is ignored while a pairing is already running.
                    if (_pairing is null) HandleHello(origin, reader);
                    break;
                }
                // Every other message in the answered group is decoded as a heartbeat. The reply
                // goes to the origin's channel, because there may be no active session yet.
                Heartbeat? heartbeat = SafeDecode(() => Heartbeat.Decode(reader));
                if (heartbeat is not null)
                    ChannelFor(origin)?.Send(new HeartbeatAck(heartbeat.Seq, NowNanos()));
                break;
            case PreAuthMessagePolicy.Disposition.Defer:
                // Deferred requests are cleared again by InstallActiveRelay and EndSession.
                _preAuthRequests.Remember(header.Type, reader);
                break;
        }
    }

    /// <summary>
    /// Any origin other than Lan maps to the active relay channel.
    /// </summary>
    private MessageChannel? ChannelFor(Origin origin) => origin == Origin.Lan ? _lanChannel : _activeRelayChannel;

    /// <summary>The session is still live: the host is not stopping and a deck is active.</summary>
    private bool GenerationGate() => !_stopping && _active != Origin.None;

    /// <summary>Clipboard content only ever travels encrypted.</summary>
    private bool CipherGate() => _cipher is not null;

    /// <summary>
    /// Answers a clipboard read. A file goes to the complete-file transfer on the thread pool, so sealing up
    /// to 100 MB never holds the session gate.
    /// </summary>
    private void SendClipboardAsync(Clipboard contents, MessageChannel? replyChannel)
    {
        // Non-file content is sent inline, and only while a cipher exists.
        if (contents.Mime != ClipboardPolicy.FileMime)
        {
            if (CipherGate()) replyChannel?.Send(contents);
            return;
        }
        // A file is stored in _clipboardFiles and sent on the thread pool. The gate delegates are
        // passed in so the send can check, while it runs, whether the session is still live and
        // still encrypted. The returned task is not awaited.
        _clipboardFiles = contents;
        var policy = CompleteFileTransferService.PayloadPolicy.Relay(_activeRelayTransport is not null);
        _ = Task.Run(() => CompleteFileTransferService.Send(replyChannel, GenerationGate, CipherGate, policy, ref _clipboardFiles));
    }

    /// <summary>Runs work handed back from other threads on the thread pool under the session gate.</summary>
    private sealed class GateDispatcher(object gate)
    {
        /// <summary>
        /// Each action is queued to the thread pool and runs while holding the given gate object.
        /// </summary>
        public Task InvokeAsync(Action action) => Task.Run(() => { lock (gate) action(); });
    }

    private void HandleHello(Origin origin, ByteReader reader)
    {
        // A Hello that fails to decode is ignored.
        Hello? hello = SafeDecode(() => Hello.Decode(reader));
        if (hello is null) return;
        ProcessHello(origin, hello);
    }

    #endregion
}
