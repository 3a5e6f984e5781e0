using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using MacPad.Core;
using MacPad.Host.Input;
using MacPad.Host.Native;
using MacPad.Host.Video;

namespace MacPad.Host.Session;

/// <summary>
/// Host-side session orchestration: identity, mDNS advertising, LAN listener, relay registration,
/// pairing-state machine, PIN gate, capture → encode → send, input → injection, retransmission.
/// Mirrors HostController.swift responsibilities; all mutation happens on the serialised session
/// queue (the Swift original's MainActor).
/// </summary>
public sealed partial class HostController {
  public void Start() {
    _video.FormatChanged += OnVideoFormat;
    _video.AccessUnit += OnVideoAccessUnit;
    // Initial LAN publication and relay registration are host capabilities, not a consequence
    // of a deck Hello. Keeping them tied to _stopping preserves the conditional-restart invariant.
    lock (_gate) {
      RefreshMonitors();
      StartLan();
      OpenRelay();
    }
    _livenessTimer = new Timer(_ => {
      bool recoverConsole;
      lock (_gate) {
        if (_stopping) return;
        var now = Environment.TickCount64;
        if (AdaptiveVideo?.WaitingForDisplayRecovery == true) SetCapturePowerActive(false);
        recoverConsole = AutomaticConsoleMoveDeferralLocked() == null &&
          HeadlessDesktop.IsDisconnectedRemoteSession &&
          (Interlocked.Read(ref _lastAutomaticConsoleMoveTick) == 0 ||
            now - Interlocked.Read(ref _lastAutomaticConsoleMoveTick) >=
              AutomaticConsoleMoveRetryCooldownMs);
        if (_active != Origin.None &&
            (DateTime.UtcNow - _lastInboundAt).TotalSeconds > 15) {
          EndSession("deck silent >15s");
        }
        if (_active != Origin.None && _cipher != null && _streaming) {
          if (_datagramLaneState == DatagramLaneState.Pending &&
              ActiveChannel?.SupportsDatagrams != true &&
              now - _sessionPairedTick >= ReliableVideoLanePolicy.LaneConfirmationGraceMs) {
            NoteDatagramLaneLocked(false, _active == Origin.Lan ?
              "LAN UDP flow not bound after pairing" :
              "relay UDP lane not confirmed after pairing");
          }
          var hostAwake = !_sessionLocked && !_displayRecoveryCaptureSuspended &&
            !HeadlessDesktop.IsRemoteSession;
          var wakeAction = _displayWakeRecovery.Poll(now, hostAwake);
          if (wakeAction == DisplayWakeRecovery.Action.Retry) {
            Log.Line("first-frame recovery: wake and refresh output topology before retrying capture");
            RequestDisplayWakeLocked("first-frame retry");
            RefreshMonitors();
            ApplyEncodeProfile(_active);
            ApplyCaptureRegion();
            StopVideoCapture();
            StartVideo();
            SendDisplayList();
          } else if (wakeAction == DisplayWakeRecovery.Action.Exhausted) {
            SetCapturePowerActive(false);
            Log.Line("first-frame wake recovery exhausted; no further wake retries until a new stream/session or system recovery");
            var exhaustedMessage = _sessionLocked
              ? "Windows 已锁定；请在电脑上解锁，随后自动恢复画面。"
              : _monitors.Count == 0
                ? "未检测到活动显示器；唤醒不能创建显示输出，请启用现有显示器或虚拟显示器。"
                : "已连接，但尚未收到桌面画面。若 Windows 已锁定，请在电脑上解锁；唤醒显示器不会解除锁屏。";
            SetStatus(exhaustedMessage);
            SendHostNoticeLocked(HostNoticeSeverity.Blocking,
              HostNoticeCode.DisplayLocked, exhaustedMessage);
          }
        }
        // A NAT/firewall binding, idle reset, DNS change, or sleep/resume can close the
        // outbound registration while target is still "Waiting". Recycle it independently of stream
        // state; a new connection also re-issues the one-shot auth challenge to an existing waiter.
        if (_relayChannel != null && _relayRegistrationOpenedTick != 0 &&
            now - _relayRegistrationOpenedTick >= RelayRegistrationRecycleMs) {
          RecycleWaitingRelayLocked("registration watchdog");
        }
        var lastFrame = Interlocked.Read(ref _lastVideoFrameTick);
        var lastRestart = Interlocked.Read(ref _lastVideoWatchdogRestartTick);
        var lastActivity = Math.Max(Interlocked.Read(ref _lastInputTick),
          Interlocked.Read(ref _lastLocalPointerTick));
        var sinceActivity = lastActivity == 0 ? long.MaxValue : now - lastActivity;
        var recentActivity = sinceActivity >= ActivityWithoutFramesMinMs && sinceActivity <= ActivityWithoutFramesMaxMs;
        // Restart only when recent input shows the desktop is being driven. A deck that is still
        // on the Waiting screen must not force a full capture/encoder rebuild just because decoded
        // video has not appeared after pairing.
        var noFrames = _active != Origin.None && _cipher != null && _streaming && !_sessionLocked &&
            !HeadlessDesktop.IsDisconnectedRemoteSession && AdaptiveVideo?.WaitingForDisplayRecovery != true &&
            lastFrame != 0 && now - lastFrame >= VideoNoFrameTimeoutMs;
        if (noFrames && recentActivity &&
            (lastRestart == 0 || now - lastRestart >= VideoWatchdogCooldownMs)) {
          Interlocked.Exchange(ref _lastVideoWatchdogRestartTick, now);
          Log.Line($"video watchdog: no frames for {now - lastFrame}ms despite input {sinceActivity}ms ago; restarting capture");
          NoteEncoderRestartLocked();
          StopVideoCapture(); _pacer.Reset(); StartVideo();
        }
        if (_active != Origin.None && _streaming && now - _lastDiagnosticsLogTick >= DiagnosticsIntervalMs) {
          _lastDiagnosticsLogTick = now; LogVideoDiagnosticsLocked();
        }
        ReviewHighFrameRateLocked(now);
      }
      if (recoverConsole) {
        RecoverDisplayEnvironment(moveRemoteSessionToConsole: true, reason: "RDP disconnected");
      }
    }, null, 5000, 5000);
    if (HeadlessDesktop.IsDisconnectedRemoteSession) {
      // Recovery is attempted only after local listeners/relay are live.
      RecoverDisplayEnvironment(
        moveRemoteSessionToConsole: true, reason: "host started in disconnected RDP session");
    }
  }

