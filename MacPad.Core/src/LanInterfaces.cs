using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Text.RegularExpressions;

namespace MacPad.Core;

/// <summary>
/// One IPv4 address bound to a local network interface.
/// </summary>
public sealed record LanInterfaceAddress(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    OperationalStatus Status,
    bool HasIPv4Gateway,
    IPAddress Address,
    int PrefixLength);

/// <summary>
/// Classifies local network interfaces for discovery and the wire protocol.
/// Hypervisor switches (vEthernet, WSL, Hyper-V, VMware, VirtualBox, Docker)
/// without a default gateway are only ever chosen as a last resort.
/// </summary>
public static class LanInterfaces
{
    private static readonly string[] TunnelMarkers =
    {
        "TAP-Windows", "TAP-Win32", "Wintun", "WireGuard", "OpenVPN", "NordLynx",
        "sing-box", "singbox", "Clash", "mihomo", "v2ray", "ZeroTier", "Tailscale",
        "Radmin", "Hamachi", "Npcap", "Loopback", "Bluetooth",
    };

    // Whole tokens only — tokenization with trailing digits trimmed means "tun"
    // hits a "tun0" adapter but never the "tun" buried inside another word.
    private static readonly string[] TunnelWords = { "tun", "meta", "vpn" };

    private static readonly string[] HypervisorMarkers =
    {
        "vEthernet", "WSL", "Hyper-V", "VMware", "VirtualBox", "Docker",
    };

    // IANA ifType propVirtual; the .NET enum has no name for it.
    internal const NetworkInterfaceType ProprietaryVirtual = (NetworkInterfaceType)53;

