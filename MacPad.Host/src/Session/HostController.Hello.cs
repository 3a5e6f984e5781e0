/*
 * Handles the host side of a client's arrival: the Hello handshake, PIN or code pairing, the start
 * of the paired session, and the video-lane and display choices that session depends on. A Hello
 * resets per-client state and arms a responder pairing machine. That machine's events are sent
 * back over the channel. On success the session cipher is installed, trust is recorded, a UDP data
 * lane is bound (the LAN socket or the relay lane), the session begins and requests queued before
 * pairing are replayed. Wrong PINs feed a limiter that can rotate the LAN PIN and relay code and
 * end the session. Lane changes retarget bitrate, and video start is confirmed by an epoch probe
 * loop.
 */
using MacPad.Core;
using MacPad.Host.Native;
using MacPad.Host.Video;

namespace MacPad.Host.Session;

public sealed partial class HostController
{
    private void ProcessHello(Origin origin, Hello hello)
    {
        // The channel may be null; both sends below are guarded, so a Hello from a lane without a
        // channel still updates state and status.
        MessageChannel? channel = ChannelFor(origin);
        // On a revision mismatch only the client name is kept for the status text. The ack carries
        // UDP port 0 and capabilities 0, which also makes MakeHelloAck advertise 30 fps. No
        // session is installed and no pairing machine is armed.
        if (hello.ProtocolRevision != ProtocolRevision.Current)
        {
            _clientName = string.IsNullOrEmpty(hello.ClientName) ? "deck" : hello.ClientName;
            channel?.Send(MakeHelloAck(0, 0));
            SetStatus($"Protocol mismatch: {_clientName} uses v{hello.ProtocolRevision}, this host expects v{ProtocolRevision.Current}. Update both apps.");
            return;
        }
        InstallSessionFromHelloLocked(origin, hello);
        if (channel != null)
        {
            // A UDP port is advertised only to LAN clients and only when the LAN socket exists.
            // Relay clients get 0 because their data lane is started toward the relay after
            // pairing completes.
            ushort udpPort = origin == Origin.Lan && _lanUdp != null ? _lanUdp.Port : (ushort)0;
            channel.Send(MakeHelloAck(udpPort));
        }
        // A new responder replaces any earlier one. Clearing the PairBegin flag lets
        // RefreshIdleResponderPairingsLocked rebuild it if the PIN or code rotates before the
        // client starts pairing.
        _pairing = NewResponderLocked(origin);
        _pairingReceivedBegin = false;
        SetStatus(PairingPromptLocked(origin));
    }

    /// <summary>
    /// Relay clients are shown _relayCode, while the responder checks _relayPin, which
    /// RotateRelayCodeLocked derives from that code with NormalizePairingCode.
    /// </summary>
    private string PairingPromptLocked(Origin origin)
    {
        return origin == Origin.Lan ? "Pairing with " + _clientName + " — enter PIN " + _lanPin : "Pairing with " + _clientName + " — enter code " + _relayCode;
    }

    /// <summary>
    /// Resets every per-client field a previous session could have left behind, then reselects the
    /// display and encode profile for the new origin. RefreshMonitors runs before
    /// ApplyEncodeProfile, so _monitors and _selectedDisplay are current when the profile is
    /// applied.
    /// </summary>
    private void InstallSessionFromHelloLocked(Origin origin, Hello hello)
    {
        _clientName = string.IsNullOrEmpty(hello.ClientName) ? "deck" : hello.ClientName;
        _active = origin;
        _lastInboundAt = DateTime.UtcNow;
        _clientCapabilities = hello.Capabilities;
        Log.Line($"hello from {_clientName}: client capabilities=0x{hello.Capabilities:X} host advertises=0x{AdvertisedCapabilities:X}");
        _notices.Reset();
        _encoderRestartNoticePending = false;
        // This session has not told this client about any application. Reset the set so the
        // announcements below fire even if the same client (or one connecting soon after another)
        // lives through the same titles.
        _announcedAppIds = new HashSet<string>(StringComparer.Ordinal);
        _pointerPositionGate.Reset();
        // Barrier state is reset at the handshake, like every other per-client counter:
        // a new client starts without a barrier, at seq 0. Stale state must never carry over into it.
        _pointerAbsoluteBarrier.Reset();
        // The dedup lane's last-position memory is a counter of the same kind: stale coordinates
        // must not veto the first positions a new client declares.
        _pointerDeltaDeduper.Reset();
        _pointerMotionTracker.Reset();
        // The input sequence restarts at 0 for the new client. Volatile.Write publishes the reset
        // to threads that read the counter without taking the lock.
        Volatile.Write(ref _lastAppliedInputSeq, 0);
        _highFrameRateMonitor.Reset();
        RefreshMonitors();
        ApplyEncodeProfile(origin);
    }

