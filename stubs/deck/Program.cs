// Stands in for the Deck, the iPad/iPhone client of MacPad Host, which cannot be had here. Built on
// MacPad.Core only: it dials the Host (ip:port, an mDNS query, or the relay), sends Hello, pairs as
// the initiator (PIN / internet code, or TOFU with the identity kept from an earlier run), binds the
// UDP lane, runs the requests named with --do, prints every message the Host sends back, and writes
// the video it receives as an Annex B file that ffmpeg can decode.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MacPad.Core;

namespace MacPad.Deck;

public static class Program
{
    private const string Usage = """
        usage: macpad-deck [ip:port | --relay ws://HOST/relay --room HOSTFINGERPRINT [--relay-udp HOST:PORT]]
                           [--pin PIN-OR-CODE] [--identity FILE] [--name NAME] [--takeover]
                           [--video FILE] [--do STEP]...
          no ip:port and no --relay: the Host is found by an mDNS query for _macpad._tcp.local
          no --pin: TOFU pairing with the identity and trusted Host keys kept in the identity file
          steps: heartbeat  stream:on|off|external  keyframe  recovery  reliable  bitrate:KBPS
                 key:[MODIFIER+]...KEY  click[:left|right|middle]  press:BUTTON  release:BUTTON
                 move:DX,DY  motion:DX,DY  pos:X,Y  scroll:DX,DY  magnify:M  text:TEXT
                 clipboard-send:TEXT  paste  copy  read  apps  icons[:ID,...]  activate:ID
                 focus:on[:W,H]|off  window:close|minimize|maximize  displays  select:ID
                 action:NOTICEID  takeover (same as --takeover)  wait:MS
        exit: 0 done, 1 pairing failed, 2 usage or connection error, 3 Host busy, 4 connection closed
        """;

