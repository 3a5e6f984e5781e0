using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MacPad.Core;

namespace MacPad.Deck;

/// <summary>
/// One connection to the Host: Hello, pairing, the UDP lane, the scripted requests, and a printed
/// line for every message the Host sends back.
/// </summary>
public sealed class DeckSession
{
    private const uint Capabilities = ClientCapabilities.LocalCursor | ClientCapabilities.HostNotices
        | ClientCapabilities.AppIconsOnDemand | ClientCapabilities.VideoParityFEC | ClientCapabilities.DetectsVideoFrameGaps;
    private const int ReplyTimeoutMs = 5000;
    private static readonly byte[] StartCode = { 0, 0, 0, 1 };

    private readonly Options _options;
    private readonly DeckIdentity _identity;
    private readonly ITransport _transport;
    private readonly MessageChannel _channel;
    private readonly IPAddress? _lanHost;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ConcurrentDictionary<MessageType, TaskCompletionSource> _replies = new();
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<string?> _pairingDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<uint, HostNotice> _notices = new();
    private volatile PairingStateMachine? _pairing;
    private volatile bool _awaitingFirstSessionMessage;
    private volatile bool _closed, _stopping;
    private HelloAck? _helloAck;
    private SessionBusy? _busy;
    private RunningApps? _apps;
    private uint _inputSeq, _heartbeatSeq, _transferId, _pasteTransferId;
    private int _motionX, _motionY;
    private Socket? _udp;
    private RelayUdpLane? _relayUdp;
    private Timer? _heartbeatTimer;

    private readonly object _videoGate = new();
    private readonly VideoReassembler _reassembler = new();
    private readonly Dictionary<VideoCodec, FileStream> _videoFiles = new();
    private VideoFormat? _format;
    private uint _readyEpoch;
    private uint? _lastFrameId;
    private bool _waitingForKeyframe = true;
    private long _lastKeyframeRequestTick = -10_000;
    private int _framesWritten, _framesSkipped;

    public DeckSession(Options options, DeckIdentity identity, ITransport transport, IPAddress? lanHost)
    {
        _options = options;
        _identity = identity;
        _transport = transport;
        _lanHost = lanHost is { IsIPv4MappedToIPv6: true } ? lanHost.MapToIPv4() : lanHost;
        _channel = new MessageChannel(transport) { OnMessage = OnMessage, OnState = OnState };
    }

    public int Run()
    {
        _channel.Start();
        if (!_ready.Task.Wait(15_000) || !_ready.Task.Result) return Finish(2, "transport never became ready");

        Print("->", $"Hello rev={ProtocolRevision.Current} caps=0x{Capabilities:X} name=\"{_options.Name}\"");
        Await(() => _channel.Send(new Hello("iPad", _options.Name, Capabilities, ProtocolRevision.Current)),
            MessageType.HelloAck, MessageType.SessionBusy);
        if (_helloAck == null && _busy != null)
        {
            if (!_options.Takeover || !_busy.AllowTakeover)
                return Finish(3, $"Host is busy with \"{_busy.ActiveClientName}\"" + (_busy.AllowTakeover ? "; --takeover takes it over" : ""));
            Print("->", "TakeoverSession confirmed=true");
            Await(() => _channel.Send(new TakeoverSession(true)), MessageType.HelloAck);
        }
        if (_helloAck == null) return Finish(2, "no HelloAck");
        if (_helloAck.Capabilities == 0) return Finish(2, "the Host refused the hello (no capabilities: protocol revision mismatch?)");

        var mode = _options.Pin == null ? PairMode.Tofu : PairMode.Pin;
        Note($"pairing as initiator ({mode})");
        _pairing = new PairingStateMachine(PairingRole.Initiator, PairingCrypto.PairingSalt, mode, _options.Pin ?? "",
            _identity.Key, _identity.Trusts);
        Emit(_pairing.Start());
        if (!_pairingDone.Task.Wait(30_000))
            return Finish(1, _awaitingFirstSessionMessage ? "paired, but the Host did not start the session (it did not accept this identity?)" : "pairing timed out");
        if (_pairingDone.Task.Result is { } failure) return Finish(1, "pairing failed: " + failure);

        _heartbeatTimer = new Timer(_ => SendHeartbeat(), null, 5000, 5000);
        foreach (string step in _options.Steps)
        {
            if (_closed) return Finish(4, "connection closed; remaining steps skipped");
            Print("->", step);
            try
            {
                RunStep(step);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidOperationException)
            {
                return Finish(2, $"bad step \"{step}\": {ex.Message}");
            }
        }
        Thread.Sleep(500);
        return Finish(_closed ? 4 : 0, "done");
    }