    /// <summary>
    /// Capabilities default to AdvertisedCapabilities. Passing 0 both clears them in the ack and
    /// disables the high-frame-rate offer, so the ack falls back to 30 fps. Resolution, codec set
    /// and host name are fixed values.
    /// </summary>
    private HelloAck MakeHelloAck(ushort udpPort, uint capabilities = AdvertisedCapabilities)
    {
        bool highFrameRateEligible = capabilities != 0 && HighFrameRateEligibleLocked;
        return new HelloAck(CurrentDisplayCount, CodecSet.Hevc | CodecSet.H264, 1920, 1080, highFrameRateEligible ? (byte)HighFrameRatePolicy.HighFps : (byte)30, udpPort, ProtocolRevision.Current, "PC", capabilities);
    }

    private PairingStateMachine NewResponderLocked(Origin origin)
    {
        // Builds a PIN-mode responder using the LAN PIN or the normalized relay PIN, chosen by
        // origin. The trust check and the lockout check are passed as delegates, so they are
        // evaluated each time the machine calls them rather than once here. The lockout delegate
        // returns false while _pairingLimiter is locked at the current monotonic time.
        return new PairingStateMachine(PairingRole.Responder, PairingCrypto.PairingSalt, PairMode.Pin, origin == Origin.Lan ? _lanPin : _relayPin, _store.Identity, (byte[] pub) => _store.IsTrusted(pub), () => !_pairingLimiter.IsLocked(MonotonicNow));
    }

    private void ReceivePairing(PairingStateMachine pairing, FrameHeader header, ByteReader reader)
    {
        // Once the client has sent PairBegin, secret rotation no longer replaces this machine in
        // the middle of an exchange.
        if (header.Type == MessageType.PairBegin)
        {
            _pairingReceivedBegin = true;
        }
        Emit(pairing.Receive(header, reader));
    }

    /// <summary>
    /// Same as ReceivePairing, but for the pending responder; it sets the pending flag and routes
    /// events through EmitPending.
    /// </summary>
    private void ReceivePendingPairing(PairingStateMachine pairing, FrameHeader header, ByteReader reader)
    {
        if (header.Type == MessageType.PairBegin)
        {
            _pendingPairingReceivedBegin = true;
        }
        EmitPending(pairing.Receive(header, reader));
    }

    /// <summary>
    /// Handles the machine's events in order: Send goes out raw over the active channel, Completed
    /// installs the session, and Failed clears the responder, updates the limiter and ends the
    /// session.
    /// </summary>
    private void Emit(List<PairingEvent> events)
    {
        foreach (PairingEvent ev in events)
        {
            if (ev is PairingEvent.Send send)
            {
                ActiveChannel?.SendRawReliable(send.Data);
            }
            else if (ev is PairingEvent.Completed done)
            {
                CompletePairingLocked(done.Success);
            }
            else if (ev is PairingEvent.Failed fail)
            {
                _pairing = null;
                string prompt = NotePairingFailureLocked(fail.Reason, _active);
                // Keeping the session up while pairing is retryable: on LAN a wrong PIN leaves
                // the UDP data lane waiting for a PIN the now-rotated host has not shown, and on
                // every lane the video stream would sit stopped until the session drops for an
                // unrelated reason. Tear the session down so the phone sees the typed close
                // reason and reconnects through the stack and with the fresh PIN/code.
                EndSession("pairing failed (" + fail.Reason + ")", false, true);
                // Set after EndSession, so the failure prompt (for example the lockout seconds) is
                // the last status written.
                SetStatus(prompt);
            }
        }
    }

    /// <summary>
    /// Runs when pairing succeeds. It switches the channel to the session key, records the peer,
    /// binds the UDP lane with a token derived from that key, and starts the session.
    /// </summary>
    private void CompletePairingLocked(PairingSuccess success)
    {
        SessionCipher completeCipher = new SessionCipher(success.SessionKey, false);
        // The cipher is stored on the controller and on the active channel. SetVideoStreaming and
        // the other paired-only handlers return early while _cipher is null.
        _cipher = completeCipher;
        MessageChannel? channel = ActiveChannel;
        if (channel != null)
        {
            channel.Cipher = completeCipher;
        }
        _pairing = null;
        _peerFingerprint = PairingCrypto.Fingerprint(success.PeerIdentityPublicKey);
        // A connection that bypasses the subnet gate must not be stored as a pre-v7 LAN peer:
        // label the relay lane "relay" so deck code gets prompted again on such a link.
        string origin = _active == Origin.Lan ? "lan" : "relay";
        // Only PIN pairings count as limiter successes and add or refresh trust. The other mode
        // only notes that the known key was seen again.
        if (success.Mode == PairMode.Pin)
        {
            _pairingLimiter.RecordSuccess();
            // _observedLockouts is the baseline that NotePairingFailureLocked compares
            // LockoutCount against to detect a new lockout.
            _observedLockouts = 0;
            bool isNew = _store.Trust(success.PeerIdentityPublicKey, _clientName, origin);
            Log.Line($"PIN pairing completed over {_active}: {(isNew ? "new trusted device" : "known device paired again")}");
            if (isNew)
            {
                OnUserNotice?.Invoke($"新设备已配对：{_clientName}（{(_active == Origin.Lan ? "局域网" : "公网")}）。可在主窗口“已配对设备”中撤销。");
            }
            // After a successful LAN PIN pairing the PIN just entered is replaced, and idle
            // responders are rebuilt with the new one.
            if (_active == Origin.Lan)
            {
                RotateLanPinLocked("pairing completed");
            }
        }
        else
        {
            _store.NoteSeen(success.PeerIdentityPublicKey, _clientName, origin);
        }
        byte[] bindToken = PairingCrypto.UdpBindToken(success.SessionKey);
        _sessionPairedTick = Environment.TickCount64;
        // Pending differs from both Ready and Unavailable, so the first NoteDatagramLaneLocked
        // call after pairing always counts as a change and logs.
        _datagramLaneState = DatagramLaneState.Pending;
        if (_active == Origin.Lan)
        {
            _lanUdp?.SetExpectedToken(bindToken);
        }
        else
        {
            StartRelayUdpLane(bindToken);
        }
        // BeginSession runs before the replay, so replayed video, display and focus requests act
        // on the freshly refreshed monitors, encode profile and capture region.
        BeginSession();
        ReplayPreAuthRequestsLocked();
    }

