namespace MacPad.Core;

public static class RelayConfig
{
    public const string DefaultUrl = "wss://relay.example/relay";
    public const string? Token = null;
    public const string UdpHost = "relay.example";
    public const ushort UdpPort = 7443;
    /// <summary>The relay dialled: <c>MACPAD_RELAY_URL</c> when set (e.g. <c>ws://127.0.0.1:8080/relay</c> for a local stand-in), else <see cref="DefaultUrl"/>.</summary>
    public static readonly string Url = Environment.GetEnvironmentVariable("MACPAD_RELAY_URL") is { Length: > 0 } url ? url : DefaultUrl;
    /// <summary>The UDP lane goes to the same machine as <see cref="Url"/>.</summary>
    public static readonly string UdpTargetHost = Url == DefaultUrl ? UdpHost : new Uri(Url).Host;
}

public enum TransportStateKind
{
    Setup = 0,
    Ready = 1,
    Failed = 2,
    Cancelled = 3,
}
