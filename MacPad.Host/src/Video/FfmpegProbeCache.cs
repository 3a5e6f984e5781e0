using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MacPad.Host.Session;

namespace MacPad.Host.Video;

/// <summary>
/// Remembers the FFmpeg filter and hardware-encoder probes across launches, so they
/// need not be repeated before the first stream. The answers depend only on the FFmpeg
/// build, the OS version and the described environment; the fingerprint uses the
/// executable's size and timestamp rather than its content hash, which would be costly
/// to compute.
///
/// An aborting gfxcapture invocation is remembered alongside the capabilities, so a
/// known-bad filter graph is not retried.
/// </summary>
public sealed class FfmpegProbeCache
{
    // Bump when Entry or the cache semantics change; old caches stay loadable but are
    // treated as "don't know" rather than parsed leniently.
    public const int CurrentVersion = 2;

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Func<string> _environmentDescription;
    private string? _fingerprint;
    private Entry? _current;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MacPadHost", "ffmpeg-probe.json");

    public FfmpegProbeCache(string path, Func<string> environmentDescription)
    {
        _path = path;
        _environmentDescription = environmentDescription;
    }

    /// <summary>
    /// Identifies the FFmpeg binary, OS version and environment the cached answers belong
    /// to. An environment description that throws still yields a fingerprint. Computed
    /// lazily, once.
    /// </summary>
    public string Fingerprint
    {
        get
        {
            lock (_gate)
            {
                if (_fingerprint is not null)
                {
                    return _fingerprint;
                }
                string environment;
                try
                {
                    environment = _environmentDescription();
                }
                catch (Exception error)
                {
                    environment = "unavailable:" + error.GetType().Name;
                }
                _fingerprint = BuildFingerprint(
                    FfmpegVideoSource.FfmpegPath,
                    DescribeBinary(FfmpegVideoSource.FfmpegPath),
                    Environment.OSVersion.Version.ToString(),
                    environment);
                return _fingerprint;
            }
        }
    }