    private void ReplayPreAuthRequestsLocked()
    {
        if (_preAuthRequests.IsEmpty)
        {
            return;
        }
        Log.Line("applying the requests received before pairing completed");
        // Queued requests are dispatched to the same handlers used after pairing. The keyframe
        // handler only queues a request when streaming is on.
        _preAuthRequests.Replay(SetVideoPerformanceTarget, HandleSelectDisplay, HandleWindowFocusMode, SetVideoStreaming, delegate
        {
            if (_streaming)
            {
                QueueKeyframeRequest();
            }
        }, ApplyVideoStreamControl);
    }

    /// <summary>
    /// Returns the status text for a failure. Only WrongPin touches the limiter. LockedOut rounds
    /// the remaining lock time up, so 12.2 s is shown as 13 s. Other reasons only produce a
    /// message.
    /// </summary>
    private string NotePairingFailureLocked(PairFailureReason reason, Origin origin)
    {
        if (reason == PairFailureReason.LockedOut)
        {
            int remaining = (int)Math.Ceiling(_pairingLimiter.RemainingLockTime(MonotonicNow).TotalSeconds);
            return $"Pairing refused: locked for {remaining}s after repeated wrong PINs";
        }
        if (reason != PairFailureReason.WrongPin)
        {
            return $"Pairing failed ({reason})";
        }
        TimeSpan now = MonotonicNow;
        _pairingLimiter.RecordFailure(now);
        // A lockout is new when LockoutCount has grown past the last value seen, for example 2 to
        // 3. The baseline is then updated so the same lockout is not counted twice.
        bool lockoutTriggered = _pairingLimiter.LockoutCount > _observedLockouts;
        _observedLockouts = _pairingLimiter.LockoutCount;
        Log.Line($"pairing failed over {origin}: wrong PIN (consecutive={_pairingLimiter.ConsecutiveFailures}, lockout={lockoutTriggered})");
        // The LAN PIN rotates on LAN failures when the limiter asks for it or on a lockout. The
        // relay code rotates on any lockout, whichever lane failed.
        if (origin == Origin.Lan && (_pairingLimiter.ShouldRotateSecret || lockoutTriggered))
        {
            RotateLanPinLocked(lockoutTriggered ? "pairing locked out" : "repeated wrong PIN");
        }
        if (lockoutTriggered)
        {
            RotateRelayCodeLocked("pairing locked out");
        }
        if (lockoutTriggered)
        {
            int remaining = (int)Math.Ceiling(_pairingLimiter.RemainingLockTime(now).TotalSeconds);
            return $"Pairing failed (WrongPin); pairing locked for {remaining}s, PIN and code rotated";
        }
        return "Pairing failed (WrongPin)";
    }

    /// <summary>
    /// Replaces the LAN PIN, rebuilds responders that have not yet seen PairBegin so they check the
    /// new PIN, and raises OnPairingSecretsChanged.
    /// </summary>
    private void RotateLanPinLocked(string reason)
    {
        _lanPin = PairingCrypto.RandomPin();
        Log.Line("LAN PIN rotated: " + reason);
        RefreshIdleResponderPairingsLocked();
        OnPairingSecretsChanged?.Invoke();
    }

    private void RotateRelayCodeLocked(string reason)
    {
        _relayCode = PairingCrypto.RandomPairingCode();
        // The responder compares against the normalized form, while the raw code is what
        // PairingPromptLocked displays.
        _relayPin = PairingCrypto.NormalizePairingCode(_relayCode);
        Log.Line("relay pairing code rotated: " + reason);
        RefreshIdleResponderPairingsLocked();
        OnPairingSecretsChanged?.Invoke();
    }

    /// <summary>
    /// Only responders still waiting for PairBegin are rebuilt with the current secrets. The active
    /// one also refreshes the prompt, and the pending one picks its origin from
    /// _pendingPairingIsRelay.
    /// </summary>
    private void RefreshIdleResponderPairingsLocked()
    {
        if (_pairing != null && !_pairingReceivedBegin)
        {
            _pairing = NewResponderLocked(_active);
            SetStatus(PairingPromptLocked(_active));
        }
        if (_pendingPairing != null && !_pendingPairingReceivedBegin)
        {
            _pendingPairing = NewResponderLocked(_pendingPairingIsRelay ? Origin.Relay : Origin.Lan);
        }
    }