  bool AuthenticatedDeckStreamingLocked => _active != Origin.None && _cipher != null && _streaming;
  string? AutomaticConsoleMoveDeferralLocked() =>
    AutomaticConsoleMovePolicy.DeferralReason(
      AuthenticatedDeckStreamingLocked,
      _automaticConsoleMoveEnabled,
      HeadlessDesktop.AllowAutomaticConsoleMove);
  public void Stop() {
    MessageChannel? channel, active, pendingRelay, lan, pendingLan;
    List<Action> closeActions;
    lock (_gate) {
      if (_stopping) return;
      _stopping = true;
      // Stop the brightness controller first so no low-brightness command is applied after an
      // explicit stop.
      _brightness.Dispose();
      _livenessTimer?.Dispose(); _livenessTimer = null;
      _pendingTimeoutTimer?.Dispose(); _pendingTimeoutTimer = null;
      _pendingRelayTimeoutTimer?.Dispose(); _pendingRelayTimeoutTimer = null;
      CancelRelayReopenLocked();
      CancelVideoHoldLocked();
      CancelVideoHandshakeLocked();
      _focusTimer?.Dispose(); _focusTimer = null;
      StopFocusSettle();
      _activateRetryTimer?.Dispose(); _activateRetryTimer = null;
      channel = _relayChannel; active = _activeRelayChannel; pendingRelay = _pendingRelayChannel;
      lan = _lanChannel; pendingLan = _pendingChannel;
      _relayChannel = null; _relayTransport = null; _activeRelayChannel = null; _activeRelayTransport = null;
      _pendingRelayChannel = null; _pendingRelayTransport = null; _pendingRelayHello = null;
      _lanChannel = null; _lanTcp = null; _pendingChannel = null; _pendingTcp = null;
      _pendingHello = null; _pendingPairing = null; _relayUdpLane?.Stop(); _relayUdpLane = null;
      StopRelayLaneWatchdogLocked();
      _mdns?.Stop(); _mdns = null; _lanListener?.Stop(); _lanListener = null;
      _lanUdp?.Stop(); _lanUdp = null;
      _streaming = false; _displayWakeRecovery.Complete();
      _cipher = null; _active = Origin.None;
      RestoreFocusedWindowPlacements();
      _focusMode = null;
      _injector.ResetSession(); StopVideoCapture(); _pacer.Reset(); _tailRetransmitTimer.Dispose();
      _video.FormatChanged -= OnVideoFormat; _video.AccessUnit -= OnVideoAccessUnit;
      var adaptiveVideo = AdaptiveVideo;
      if (adaptiveVideo is not null) {
        adaptiveVideo.ProbeCompleted -= OnVideoProbeCompleted;
      }
    }
    channel?.Stop(); active?.Stop(); pendingRelay?.Stop();
    lan?.Stop(); pendingLan?.Stop();
    lock (_closeTimers) {
      // Transport Stop retains bounded grace timers. If Host.Stop runs first, clear their captured
      // callbacks so a later timer cannot touch or dispose the already-stopped transport.
      foreach (var timer in _closeTimers.Keys) timer.Dispose();
      closeActions = new List<Action>(_closeTimers.Values);
      _closeTimers.Clear();
    }
    // Run the pending close actions whose grace timers were cancelled above.
    foreach (var stopTransport in closeActions) stopTransport();
    _pacer.Dispose();
    Log.Line("HostController stopped");
  }

