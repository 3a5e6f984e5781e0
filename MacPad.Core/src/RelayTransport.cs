using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MacPad.Core;

/// <summary>The signed handshake a client puts in its hello, and the relay's verdict on it.</summary>
/// <remarks>
/// A hello carries the sender's identity public key, a timestamp, and a signature over
/// <c>"macpad-relay-hello|room|role|timestamp"</c>. Without it, a peer knowing only a room code is
/// indistinguishable from one holding that room's paired key. It proves the holder of the key, within
/// the clock-skew window.
/// </remarks>
public static class RelayHelloSigning
{
    public const string MessagePrefix = "macpad-relay-hello";
    public const string PublicKeyField = "pubkey";
    public const string TimestampField = "ts";
    public const string SignatureField = "sig";
    /// <summary>The window where a hello is good, in seconds either way.</summary>
    public const int MaximumClockSkewSeconds = 300;

    /// <summary>The machine-readable key of a typed rejection.</summary>
    public const string ErrorCodeField = "code";
    /// <summary>The relay's own clock, carried on a typed rejection so a peer can prove drift.</summary>
    public const string RelayTimeField = "now";
    /// <summary>The relay's display name for each verdict. Both sides of the protocol carry these strings.</summary>
    public static string VerdictCode(RelayHelloVerdict verdict) => verdict switch
    {
        RelayHelloVerdict.Unsigned => "unsigned",
        RelayHelloVerdict.Signed => "signed",
        RelayHelloVerdict.Malformed => "malformed",
        RelayHelloVerdict.RoomMismatch => "roomMismatch",
        RelayHelloVerdict.BadSignature => "badSignature",
        RelayHelloVerdict.ClockSkew => "clockSkew",
        _ => throw new ArgumentOutOfRangeException(nameof(verdict)),
    };

    public static RelayHelloVerdict? VerdictFromCode(string code)
    {
        foreach (RelayHelloVerdict verdict in Enum.GetValues(typeof(RelayHelloVerdict)))
        {
            if (VerdictCode(verdict) == code) return verdict;
        }
        return null;
    }

    /// <summary>True when the relay will forward for this hello. An unsigned legacy hello is forwarded because old clients may not move together.</summary>
    public static bool IsAccepted(RelayHelloVerdict verdict) =>
        verdict is RelayHelloVerdict.Unsigned or RelayHelloVerdict.Signed;

    /// <summary>The exact bytes signed, and the relay verifies: room, role, and timestamp. The key is carried alongside and bound to the room by fingerprint.</summary>
    public static byte[] CanonicalMessage(string room, RelayTransport.RelayRole role, long timestamp) =>
        Encoding.UTF8.GetBytes($"{MessagePrefix}|{room}|{RelayTransport.RoleName(role)}|{timestamp}");

    /// <summary>The host's identity key, which it shows as the pairing fingerprint, signs its own hello with this.</summary>
    public static RelayHelloSigner IdentitySigner(Ed25519KeyPair key) =>
        message => new RelayHelloSignature(key.PublicKey, key.Sign(message));

    /// <summary>Signs with the identity key if there is one; signs nothing if there is not.</summary>
    public static Dictionary<string, object?> SignedFields(
        string room, RelayTransport.RelayRole role, long timestamp, RelayHelloSigner? signer)
    {
        var fields = new Dictionary<string, object?>();
        if (signer?.Invoke(CanonicalMessage(room, role, timestamp)) is not { } signature) return fields;
        fields[PublicKeyField] = Convert.ToBase64String(signature.PublicKey);
        fields[TimestampField] = timestamp;
        fields[SignatureField] = Convert.ToBase64String(signature.Signature);
        return fields;
    }