    /// <summary>
    /// Called when the LAN UDP socket has bound a client flow. State is checked and copied under
    /// _gate, the lane is attached outside it, and the check is repeated before recording
    /// readiness, so a source replaced in the meantime is ignored.
    /// </summary>
    private void OnLanUdpBound(UdpHostLane source)
    {
        TcpTransport? tcp;
        UdpHostLane? lane;
        lock (_gate)
        {
            if (_lanUdp != source || _active != Origin.Lan)
            {
                return;
            }
            tcp = _lanTcp;
            lane = _lanUdp;
        }
        if (tcp == null || lane == null)
        {
            return;
        }
        // The transport gets a datagram send callback and a flow-reset callback, both routed to
        // this lane.
        tcp.AttachDatagramLane(delegate(byte[] d)
        {
            lane.Send(d);
        }, delegate
        {
            lane.ResetFlow();
        });
        _datagramLaneReady = true;
        // Open the client's NAT map for this exact source port. Harmless on a LAN, required through a home/CGNAT router.
        lane.Send(new byte[1]);
        Log.Line("LAN UDP lane bound -> datagrams over UDP");
        // Video on the newly bound lane starts from a keyframe.
        _video.RequestKeyframe();
        lock (_gate)
        {
            if (_lanUdp == source && _active == Origin.Lan)
            {
                NoteDatagramLaneLocked(true, "LAN UDP flow bound");
            }
        }
    }

    /// <summary>Bring up the UDP data lane toward the relay's UDP socket. The relay forwards datagrams by connection id, so a NAT between us and it is irrelevant; if UDP is blocked the transport's reliable control lane is untouched.</summary>
    private void StartRelayUdpLane(byte[] token)
    {
        // Without an active relay transport there is nothing to attach the lane to, and no lane is
        // started.
        RelayTransport? transport = _activeRelayTransport;
        if (transport == null)
        {
            return;
        }
        // The previous lane and its watchdog are stopped first. StopRelayLaneWatchdogLocked bumps
        // the generation, so the old timer's callbacks return on their next tick.
        _relayUdpLane?.Stop();
        StopRelayLaneWatchdogLocked();
        RelayUdpLane lane = new RelayUdpLane(RelayConfig.UdpTargetHost, RelayConfig.UdpPort, token);
        RelayDatagramLaneHealth health = new RelayDatagramLaneHealth(Environment.TickCount64);
        // The generation captured here lets the watchdog tell whether it still belongs to the
        // current lane.
        long generation = ++_relayLaneGeneration;
        _relayUdpLane = lane;
        _relayLaneHealth = health;
        // The new relay session is usable from its first datagram. A demonstrated outage, not the
        // replacement of the transport, is what moves video back to the reliable control lane.
        if (_relayLaneGates.TryGetValue(transport, out DatagramLaneGate? gate))
        {
            gate.Usable = true;
        }
        lane.OnReceive = delegate(byte[] data)
        {
            lock (_gate)
            {
                // Each callback checks that its lane and transport are still the current ones, so
                // a replaced lane cannot deliver data or change readiness.
                if (_relayUdpLane != lane || _activeRelayTransport != transport)
                {
                    return;
                }
            }
            transport.DeliverDatagram(data);
        };
        lane.OnReady = delegate
        {
            lock (_gate)
            {
                if (_relayUdpLane != lane || _activeRelayTransport != transport)
                {
                    return;
                }
                transport.AttachDatagramLane(delegate(byte[] d)
                {
                    lane.Send(d);
                });
                // Readiness only makes this lane eligible. It does not prove that its NAT path
                // survives until someone is watching; the health tracker decides that below.
                ApplyRelayLaneTransitionLocked(transport, health.NoteReady(Environment.TickCount64), "relay acked REGISTER");
            }
        };
        // Reports whether datagrams take a direct path or go through the relay. The health tracker
        // turns that into a readiness transition, and the path change is logged only when it
        // actually changes.
        lane.OnPath = delegate(bool direct)
        {
            lock (_gate)
            {
                if (_relayUdpLane != lane || _activeRelayTransport != transport)
                {
                    return;
                }
                RelayDatagramLaneHealth.Transition transition = health.NotePath(direct, Environment.TickCount64, out bool directChanged);
                if (directChanged)
                {
                    Log.Line(direct ? "relay UDP lane: direct peer-to-peer path up" : "relay UDP lane: via the relay");
                }
                ApplyRelayLaneTransitionLocked(transport, transition, direct ? "direct path up" : "relay path acked");
            }
        };
        // Fires first after one second and then every second. Each tick lets the health tracker
        // flag an unconfirmed lane and poll for a timeout transition. The thresholds themselves
        // live in RelayDatagramLaneHealth.
        _relayLaneWatchdogTimer = new System.Threading.Timer(delegate
        {
            lock (_gate)
            {
                if (_stopping || _relayLaneGeneration != generation || _relayUdpLane != lane)
                {
                    return;
                }
                long now = Environment.TickCount64;
                if (health.NoteUnconfirmed(now))
                {
                    Log.Line("relay UDP lane not acked within 3s (UDP blocked on this network?); video stays on the WebSocket lane");
                    NoteDatagramLaneLocked(false, "relay UDP lane unconfirmed");
                }
                ApplyRelayLaneTransitionLocked(
                    transport,
                    health.Poll(now),
                    "no relay ack for 6s");
            }
        }, null, 1000, 1000);
        Log.Line("relay UDP lane starting");
        lane.Start();
    }

