using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MacPad.Stubs.Relay;

/// <summary>
/// The relay's UDP lane, datagrams <c>[op][payload]</c>: a side registers with op 1 + its token and is acked
/// with op 2; the two endpoints that registered the same token are paired and op 3 datagrams pass between
/// them. With <c>announcePeers</c> each side is also sent the other's "ip:port" (op 4), so it can punch.
/// </summary>
public sealed class UdpRelay : IDisposable
{
    private const byte OpRegister = 1, OpRegistered = 2, OpData = 3, OpPeer = 4;
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly bool _announcePeers;
    /// <summary>Per token, the two endpoints that registered it most recently, the latest last.</summary>
    private readonly Dictionary<string, List<IPEndPoint>> _byToken = new();
    private readonly Dictionary<IPEndPoint, string> _tokenOf = new();

    public UdpRelay(IPEndPoint bind, bool announcePeers)
    {
        _socket.Bind(bind);
        _announcePeers = announcePeers;
    }

    public void Start() => new Thread(ReceiveLoop) { IsBackground = true, Name = "relay-udp" }.Start();

    public void Dispose() => _socket.Close();

    private void ReceiveLoop()
    {
        var buf = new byte[65536];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            int n;
            try { n = _socket.ReceiveFrom(buf, ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            var src = new IPEndPoint(((IPEndPoint)from).Address, ((IPEndPoint)from).Port);
            if (n > 1 && buf[0] == OpRegister) Register(Convert.ToHexString(buf, 1, n - 1), src);
            else if (n >= 1 && buf[0] == OpData && _tokenOf.TryGetValue(src, out var token)
                && _byToken[token].Find(e => !e.Equals(src)) is { } peer)
                SendTo(buf.AsSpan(0, n), peer);
        }
    }

    private void Register(string token, IPEndPoint src)
    {
        SendTo([OpRegistered], src);
        if (_tokenOf.TryGetValue(src, out var old) && old != token)
        {
            _byToken[old].Remove(src);
            _tokenOf.Remove(src);
        }
        var pair = _byToken.TryGetValue(token, out var list) ? list : _byToken[token] = new();
        if (!pair.Remove(src))
        {
            Console.WriteLine($"udp {src}: registered token {token[..8]}…");
            if (pair.Count == 2)
            {
                _tokenOf.Remove(pair[0]);
                pair.RemoveAt(0);
            }
        }
        pair.Add(src);
        _tokenOf[src] = token;
        if (_announcePeers && pair.Count == 2)
        {
            SendTo([OpPeer, .. Encoding.ASCII.GetBytes(pair[1].ToString())], pair[0]);
            SendTo([OpPeer, .. Encoding.ASCII.GetBytes(pair[0].ToString())], pair[1]);
        }
    }

    private void SendTo(ReadOnlySpan<byte> datagram, IPEndPoint to)
    {
        try { _socket.SendTo(datagram, SocketFlags.None, to); }
        catch (SocketException) { }
    }
}
