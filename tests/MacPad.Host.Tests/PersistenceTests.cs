/*
 * Checks what the host keeps under the test app-data directory: trusted devices in trusted.txt
 * plus a JSON catalog, the settings file, the diagnostics export with redacted logs, and the
 * ffmpeg probe cache. Results are read back through a new instance or fresh load, so only what
 * reached disk counts.
 */
using System.IO.Compression;
using MacPad.Core;
using MacPad.Host.Session;
using MacPad.Host.Video;

namespace MacPad.Host.Tests;

public class TrustedDeviceTests
{
    [Fact]
    public void A_paired_device_stays_trusted_across_restarts_until_it_is_removed()
    {
        // Each new IdentityStore reloads from disk, so later instances stand in for restarts.
        var store = new IdentityStore();
        var ipad = Ed25519KeyPair.Generate().PublicKey;
        var fingerprint = PairingCrypto.Fingerprint(ipad);
        var trustedTxt = Path.Combine(TestAppData.HostDirectory, "trusted.txt");

        Assert.False(store.IsTrusted(ipad));
        // Trust returns true only when it adds the device; a repeat returns false and trusted.txt
        // keeps one line.
        Assert.True(store.Trust(ipad, "iPad", "relay"));
        Assert.False(store.Trust(ipad, "iPad", "relay"));
        Assert.Equal([fingerprint], File.ReadAllLines(trustedTxt));

        var restarted = new IdentityStore();
        // The host's own fingerprint is stored too and comes back unchanged.
        Assert.Equal(store.Fingerprint, restarted.Fingerprint);
        Assert.True(restarted.IsTrusted(ipad));
        // Seeing the device again renames it but keeps the origin it was paired through.
        restarted.NoteSeen(ipad, "Kitchen iPad", "lan");

        var record = Assert.Single(new IdentityStore().TrustedDevices());
        Assert.Equal((fingerprint, "Kitchen iPad", "relay"), (record.Fingerprint, record.DisplayName, record.Origin));
        Assert.Equal(ipad, record.PublicKey);

        // Untrust returns false once the fingerprint is gone, and the removal reaches trusted.txt.
        Assert.True(restarted.Untrust(fingerprint));
        Assert.False(restarted.Untrust(fingerprint));
        Assert.Empty(File.ReadAllLines(trustedTxt));
        Assert.False(new IdentityStore().IsTrusted(ipad));
    }

    [Fact]
    public void Both_files_are_merged_and_a_key_on_record_must_match()
    {
        var known = Ed25519KeyPair.Generate().PublicKey;
        var other = Ed25519KeyPair.Generate().PublicKey;
        var fingerprint = PairingCrypto.Fingerprint(known);
        var json = TrustedDeviceCatalog.Load([], null);
        json.Add(fingerprint, known, "iPad", "lan", DateTimeOffset.UnixEpoch);

        // Lines are trimmed and lower-cased, blanks dropped, and the duplicate of the JSON entry
        // kept once.
        var catalog = TrustedDeviceCatalog.Load([fingerprint.ToUpperInvariant(), "  0123456789abcdef ", ""], json.ToJson());

        Assert.Equal([fingerprint, "0123456789abcdef"], catalog.TrustedLines);
        Assert.True(catalog.IsTrusted(fingerprint, known));
        // A fingerprint with a key on record trusts only that key.
        Assert.False(catalog.IsTrusted(fingerprint, other));
        // A fingerprint known only from trusted.txt accepts any key until NoteSeen stores one,
        // after which another key fails; NoteSeen returns false for an untrusted fingerprint.
        Assert.True(catalog.IsTrusted("0123456789abcdef", other));
        Assert.True(catalog.NoteSeen("0123456789abcdef", other, null, "relay", DateTimeOffset.UnixEpoch));
        Assert.False(catalog.IsTrusted("0123456789abcdef", known));
        Assert.False(catalog.NoteSeen("fedcba9876543210", other, null, "relay", DateTimeOffset.UnixEpoch));
        // Damaged JSON does not stop the plain lines from loading.
        Assert.Equal(["0123456789abcdef"], TrustedDeviceCatalog.Load(["0123456789abcdef"], "{broken").TrustedLines);
    }
}

