using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MacPad.Core;

/// <summary>
/// Minimal mDNS responder for <see cref="HostAdvertisement.ServiceType"/> on UDP 5353:
/// announces on start, answers queries for the service, re-announces periodically and
/// withdraws with TTL 0 on stop.
/// </summary>
public sealed class MdnsAdvertiser
{
    private const int MdnsPort = 5353;
    private const string ServiceDomain = "_macpad._tcp.local";
    private const string ServiceEnumDomain = "_services._dns-sd._udp.local";

    private readonly string _instanceName;
    private readonly string _targetHost;
    private readonly ushort _port;
    private readonly Dictionary<string, string> _txt;
    private readonly object _sendLock = new();

    private Socket? _socket;
    private Thread? _thread;
    private Timer? _announceTimer;
    private int _announcesLeft;
    private volatile bool _stopped;
    private static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");

    public MdnsAdvertiser(string instanceLabel, ushort port, Dictionary<string, string> txt)
    {
        // DNS-SD instance labels travel as a single length-prefixed string with a
        // 63-byte ceiling, and a '.' in there would split the name and let a
        // querier re-append ".local" to segments it was never registered as.
        var label = SanitizeLabel(instanceLabel);
        _instanceName = label + "." + ServiceDomain;
        _targetHost = SanitizeLabel(Environment.MachineName) + "-macpad.local";
        _port = port;
        _txt = txt;
    }

    private static string SanitizeLabel(string raw)
    {
        string label = new(raw.Select(c => c == '.' ? '-' : c).ToArray());
        label = label.Trim();
        if (label.Length == 0) label = "Windows PC";
        int length = label.Length;
        while (length > 0 &&
               (Encoding.UTF8.GetByteCount(label.AsSpan(0, length)) > 60 || char.IsHighSurrogate(label[length - 1])))
            length--;
        return label[..length];
    }

    public void Start()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.ReceiveTimeout = 500;
        socket.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));

        foreach (var t in LanInterfaces.Current())
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(MdnsGroup, t.Address));
            }
            catch
            {
                // This adapter already has membership or drops multicast joins.
            }
        }
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
        _socket = socket;

        _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "mdns" };
        _thread.Start();

        // Three quick announcements establish the records, then a re-announce
        // every 55 s keeps them fresh ahead of their 120 s TTL.
        _announcesLeft = 3;
        _announceTimer = new Timer(_ =>
        {
            if (_stopped)
            {
                _announceTimer?.Dispose();
                return;
            }
            SendRecords(ttl: 120, to: null);
            if (--_announcesLeft == 0)
                _announceTimer?.Change(dueTime: 55_000, period: 55_000);
        }, null, dueTime: 0, period: 1000);
    }

    public void Stop()
    {
        if (_stopped) return;
        lock (_sendLock)
        {
            try { SendRecords(ttl: 0, to: null); } catch { }
            _stopped = true;
        }
        _announceTimer?.Dispose();
        try { _socket?.Close(); } catch { }
    }

    private void ReceiveLoop()
    {
        var buf = new byte[9000];
        while (!_stopped)
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try
            {
                n = _socket!.ReceiveFrom(buf, ref remote);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                continue;
            }
            catch
            {
                if (_stopped) return;
                Thread.Sleep(10);
                continue;
            }
            try
            {
                HandlePacket(buf, n, (IPEndPoint)remote);
            }
            catch
            {
                // A malformed or hostile datagram must not take the discovery
                // thread down — the host would silently stop advertising.
            }
        }
    }

    private void HandlePacket(byte[] buf, int n, IPEndPoint from)
    {
        if (n < 12) return;
        ushort flags = (ushort)(buf[2] << 8 | buf[3]);
        if ((flags & 0x8000) != 0) return; // response, not a query
        ushort qd = (ushort)(buf[4] << 8 | buf[5]);
        int offset = 12;
        bool matches = false;
        for (int i = 0; i < qd && offset < n; i++)
        {
            string name = ReadName(buf, n, ref offset);
            if (offset + 4 > n) return;
            _ = (ushort)(buf[offset] << 8 | buf[offset + 1]);
            offset += 4;
            if (NameMatches(name)) matches = true;
        }
        if (!matches) return;
        // Legacy resolvers want a unicast reply on the port they asked from;
        // everyone else gets the multicast re-announce.
        IPEndPoint? to = from.Port != MdnsPort ? from : null;
        SendRecords(ttl: 120, to: to);
    }

    private bool NameMatches(string name)
    {
        return name.Equals(ServiceDomain, StringComparison.OrdinalIgnoreCase)
               || name.Equals(_instanceName, StringComparison.OrdinalIgnoreCase)
               || name.Equals(_targetHost, StringComparison.OrdinalIgnoreCase)
               || name.Equals(ServiceEnumDomain, StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="to">null = multicast to the group; otherwise unicast reply.</param>
    private void SendRecords(uint ttl, IPEndPoint? to)
    {
        var advertisable = LanInterfaces.Current();
        if (advertisable.Count == 0) return; // no snapshot: stay quiet rather than lie
        lock (_sendLock)
        {
            // Stop's final withdraw and a timer announce can otherwise run
            // concurrently.
            if (_stopped) return;
            if (to != null)
            {
                // A unicast reply serves exactly one querier, so it can offer
                // only the host's address on that querier's subnet.
                var reply = BuildResponse(ttl, LanInterfaces.ForQuerier(advertisable, to.Address));
                try { _ = _socket?.SendTo(reply, to); }
                catch { }
                return;
            }
            var group = new IPEndPoint(MdnsGroup, MdnsPort);
            foreach (var addresses in LanInterfaces.ByAdapter(advertisable))
            {
                try
                {
                    // Each adapter gets its own send out of its own address
                    // with its own records.
                    _socket?.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, addresses[0].GetAddressBytes());
                    _ = _socket?.SendTo(BuildResponse(ttl, addresses), group);
                }
                catch
                {
                    // One adapter that won't take the send mustn't silence the rest.
                }
            }
        }
    }

    internal byte[] BuildResponse(uint ttl, IReadOnlyList<IPAddress> addresses)
    {
        var w = new DnsWriter();
        var records = new List<byte[]>
        {
            w.Ptr(ServiceEnumDomain, ServiceDomain, ttl == 0 ? 0u : 4500),
            w.Ptr(ServiceDomain, _instanceName, ttl == 0 ? 0u : 4500),
            w.Srv(_instanceName, _port, _targetHost, ttl, cacheFlush: true),
            w.Txt(_instanceName, _txt, ttl, cacheFlush: true),
        };
        records.AddRange(addresses.Select(a => w.A(_targetHost, a, ttl, cacheFlush: true)));
        return DnsWriter.Response(records);
    }

    /// <summary>Decodes an uncompressed or 0xC0-compressed DNS name into a dotted string.</summary>
    private static string ReadName(byte[] buf, int n, ref int offset)
    {
        var sb = new StringBuilder();
        int hops = 0;
        int p = offset;
        bool jumped = false;
        while (p < n)
        {
            byte len = buf[p];
            if (len == 0) { p++; break; }
            if ((len & 0xC0) == 0xC0)
            {
                if (p + 1 >= n) break;
                if (++hops > 8) break;
                int target = (len & 0x3F) << 8 | buf[p + 1];
                if (!jumped) offset = p + 2;
                jumped = true;
                p = target;
                continue;
            }
            if (p + 1 + len > n) break;
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.UTF8.GetString(buf, p + 1, len));
            p += 1 + len;
        }
        if (!jumped) offset = p;
        return sb.ToString();
    }
}