    /// <summary>
    /// Incrementing the generation invalidates any tick already queued by the disposed timer,
    /// because that tick compares its captured generation.
    /// </summary>
    private void StopRelayLaneWatchdogLocked()
    {
        _relayLaneGeneration++;
        _relayLaneWatchdogTimer?.Dispose();
        _relayLaneWatchdogTimer = null;
        _relayLaneHealth = null;
    }

    /// <summary>
    /// None means nothing changed and is ignored. Ready makes the transport's gate usable, and
    /// every other transition marks it unusable. The lane state is then updated through
    /// NoteDatagramLaneLocked.
    /// </summary>
    private void ApplyRelayLaneTransitionLocked(
        RelayTransport transport,
        RelayDatagramLaneHealth.Transition transition,
        string reason)
    {
        if (transition == RelayDatagramLaneHealth.Transition.None)
        {
            return;
        }
        bool usable = transition == RelayDatagramLaneHealth.Transition.Ready;
        if (_relayLaneGates.TryGetValue(transport, out DatagramLaneGate? gate))
        {
            gate.Usable = usable;
        }
        NoteDatagramLaneLocked(usable, reason);
    }

    /// <summary>
    /// _datagramLaneReady is always written, but repeated reports of the same state return before
    /// logging or touching video. A real change while streaming and paired retargets the pacer. If
    /// the capture profile the new lane requires differs from the running one, capture is
    /// restarted; otherwise only the encoder bitrate changes.
    /// </summary>
    private void NoteDatagramLaneLocked(bool usable, string reason)
    {
        DatagramLaneState state = usable ? DatagramLaneState.Ready : DatagramLaneState.Unavailable;
        _datagramLaneReady = usable;
        if (_datagramLaneState == state)
        {
            return;
        }
        bool previouslyReady = _datagramLaneState == DatagramLaneState.Ready;
        _datagramLaneState = state;
        Log.Line(usable
            ? "datagram lane ready (" + reason + "): video over UDP"
            : $"datagram lane unavailable ({reason}): video over the reliable lane at <= 24 fps, <= 5000 kbps");
        if (!_streaming || _cipher == null || _active == Origin.None)
        {
            return;
        }
        int newTarget = EffectiveTargetKbpsLocked();
        _pacer.SetTargetBitrate(newTarget);
        if (_runningCaptureProfile != RequestedCaptureProfile)
        {
            // Any destination profile change must rebuild WGC's frame pool/device and DXGI's
            // duplication object with the selected source. Moving a pool to another HWND sampled
            // a stale source at the new size for over two seconds. Reuse the cold path every time.
            Log.Line($"lane change re-profiles capture {_runningCaptureProfile} -> {RequestedCaptureProfile}");
            StopVideoCapture();
            _pacer.Reset();
            StartVideo();
        }
        else
        {
            _video.SetBitrate(EncoderKbpsLocked(newTarget));
            // Losing the datagram lane can require a keyframe on the reliable lane. An encoder
            // restart provides one; if that restart does not happen, a keyframe request is queued
            // instead.
            if (ReliableVideoLanePolicy.LaneLossNeedsKeyframe(previouslyReady, usable))
            {
                if (!RestartEncoderForKeyframeLocked())
                {
                    QueueKeyframeRequest();
                }
            }
        }
    }

