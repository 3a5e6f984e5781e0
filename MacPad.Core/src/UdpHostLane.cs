using System.Net;
using System.Net.Sockets;

namespace MacPad.Core;

public interface ITransport
{
    Action<byte[]>? OnReliableBytes { get; set; }
    Action<byte[]>? OnDatagramBytes { get; set; }
    Action<TransportState>? OnState { get; set; }
    bool SupportsDatagrams { get; }
    void Start();
    void Stop();
    /// <summary>Send an ordered, reliable message.</summary>
    void SendReliable(byte[] data);

    /// <summary>Datagram (unreliable) channel.</summary>
    void SendDatagram(byte[] data);

    /// <summary>Moves data datagrams onto an established UDP lane while leaving any bootstrap WebSocket
    /// usable as the reliable path. Transports without a second channel ignore it.</summary>
    void DetachDatagramLane() { }

    /// <summary>Bytes queued on the transport's reliable path but not yet written to the network.
    /// A datagram on the lane is latest-value state, so callers shed it while ordered control traffic
    /// is backed up instead of delaying it. Transports without a measurable queue report zero.</summary>
    long ReliableBacklogBytes => 0;
}

/// <summary>
/// The data-datagram lane as a connectionless UDP socket rather than an encapsulation over the WebSocket.
/// The WebSocket stays up as the keepalive/reliable path; video rides this socket.
///
/// Why a separate socket: WebSocket/TCP is a reliable, ordered byte stream, so losing one segment stalls
/// everything behind it (head-of-line blocking) and video arrives in bursts. A UDP datagram lost in the
/// network simply stops arriving, so a loss becomes one missing slice, not a stalled stream.
///
/// The token is the authorization: the socket listens on every interface, accepts the first sender whose
/// datagram is exactly the expected token, then delivers every datagram from that return address and
/// sends replies to it.
/// </summary>
public sealed class UdpHostLane
{
    private readonly Socket _socket;
    private readonly object _gate = new();
    private byte[] _expectedToken;
    private EndPoint? _flow;                 // first valid peer wins
    private Thread? _receiveThread;
    private volatile bool _stopped;
    private long _sendFailures;
    /// <summary>Datagrams lost on send because the socket reported an error.</summary>
    public long SendFailures => Interlocked.Read(ref _sendFailures);
    public Action<byte[]>? OnReceive;
    public Action? OnBound;
    public UdpHostLane(byte[] expectedToken)
    {
        _expectedToken = expectedToken;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Explicit typed optionLevel/optionName overload.
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Bounded receive so Stop() interrupts promptly without CancellationToken plumbing: a blocked
        // ReceiveFrom must end so the receive thread can exit. On timeout the SocketException is caught
        // below and the loop retries (or exits once _stopped is set).
        _socket.ReceiveTimeout = 250;
        // High-rate media needs explicit headroom on both ends. The default UDP receive buffer can
        // evict a frame's datagrams before the receive thread wakes. Request 4 MB send / 1 MB receive
        // (see UdpSocketTuning).
        UdpSocketTuning.Apply(_socket);
        _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
    }
    public ushort Port => (ushort)((IPEndPoint)_socket.LocalEndPoint!).Port;
    /// <summary>The token rotates per pairing; the next peer must present the new one.</summary>
    public void SetExpectedToken(byte[] token) { lock (_gate) _expectedToken = token; }
    public void ResetFlow() { lock (_gate) _flow = null; }
    public void Start()
    {
        // Dedicated blocking receive. Stop() ends it via the bounded _socket.ReceiveTimeout.
        _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "udp-host-lane" };
        _receiveThread.Start();
    }
    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        try { _socket.Close(); } catch { }
    }
    public void Send(byte[] data)
    {
        EndPoint? flow; lock (_gate) flow = _flow;
        if (flow is null || _stopped) return;
        try { _socket.SendTo(data, flow); }
        catch { Interlocked.Increment(ref _sendFailures); }
    }
    private void ReceiveLoop()
    {
        var buf = new byte[65536];
        while (!_stopped)
        {
            // A fresh endpoint each iteration; ReceiveFrom fills in the address of the peer that just sent.
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = _socket.ReceiveFrom(buf, ref from); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { continue; }
            catch when (_stopped) { break; }
            catch { Thread.Sleep(10); continue; }
            if (n <= 0) continue;
            EndPoint? flow;
            byte[] token;
            lock (_gate) { flow = _flow; token = _expectedToken; }
            if (flow is not null && from.Equals(flow))
            {
                // The flow is already bound. Drop a datagram that is just the pairing token re-sent by
                // the same peer; everything else is delivered.
                if (n == token.Length && MatchesToken(buf, n, token)) continue;
                var b = new byte[n]; Buffer.BlockCopy(buf, 0, b, 0, n);
                OnReceive?.Invoke(b);
            }
            else if (token.Length > 0 && n == token.Length && MatchesToken(buf, n, token))
            {
                // A candidate must present the token before its datagrams are delivered.
                lock (_gate) _flow = from;
                OnBound?.Invoke();
            }
        }
    }
    private static bool MatchesToken(byte[] buf, int n, byte[] token)
    {
        if (n != token.Length) return false;
        var copy = new byte[n]; Buffer.BlockCopy(buf, 0, copy, 0, n);
        return PairingCrypto.ConstantTimeEquals(copy, token);
    }
}
