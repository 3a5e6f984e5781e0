/*
 * Holds the host's discovery identity and converts it to and from a TXT-record dictionary keyed by
 * the TxtKey literals. TxtDictionary writes every field, and FromTxt reverses it. FromTxt returns
 * null when any key is missing, when the version is not a ushort, or when the pair value fails to
 * parse.
 */
namespace MacPad.Core;

/// <summary>
/// The Windows host's mDNS/DNS-SD identity.
/// </summary>
public sealed class HostAdvertisement
{
    public const string ServiceType = "_macpad._tcp";
    public ushort ProtocolRevision;
    public string HostName;
    public string Model;
    public HostPairState PairState;
    public string Fingerprint;

    /// <summary>
    /// protocolRevision defaults to ProtocolRevision.Current, so callers pass it only when
    /// rebuilding a parsed record, as FromTxt does.
    /// </summary>
    public HostAdvertisement(string hostName, string model, HostPairState pairState, string fingerprint, ushort protocolRevision = MacPad.Core.ProtocolRevision.Current)
    {
        ProtocolRevision = protocolRevision;
        HostName = hostName;
        Model = model;
        PairState = pairState;
        Fingerprint = fingerprint;
    }

    /// <summary>TXT record.</summary>
    public Dictionary<string, string> TxtDictionary() => new()
    {
        [TxtKey.Version] = ProtocolRevision.ToString(),
        [TxtKey.Host] = HostName,
        [TxtKey.Model] = Model,
        [TxtKey.Pair] = HostPairStateExtensions.Wire(PairState),
        [TxtKey.Fingerprint] = Fingerprint,
    };

    public static HostAdvertisement? FromTxt(IReadOnlyDictionary<string, string> d)
    {
        // For example, "3" parses to 3, but "-1" or "70000" fails ushort parsing and rejects the
        // whole record.
        if (!d.TryGetValue(TxtKey.Version, out var vs) || !ushort.TryParse(vs, out var v)) return null;
        if (!d.TryGetValue(TxtKey.Host, out var host)) return null;
        if (!d.TryGetValue(TxtKey.Model, out var model)) return null;
        // The pattern rejects a null result from Parse, so an unknown pair string drops the
        // advertisement.
        if (!d.TryGetValue(TxtKey.Pair, out var ps) || HostPairStateExtensions.Parse(ps) is not { } pair) return null;
        if (!d.TryGetValue(TxtKey.Fingerprint, out var fp)) return null;
        return new HostAdvertisement(host, model, pair, fp, v);
    }

    /// <summary>
    /// Keys of the TXT record. The browsing side matches these literals.
    /// </summary>
    public static class TxtKey
    {
        public const string Version = "v";
        public const string Host = "host";
        public const string Model = "model";
        public const string Pair = "pair";
        public const string Fingerprint = "fp";
    }
}