    /// <summary>
    /// Starts the paired session. Wakes the display, reselects monitors and profile, then either
    /// discards, reuses or cold-restarts the warm capture, depending on whether a display is usable
    /// and whether the running profile matches. It then tells the client the status, geometry and
    /// display list.
    /// </summary>
    private void BeginSession()
    {
        CancelVideoHoldLocked();
        RequestDisplayWakeLocked("pairing completed");
        RefreshMonitors();
        ApplyEncodeProfile(_active);
        ApplyCaptureRegion();
        AdaptiveVideo?.RefreshProbe();
        bool disconnectedRemote = HeadlessDesktop.IsDisconnectedRemoteSession;
        // A display counts as usable only if at least one monitor exists, the session is not
        // locked, and the remote session is not disconnected.
        bool hasDisplay = _monitors.Count > 0 && !_sessionLocked && !disconnectedRemote;
        if (_streaming)
        {
            // Pairing/session recovery itself may wake an idle display. Give capture
            // one short grace period for that wake.
            _displayWakeRecovery.Begin(Environment.TickCount64);
        }
        if (_streaming && !hasDisplay)
        {
            // A warm encoder/capture contract built before a valid display exists is unsafe
            // to reuse; a later display start constructs and negotiates a fresh one.
            CancelVideoHandshakeLocked();
            StopVideoCapture();
            _pacer.Reset();
            Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
            Log.Line($"warm encoder discarded: displays={_monitors.Count} locked={_sessionLocked}");
        }
        else if (_streaming)
        {
            // A matching profile keeps the running encoder. Capture power and the cursor tracker
            // are resumed, and a fresh epoch handshake is started instead of a restart.
            if (_runningCaptureProfile == RequestedCaptureProfile)
            {
                SetCapturePowerActive(true);
                _pacer.Reset();
                if (CursorChannelNegotiated)
                {
                    StartCursorTrackerLocked();
                }
                BeginVideoHandshakeLocked("warm encoder reuse");
            }
            else
            {
                Log.Line($"warm encoder profile mismatch {_runningCaptureProfile} -> {RequestedCaptureProfile}; cold restart");
                StopVideoCapture();
                _pacer.Reset();
                StartVideo();
            }
        }
        Log.Line($"paired with {_clientName} over {_active} -> begin session ({_encodeWidth}x{_encodeHeight}@{_encodeFps}, {_monitors.Count} display(s))");
        // With no usable display, the lock screen is reported first, then a disconnected RDP
        // session, and otherwise the absence of monitors. The same text is sent to the client as a
        // warning notice.
        string sessionStatus = hasDisplay ? PairedStatusText() : (_sessionLocked ? "已连接，但 Windows 处于锁屏安全桌面；解锁后自动恢复画面。" : (disconnectedRemote ? "已连接，但 RDP 会话已断开；正在尝试转到本机 Console。" : "已连接，但没有活动显示器；请启用 HDMI/VM 输出或虚拟显示器。"));
        SetStatus(sessionStatus);
        if (!hasDisplay)
        {
            SendHostNoticeLocked(HostNoticeSeverity.Warning, HostNoticeCode.VideoUnavailable, sessionStatus);
        }
        NoteRdpCaptureLocked();
        ActiveChannel?.Send(new DisplayGeometry((ushort)_encodeWidth, (ushort)_encodeHeight, 1, _monitors.Count > 1, null));
        SendDisplayList();
        ScheduleRelayOpen(100);
        if (HeadlessDesktop.IsDisconnectedRemoteSession)
        {
            RecoverDisplayEnvironment(moveRemoteSessionToConsole: true, requestElevation: false, "deck connected to disconnected RDP session", forceConsoleMove: false, false);
        }
    }

    /// <summary>
    /// Applies a client video control. If the external 1080p flag flips while streaming and the
    /// control keeps video on, capture is restarted for the crop before SetVideoStreaming runs. A
    /// flag change then resends geometry: fullscreen when a crop is active, the last focus viewport
    /// when focus mode has one, and fullscreen otherwise.
    /// </summary>
    private void ApplyVideoStreamControl(VideoStreamControl control)
    {
        if (_cipher == null || _active == Origin.None || _stopping)
        {
            return;
        }
        bool external1080pChanged = _externalDisplay1080p != control.ExternalDisplay1080p;
        _externalDisplay1080p = control.ExternalDisplay1080p;
        if (external1080pChanged && _streaming && control.Enabled)
        {
            RestartVideoForCropLocked();
        }
        SetVideoStreaming(control.Enabled);
        if (external1080pChanged)
        {
            if (_focusCropRect.HasValue)
            {
                SendGeometry(VideoViewport.Fullscreen, true);
            }
            else
            {
                WindowFocusMode focusedTarget = _focusMode;
                if (focusedTarget != null && focusedTarget.Enabled && _focusSentRect.HasValue)
                {
                    SendFocusViewport(_focusSentRect.GetValueOrDefault());
                }
                else
                {
                    SendGeometry(VideoViewport.Fullscreen);
                }
            }
        }
    }