    public static int Main(string[] args)
    {
        var options = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
            try
            {
                switch (args[i])
                {
                    case "--relay": options.RelayUrl = Next(); break;
                    case "--room": options.Room = Next(); break;
                    case "--relay-udp": options.RelayUdp = Next(); break;
                    case "--pin" or "--code": options.Pin = PairingCrypto.NormalizePairingCode(Next()); break;
                    case "--identity": options.IdentityPath = Next(); break;
                    case "--name": options.Name = Next(); break;
                    case "--takeover": options.Takeover = true; break;
                    case "--video": options.VideoPath = Next(); break;
                    case "--do":
                        string step = Next();
                        if (step == "takeover") options.Takeover = true;
                        else options.Steps.Add(step);
                        break;
                    case "-h" or "--help": Console.WriteLine(Usage); return 0;
                    default:
                        if (args[i].StartsWith('-') || options.Endpoint != null) throw new ArgumentException("unknown argument " + args[i]);
                        options.Endpoint = args[i];
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }
        if (options.RelayUrl != null && options.Room == null)
        {
            Console.Error.WriteLine("--relay needs --room with the Host's fingerprint");
            return 2;
        }

        var identity = DeckIdentity.Load(options.IdentityPath);
        Console.WriteLine($"deck identity {PairingCrypto.Fingerprint(identity.Key.PublicKey)} ({options.IdentityPath}), " +
                          $"{identity.TrustedHosts.Count} trusted host(s)");
        if (options.Pin == null && identity.TrustedHosts.Count == 0)
        {
            Console.Error.WriteLine("no --pin and no trusted Host in the identity file: pair once with --pin");
            return 2;
        }

        ITransport transport;
        IPAddress? lanHost = null;
        if (options.RelayUrl != null)
        {
            transport = new RelayTransport(options.RelayUrl, RelayTransport.RelayRole.Deck, options.Room!);
            Console.WriteLine($"relay {options.RelayUrl} room {options.Room}");
        }
        else
        {
            IPEndPoint? endpoint = options.Endpoint != null ? ParseEndpoint(options.Endpoint) : Discover(3000);
            if (endpoint == null)
            {
                Console.Error.WriteLine(options.Endpoint != null ? "cannot resolve " + options.Endpoint : "no Host answered the mDNS query");
                return 2;
            }
            var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (!socket.ConnectAsync(endpoint).Wait(5000)) throw new TimeoutException("connect timed out");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"cannot connect to {endpoint}: {ex.GetBaseException().Message}");
                return 2;
            }
            Console.WriteLine($"connected to {endpoint}");
            lanHost = endpoint.Address;
            transport = new TcpTransport(socket);
        }
        return new DeckSession(options, identity, transport, lanHost).Run();
    }

    private static IPEndPoint? ParseEndpoint(string text)
    {
        if (IPEndPoint.TryParse(text, out var endpoint) && endpoint.Port != 0) return endpoint;
        int colon = text.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(text[(colon + 1)..], out ushort port)) return null;
        try
        {
            var address = Array.Find(Dns.GetHostAddresses(text[..colon]), a => a.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? null : new IPEndPoint(address, port);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks for _macpad._tcp.local from an ephemeral port, so the Host answers by unicast, and reads
    /// the SRV, TXT and A records of the first answer that names a MacPad service.
    /// </summary>
    private static IPEndPoint? Discover(int timeoutMs)
    {
        const string service = "_macpad._tcp.local";
        var query = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (string label in service.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }
        query.AddRange(new byte[] { 0, 0, 0, 12, 0, 1 }); // root, type PTR, class IN
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        socket.ReceiveTimeout = 500;
        var group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
        Console.WriteLine($"mDNS query for {service}");
        var buffer = new byte[9000];
        long deadline = Environment.TickCount64 + timeoutMs;
        long nextQuery = 0;
        while (Environment.TickCount64 < deadline)
        {
            if (Environment.TickCount64 >= nextQuery)
            {
                try { socket.SendTo(query.ToArray(), group); }
                catch (SocketException ex)
                {
                    Console.Error.WriteLine("mDNS query failed: " + ex.Message);
                    return null;
                }
                nextQuery = Environment.TickCount64 + 1000;
            }
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buffer, ref from); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { continue; }
            try
            {
                if (ParseAnswer(buffer.AsSpan(0, n).ToArray(), ((IPEndPoint)from).Address) is { } found) return found;
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
            {
                // Truncated or foreign packet: keep listening.
            }
        }
        return null;
    }

    private static IPEndPoint? ParseAnswer(byte[] p, IPAddress sender)
    {
        if (p.Length < 12 || (p[2] & 0x80) == 0) return null;
        int questions = p[4] << 8 | p[5];
        int records = (p[6] << 8 | p[7]) + (p[8] << 8 | p[9]) + (p[10] << 8 | p[11]);
        int offset = 12;
        for (int i = 0; i < questions; i++)
        {
            ReadName(p, ref offset);
            offset += 4;
        }
        string? instance = null;
        ushort port = 0;
        IPAddress? address = null;
        var txt = new List<string>();
        for (int i = 0; i < records; i++)
        {
            string owner = ReadName(p, ref offset);
            int type = p[offset] << 8 | p[offset + 1];
            int length = p[offset + 8] << 8 | p[offset + 9];
            int data = offset + 10;
            offset = data + length;
            if (type == 33 && owner.EndsWith("._macpad._tcp.local", StringComparison.OrdinalIgnoreCase))
            {
                instance = owner;
                port = (ushort)(p[data + 4] << 8 | p[data + 5]);
            }
            else if (type == 16)
            {
                for (int at = data; at < data + length; at += 1 + p[at])
                    txt.Add(Encoding.UTF8.GetString(p, at + 1, p[at]));
            }
            else if (type == 1 && length == 4 && address == null)
            {
                address = new IPAddress(p.AsSpan(data, 4));
            }
        }
        if (instance == null || port == 0) return null;
        var endpoint = new IPEndPoint(address ?? sender, port);
        Console.WriteLine($"found \"{instance}\" at {endpoint} [{string.Join(' ', txt)}]");
        return endpoint;
    }

    private static string ReadName(byte[] p, ref int offset)
    {
        var labels = new List<string>();
        int at = offset;
        bool jumped = false;
        for (int hops = 0; p[at] != 0 && hops < 16;)
        {
            if ((p[at] & 0xC0) == 0xC0)
            {
                if (!jumped) offset = at + 2;
                jumped = true;
                at = (p[at] & 0x3F) << 8 | p[at + 1];
                hops++;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(p, at + 1, p[at]));
            at += 1 + p[at];
        }
        if (!jumped) offset = at + 1;
        return string.Join('.', labels);
    }
}

public sealed class Options
{
    public string? Endpoint, RelayUrl, Room, RelayUdp, Pin, VideoPath;
    public string IdentityPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MacPadDeck", "identity.txt");
    public string Name = "Deck stand-in";
    public bool Takeover;
    public readonly List<string> Steps = new();
}

/// <summary>
/// The deck's Ed25519 identity seed and the public keys of the Hosts it paired with by PIN, kept in
/// one text file ("seed HEX", then one "host HEX" line per Host) so a later run reconnects by TOFU.
/// </summary>
public sealed class DeckIdentity
{
    private readonly string _path;
    private readonly byte[] _seed;
    public Ed25519KeyPair Key { get; }
    public List<byte[]> TrustedHosts { get; } = new();

    private DeckIdentity(string path, byte[] seed)
    {
        _path = path;
        _seed = seed;
        Key = Ed25519KeyPair.FromSeed(seed);
    }

    public static DeckIdentity Load(string path)
    {
        if (!File.Exists(path))
        {
            var created = new DeckIdentity(path, RandomNumberGeneratorSeed());
            created.Save();
            return created;
        }
        var lines = File.ReadAllLines(path).Select(l => l.Split(' ', 2)).Where(f => f.Length == 2).ToList();
        var identity = new DeckIdentity(path, Convert.FromHexString(lines.First(f => f[0] == "seed")[1]));
        identity.TrustedHosts.AddRange(lines.Where(f => f[0] == "host").Select(f => Convert.FromHexString(f[1])));
        return identity;
    }

    public bool Trusts(byte[] hostKey) => TrustedHosts.Any(k => k.AsSpan().SequenceEqual(hostKey));

    public void Trust(byte[] hostKey)
    {
        if (Trusts(hostKey)) return;
        TrustedHosts.Add(hostKey);
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var lines = new List<string> { "seed " + Convert.ToHexString(_seed) };
        lines.AddRange(TrustedHosts.Select(k => "host " + Convert.ToHexString(k)));
        File.WriteAllLines(_path, lines);
    }

    private static byte[] RandomNumberGeneratorSeed() => System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
}
