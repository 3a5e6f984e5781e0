using System.Text.Json;

namespace MacPad.Host.Session;

/// <summary>A device allowed to reconnect without a PIN. <see cref="Origin"/> is "lan" or "relay", or null
/// for a device known only from an older trusted.txt.</summary>
public sealed record TrustedDeviceRecord(
    string Fingerprint,
    string DisplayName,
    string? Origin,
    DateTimeOffset? FirstPairedAt,
    DateTimeOffset? LastSeenAt,
    byte[]? PublicKey);

/// <summary>
/// The trusted devices behind <see cref="IdentityStore"/>: trusted.txt holds one fingerprint per line,
/// trusted-devices.json the full records. A fingerprint in either file is trusted.
/// </summary>
internal sealed class TrustedDeviceCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly List<TrustedDeviceRecord> _records = new();

    public IReadOnlyList<TrustedDeviceRecord> Devices => _records.ToArray();

    public IEnumerable<string> TrustedLines => _records.Select(record => record.Fingerprint).ToArray();

    /// <summary>Unreadable JSON leaves only the trusted.txt entries.</summary>
    public static TrustedDeviceCatalog Load(string[] trustedLines, string? catalogJson)
    {
        var catalog = new TrustedDeviceCatalog();
        if (catalogJson is not null)
        {
            try
            {
                foreach (var record in JsonSerializer.Deserialize<TrustedDeviceRecord[]>(catalogJson, Json) ?? [])
                    if (!string.IsNullOrEmpty(record.Fingerprint) && catalog.Find(record.Fingerprint) < 0)
                        catalog._records.Add(record);
            }
            catch (JsonException) { }
        }
        foreach (var line in trustedLines)
        {
            var fingerprint = line.Trim();
            if (fingerprint.Length > 0 && catalog.Find(fingerprint) < 0)
                catalog._records.Add(new TrustedDeviceRecord(fingerprint, fingerprint, null, null, null, null));
        }
        return catalog;
    }

    /// <summary>Trusted when listed and, once its key is on record, presenting that same key.</summary>
    public bool IsTrusted(string fingerprint, byte[] publicKey)
    {
        int index = Find(fingerprint);
        return index >= 0 && (_records[index].PublicKey is not { } known || known.AsSpan().SequenceEqual(publicKey));
    }

    /// <summary>Records a PIN pairing; true when the device was not trusted before.</summary>
    public bool Add(string fingerprint, byte[] publicKey, string? clientName, string? origin, DateTimeOffset now)
    {
        int index = Find(fingerprint);
        string name = DisplayNameFor(fingerprint, clientName);
        if (index < 0)
        {
            _records.Add(new TrustedDeviceRecord(fingerprint, name, origin, now, now, publicKey));
            return true;
        }
        _records[index] = _records[index] with
        {
            DisplayName = name, Origin = origin, LastSeenAt = now, PublicKey = publicKey,
        };
        return false;
    }

    /// <summary>Records a trusted reconnect; true when a listed device was updated.</summary>
    public bool NoteSeen(string fingerprint, byte[] publicKey, string? clientName, string? origin, DateTimeOffset now)
    {
        int index = Find(fingerprint);
        if (index < 0) return false;
        var record = _records[index];
        _records[index] = record with
        {
            DisplayName = DisplayNameFor(fingerprint, clientName),
            Origin = record.Origin ?? origin,
            LastSeenAt = now,
            PublicKey = record.PublicKey ?? publicKey,
        };
        return true;
    }

    public bool Remove(string fingerprint)
    {
        int index = Find(fingerprint);
        if (index < 0) return false;
        _records.RemoveAt(index);
        return true;
    }

    public string ToJson() => JsonSerializer.Serialize(_records, Json);

    private int Find(string fingerprint) =>
        _records.FindIndex(record => string.Equals(record.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase));

    private static string DisplayNameFor(string fingerprint, string? clientName) =>
        string.IsNullOrWhiteSpace(clientName) ? fingerprint : clientName;
}
