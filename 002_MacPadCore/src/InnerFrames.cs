using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace MacPad.Core;

public static class RelayConfig
{
    public const string DefaultUrl = "wss://relay.example/relay";
    public const string? Token = null;
    public const string UdpHost = "relay.example";
    public const ushort UdpPort = 7443;
}

public enum TransportStateKind
{
    Setup = 0,
    Ready = 1,
    Failed = 2,
    Cancelled = 3,
}