public class HostSettingsTests
{
    private static string SettingsPath => Path.Combine(TestAppData.HostDirectory, "settings.json");

    [Fact]
    public void Saved_settings_load_back()
    {
        // Values differ from defaults so the round trip can tell them apart.
        var saved = new HostSettings
        {
            AutomaticallyCheckForUpdates = false,
            LastUpdateCheckUtc = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero),
            FocusCropEncoding = FocusCropEncoding.ModeKey(FocusCropEncodingMode.Always),
            CapturePreference = "dda",
            AutoConsoleMoveAfterRemoteDisconnect = false,
        };
        saved.SetSleepPreventionMode(SleepPreventionMode.PreventLock);
        saved.Save();

        var loaded = HostSettings.Load();
        Assert.False(loaded.AutomaticallyCheckForUpdates);
        Assert.Equal(saved.LastUpdateCheckUtc, loaded.LastUpdateCheckUtc);
        Assert.Equal(SleepPreventionMode.PreventLock, loaded.SleepPreventionModeValue);
        Assert.Equal(FocusCropEncodingMode.Always, loaded.FocusCropEncodingValue);
        // The stored "dda" loads back as DesktopDuplication.
        Assert.Equal(CaptureBackendPreference.DesktopDuplication, loaded.CapturePreferenceValue);
        Assert.False(loaded.AutoConsoleMoveAfterRemoteDisconnect);
    }

    /// <summary>
    /// Empty, unknown or non-JSON values fall back to SystemDefault, RelayOnly and Auto; the older
    /// PreventComputerSleep flag gives PreventSleep unless SleepPrevention is also set; "off",
    /// "wgc" and "gdi" map to their choices.
    /// </summary>
    [Theory]
    [InlineData("{}", "SystemDefault", "RelayOnly", "Auto")]
    [InlineData("""{"PreventComputerSleep":true}""", "PreventSleep", "RelayOnly", "Auto")]
    [InlineData("""{"PreventComputerSleep":true,"SleepPrevention":"systemDefault"}""", "SystemDefault", "RelayOnly", "Auto")]
    [InlineData("""{"SleepPrevention":"bogus","FocusCropEncoding":"off","CapturePreference":"wgc"}""", "SystemDefault", "Off", "GraphicsCapture")]
    [InlineData("""{"FocusCropEncoding":"sometimes","CapturePreference":"gdi"}""", "SystemDefault", "RelayOnly", "Gdi")]
    [InlineData("not json", "SystemDefault", "RelayOnly", "Auto")]
    public void Stored_text_older_versions_and_damage_load_as_defined_choices(
        string json, string sleep, string focusCrop, string capture)
    {
        Directory.CreateDirectory(TestAppData.HostDirectory);
        File.WriteAllText(SettingsPath, json);
        var loaded = HostSettings.Load();
        Assert.Equal(
            (sleep, focusCrop, capture),
            (loaded.SleepPreventionModeValue.ToString(), loaded.FocusCropEncodingValue.ToString(),
                loaded.CapturePreferenceValue.ToString()));
    }
}