  /// <summary>
  /// Tracks whether input is currently being delivered to the Windows lock screen or another
  /// secure desktop. Normal user32/SendInput injection cannot drive that desktop, so while it is
  /// locked capture is stopped and the deck is told to wait for a local unlock.
  /// </summary>
  public void SetSessionLocked(bool locked) {
    lock (_gate) {
      if (_stopping || _sessionLocked == locked) return;
      _sessionLocked = locked;
      if (locked) {
        // Never allow a deferred background dim from the just-released desktop to fire on the
        // secure desktop itself.
        _brightness.CancelPending();
      }
      Log.Line($"Windows secure desktop locked={locked}");
      if (!locked) {
        ClearHostNoticeLocked(HostNoticeCode.DisplayLocked);
        return;
      }
      _displayWakeRecovery.Complete();
      if (_streaming) {
        CancelVideoHandshakeLocked();
        StopVideoCapture(); _pacer.Reset();
        Interlocked.Exchange(ref _lastVideoFrameTick, 0);
      }
      SetStatus("Windows 已锁定；安全桌面不能由普通远控进程操作，解锁后会自动恢复。");
      SendHostNoticeLocked(
        HostNoticeSeverity.Blocking, HostNoticeCode.DisplayLocked,
        "Windows 已锁定；安全桌面不能被远程控制，请在电脑上解锁，解锁后画面会自动恢复。");
    }
  }