    /// <summary>
    /// Ignored while unpaired, while stopping, or when the state is unchanged. When enabling,
    /// _streaming is set before the lock, no-monitor and RDP checks, so those early returns leave
    /// the request recorded while capture stays off.
    /// </summary>
    private void SetVideoStreaming(bool enabled)
    {
        if (_cipher == null || _active == Origin.None || _stopping)
        {
            return;
        }
        if (enabled == _streaming)
        {
            return;
        }
        _streaming = enabled;
        Log.Line($"video streaming={enabled} (target {_targetKbps}kbps)");
        if (enabled)
        {
            _displayWakeRecovery.Begin(Environment.TickCount64);
            RequestDisplayWakeLocked("video requested");
            RefreshMonitors();
            ApplyEncodeProfile(_active);
            ApplyCaptureRegion();
            if (_sessionLocked)
            {
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                SetStatus("Windows 已锁定；解锁后画面会自动恢复。");
                SendHostNoticeLocked(HostNoticeSeverity.Warning, HostNoticeCode.VideoUnavailable, "Windows 已锁定；请在电脑上解锁，解锁后画面会自动恢复。");
                return;
            }
            if (_monitors.Count == 0)
            {
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                SetStatus("未检测到活动显示器；请连接屏幕/HDMI 显示器，或安装并启用虚拟显示驱动。");
                SendHostNoticeLocked(HostNoticeSeverity.Error, HostNoticeCode.VideoUnavailable, "电脑上没有活动的显示器，无法采集画面；请连接显示器/HDMI 显示器，或安装并启用虚拟显示驱动。");
                return;
            }
            if (HeadlessDesktop.IsDisconnectedRemoteSession)
            {
                SetCapturePowerActive(false);
                Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
                SetStatus("RDP 会话已断开；正在尝试转到本机 Console。");
                SendHostNoticeLocked(HostNoticeSeverity.Warning, HostNoticeCode.VideoUnavailable, "电脑的远程桌面（RDP）会话已断开，画面暂时不可用；正在尝试转到本机控制台。");
                RecoverDisplayEnvironment(moveRemoteSessionToConsole: true, requestElevation: false, "deck requested video in disconnected RDP session", forceConsoleMove: false, false);
                return;
            }
            NoteRdpCaptureLocked();
            StartVideo();
        }
        else
        {
            // Disabling stops only capture, the handshake and the frame and watchdog ticks. The
            // cipher and the session stay in place.
            _displayWakeRecovery.Complete();
            // Stop only the current capture run; the host stays paired.
            CancelVideoHandshakeLocked();
            Interlocked.Exchange(ref _lastVideoFrameTick, 0L);
            Interlocked.Exchange(ref _lastVideoWatchdogRestartTick, 0L);
            StopVideoCapture();
            _pacer.Reset();
        }
    }

    /// <summary>
    /// Starts a new video epoch and probes until the client confirms it. 0 means "not awaiting", so
    /// when the uint counter wraps from 4294967295 to 0 it is bumped to 1. The first probe runs on
    /// the thread pool.
    /// </summary>
    private void BeginVideoHandshakeLocked(string reason)
    {
        CancelVideoHandshakeLocked();
        if (!_streaming || _cipher == null || ActiveChannel == null)
        {
            return;
        }
        _videoStreamEpoch++;
        if (_videoStreamEpoch == 0)
        {
            _videoStreamEpoch = 1;
        }
        _awaitingVideoReadyEpoch = _videoStreamEpoch;
        _videoReadyAttempts = 0;
        uint epoch = _videoStreamEpoch;
        ThreadPool.QueueUserWorkItem(delegate
        {
            SendVideoHandshakeProbe(epoch, reason);
        });
    }

    /// <summary>
    /// Sends VideoStreamBegin under _gate, requests a keyframe outside it, then rechecks the epoch
    /// before rearming a one-shot 650 ms timer. Probing stops after the tenth probe: the first goes
    /// out at 0 ms and the tenth about 5850 ms later, plus processing time.
    /// </summary>
    private void SendVideoHandshakeProbe(uint epoch, string reason)
    {
        int attempt;
        lock (_gate)
        {
            if (_awaitingVideoReadyEpoch != epoch || !_streaming || _cipher == null || ActiveChannel == null)
            {
                return;
            }
            attempt = ++_videoReadyAttempts;
            ActiveChannel!.Send(new VideoStreamBegin(epoch));
        }
        _video.RequestKeyframe();
        lock (_gate)
        {
            if (_awaitingVideoReadyEpoch != epoch)
            {
                return;
            }
            _videoReadyTimer?.Dispose();
            _videoReadyTimer = null;
            if (attempt >= 10)
            {
                Log.Line($"video epoch {epoch} not acknowledged after {attempt} probes ({reason})");
                return;
            }
            _videoReadyTimer = new System.Threading.Timer(delegate
            {
                SendVideoHandshakeProbe(epoch, reason);
            }, null, 650, -1);
        }
    }

    /// <summary>
    /// Only an acknowledgement for the epoch still awaited stops the probes. Replies for older
    /// epochs are ignored.
    /// </summary>
    private void AcknowledgeVideoStreamReadyLocked(VideoStreamReady ready)
    {
        if (_awaitingVideoReadyEpoch != ready.Epoch)
        {
            return;
        }
        _videoReadyTimer?.Dispose();
        _videoReadyTimer = null;
        _awaitingVideoReadyEpoch = 0;
        _videoReadyAttempts = 0;
        Log.Line($"video epoch {ready.Epoch} ready at frame {ready.FrameId}");
    }

    /// <summary>
    /// Clearing the epoch makes any probe already scheduled return at its first check.
    /// </summary>
    private void CancelVideoHandshakeLocked()
    {
        _videoReadyTimer?.Dispose();
        _videoReadyTimer = null;
        _awaitingVideoReadyEpoch = 0;
        _videoReadyAttempts = 0;
    }