public class DiagnosticsTests
{
    [Fact]
    public async Task Exported_diagnostics_hold_the_redacted_snapshot_and_both_log_generations()
    {
        var marker = Guid.NewGuid().ToString("N");
        // A pin and relay code to be redacted, plus a unique marker to find the line.
        Log.Line($"paired {marker} pin=482913 relay code: ABCDE-FGHJK");
        Directory.CreateDirectory(Path.GetDirectoryName(Log.FilePath)!);
        // An older log generation holding a token and the machine name.
        File.WriteAllText(Log.FilePath + ".1", $"older token=s3cr3t on {Environment.MachineName}\n");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Log writes in the background, so the test polls up to 30 seconds for the marker to reach
        // host.log.
        while (!File.Exists(Log.FilePath) || !File.ReadAllText(Log.FilePath).Contains(marker))
        {
            Assert.True(DateTime.UtcNow < deadline, "host.log was not written");
            await Task.Delay(20);
        }

        var target = Path.Combine(TestAppData.Root, "export", "diagnostics.zip");
        Log.ExportTo(target);

        using var archive = ZipFile.OpenRead(target);
        Assert.Equal(["Snapshot.txt", "host.log", "host.log.1", "manifest.txt"], archive.Entries.Select(e => e.FullName));
        string Read(string name)
        {
            using var reader = new StreamReader(archive.GetEntry(name)!.Open());
            return reader.ReadToEnd();
        }
        // Values go whatever their separator: "relay code: ABCDE-FGHJK" becomes "relay
        // code=<redacted>".
        var redacted = $"paired {marker} pin=<redacted> relay code=<redacted>";
        Assert.Contains(redacted, Read("Snapshot.txt"));
        Assert.Contains(redacted, Read("host.log"));
        // The machine name is replaced as well.
        Assert.Equal("older token=<redacted> on <machine>\n", Read("host.log.1"));
        Assert.Contains("contents=host.log.1", Read("manifest.txt"));
        // The export leaves only the zip in its folder.
        Assert.Equal(["diagnostics.zip"], Directory.GetFiles(Path.GetDirectoryName(target)!).Select(Path.GetFileName));
    }

    /// <summary>
    /// The key keeps its case and its separator becomes '='; a quoted value goes whole, spaces
    /// included, and quotes around a JSON key are dropped; a trailing ';' stays; a word merely
    /// starting with "pin" is untouched.
    /// </summary>
    [Theory]
    [InlineData("PIN: 123456 accepted", "PIN=<redacted> accepted")]
    [InlineData("""{"token":"a b c","n":1}""", """{token=<redacted>,"n":1}""")]
    [InlineData("secret 'x y' fingerprint=0123abcd;", "secret=<redacted> fingerprint=<redacted>;")]
    [InlineData("pairing-code ABCDE-FGHJK", "pairing-code=<redacted>")]
    [InlineData("pinned apps: 3", "pinned apps: 3")]
    public void The_log_redacts_codes_pins_fingerprints_tokens_and_secrets(string line, string expected)
        => Assert.Equal(expected, LogSanitizer.Redact(line));
}

public class FfmpegProbeCacheTests
{
    [Fact]
    public void Probe_answers_are_reused_for_the_same_environment_and_never_weakened()
    {
        var path = Path.Combine(TestAppData.Root, "probe-" + Guid.NewGuid().ToString("N"), "ffmpeg-probe.json");
        // The delegate names the environment; a stored answer loads back only for the same value.
        var cache = new FfmpegProbeCache(path, () => "adapter A");
        Assert.Null(cache.TryLoad());
        Assert.True(cache.Store(hasGfxCapture: true, hasDdagrab: true, "h264_nvenc"));
        // Records why a graphics-capture run aborted; the mark survives later stores for the same
        // environment.
        cache.MarkGfxCaptureAborted("lavfi-input");
        // A store reporting ddagrab missing after it was found returns false.
        Assert.False(cache.Store(hasGfxCapture: true, hasDdagrab: false, "h264_nvenc"));
        // Adding the D3D11 scale capability is accepted.
        Assert.True(cache.Store(hasGfxCapture: true, hasDdagrab: true, "h264_nvenc", hasD3d11Scale: true));

        var entry = new FfmpegProbeCache(path, () => "adapter A").TryLoad();
        Assert.NotNull(entry);
        Assert.Equal(("h264_nvenc", true, "lavfi-input"), (entry!.HwEncoder, entry.HasD3d11Scale, entry.GfxCaptureAbortedWith));

        var otherGpu = new FfmpegProbeCache(path, () => "adapter B");
        // Another adapter gets no answer; storing for it succeeds even with weaker answers, and
        // its entry has no abort mark.
        Assert.Null(otherGpu.TryLoad());
        Assert.True(otherGpu.Store(hasGfxCapture: false, hasDdagrab: false, null));
        Assert.Null(new FfmpegProbeCache(path, () => "adapter B").TryLoad()!.GfxCaptureAbortedWith);
    }
}