  void StartLan() {
    // A fixed preferred port avoids pairing to a stale ephemeral listener after losing the manual
    // endpoint. If that specific port is occupied, mDNS still publishes the actual fallback port.
    if (_stopping) return;
    try {
      if (_lanUdp is null) {
        var udpLane = new UdpHostLane([]);
        _lanUdp = udpLane;
        udpLane.OnBound = () => OnLanUdpBound(udpLane);
        udpLane.OnReceive = data => { TcpTransport? t; lock (_gate) t = _lanUdp == udpLane && _active == Origin.Lan ? _lanTcp : null; t?.DeliverDatagram(data); };
        udpLane.Start();
      }
      if (_lanListener is null) {
        try { _lanListener = new TcpHostListener(52525); _lanListener.OnAccept = AcceptLan; _lanListener.Start(); }
        catch { _lanListener?.Stop(); _lanListener = new TcpHostListener(0); _lanListener.OnAccept = AcceptLan; _lanListener.Start(); }
      }
      if (_mdns is null) {
        var ad = new HostAdvertisement(Environment.MachineName, "PC", HostPairState.Required, _store.Fingerprint);
        _mdns = new MdnsAdvertiser(Environment.MachineName, _lanListener.Port, ad.TxtDictionary());
        _mdns.Start();
      }
      LanEndpoint = $"{FirstPhysicalIPv4() ?? "本机IP"}:{_lanListener.Port}";
      _lanSignature = LanInterfaces.Signature(LanInterfaces.Current());
      Log.Line($"LAN listener on tcp:{_lanListener.Port} udp:{_lanUdp.Port}, mDNS advertising as \"{Environment.MachineName}\", direct {LanEndpoint}");
    } catch (Exception ex) {
      _mdns?.Stop(); _mdns = null;
      Log.Line("LAN startup failed: " + ex.Message + " — relay only");
    }
  }

  /// <summary>
  /// Rebuild listener, mDNS, and UDP sockets without closing an in-progress deck session.
  /// An existing LAN session keeps its UDP lane, transport, cipher, and channel. Stopping and
  /// creating the sockets can block, so that work runs outside the host gate. The adapter
  /// signature is refreshed only when mDNS publication succeeded.
  /// </summary>
  void RebuildLanInfrastructure(string reason, string signature) {
    lock (_lanRebuildLock) {
      var rebuildClock = Stopwatch.StartNew();
      MdnsAdvertiser? oldMdns;
      TcpHostListener? oldListener;
      UdpHostLane? oldUdp = null;
      bool needUdp;
      lock (_gate) {
        if (_stopping) return;
        Log.Line("LAN infrastructure rebuild: " + reason);
        oldMdns = _mdns;
        _mdns = null;
        oldListener = _lanListener;
        _lanListener = null;
        if (_active != Origin.Lan) {
          oldUdp = _lanUdp;
          _lanUdp = null;
        }
        needUdp = _lanUdp is null;
      }

      try { oldMdns?.Stop(); } catch {}
      try { oldListener?.Stop(); } catch {}
      try { oldUdp?.Stop(); } catch {}

      UdpHostLane? createdUdp = null;
      TcpHostListener? newListener = null;
      MdnsAdvertiser? newMdns = null;
      string? endpoint = null;
      try {
        if (needUdp) createdUdp = NewLanUdp();
        try {
          newListener = new TcpHostListener(52525) { OnAccept = AcceptLan };
          newListener.Start();
        } catch {
          // Prefer the stable manual port, exactly like first publication, but never abandon
          // discovery merely because that port is occupied.
          newListener?.Stop();
          newListener = new TcpHostListener(0) { OnAccept = AcceptLan };
          newListener.Start();
        }
        var advertisement = new HostAdvertisement(
          Environment.MachineName, "PC", HostPairState.Required, _store.Fingerprint);
        newMdns = new MdnsAdvertiser(Environment.MachineName, newListener.Port,
          advertisement.TxtDictionary());
        newMdns.Start();
        endpoint = (FirstPhysicalIPv4() ?? "本机IP") + ":" + newListener.Port;
      } catch (Exception ex) {
        try { newMdns?.Stop(); } catch {}
        newMdns = null;
        Log.Line("LAN startup failed: " + ex.Message + " — relay only");
      }

      UdpHostLane? staleUdp = null; TcpHostListener? staleListener = null;
      MdnsAdvertiser? staleMdns = null;
      lock (_gate) {
        if (_stopping) {
          // Stop() took no ownership of resources created off-gate. Release them immediately.
          staleUdp = createdUdp; staleListener = newListener; staleMdns = newMdns;
        } else {
          if (createdUdp is not null) {
            if (_lanUdp is null) _lanUdp = createdUdp;
            else staleUdp = createdUdp;
          }
          _lanListener = newListener;
          _mdns = newMdns;
          if (endpoint is not null) LanEndpoint = endpoint;
          _lanSignature = newMdns is null ? null : signature;
          Log.Line("LAN listener on tcp:" + (newListener?.Port.ToString() ?? "-") +
            " udp:" + (_lanUdp?.Port.ToString() ?? "-") + ", " +
            (newMdns is null ? "mDNS off, direct " : "mDNS advertising as \"" +
              Environment.MachineName + "\", direct ") + LanEndpoint + " " +
            "(rebuilt in " + rebuildClock.ElapsedMilliseconds + " ms outside the session gate)");
        }
      }
      try { staleMdns?.Stop(); } catch {}
      try { staleListener?.Stop(); } catch {}
      try { staleUdp?.Stop(); } catch {}
    }
  }