    /// <summary>
    /// The keyframe request runs on the thread pool instead of on the caller's thread.
    /// </summary>
    private void QueueKeyframeRequest()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            _video.RequestKeyframe();
        });
    }

    public void PreferVirtualDisplay()
    {
        lock (_gate)
        {
            _preferVirtualDisplay = true;
            Log.Line("display preference: MacPad virtual output");
        }
    }

    /// <summary>
    /// Sets the virtual display preference, then requests a forced move to the local console with
    /// elevation.
    /// </summary>
    public void RequestIndependentDisplay()
    {
        PreferVirtualDisplay();
        SetStatus("正在切换到本机 Console 并启用 iPad 独立显示；当前 RDP 连接可能会断开。");
        RecoverDisplayEnvironment(moveRemoteSessionToConsole: true, requestElevation: true, "independent display requested", forceConsoleMove: true, true);
    }

    /// <summary>
    /// Re-enumerates monitors and picks one: the preferred key first, then the current key, taking
    /// the virtual display preference into account. A pending brightness restore is cancelled when
    /// the key changes. A negative DisplayIndex means no display is selected.
    /// </summary>
    private void RefreshMonitors()
    {
        _monitors = Monitors.Enumerate();
        // The disconnect is confirmed only when the session reports it and a remote monitor is
        // actually enumerated.
        if (HeadlessDesktop.IsCurrentSessionDisconnected && _monitors.Exists(m => m.IsRemote))
        {
            HeadlessDesktop.ConfirmCurrentSessionRemoteDisconnect();
        }

        List<WindowsDisplayDescriptor> captureDescriptors = new(_monitors.Count);
        foreach (MonitorInfo monitor in _monitors)
        {
            captureDescriptors.Add(monitor.CaptureDescriptor);
        }
        string? target = _preferredDisplayStableKey ?? _currentDisplayStableKey;
        WindowsDisplaySelection selection = WindowsDisplayCapturePolicy.Select(captureDescriptors, target, _preferVirtualDisplay);
        if (_currentDisplayStableKey != selection.StableKey)
        {
            // A pending brightness restore belongs to the old monitor and its saved settings.
            _brightness.CancelPending();
        }
        _selectedDisplay = selection.DisplayIndex;
        _currentDisplayStableKey = selection.StableKey;
        if (_selectedDisplay >= 0)
        {
            MonitorInfo selected = _monitors[_selectedDisplay];
            Log.Line(
                $"selected display id={selected.ProtocolId} key={selected.StableKey} " +
                $"name={selected.DisplayName} capture hmonitor=0x{selected.HMonitor.ToInt64():X} " +
                $"dxgi={selection.DdaAdapterIndex}/{selection.DdaOutputIndex}");
        }
        // The crop narrows the pointer region through PointerRegionLocked and would keep mapping
        // touches into the region the session captured. RefreshMonitors runs on session start and
        // on wake-transition recovery, so the class "the display configuration changed under a
        // session" is fenced here rather than chased at each call site.
        DropStaleFocusCropLocked();
    }

    /// <summary>
    /// The pointer region uses the crop in desktop coordinates, while capture receives the whole
    /// monitor plus a separate crop relative to it. Without a crop, the crop is all zeros. With no
    /// valid selection, everything is zeroed and the adapter and output indices are set to -1.
    /// </summary>
    private void ApplyCaptureRegion()
    {
        if (_selectedDisplay >= 0 && _selectedDisplay < _monitors.Count)
        {
            MonitorInfo monitor = _monitors[_selectedDisplay];
            (int left, int top, int width, int height) = PointerRegionLocked(monitor);
            _injector.SetPointerRegion(left, top, width, height);
            _cursorTracker?.UpdateRegion(left, top, width, height);
            WindowsDisplayDescriptor descriptor = monitor.CaptureDescriptor;
            AdaptiveVideo?.SetCaptureRegion(monitor.Left, monitor.Top, monitor.Width, monitor.Height, monitor.HMonitor.ToInt64(), WindowsDisplayCapturePolicy.DdaAdapterIndexFor(descriptor), WindowsDisplayCapturePolicy.DdaOutputIndexFor(descriptor), monitor.RefreshHz);
            FocusCropEncoding.CropRect crop = _focusCropRect ?? default;
            AdaptiveVideo?.SetCaptureCrop(crop.X, crop.Y, crop.Width, crop.Height);
        }
        else
        {
            _injector.SetPointerRegion(0, 0, 0, 0);
            AdaptiveVideo?.SetCaptureRegion(0, 0, 0, 0, 0, -1, -1, 0);
            AdaptiveVideo?.SetCaptureCrop(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Global desktop coordinates of the captured image: the selected monitor, narrowed to the
    /// zoom crop while one is active. Identical to the monitor rectangle without a crop, so the
    /// injector keeps its previous behaviour on every path that never zooms.
    /// </summary>
    private (int X, int Y, int Width, int Height) PointerRegionLocked(MonitorInfo m)
    {
        if (!_focusCropRect.HasValue)
        {
            return (m.Left, m.Top, m.Width, m.Height);
        }
        FocusCropEncoding.CropRect crop = _focusCropRect.Value;
        // Example: a monitor at (1920, 0) with crop (100, 50, 800, 600) gives the region (2020,
        // 50, 800, 600).
        return (m.Left + crop.X, m.Top + crop.Y, crop.Width, crop.Height);
    }
}
