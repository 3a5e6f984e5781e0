/*
 * Keeps the host's Ed25519 identity and its set of trusted peers on disk in a per-user application
 * data folder. The constructor creates the folder, loads or generates the identity, then builds a
 * TrustedDeviceCatalog from both the line file of fingerprints and the JSON device file. Each
 * public method holds one lock, updates the in-memory catalog first and then writes the files. An
 * IOException from a write is logged through Log.Line and the in-memory change stays in effect.
 */
using MacPad.Core;

namespace MacPad.Host.Session;

/// <summary>The host's durable pairing identity and trusted clients, kept under
/// <c>%APPDATA%\MacPadHost</c>.</summary>
public sealed class IdentityStore
{
    private readonly string _dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MacPadHost");
    private readonly string _seedPath;
    private readonly string _trustedPath;
    private readonly string _devicesPath;
    /// <summary>
    /// Serializes catalog reads and changes together with the file writes that follow them, so two
    /// trust changes cannot interleave their rewrites.
    /// </summary>
    private readonly object _lock = new();
    private readonly TrustedDeviceCatalog _trusted;

    public Ed25519KeyPair Identity { get; }
    public string Fingerprint => PairingCrypto.Fingerprint(Identity.PublicKey);

    public IdentityStore()
    {
        Directory.CreateDirectory(_dir);
        _seedPath = Path.Combine(_dir, "identity.seed");
        _trustedPath = Path.Combine(_dir, "trusted.txt");
        _devicesPath = Path.Combine(_dir, "trusted-devices.json");
        Identity = LoadOrCreateIdentity();
        _trusted = LoadTrusted();
    }

    /// <summary>
    /// A seed file whose length is anything other than 32 bytes is ignored. A newly generated pair
    /// is then written over it, so the host gets a new identity and a new fingerprint.
    /// </summary>
    private Ed25519KeyPair LoadOrCreateIdentity()
    {
        if (File.Exists(_seedPath))
        {
            var seed = File.ReadAllBytes(_seedPath);
            if (seed.Length == 32) return Ed25519KeyPair.FromSeed(seed);
        }
        var pair = Ed25519KeyPair.Generate();
        File.WriteAllBytes(_seedPath, pair.Private.GetEncoded());
        return pair;
    }

    private TrustedDeviceCatalog LoadTrusted()
    {
        // The original line-oriented file remains a backup.
        var records = File.Exists(_trustedPath) ? File.ReadAllLines(_trustedPath) : Array.Empty<string>();
        // Only an IOException on the JSON file is absorbed, leaving catalog null so Load works
        // from the line records alone. A read failure on trusted.txt is not caught.
        string? catalog = null;
        if (File.Exists(_devicesPath))
        {
            try { catalog = File.ReadAllText(_devicesPath); }
            catch (IOException) { /* previously-paired device grants are unavailable for this launch */ }
        }
        return TrustedDeviceCatalog.Load(records, catalog);
    }

    public bool IsTrusted(byte[] peerPublicKey)
    {
        // Both the fingerprint and the full key are passed, so the catalog can check more than the
        // fingerprint text.
        lock (_lock) return _trusted.IsTrusted(PairingCrypto.Fingerprint(peerPublicKey), peerPublicKey);
    }

    public bool Trust(byte[] peerPublicKey, string? clientName, string? origin)
    {
        lock (_lock)
        {
            var fingerprint = PairingCrypto.Fingerprint(peerPublicKey);
            // trusted.txt only gets an appended line when Add reports a new entry, so repeated
            // pairing does not duplicate fingerprints. The JSON catalog is saved either way.
            var added = _trusted.Add(fingerprint, peerPublicKey, clientName, origin, DateTimeOffset.Now);
            if (added)
            {
                try { File.AppendAllText(_trustedPath, fingerprint + Environment.NewLine); }
                catch (IOException e) { Log.Line($"trusted.txt not updated: {e.Message}"); }
            }
            SaveCatalogLocked();
            return added;
        }
    }

    public void NoteSeen(byte[] peerPublicKey, string? clientName, string? origin)
    {
        lock (_lock)
        {
            var fingerprint = PairingCrypto.Fingerprint(peerPublicKey);
            // The JSON file is rewritten only when the catalog reports a change, which avoids a
            // disk write on every sighting.
            if (_trusted.NoteSeen(fingerprint, peerPublicKey, clientName, origin, DateTimeOffset.Now))
                SaveCatalogLocked();
        }
    }

    public bool Untrust(string fingerprint)
    {
        lock (_lock)
        {
            // An unknown fingerprint returns false without touching either file.
            if (!_trusted.Remove(fingerprint)) return false;
            // The line file is rebuilt from the remaining entries so that it matches the catalog
            // on the next load.
            try { File.WriteAllLines(_trustedPath, _trusted.TrustedLines); }
            catch (IOException e) { Log.Line($"trusted.txt not rewritten: {e.Message}"); }
            SaveCatalogLocked();
            return true;
        }
    }

    public IReadOnlyList<TrustedDeviceRecord> TrustedDevices()
    {
        lock (_lock) return _trusted.Devices;
    }

    /// <summary>
    /// The caller must already hold _lock, because ToJson reads the shared catalog.
    /// </summary>
    private void SaveCatalogLocked()
    {
        try { File.WriteAllText(_devicesPath, _trusted.ToJson()); }
        catch (IOException e) { Log.Line($"trusted-devices.json not saved: {e.Message}"); }
    }
}
