namespace MacPad.Core.Tests;

using System.Net;
using System.Net.Sockets;
using System.Text;
using MacPad.Core;

public class DiscoveryTests
{
    /// <summary>A deck's one-shot query from an ordinary port gets a unicast answer that names the
    /// service instance, its TCP port, the TXT identity the browsing side parses, and the host's
    /// LAN address.</summary>
    [Fact]
    public void AdvertiserAnswersAServiceQueryWithPortTxtAndAddress()
    {
        var advertised = new HostAdvertisement("Desk.PC", "PC", HostPairState.Known, "0123456789abcdef");
        var advertiser = new MdnsAdvertiser("Desk.PC", 52999, advertised.TxtDictionary());
        advertiser.Start();
        using var deck = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 30_000 };
        deck.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        Dictionary<ushort, List<(string Name, byte[] Data)>> records;
        try
        {
            deck.SendTo([0, 7, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, .. Name("_macpad._tcp.local"), 0, 12, 0, 1],
                new IPEndPoint(IPAddress.Loopback, 5353));
            var buffer = new byte[9000];
            records = Answers(buffer[..deck.Receive(buffer)]);
        }
        finally { advertiser.Stop(); }

        const string instance = "Desk-PC._macpad._tcp.local";
        Assert.Contains(records[12], r => r.Name == "_macpad._tcp.local" && ReadName(r.Data, 0).Name == instance);
        var srv = Assert.Single(records[33]);
        Assert.Equal((instance, 52999), (srv.Name, srv.Data[4] << 8 | srv.Data[5]));
        string target = ReadName(srv.Data, 6).Name;

        var txt = Assert.Single(records[16]);
        var pairs = new Dictionary<string, string>();
        for (int i = 0; i < txt.Data.Length; i += 1 + txt.Data[i])
        {
            var entry = Encoding.UTF8.GetString(txt.Data, i + 1, txt.Data[i]).Split('=', 2);
            pairs[entry[0]] = entry[1];
        }
        var browsed = HostAdvertisement.FromTxt(pairs)!;
        Assert.Equal(("Desk.PC", HostPairState.Known, "0123456789abcdef", (ushort)15),
            (browsed.HostName, browsed.PairState, browsed.Fingerprint, browsed.ProtocolRevision));

        Assert.NotEmpty(records[1]);
        Assert.All(records[1], a => Assert.Equal(target, a.Name));
        Assert.Subset(LanInterfaces.Current().Select(l => l.Address).ToHashSet(), records[1].Select(a => new IPAddress(a.Data)).ToHashSet());
    }

    /// <summary>The 63-byte label limit counts UTF-8 bytes, so a long Chinese name is cut to whole
    /// characters within it instead of making every answer fail to encode.</summary>
    [Fact]
    public void ALongNonAsciiInstanceNameIsCutToWholeCharactersWithinTheLabelLimit()
    {
        string name = string.Concat(Enumerable.Repeat("桌面电脑", 10));
        List<(string Name, byte[] Data)> pointers =
            Answers(new MdnsAdvertiser(name, 52999, []).BuildResponse(120, [IPAddress.Loopback]))[12];
        Assert.Contains(pointers, r => ReadName(r.Data, 0).Name == name[..20] + "._macpad._tcp.local");
    }

    static byte[] Name(string dotted) =>
        [.. dotted.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.UTF8.GetBytes(label))), 0];

    static (string Name, int End) ReadName(byte[] data, int at)
    {
        var labels = new List<string>();
        for (; data[at] != 0; at += 1 + data[at]) labels.Add(Encoding.UTF8.GetString(data, at + 1, data[at]));
        return (string.Join('.', labels), at + 1);
    }

    /// <summary>Answer records by type, from a response that carries no question section.</summary>
    static Dictionary<ushort, List<(string, byte[])>> Answers(byte[] packet)
    {
        Assert.True((packet[2] & 0x80) != 0, "not a response");
        int count = packet[6] << 8 | packet[7], at = 12;
        var byType = new Dictionary<ushort, List<(string, byte[])>> { [1] = [], [12] = [], [16] = [], [33] = [] };
        for (int i = 0; i < count; i++)
        {
            var (name, end) = ReadName(packet, at);
            ushort type = (ushort)(packet[end] << 8 | packet[end + 1]);
            int length = packet[end + 8] << 8 | packet[end + 9];
            byType[type].Add((name, packet[(end + 10)..(end + 10 + length)]));
            at = end + 10 + length;
        }
        return byType;
    }
}
