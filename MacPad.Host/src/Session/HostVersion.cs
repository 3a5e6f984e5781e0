using System.Globalization;

namespace MacPad.Host.Session;

/// <summary>The running product version has one immutable source: this
/// assembly's metadata. Display, diagnostics, and update comparison all read
/// it.</summary>
public static class HostVersion
{
    public static readonly Version Current = typeof(HostVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Public release page. Kept here so the About button tracks the
    /// same product identity as the version — one place to rename it later.</summary>
    public const string DownloadPageUrl = "https://macpad.example/start.html#windows";

    public static string Display => Format(Current);

    /// <summary>Major.minor.patch; a missing build component shows as 0
    /// (9.0.0.0 → "9.0.0"; 9.1 → "9.1.0").</summary>
    public static string Format(Version version)
    {
        var build = Math.Max(version.Build, 0);
        return string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{build}");
    }

    /// <summary>The running process yields only when the launching executable
    /// has a strictly newer product version. Using <c>>=</c> would also make
    /// equal-version instances fight over tray ownership.</summary>
    public static bool RunningInstanceShouldYield(Version running, Version launching) =>
        Normalize(launching) > Normalize(running);

    private static Version Normalize(Version version) => new(
        Math.Max(version.Major, 0),
        Math.Max(version.Minor, 0),
        Math.Max(version.Build, 0),
        Math.Max(version.Revision, 0));

    /// <summary>A tiny per-user state file holding the running instance's
    /// version and process id.</summary>
    public static string InstanceRecordPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MacPadHost", "running-instance.txt");

    public static string EncodeInstanceRecord(Version version, int processId) =>
        $"version={Format(version)}\npid={processId.ToString(CultureInfo.InvariantCulture)}\n";

    public static bool TryParseInstanceRecord(string text, out Version version, out int processId)
    {
        version = new Version(0, 0, 0);
        processId = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var foundVersion = false;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            var separator = line.IndexOf('=');
            if (separator <= 0) continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Equals("version", StringComparison.OrdinalIgnoreCase))
                foundVersion = TryParse(value, out version);
            else if (key.Equals("pid", StringComparison.OrdinalIgnoreCase))
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out processId);
        }
        return foundVersion;
    }

    /// <summary>Accepts dotted version text ("1.5.8", "1.5") and a bare major
    /// number.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        // A bare major number ("9") is a valid tag; System.Version.TryParse
        // insists on at least major.minor.
        if (s.IndexOf('.') < 0)
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) || major < 0) return false;
            version = new Version(major, 0, 0);
            return true;
        }
        if (!Version.TryParse(s, out var v)) return false;
        version = Normalize(v);
        return true;
    }
}