  UdpHostLane NewLanUdp() {
    var udp = new UdpHostLane([]);
    udp.OnBound = () => OnLanUdpBound(udp);
    udp.OnReceive = data => { TcpTransport? t; lock (_gate) t = _lanUdp == udp && _active == Origin.Lan ? _lanTcp : null; t?.DeliverDatagram(data); };
    udp.Start();
    return udp;
  }

  static string? FirstPhysicalIPv4() =>
    LanInterfaces.PreferredIPv4()?.ToString();

  void AcceptLan(TcpTransport transport) {
    lock (_gate) {
      if (_stopping) { transport.Stop(); return; }
      if (_active != Origin.None && _cipher != null) {
        BeginPendingSession(transport);
        return;
      }
      // A promoted LAN session with no cipher yet is the pre-session handshake window.
      if (_active == Origin.Lan && _cipher == null && _pairing != null &&
          (DateTime.UtcNow - _lastInboundAt).TotalSeconds < HandshakeHoldSeconds) {
        BeginPendingSession(transport);
        return;
      }
      if (_active == Origin.Lan && _cipher == null) { _active = Origin.None; _pairing = null; }
      _lanChannel?.Stop();
      InstallLanSession(transport);
      Log.Line($"LAN accept from {transport.RemoteEndPoint}");
    }
  }

  void InstallLanSession(TcpTransport transport) {
    _preAuthRequests.Reset();
    _lanTcp = transport;
    var channel = new MessageChannel(transport);
    _lanChannel = channel;
    channel.OnMessage = (h, r) => { lock (_gate) if (_lanChannel == channel) Handle(Origin.Lan, h, r); };
    channel.OnState = s => { lock (_gate) if (_lanChannel == channel) LanState(s); };
  }

  void BeginPendingSession(TcpTransport transport) {
    ClearPendingRelaySession(stop: true, reopen: false);
    ClearPendingSession(stop: true);
    _pendingTcp = transport;
    var channel = new MessageChannel(transport);
    _pendingChannel = channel;
    channel.OnMessage = (h, r) => { lock (_gate) if (_pendingChannel == channel) PendingMessage(h, r); };
    channel.OnState = s => { lock (_gate) {
      if (_pendingChannel != channel) return;
      if (s.Kind is TransportStateKind.Failed or TransportStateKind.Cancelled) ClearPendingSession();
    }};
    _pendingTimeoutTimer?.Dispose();
    _pendingTimeoutTimer = new Timer(_ => { lock (_gate) if (_pendingChannel == channel) ClearPendingSession(stop: true); }, null, 45_000, Timeout.Infinite);
    Log.Line($"LAN accept from {transport.RemoteEndPoint} while busy — pending takeover");
  }