    private int Finish(int code, string message)
    {
        Note(message);
        _stopping = true;
        _heartbeatTimer?.Dispose();
        _relayUdp?.Stop();
        _channel.Stop();
        _udp?.Close();
        lock (_videoGate)
        {
            foreach (var file in _videoFiles.Values)
            {
                Note($"video: {_framesWritten} frame(s) written to {file.Name}, {_framesSkipped} skipped before a keyframe");
                file.Dispose();
            }
        }
        return code;
    }

    #region steps

    private void RunStep(string step)
    {
        int colon = step.IndexOf(':');
        string verb = colon < 0 ? step : step[..colon];
        string arg = colon < 0 ? "" : step[(colon + 1)..];
        switch (verb)
        {
            case "heartbeat":
                Await(SendHeartbeat, MessageType.HeartbeatAck);
                break;
            case "stream":
                if (arg is not ("on" or "off" or "external")) throw new FormatException("stream:on|off|external");
                _channel.Send(new VideoStreamControl(arg != "off", arg == "external"));
                break;
            case "keyframe":
                _channel.Send(new RequestKeyframe(KeyframeRequestReason.Loss));
                break;
            case "recovery":
                _channel.Send(new RequestVideoRecovery());
                break;
            case "reliable":
                _channel.Send(new DatagramLaneRequestMessage());
                break;
            case "bitrate":
                _channel.Send(new BitrateHint(uint.Parse(arg, CultureInfo.InvariantCulture)));
                break;
            case "key":
                SendKey(arg);
                break;
            case "click":
                SendButton(arg, true);
                SendButton(arg, false);
                break;
            case "press":
            case "release":
                SendButton(arg, verb == "press");
                break;
            case "move":
                {
                    var (x, y) = Floats(arg);
                    _channel.Send(new MoveDelta(++_inputSeq, x, y));
                    break;
                }
            case "motion":
                {
                    var (x, y) = Floats(arg);
                    _motionX += (int)Math.Round(x * PointerMotion.UnitsPerPoint);
                    _motionY += (int)Math.Round(y * PointerMotion.UnitsPerPoint);
                    _channel.Send(new PointerMotion(++_inputSeq, _motionX, _motionY));
                    break;
                }
            case "pos":
                {
                    var (x, y) = Floats(arg);
                    _channel.Send(new PointerPosition(++_inputSeq, x, y));
                    break;
                }
            case "scroll":
                {
                    var (x, y) = Floats(arg);
                    _channel.Send(new ScrollDelta(++_inputSeq, x, y));
                    break;
                }
            case "magnify":
                _channel.Send(new MagnifyDelta(++_inputSeq, float.Parse(arg, CultureInfo.InvariantCulture)));
                break;
            case "text":
                _channel.Send(new TextInput(arg));
                break;
            case "clipboard-send":
                _pasteTransferId = ++_transferId;
                _channel.Send(new Clipboard(ClipboardPolicy.TextMime, Encoding.UTF8.GetBytes(arg), _pasteTransferId));
                break;
            case "paste":
                {
                    // Right after clipboard-send the paste names that transfer; otherwise it pastes
                    // what the PC's own clipboard holds.
                    uint transfer = _pasteTransferId;
                    _pasteTransferId = 0;
                    if (transfer == 0) _channel.Send(new ClipboardCommand(ClipboardCommandAction.Paste));
                    else Await(() => _channel.Send(new ClipboardCommand(ClipboardCommandAction.Paste, transfer)), MessageType.ClipboardResult);
                    break;
                }
            case "copy":
                _channel.Send(new ClipboardCommand(ClipboardCommandAction.Copy));
                break;
            case "read":
                Await(() => _channel.Send(new ClipboardCommand(ClipboardCommandAction.Read, ++_transferId)),
                    MessageType.Clipboard, MessageType.ClipboardResult);
                break;
            case "apps":
                Await(() => _channel.Send(new RequestRunningApps()), MessageType.RunningApps);
                break;
            case "icons":
                {
                    var ids = arg.Length > 0 ? arg.Split(',').ToList() : _apps?.Apps.Select(a => a.BundleIdentifier).ToList();
                    if (ids == null || ids.Count == 0) throw new InvalidOperationException("no app ids: run apps first or name them");
                    Await(() => _channel.Send(new RequestAppIcons(ids)), MessageType.AppIcons);
                    break;
                }
            case "activate":
                _channel.Send(new ActivateApp(_apps?.Apps.FirstOrDefault(a => a.BundleIdentifier == arg)?.Pid ?? 0, arg));
                break;
            case "focus":
                {
                    string[] parts = arg.Split(':', 2);
                    if (parts[0] is not ("on" or "off")) throw new FormatException("focus:on[:W,H]|off");
                    var (w, h) = parts.Length > 1 ? Floats(parts[1]) : (1194f, 834f);
                    _channel.Send(new WindowFocusMode(parts[0] == "on", (ushort)w, (ushort)h, WindowFocusClientOrientation.Landscape));
                    break;
                }
            case "window":
                _channel.Send(new WindowControl(Enum.Parse<WindowControlAction>(arg, ignoreCase: true)));
                break;
            case "displays":
                // The Host sends its display list with every app list.
                Await(() => _channel.Send(new RequestRunningApps()), MessageType.DisplayList);
                break;
            case "select":
                _channel.Send(new SelectDisplay(uint.Parse(arg, CultureInfo.InvariantCulture)));
                break;
            case "action":
                {
                    uint id = uint.Parse(arg, CultureInfo.InvariantCulture);
                    var action = _notices.TryGetValue(id, out var notice) && notice.Action != HostNoticeAction.None
                        ? notice.Action : HostNoticeAction.MoveToConsole;
                    _channel.Send(new DeckAction(action, id));
                    break;
                }
            case "wait":
                Thread.Sleep(int.Parse(arg, CultureInfo.InvariantCulture));
                break;
            default:
                throw new FormatException("unknown step");
        }
    }