    /// <summary>Every check the relay makes, first failure wins. <c>now</c> is injected so the skew window is testable.</summary>
    public static RelayHelloVerdict Verify(JsonElement hello, long now)
    {
        if (hello.ValueKind != JsonValueKind.Object) return RelayHelloVerdict.Malformed;

        bool hasKey = hello.TryGetProperty(PublicKeyField, out var keyField);
        bool hasTime = hello.TryGetProperty(TimestampField, out var timeField);
        bool hasSignature = hello.TryGetProperty(SignatureField, out var signatureField);
        if (!hasKey && !hasTime && !hasSignature) return RelayHelloVerdict.Unsigned;
        if (!(hasKey && hasTime && hasSignature)) return RelayHelloVerdict.Malformed;

        if (!hello.TryGetProperty("room", out var roomField) || roomField.ValueKind != JsonValueKind.String)
            return RelayHelloVerdict.Malformed;
        if (!hello.TryGetProperty("role", out var roleField) || roleField.ValueKind != JsonValueKind.String)
            return RelayHelloVerdict.Malformed;
        RelayTransport.RelayRole? role = roleField.GetString() switch
        {
            "host" => RelayTransport.RelayRole.Host,
            "deck" => RelayTransport.RelayRole.Deck,
            _ => null,
        };
        if (role is null) return RelayHelloVerdict.Malformed;

        byte[]? publicKey = Base64(keyField), signature = Base64(signatureField);
        if (publicKey is not { Length: 32 }
            || signature is not { Length: 64 })
            return RelayHelloVerdict.Malformed;
        if (timeField.ValueKind != JsonValueKind.Number || !timeField.TryGetInt64(out long timestamp) || timestamp < 0)
            return RelayHelloVerdict.Malformed;

        string room = roomField.GetString()!;
        if (PairingCrypto.Fingerprint(publicKey) != room) return RelayHelloVerdict.RoomMismatch;
        if (!PairingCrypto.VerifyIdentitySignature(publicKey, CanonicalMessage(room, role.Value, timestamp), signature))
            return RelayHelloVerdict.BadSignature;
        if (Math.Abs(timestamp - now) > MaximumClockSkewSeconds) return RelayHelloVerdict.ClockSkew;
        return RelayHelloVerdict.Signed;
    }

    private static byte[]? Base64(JsonElement field)
    {
        if (field.ValueKind != JsonValueKind.String) return null;
        try { return Convert.FromBase64String(field.GetString()!); }
        catch (FormatException) { return null; }
    }
}

/// <summary>
/// Client side of the built-in rendezvous relay: dials the Worker, registers a room, and exchanges
/// opaque frames with the single peer. The relay only ever sees ciphertext — it forwards bytes.
/// </summary>
/// <remarks>
/// Frames travel as binary WebSocket messages, each carrying the same length-prefixed frame as the
/// TCP path. Events (registered / connected / peer-gone / error) arrive as
/// text messages from the relay.
/// </remarks>
public sealed class RelayTransport : ITransport
{
    public enum RelayRole { Host, Deck }

    /// <summary>How a role is named on the wire. Shared with signed-hello verification.</summary>
    internal static string RoleName(RelayRole role) => role == RelayRole.Host ? "host" : "deck";

    private readonly Uri _url;
    private readonly RelayRole _role;
    private readonly string _room;
    private readonly string? _token;
    /// <summary>
    /// Signs the hello. Null sends it unsigned; hosts assign one via <see cref="RelayHelloSigning.IdentitySigner"/>.
    /// </summary>
    public RelayHelloSigner? HelloSigner { get; set; }
    public Action<RelayHelloRejection>? OnHelloRejected { get; set; }

    /// <summary>Mutated on the async-send path and read by connection telemetry; must be atomic.</summary>
    private long _reliableBacklogBytes;
    public long ReliableBacklogBytes => Interlocked.Read(ref _reliableBacklogBytes);

    private WebSocket? _ws;
    private CancellationTokenSource? _cts;
    private readonly object _stateLock = new();
    private bool _connected;
    private volatile bool _stopped;

    private readonly SemaphoreSlim _sendGate = new(1, 1);

    private Action<byte[]>? _onReliableBytes;
    public Action<byte[]>? OnReliableBytes
    {
        get => _onReliableBytes;
        set
        {
            lock (_stateLock) _onReliableBytes = value;
            FlushPending();
        }
    }

    public Action<byte[]>? OnDatagramBytes { get; set; }
    public Action<TransportState>? OnState { get; set; }

    /// <summary>Set only once a direct UDP path is up; until then datagrams simply have no lane.</summary>
    private Action<byte[]>? _udpSend;
    public bool SupportsDatagrams => !_stopped && Volatile.Read(ref _udpSend) is not null;

    public RelayTransport(string url, RelayRole role, string room, string? token = null)
    {
        _url = new Uri(url);
        _role = role;
        _room = room;
        _token = token;
    }

    /// <summary>Wraps an already-open socket.</summary>
    internal RelayTransport(WebSocket socket)
        : this("wss://localhost/relay", RelayRole.Host, "test")
    {
        _ws = socket;
        _cts = new CancellationTokenSource();
    }

    /// <summary>Called by the UDP upgrade once a direct path is proven; datagrams then leave straight from here.</summary>
    public void AttachDatagramLane(Action<byte[]> send) => Volatile.Write(ref _udpSend, send);
    public void DetachDatagramLane() => Volatile.Write(ref _udpSend, null);
    /// <summary>Called by the upgrade with datagrams that arrived on the direct path.</summary>
    public void DeliverDatagram(byte[] data) => OnDatagramBytes?.Invoke(data);