  void PendingMessage(FrameHeader header, ByteReader reader) {
    // Other non-pairing messages — e.g. ChunkUpdate from a peer who saw us as the active session — can only come from a stale deck;
    // the new deck hasn't been admitted yet. Ignore them until activation.
    if (header.Channel != ChannelId.Control) return;
    // Reverse-PIN shortcut: the deck that's trying to take over is ALSO the one currently typing the
    // PIN we shipped to the active viewer (it's the same physical user who scanned the QR on the PC).
    // Pairing messages for the pending deck are therefore routed to its own pending pairing.
    if (_pendingPairing != null && !_pendingPairingIsRelay &&
        PreAuthMessagePolicy.Classify(header.Type) == PreAuthMessagePolicy.Disposition.Pairing) {
      ReceivePendingPairing(_pendingPairing, header, reader);
      return;
    }
    switch (header.Type) {
    case MessageType.Hello:
      if (_pendingPairing != null) return;
      var pendingHello = SafeDecode(() => Hello.Decode(reader));
      if (pendingHello == null) return;
      if (pendingHello.ProtocolRevision != ProtocolRevision.Current) {
        // Fail closed before any persisted state or mDNS/QR refresh. mDNS is only discovery.
        _pendingChannel?.Send(MakeHelloAck(0, capabilities: 0));
        var stale = _pendingTcp;
        ClearPendingSession();
        if (stale != null) CloseSoon(stale, FlushCloseDelayMs);
        return;
      }
      _pendingHello = pendingHello;
      if (_active == Origin.None) {
        // Active session vanished during the pause — just accept politely like a fresh deck.
        ActivatePendingSession();
      } else if (_cipher is null) {
        BeginPendingPairingLocked(false);
      } else {
        _pendingChannel?.Send(new SessionBusy(_clientName, true));
      }
      break;
    case MessageType.TakeoverSession:
      // Two senders: the deck (when completing a "Take over from iPhone #2" takeover) and us above
      // (when completing a reverse-PIN takeover). Both already validated the new pairing where they
      // could; this is the host-side commit point either way.
      var takeover = SafeDecode(() => TakeoverSession.Decode(reader));
      if (takeover is { Confirmed: false }) { ClearPendingSession(stop: true); return; }
      if (_pendingHello == null) return;
      if (_active == Origin.None) ActivatePendingSession();
      else BeginPendingPairingLocked(false);
      break;
    default: break;
    }
  }

  void ActivatePendingSession() {
    var channel = _pendingChannel; var transport = _pendingTcp; var pending = _pendingHello;
    var pairing = _pendingPairing;
    if (channel == null || transport == null) return;
    ClearPendingSession();
    EndSession("taken over by another deck");
    _lanChannel?.Stop();
    _lanTcp = transport; _lanChannel = channel;
    channel.OnMessage = (h, r) => { lock (_gate) if (_lanChannel == channel) Handle(Origin.Lan, h, r); };
    channel.OnState = s => { lock (_gate) if (_lanChannel == channel) LanState(s); };
    if (pending is not null) {
      if (pairing is not null) {
        InstallSessionFromHelloLocked(Origin.Lan, pending);
        _pairing = pairing;
        _pairingReceivedBegin = _pendingPairingReceivedBegin;
        return;
      }
      ProcessHello(Origin.Lan, pending);
    }
  }

  void ClearPendingSession(bool stop = false) {
    _pendingTimeoutTimer?.Dispose(); _pendingTimeoutTimer = null;
    var channel = _pendingChannel; _pendingChannel = null; _pendingTcp = null; _pendingHello = null;
    if (!_pendingPairingIsRelay) _pendingPairing = null;
    if (stop) channel?.Stop();
  }

  // Gracefully close a rejected/stale transport after a short grace window so the just-sent
  // status frame (Version-mismatch ack or SessionBusy) actually flushes to the peer before the
  // socket drops. Without this, Stop() closed the connection synchronously after Send — usually
  // before TCP delivered the frame — and the deck saw a silent disconnect instead of the banner.
  void CloseSoon(TcpTransport transport, int delayMs = FlushCloseDelayMs) => CloseSoon(transport.Stop, delayMs);
  void CloseSoon(MessageChannel channel, int delayMs = FlushCloseDelayMs) => CloseSoon(channel.Stop, delayMs);
  void CloseSoon(Action stop, int delayMs = FlushCloseDelayMs) {
    Timer? tRef = null;
    var t = new Timer(_ => {
      stop();
      lock (_closeTimers) { if (tRef is not null && _closeTimers.Remove(tRef)) tRef.Dispose(); }
    }, null, delayMs, Timeout.Infinite);
    tRef = t;
    lock (_closeTimers) _closeTimers[t] = stop;
  }