    /// <summary>key:[MODIFIER+]...KEY presses the modifiers, then the key, and releases in reverse.</summary>
    private void SendKey(string arg)
    {
        var keys = arg.Split('+').Select(k => Enum.Parse<KeyId>(k, ignoreCase: true)).ToList();
        var modifiers = KeyModifiers.None;
        foreach (var modifier in keys.SkipLast(1)) modifiers |= Enum.Parse<KeyModifiers>(modifier.ToString());
        foreach (var key in keys) _channel.Send(new KeyEvent(key, true, modifiers, ++_inputSeq));
        for (int i = keys.Count - 1; i >= 0; i--)
            _channel.Send(new KeyEvent(keys[i], false, i == 0 ? KeyModifiers.None : modifiers, ++_inputSeq));
    }

    private void SendButton(string arg, bool down) =>
        _channel.Send(new MouseButtonEvent(arg.Length == 0 ? MouseButton.Left : Enum.Parse<MouseButton>(arg, ignoreCase: true), down, ++_inputSeq));

    private void SendHeartbeat() =>
        _channel.Send(new Heartbeat(Interlocked.Increment(ref _heartbeatSeq), (ulong)(_clock.Elapsed.Ticks * 100)));

    private static (float, float) Floats(string arg)
    {
        string[] parts = arg.Split(',');
        if (parts.Length != 2) throw new FormatException("expected X,Y");
        return (float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    /// <summary>Sends, then waits for the first of the given replies.</summary>
    private void Await(Action send, params MessageType[] replies)
    {
        var reply = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        foreach (var type in replies) _replies[type] = reply;
        send();
        if (!reply.Task.Wait(ReplyTimeoutMs) && !_closed)
            Note($"no {string.Join(" or ", replies)} within {ReplyTimeoutMs} ms");
        foreach (var type in replies) _replies.TryRemove(new KeyValuePair<MessageType, TaskCompletionSource>(type, reply));
    }

    #endregion

    #region pairing and lanes

    private void Emit(List<PairingEvent> events)
    {
        foreach (var ev in events)
        {
            switch (ev)
            {
                case PairingEvent.Send send:
                    _channel.SendRawReliable(send.Data);
                    break;
                case PairingEvent.Completed done:
                    OnPaired(done.Success);
                    break;
                case PairingEvent.Failed failed:
                    _pairingDone.TrySetResult(failed.Reason.ToString());
                    break;
            }
        }
    }

    /// <summary>
    /// Sets the session cipher at once, so the Host's first encrypted frame is readable; that first
    /// frame is also what tells the deck the Host accepted it (a refusal after this point arrives
    /// unencrypted and is dropped by the channel, leaving only the closing connection).
    /// </summary>
    private void OnPaired(PairingSuccess success)
    {
        _awaitingFirstSessionMessage = true;
        _channel.Cipher = new SessionCipher(success.SessionKey, isInitiator: true);
        if (success.Mode == PairMode.Pin) _identity.Trust(success.PeerIdentityPublicKey);
        Note($"paired with Host {PairingCrypto.Fingerprint(success.PeerIdentityPublicKey)} ({success.Mode}); session encrypted");
        byte[] token = PairingCrypto.UdpBindToken(success.SessionKey);
        if (_lanHost is { AddressFamily: AddressFamily.InterNetwork } && _helloAck!.UdpPort != 0 && _transport is TcpTransport tcp)
            BindLanUdp(tcp, new IPEndPoint(_lanHost, _helloAck.UdpPort), token);
        else if (_options.RelayUdp != null && _transport is RelayTransport relay)
            StartRelayUdp(relay, token);
    }

    /// <summary>
    /// Presents the bind token to the Host's UDP port until the Host answers from it (its 1-byte NAT
    /// opener), then attaches the socket as the transport's datagram lane.
    /// </summary>
    private void BindLanUdp(TcpTransport tcp, IPEndPoint host, byte[] token)
    {
        var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 250 };
        udp.Bind(new IPEndPoint(IPAddress.Any, 0));
        _udp = udp;
        bool bound = false;
        new Thread(() =>
        {
            var buffer = new byte[65536];
            while (!_closed && !_stopping)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = udp.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (!from.Equals(host)) continue;
                if (!bound)
                {
                    bound = true;
                    tcp.AttachDatagramLane(d => { try { udp.SendTo(d, host); } catch (ObjectDisposedException) { } }, udp.Close);
                    Note($"UDP lane bound to {host}");
                }
                tcp.DeliverDatagram(buffer.AsSpan(0, n).ToArray());
            }
        }) { IsBackground = true, Name = "deck-udp" }.Start();
        new Thread(() =>
        {
            for (int i = 0; i < 20 && !bound && !_closed && !_stopping; i++)
            {
                try { udp.SendTo(token, host); }
                catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }
                Thread.Sleep(250);
            }
            if (!bound && !_closed && !_stopping) Note($"UDP lane to {host} not bound; datagrams stay on TCP");
        }) { IsBackground = true, Name = "deck-udp-bind" }.Start();
    }

    private void StartRelayUdp(RelayTransport relay, byte[] token)
    {
        int colon = _options.RelayUdp!.LastIndexOf(':');
        var lane = new RelayUdpLane(_options.RelayUdp[..colon], int.Parse(_options.RelayUdp[(colon + 1)..], CultureInfo.InvariantCulture), token);
        _relayUdp = lane;
        lane.OnReceive = relay.DeliverDatagram;
        lane.OnReady = () =>
        {
            relay.AttachDatagramLane(lane.Send);
            Note("relay UDP lane registered");
        };
        lane.Start();
    }

    #endregion

    #region what the Host sends

    private void OnState(TransportState state)
    {
        if (state.Kind == TransportStateKind.Ready) _ready.TrySetResult(true);
        if (state.Kind is not (TransportStateKind.Failed or TransportStateKind.Cancelled) || _closed) return;
        _closed = true;
        if (!_stopping) Note($"connection closed ({state.Kind}{(state.Reason is null ? "" : ": " + state.Reason)})");
        _ready.TrySetResult(false);
        _pairingDone.TrySetResult(_awaitingFirstSessionMessage
            ? "the Host closed the connection instead of starting the session (it did not accept this identity?)"
            : "connection closed");
        foreach (var reply in _replies.Values) reply.TrySetResult();
    }

    private void OnMessage(FrameHeader header, ByteReader reader)
    {
        byte[] body = reader.GetRemaining();
        try
        {
            Handle(header, body);
        }
        catch (Exception ex)
        {
            Print("<-", $"{header.Type} {body.Length} B (not handled: {ex.Message})");
        }
        if (_awaitingFirstSessionMessage && header.Channel == ChannelId.Control && _channel.Cipher != null
            && (header.Flags & FrameFlags.Encrypted) != 0)
        {
            _awaitingFirstSessionMessage = false;
            _pairingDone.TrySetResult(null);
        }
        if (_replies.TryRemove(header.Type, out var reply)) reply.TrySetResult();
    }

    private void Handle(FrameHeader header, byte[] body)
    {
        var r = new ByteReader(body);
        switch (header.Type)
        {
            case MessageType.HelloAck:
                var ack = _helloAck = HelloAck.Decode(r);
                Print("<-", $"HelloAck rev={ack.ProtocolRevision} displays={ack.DisplayCount} codecs={ack.SupportedCodecs} " +
                            $"max={ack.MaxWidth}x{ack.MaxHeight}@{ack.MaxFps} udpPort={ack.UdpPort} model={ack.HostModel} caps=0x{ack.Capabilities:X}");
                break;
            case MessageType.SessionBusy:
                var busy = _busy = SessionBusy.Decode(r);
                Print("<-", $"SessionBusy active=\"{busy.ActiveClientName}\" allowTakeover={busy.AllowTakeover}");
                break;
            case MessageType.PairBegin or MessageType.KxEphemeral or MessageType.KxConfirm or MessageType.PairIdentity or MessageType.PairResult:
                Print("<-", PairingLine(header.Type, new ByteReader(body)));
                if (_pairing is { } pairing) Emit(pairing.Receive(header, r));
                break;
            case MessageType.HeartbeatAck:
                var heartbeat = HeartbeatAck.Decode(r);
                Print("<-", $"HeartbeatAck seq={heartbeat.Seq} hostClock={heartbeat.RxTimestampNanos}ns");
                break;
            case MessageType.DisplayGeometry:
                var g = DisplayGeometry.Decode(r);
                Print("<-", $"DisplayGeometry {g.Width}x{g.Height} scale={g.Scale} external={g.ExternalConnected} " +
                            $"viewport=({g.Viewport.X},{g.Viewport.Y},{g.Viewport.Width},{g.Viewport.Height}) epoch={g.VideoEpoch} " +
                            $"transition={g.ViewportTransitionId} minFrame={g.MinimumFrameId} window={g.CaptureSourceIsWindow}");
                break;
            case MessageType.DisplayList:
                var displays = DisplayList.Decode(r).Displays;
                Print("<-", $"DisplayList {displays.Count}: " + string.Join("; ", displays.Select(d =>
                    $"id={d.DisplayID} \"{d.Name}\" {d.Width}x{d.Height} scale={d.Scale}{(d.IsPrimary ? " primary" : "")}{(d.IsActive ? " active" : "")}")));
                break;
            case MessageType.VideoFormat:
                var format = VideoFormat.Decode(r);
                Print("<-", $"VideoFormat {format.Codec} generation={format.Generation} epoch={format.Epoch} " +
                            $"vps={format.Vps.Length} B sps={format.Sps.Length} B pps={format.Pps.Length} B");
                lock (_videoGate) _format = format;
                break;
            case MessageType.VideoStreamBegin:
                var begin = VideoStreamBegin.Decode(r);
                lock (_videoGate) _readyEpoch = begin.Epoch;
                Print("<-", $"VideoStreamBegin epoch={begin.Epoch}");
                break;
            case MessageType.VideoSlice:
                OnVideoSlice(VideoDatagram.Decode(r));
                break;
            case MessageType.CursorPosition:
                var cursor = CursorPosition.Decode(r);
                Print("<-", $"CursorPosition seq={cursor.Seq} x={cursor.X:F4} y={cursor.Y:F4} visible={cursor.Visible} lastInput={cursor.LastAppliedInputSeq}");
                break;
            case MessageType.CursorShape:
                var shape = CursorShape.Decode(r);
                Print("<-", $"CursorShape id={shape.ShapeId} hotspot=({shape.HotspotX},{shape.HotspotY}) {shape.Width}x{shape.Height} " +
                            $"display={shape.DisplayWidth}x{shape.DisplayHeight} png={shape.Png.Length} B");
                break;
            case MessageType.HostNotice:
                var notice = HostNotice.Decode(r);
                _notices[notice.NoticeId] = notice;
                Print("<-", $"HostNotice id={notice.NoticeId} {notice.Severity} {notice.Code} action={notice.Action} \"{notice.Text}\"");
                break;
            case MessageType.RunningApps:
                var apps = _apps = RunningApps.Decode(r);
                Print("<-", $"RunningApps {apps.Apps.Count}: " + string.Join("; ", apps.Apps.Select(a =>
                    $"pid={a.Pid} \"{a.Name}\" id={a.BundleIdentifier}{(a.Active ? " active" : "")} icon={a.IconPng?.Length ?? 0} B hash={a.IconHash:X8}")));
                break;
            case MessageType.AppIcons:
                var icons = AppIcons.Decode(r).Icons;
                Print("<-", $"AppIcons {icons.Count}: " + string.Join("; ", icons.Select(i => $"{i.AppId} hash={i.Hash:X8} png={i.Png.Length} B")));
                break;
            case MessageType.Clipboard:
                var clip = Clipboard.Decode(r);
                Print("<-", $"Clipboard transfer={clip.TransferId} {clip.Mime} {clip.Payload.Length} B" +
                            (clip.Mime == ClipboardPolicy.TextMime ? $" \"{Encoding.UTF8.GetString(clip.Payload)}\"" : ""));
                break;
            case MessageType.ClipboardResult:
                var result = ClipboardResult.Decode(r);
                Print("<-", $"ClipboardResult transfer={result.TransferId} success={result.Success} \"{result.Message}\"");
                break;
            default:
                Print("<-", $"{header.Type} on {header.Channel}, {body.Length} B");
                break;
        }
    }

    private static string PairingLine(MessageType type, ByteReader r) => type switch
    {
        MessageType.PairBegin => $"PairBegin mode={PairBegin.Decode(r).Mode}",
        MessageType.KxEphemeral => $"KxEphemeral key={KxEphemeral.Decode(r).PublicKey.Length} B",
        MessageType.KxConfirm => $"KxConfirm tag={KxConfirm.Decode(r).Tag.Length} B",
        MessageType.PairIdentity => IdentityLine(PairIdentity.Decode(r)),
        _ => ResultLine(PairResult.Decode(r)),
    };

    private static string IdentityLine(PairIdentity id) =>
        $"PairIdentity host={PairingCrypto.Fingerprint(id.LongTermPublicKey)} signature={id.Signature.Length} B";

    private static string ResultLine(PairResult result) =>
        $"PairResult ok={result.Ok} reason={result.Reason} retries={result.RetriesRemaining}";

    #endregion

    #region video

    /// <summary>
    /// Reassembles the data slices (parity slices are not used for recovery here), answers the
    /// epoch handshake with the first keyframe after VideoStreamBegin, asks for a keyframe after a
    /// gap, and writes decodable frames.
    /// </summary>
    private void OnVideoSlice(VideoDatagram slice)
    {
        if ((slice.Flags & VideoSliceFlags.Parity) != 0) return;
        lock (_videoGate)
        {
            var frame = _reassembler.Add(slice);
            if (frame == null)
            {
                if (_reassembler.NeedsKeyframe) RequestKeyframeLocked("incomplete frame");
                return;
            }
            bool key = frame.FrameType == VideoFrameType.Key;
            bool gap = _lastFrameId is uint last && frame.FrameId != last + 1;
            _lastFrameId = frame.FrameId;
            Print("<-", $"VideoSlice frame={frame.FrameId} {(key ? "key" : "delta")} {frame.Data.Length} B ts={frame.CaptureTimestampNanos}{(gap ? " after a gap" : "")}");
            if (gap && !key) RequestKeyframeLocked($"frames missing before {frame.FrameId}");
            if (key && _format == null) RequestKeyframeLocked("keyframe before VideoFormat");
            if (key && _format != null) _waitingForKeyframe = false;
            if (_waitingForKeyframe)
            {
                _framesSkipped++;
                return;
            }
            if (key && _readyEpoch != 0)
            {
                Print("->", $"VideoStreamReady epoch={_readyEpoch} frame={frame.FrameId}");
                _channel.Send(new VideoStreamReady(_readyEpoch, frame.FrameId));
                _readyEpoch = 0;
            }
            WriteFrameLocked(frame.Data, key);
        }
    }

    private void RequestKeyframeLocked(string reason)
    {
        _waitingForKeyframe = true;
        if (Environment.TickCount64 - _lastKeyframeRequestTick < 1000) return;
        _lastKeyframeRequestTick = Environment.TickCount64;
        Print("->", $"RequestKeyframe ({reason})");
        _channel.Send(new RequestKeyframe(KeyframeRequestReason.Loss));
    }

    /// <summary>
    /// The Host sends parameter sets as bare NAL units in VideoFormat and access units in AVCC form
    /// (a 4-byte big-endian length before each NAL); Annex B puts a start code before each NAL and
    /// repeats the parameter sets before every keyframe.
    /// </summary>
    private void WriteFrameLocked(byte[] accessUnit, bool key)
    {
        if (_options.VideoPath == null) return;
        var format = _format!;
        if (!_videoFiles.TryGetValue(format.Codec, out var file))
        {
            string path = Path.ChangeExtension(_options.VideoPath, format.Codec == VideoCodec.H264 ? ".h264" : ".hevc");
            file = _videoFiles[format.Codec] = File.Create(path);
            Note($"writing {format.Codec} Annex B to {path}");
        }
        if (key)
        {
            foreach (byte[] parameterSet in new[] { format.Vps, format.Sps, format.Pps }.Where(p => p.Length > 0))
            {
                file.Write(StartCode);
                file.Write(parameterSet);
            }
        }
        if (!IsAvcc(accessUnit))
        {
            file.Write(accessUnit);
        }
        else
        {
            for (int at = 0; at < accessUnit.Length; at += 4 + BinaryPrimitives.ReadInt32BigEndian(accessUnit.AsSpan(at)))
            {
                file.Write(StartCode);
                file.Write(accessUnit, at + 4, BinaryPrimitives.ReadInt32BigEndian(accessUnit.AsSpan(at)));
            }
        }
        _framesWritten++;
    }

    private static bool IsAvcc(byte[] data)
    {
        int at = 0;
        while (at + 4 <= data.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at));
            if (length <= 0 || length > data.Length - at - 4) return false;
            at += 4 + length;
        }
        return at == data.Length && at > 0;
    }

    #endregion

    private void Print(string direction, string text) =>
        Console.WriteLine($"{_clock.Elapsed.TotalSeconds,8:F3} {direction} {text}");

    private void Note(string text) => Print("**", text);

    /// <summary>The Host's DatagramLaneRequest (D21) has no payload and no Core class.</summary>
    private sealed class DatagramLaneRequestMessage : IWireMessage
    {
        public static MessageType MessageType => MessageType.DatagramLaneRequest;
        public static ChannelId Channel => ChannelId.Control;
        public void EncodePayload(ByteWriter w) { }
    }
}