    public static bool IsTunnelOrOverlay(string name, string description, NetworkInterfaceType type)
    {
        switch (type)
        {
            case NetworkInterfaceType.Ppp:
            case ProprietaryVirtual:
            case NetworkInterfaceType.Tunnel:
                return true;
            default:
                break;
        }
        var text = name + " " + description;
        if (TunnelMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            return true;
        return Words(text).Any(word => TunnelWords.Contains(word, StringComparer.OrdinalIgnoreCase));
    }

    public static bool IsHypervisorSwitch(string name, string description)
    {
        var text = name + " " + description;
        return HypervisorMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The addresses a host should offer: up IPv4 addresses that are neither
    /// link-local, tunnels nor gateway-less hypervisor switches, gateway-bearing
    /// ones first. When none qualify, every up IPv4 address is offered instead.
    /// </summary>
    public static IReadOnlyList<LanInterfaceAddress> Advertisable(IEnumerable<LanInterfaceAddress> addresses)
    {
        var upAddresses = addresses.Where(IsUpIPv4).ToList();
        var eligible = upAddresses.Where(IsEligible).ToList();
        var ranked = eligible.Count > 0 ? eligible : upAddresses;
        return ranked.Where(a => a.HasIPv4Gateway).Concat(ranked.Where(a => !a.HasIPv4Gateway)).ToList();
    }

    /// <summary>
    /// Groups the advertisable addresses by adapter so each adapter can
    /// announce its own addresses.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<IPAddress>> ByAdapter(IReadOnlyList<LanInterfaceAddress> advertisable)
    {
        return advertisable
            .GroupBy(a => a.Name, StringComparer.Ordinal)
            .Select(g => (IReadOnlyList<IPAddress>)g.Select(a => a.Address).ToList())
            .ToList();
    }

    /// <summary>
    /// Addresses to offer a particular querier: the host's own addresses on
    /// the querier's subnet, falling back to every address when the querier's
    /// subnet is unknown — a wrong address costs less than none at all.
    /// </summary>
    public static IReadOnlyList<IPAddress> ForQuerier(IReadOnlyList<LanInterfaceAddress> advertisable, IPAddress querier)
    {
        var onSubnet = advertisable.Where(a => SameSubnet(a.Address, querier, a.PrefixLength))
            .Select(a => a.Address).ToList();
        return onSubnet.Count > 0 ? onSubnet : advertisable.Select(a => a.Address).ToList();
    }

    public static bool SameSubnet(IPAddress address, IPAddress other, int prefixLength)
    {
        var a = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        var b = other.IsIPv4MappedToIPv6 ? other.MapToIPv4() : other;
        if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || b.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || prefixLength <= 0)
            return false;
        // A /32 needs its own case: a 32-bit shift would wrap to a shift by zero.
        int prefix = Math.Min(prefixLength, 32);
        uint mask = prefix == 32 ? uint.MaxValue : ~(uint.MaxValue >>> prefix);
        return (ToUInt32(a) & mask) == (ToUInt32(b) & mask);
    }

    /// <summary>Advertisable interfaces right now.</summary>
    public static IReadOnlyList<LanInterfaceAddress> Current() => Advertisable(Snapshot());

    /// <summary>
    /// Everything that changes what is advertised: identity, address, prefix,
    /// gateway. Default-route withdrawal (VPN teardown) changes HasIPv4Gateway
    /// and therefore the signature, and must trigger re-announce.
    /// </summary>
    public static string Signature(IReadOnlyList<LanInterfaceAddress> advertisable) =>
        string.Join(";", advertisable
            .Select(a => $"{a.Name}|{a.Address}/{a.PrefixLength}|{(a.HasIPv4Gateway ? "gw" : "-")}")
            .OrderBy(entry => entry, StringComparer.Ordinal));

    /// <summary>The first advertisable address, if any.</summary>
    public static IPAddress? PreferredIPv4() => Current().FirstOrDefault()?.Address;

    /// <summary>Every IPv4 unicast address on every local interface.</summary>
    public static List<LanInterfaceAddress> Snapshot()
    {
        var snapshot = new List<LanInterfaceAddress>();
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            return snapshot;
        }
        foreach (var nic in interfaces)
        {
            try
            {
                var properties = nic.GetIPProperties();
                bool hasGateway = HasIPv4Gateway(properties);
                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                    snapshot.Add(new LanInterfaceAddress(
                        nic.Name, nic.Description, nic.NetworkInterfaceType, nic.OperationalStatus,
                        hasGateway, unicast.Address, PrefixLengthOf(unicast)));
                }
            }
            catch
            {
                continue;
            }
        }
        return snapshot;
    }

    private static bool IsUpIPv4(LanInterfaceAddress a) =>
        a.Status == OperationalStatus.Up
        && a.Type != NetworkInterfaceType.Loopback
        && a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && !IPAddress.IsLoopback(a.Address)
        && !a.Address.Equals(IPAddress.Any);

    private static bool IsEligible(LanInterfaceAddress a) =>
        !IsLinkLocal(a.Address)
        && !IsTunnelOrOverlay(a.Name, a.Description, a.Type)
        && (a.HasIPv4Gateway || !IsHypervisorSwitch(a.Name, a.Description));

    private static bool IsLinkLocal(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    private static IEnumerable<string> Words(string text) =>
        // Interface names can contain CJK or accented text, so tokens are split
        // on anything that is neither a letter nor a decimal digit.
        Regex.Split(text, @"[^\p{L}\p{Nd}]+").Select(w => w.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'))
            .Where(w => w.Length > 0);

    private static bool HasIPv4Gateway(IPInterfaceProperties properties)
    {
        try
        {
            return properties.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
        }
        catch
        {
            return false;
        }
    }

    private static int PrefixLengthOf(UnicastIPAddressInformation unicast)
    {
        try
        {
            var mask = unicast.IPv4Mask;
            if (mask != null && !mask.Equals(IPAddress.Any))
                return BitOperations.PopCount(ToUInt32(mask));
        }
        catch
        {
        }
        try
        {
            return unicast.PrefixLength;
        }
        catch
        {
            return 24;
        }
    }

    private static uint ToUInt32(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }
}