  void LanState(TransportState s) {
    if (s.Kind is TransportStateKind.Failed or TransportStateKind.Cancelled) {
      Log.Line($"LAN session state: {s.Kind} {s.Reason}");
      var channel = _lanChannel; _lanChannel = null; _lanTcp = null;
      channel?.Stop();
      if (_active == Origin.Lan) EndSession("LAN connection closed");
    }
  }

  void OpenRelay() {
    if (_stopping) return;
    CancelRelayReopenLocked();
    if (_relayChannel != null || _pendingRelayChannel != null || _pendingChannel != null) return;
    var transport = new RelayTransport(RelayConfig.Url,
      RelayTransport.RelayRole.Host, _store.Fingerprint);
    transport.HelloSigner = RelayHelloSigning.IdentitySigner(_store.Identity);
    transport.OnHelloRejected = rejection => OnRelayHelloRejected(transport, rejection);
    _relayTransport = transport;
    // Per-transport lane gate (alongside the registry): one cipher instance still serves both
    // lanes, but a stale relay transport's send lambda stops seeing _relayChannel.
    var laneGate = new DatagramLaneGate(transport);
    _relayLaneGates.Add(transport, laneGate);
    var channel = new MessageChannel(laneGate);
    _relayChannel = channel;
    _relayRegistrationOpenedTick = Environment.TickCount64;
    channel.OnMessage = (h, r) => { lock (_gate) {
      if (_activeRelayChannel == channel) Handle(Origin.Relay, h, r);
      else if (_pendingRelayChannel == channel) PendingRelayMessage(h, r);
    }};
    channel.OnState = s => { lock (_gate) {
      if (_relayChannel == channel) RelayRegistrationState(channel, transport, s);
      else if (_activeRelayChannel == channel) ActiveRelayState(channel, s);
      else if (_pendingRelayChannel == channel) PendingRelayState(channel, s);
    }};
    channel.Start();
    Log.Line("relay registration opening");
    if (_active == Origin.None) SetStatus("Waiting for a deck — LAN PIN " + _lanPin + ", relay code " + _relayCode);
  }

  void RelayRegistrationState(MessageChannel channel, RelayTransport transport, TransportState state) {
    Log.Line($"relay registration state: {state.Kind} {state.Reason}");
    switch (state.Kind) {
    case TransportStateKind.Ready:
      _relayChannel = null;
      _relayTransport = null;
      _relayRegistrationOpenedTick = 0;
      _relayHelloRejected = false;
      _relayHelloRejectionNoticed = false;
      if (_active == Origin.None) { InstallActiveRelay(channel, transport); SetStatus("Deck connected over the internet — pair with code " + _relayCode); }
      else BeginPendingRelaySession(channel, transport);
      break;
    case TransportStateKind.Failed:
    case TransportStateKind.Cancelled:
      _relayChannel = null;
      _relayTransport = null;
      _relayRegistrationOpenedTick = 0;
      var rejected = _relayHelloRejected;
      _relayHelloRejected = false;
      ScheduleRelayOpen(rejected ? 30000 : 250);
      break;
    }
  }

  void OnRelayHelloRejected(RelayTransport transport, RelayHelloRejection rejection) {
    lock (_gate) {
      if (_stopping || _relayTransport != transport) return;
      _relayHelloRejected = true;
      var status = RelayTransport.RejectionReason(
        rejection, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
      Log.Line($"relay hello rejected: {RelayHelloSigning.VerdictCode(rejection.Verdict)} " +
               $"({rejection.Message}); next registration in 30s");
      if (_active == Origin.None) SetStatus(status);
      if (!_relayHelloRejectionNoticed) {
        _relayHelloRejectionNoticed = true;
        OnUserNotice?.Invoke(status);
      }
    }
  }
}