    /// <summary>The cached entry, or null when there is none valid for the current environment.</summary>
    public Entry? TryLoad()
    {
        lock (_gate)
        {
            Entry? found = null;
            try
            {
                if (File.Exists(_path))
                {
                    found = JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path));
                }
            }
            catch (Exception error)
            {
                Log.Line("ffmpeg probe cache unreadable: " + error.Message);
            }
            _current = found;
            return IsValid(found, Fingerprint) ? found : null;
        }
    }

    /// <summary>
    /// Persist a result, never replacing better data with weaker data for the same
    /// environment. An aborting gfxcapture filter graph, once known, is carried forward.
    /// </summary>
    public bool Store(bool hasGfxCapture, bool hasDdagrab, string? hwEncoder,
        bool hasGfxCaptureScaling = false, bool hasD3d11Scale = false)
    {
        lock (_gate)
        {
            var fingerprint = Fingerprint;
            if (!ShouldReplace(_current, fingerprint, hasGfxCapture, hasDdagrab,
                    hwEncoder, hasGfxCaptureScaling, hasD3d11Scale))
            {
                Log.Line("ffmpeg probe cache kept: the new result is weaker than the stored one for this environment");
                return false;
            }

            var entry = new Entry
            {
                Fingerprint = fingerprint,
                HasGfxCapture = hasGfxCapture,
                HasDdagrab = hasDdagrab,
                HwEncoder = hwEncoder,
                HasGfxCaptureScaling = hasGfxCaptureScaling,
                HasD3d11Scale = hasD3d11Scale,
                // The abort marker survives a same-environment store: a later listing never
                // proves the opposite of "that filter graph aborts the process".
                GfxCaptureAbortedWith = IsValid(_current, fingerprint) ? _current!.GfxCaptureAbortedWith : null,
                SavedUtc = DateTime.UtcNow,
            };
            return WriteLocked(entry);
        }
    }

    /// <summary>
    /// Remember that an actual gfxcapture invocation aborted the process, so later
    /// launches do not retry that filter graph.
    /// </summary>
    public void MarkGfxCaptureAborted(string invocation)
    {
        lock (_gate)
        {
            if (!IsValid(_current, Fingerprint))
            {
                Log.Line("ffmpeg probe cache: no entry for this environment yet; gfxcapture abort not persisted");
                return;
            }
            if (string.Equals(_current!.GfxCaptureAbortedWith, invocation, StringComparison.Ordinal))
            {
                return;
            }
            _current.GfxCaptureAbortedWith = invocation;
            if (WriteLocked(_current))
            {
                Log.Line($"ffmpeg probe cache: gfxcapture ({invocation}) marked as aborting this ffmpeg build");
            }
        }
    }

    private bool WriteLocked(Entry entry)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(entry, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            _current = entry;
            return true;
        }
        catch (Exception error)
        {
            // The cache is an optimisation, never fatal.
            Log.Line("ffmpeg probe cache not saved: " + error.Message);
            return false;
        }
    }

    internal static bool IsValid(Entry? entry, string fingerprint) =>
        entry is not null
        && entry.Version == CurrentVersion
        && string.Equals(entry.Fingerprint, fingerprint, StringComparison.Ordinal);

    /// <summary>
    /// Whether a new result should replace the stored one. Anything replaces a missing or
    /// stale entry; for the same environment the new result must not lose a capability or
    /// a hardware encoder the stored entry had.
    /// </summary>
    internal static bool ShouldReplace(Entry? existing, string fingerprint, bool hasGfxCapture,
        bool hasDdagrab, string? hwEncoder, bool hasGfxCaptureScaling = false, bool hasD3d11Scale = false)
    {
        if (existing is null || !IsValid(existing, fingerprint))
        {
            return true;
        }
        return (hasGfxCapture || !existing.HasGfxCapture)
            && (hasDdagrab || !existing.HasDdagrab)
            && (hwEncoder is not null || existing.HwEncoder is null)
            && (hasGfxCaptureScaling || !existing.HasGfxCaptureScaling)
            && (hasD3d11Scale || !existing.HasD3d11Scale);
    }

    /// <summary>
    /// Pure fingerprint construction: any component changing must produce a different
    /// fingerprint so the cached answers are re-asked.
    /// </summary>
    internal static string BuildFingerprint(string ffmpegPath, string binaryIdentity,
        string osVersion, string environment) =>
        $"v{CurrentVersion}|ffmpeg={ffmpegPath}|{binaryIdentity}|os={osVersion}|{environment}";

    internal static string DescribeBinary(string ffmpegPath)
    {
        try
        {
            var info = new FileInfo(ffmpegPath);
            if (info.Exists)
            {
                return $"size={info.Length}|mtime={info.LastWriteTimeUtc.Ticks}";
            }
        }
        catch (Exception)
        {
            // An unreadable binary falls back to a coarse identity.
        }
        return "size=?|mtime=?";
    }

    public sealed class Entry
    {
        public int Version { get; set; } = CurrentVersion;
        public string Fingerprint { get; set; } = "";
        public bool HasGfxCapture { get; set; }
        public bool HasDdagrab { get; set; }
        public string? HwEncoder { get; set; }

        /// <summary>Whether the gfxcapture filter chain carries the resolution scale.</summary>
        public bool HasGfxCaptureScaling { get; set; }

        /// <summary>Whether the chain may scale with d3d11 instead of software scaling.</summary>
        public bool HasD3d11Scale { get; set; }

        /// <summary>
        /// Set by MarkGfxCaptureAborted and copied forward by Store, so the record is only
        /// reset by a changed fingerprint or a deleted cache.
        /// </summary>
        public string? GfxCaptureAbortedWith { get; set; }
        public DateTime SavedUtc { get; set; }
    }
}