    public void Start() => _ = RunAsync();

    private async Task RunAsync()
    {
        OnState?.Invoke(TransportState.Setup);
        _cts = new CancellationTokenSource();
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        _ws = ws;

        try
        {
            await ws.ConnectAsync(_url, _cts.Token).ConfigureAwait(false);
            await SendHelloAsync().ConfigureAwait(false);
            await ReceiveLoopAsync(ws, _cts.Token).ConfigureAwait(false);
            if (!_stopped) Fail($"relay receive loop ended (state={ws.State})");
        }
        catch (Exception ex)
        {
            Fail("relay error: " + ex.Message);
        }
    }

    /// <summary>The hello a client sends, built from the same fields <see cref="RelayHelloSigning.Verify"/> reads.</summary>
    internal static Dictionary<string, object?> BuildHello(
        RelayRole role, string room, string? token, RelayHelloSigner? signer, long timestamp)
    {
        var hello = new Dictionary<string, object?> { ["role"] = RoleName(role), ["room"] = room };
        if (!string.IsNullOrEmpty(token)) hello["token"] = token;
        foreach (var field in RelayHelloSigning.SignedFields(room, role, timestamp, signer)) hello[field.Key] = field.Value;
        return hello;
    }

    private async Task SendHelloAsync()
    {
        var hello = BuildHello(_role, _room, _token, HelloSigner, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(hello);
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _ws!.SendAsync(json, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Reads one WebSocket message at a time. <see cref="ClientWebSocket.ReceiveAsync"/> may return a
    /// partial message, so frames are reassembled up to <c>EndOfMessage</c> before being handed off.
    /// </summary>
    private async Task ReceiveLoopAsync(WebSocket ws, CancellationToken ct)
    {
        var chunk = new byte[64 * 1024];
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(chunk, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Fail($"relay closed (code={result.CloseStatus} reason={result.CloseStatusDescription})");
                    return;
                }
                ms.Write(chunk, 0, result.Count);
            } while (!result.EndOfMessage);

            byte[] message = ms.ToArray();
            if (result.MessageType == WebSocketMessageType.Text)
            {
                HandleEvent(Encoding.UTF8.GetString(message));
            }
            else
            {
                DeliverReliable(message);
            }
        }
    }

    private void HandleEvent(string text)
    {
        string? type = null;
        string? message = null;
        RelayHelloRejection? rejection = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            type = root.TryGetProperty("event", out var e) ? e.GetString() : null;
            if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
            rejection = RelayHelloRejection.Parse(root);
        }
        catch { return; }

        switch (type)
        {
            // Both roles pass through Setup -> Ready. "connected" can repeat once the peer is
            // already present, so the transition is guarded to fire exactly once.
            case "connected":
                lock (_stateLock)
                {
                    if (_connected) return;
                    _connected = true;
                }
                OnState?.Invoke(TransportState.Ready);
                break;
            case "peer-gone":
                Fail("peer disconnected");
                break;
            case "error":
                // A typed refusal carries a code and, when present, the relay's clock, so the peer can
                // measure its own clock skew.
                if (rejection is { } verdict)
                {
                    OnHelloRejected?.Invoke(verdict);
                    Fail(RejectionReason(verdict, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                }
                else Fail("relay: " + (message ?? "error"));
                break;
        }
    }

    /// <summary>The failure string, naming the measured gap when the relay reported its own clock.</summary>
    public static string RejectionReason(RelayHelloRejection rejection, long localTime)
    {
        string reason = $"relay rejected hello: {RelayHelloSigning.VerdictCode(rejection.Verdict)} ({rejection.Message})";
        if (rejection.ClockOffsetSeconds(localTime) is { } offset)
            reason += $" local clock is {Math.Abs(offset)}s {(offset >= 0 ? "ahead of" : "behind")} the relay";
        return reason;
    }

    /// <summary>
    /// Holds reliable bytes that arrive before the handshake assigns <see cref="OnReliableBytes"/>.
    /// TCP buffers these in the kernel, but a WebSocket-hosted relay delivers them as live message
    /// events. Without this queue a first frame that beats the assignment is silently dropped.
    /// </summary>
    private readonly List<byte[]> _pendingReliable = new();
    /// <summary>Set while queued bytes are being handed over, so later bytes queue behind them.</summary>
    private bool _flushing;

    /// <summary>Hands bytes to the handler, or queues them until one is assigned and earlier ones are handed over.</summary>
    private void DeliverReliable(byte[] data)
    {
        lock (_stateLock)
        {
            if (_onReliableBytes is null || _flushing || _pendingReliable.Count > 0)
            {
                _pendingReliable.Add(data);
                return;
            }
        }
        _onReliableBytes(data);
    }

    private void FlushPending()
    {
        while (true)
        {
            List<byte[]> buffered;
            lock (_stateLock)
            {
                _flushing = false;
                if (_onReliableBytes is null || _pendingReliable.Count == 0) return;
                _flushing = true;
                buffered = new List<byte[]>(_pendingReliable);
                _pendingReliable.Clear();
            }
            foreach (byte[] data in buffered) _onReliableBytes(data);
        }
    }

    /// <summary>
    /// Never awaits the send; sends are serialized by the send gate, and backlog is counted while queued.
    /// </summary>
    public void SendReliable(byte[] data) => _ = SendBinaryAsync(data);

    private async Task SendBinaryAsync(byte[] data)
    {
        var ws = _ws;
        if (ws is null || _stopped) return;
        var ct = _cts?.Token ?? CancellationToken.None;
        Interlocked.Add(ref _reliableBacklogBytes, data.Length);
        bool acquired = false;
        try
        {
            await _sendGate.WaitAsync(ct).ConfigureAwait(false);
            acquired = true;
            if (_stopped) return;
            await ws.SendAsync(data, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopped || ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Fail("relay send failed: " + ex.Message);
        }
        finally
        {
            Interlocked.Add(ref _reliableBacklogBytes, -data.Length);
            if (acquired) _sendGate.Release();
        }
    }

    /// <summary>No direct lane yet (the UDP upgrade has not proven a direct path) means dropping the frame.</summary>
    public void SendDatagram(byte[] data)
    {
        if (_stopped) return;
        Volatile.Read(ref _udpSend)?.Invoke(data);
    }

    public void Stop()
    {
        lock (_stateLock)
        {
            if (_stopped) return;
            _stopped = true;
        }
        Volatile.Write(ref _udpSend, null);
        _cts?.Cancel();
        try { _ws?.Abort(); } catch { }
        OnState?.Invoke(TransportState.Cancelled);
    }

    private void Fail(string reason)
    {
        lock (_stateLock)
        {
            if (_stopped) return;
            _stopped = true;
        }
        Volatile.Write(ref _udpSend, null);
        _cts?.Cancel();
        try { _ws?.Abort(); } catch { }
        OnState?.Invoke(TransportState.Failed(reason));
    }
}

/// <summary>
/// The around-the-relay UDP path. Registers with the relay's UDP endpoint by sending a token,
/// learns the peer's observed endpoint, then punches. Once a direct path proves itself, traffic flows
/// peer-to-peer; until then — and as a fallback if it never proves itself — everything goes through the
/// relay. Frame: <c>[op][payload]</c>; ops: 1 register · 2 registered · 3 data · 4 peer-endpoint ·
/// 5 punch · 6 punch-ack.
/// </summary>
public sealed class RelayUdpLane
{
    private readonly string _relayHost;
    private readonly int _relayPort;
    private readonly byte[] _token;
    private Socket? _socket;
    private IPEndPoint? _relayEp;
    private IPEndPoint? _peerEp;
    /// <summary>Written on the socket RECEIVE thread; read on the sender thread in Send() — must be volatile.</summary>
    private volatile bool _directUp;
    private long _lastPeerPacketTicksMs;
    private static readonly TimeSpan DirectPathTimeout = TimeSpan.FromSeconds(3);
    private bool _ready;  // receive-thread-only: registered-ack handler
    private volatile bool _stopped;
    private System.Threading.Timer? _keepAlive;

    private const byte OpRegister = 1, OpRegistered = 2, OpData = 3, OpPeer = 4, OpPunch = 5, OpPunchAck = 6;
    public Action<byte[]>? OnReceive;
    private long _sendFailures;
    /// <summary>UDP datagrams that failed to send — includes EMSGSIZE for un-fragmentable large frames.</summary>
    public long SendFailures => Interlocked.Read(ref _sendFailures);

    public RelayUdpLane(string host, int port, byte[] token)
    {
        _relayHost = host; _relayPort = port; _token = token;
    }

    public void Start()
    {
        try
        {
            var addrs = Dns.GetHostAddresses(_relayHost);
            var ip = Array.Find(addrs, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs[0];
            _relayEp = new IPEndPoint(ip, _relayPort);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            UdpSocketTuning.Apply(_socket);
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            new Thread(ReceiveLoop) { IsBackground = true, Name = "relay-udp" }.Start();
            SendRegister();
            // Re-register periodically and punch: re-opens the NAT mapping, re-announces to the
            // relay, and lets late peers learn us.
            _keepAlive = new System.Threading.Timer(_ => KeepAlive(), null, 2000, 2000);
        }
        catch { /* UDP unavailable; traffic stays on the relay */ }
    }

    public void Send(byte[] data)
    {
        var sock = _socket;
        if (_stopped || sock is null) return;
        var buf = new byte[data.Length + 1];
        buf[0] = OpData;
        Buffer.BlockCopy(data, 0, buf, 1, data.Length);
        // Drop back to relay if the peer has gone quiet; leaving path=direct after a short
        // timeout lets the next register/punch cycle re-prove direct without the host
        // pinning traffic at a dead endpoint indefinitely.
        if (_directUp && Environment.TickCount64 - Interlocked.Read(ref _lastPeerPacketTicksMs)
            > (long)DirectPathTimeout.TotalMilliseconds)
        {
            _directUp = false;
            OnPath?.Invoke(false);
        }
        var dst = _directUp && _peerEp is not null ? _peerEp : _relayEp;
        if (dst is not null) SendTo(buf, dst);
    }

    public Action<bool>? OnPath;

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        _keepAlive?.Dispose(); _keepAlive = null;
        try { _socket?.Close(); } catch { }
        _socket = null;
    }

    private void ReceiveLoop()
    {
        var buf = new byte[65536];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        while (!_stopped)
        {
            int n;
            try { n = _socket!.ReceiveFrom(buf, ref from); }
            catch
            {
                if (_stopped) break;   // socket closed by Stop()
                continue;              // transient error (e.g. ICMP port-unreachable): keep listening
            }
            if (n < 1) continue;
            HandlePacket(buf, n, (IPEndPoint)from);
        }
    }

    private void HandlePacket(byte[] buf, int n, IPEndPoint src)
    {
        byte op = buf[0];
        var payload = new byte[n - 1];
        Buffer.BlockCopy(buf, 1, payload, 0, n - 1);

        if (_relayEp is not null && src.Equals(_relayEp))
        {
            switch (op)
            {
                case OpRegistered:
                    if (!_ready) { _ready = true; OnReady?.Invoke(); }
                    if (!_directUp) OnPath?.Invoke(false);
                    break;
                case OpData: OnReceive?.Invoke(payload); break;
                case OpPeer: AdoptPeer(Encoding.ASCII.GetString(payload)); break;
            }
        }
        else if (_peerEp is not null && src.Equals(_peerEp))
        {
            Interlocked.Exchange(ref _lastPeerPacketTicksMs, Environment.TickCount64);
            if (!_directUp) { _directUp = true; OnPath?.Invoke(true); }
            switch (op)
            {
                case OpData: OnReceive?.Invoke(payload); break;
                case OpPunch: SendTo(new byte[] { OpPunchAck }, _peerEp); break;
            }
        }
    }

    private void AdoptPeer(string ipPort)
    {
        var ep = ParseEndpoint(ipPort);
        if (ep is null) return;
        if (_peerEp is not null && _peerEp.Equals(ep)) return;  // already punching/established
        _peerEp = ep;
        _directUp = false;
        for (int i = 0; i < 3; i++) SendTo(new byte[] { OpPunch }, ep);
    }

    private void SendRegister()
    {
        if (_relayEp is null) return;
        var b = new byte[1 + _token.Length];
        b[0] = OpRegister; Buffer.BlockCopy(_token, 0, b, 1, _token.Length);
        SendTo(b, _relayEp);
    }

    private void KeepAlive()
    {
        if (_stopped) return;
        SendRegister();
        if (_peerEp is not null) SendTo(new byte[] { OpPunch }, _peerEp);
    }

    /// <summary>Sends one datagram; a failed send is counted instead of thrown.</summary>
    private void SendTo(byte[] data, IPEndPoint dst)
    {
        try { _socket?.SendTo(data, dst); }
        catch { Interlocked.Increment(ref _sendFailures); }
    }

    private static IPEndPoint? ParseEndpoint(string s)
    {
        var i = s.LastIndexOf(':');
        if (i <= 0) return null;
        if (!IPAddress.TryParse(s[..i], out var ip)) return null;
        return int.TryParse(s[(i + 1)..], out var port) ? new IPEndPoint(ip, port) : null;
    }

    public Action? OnReady;
}
