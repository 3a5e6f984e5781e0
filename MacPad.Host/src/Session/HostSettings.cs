using System.Text.Json;

namespace MacPad.Host.Session;

/// <summary>User preferences persisted next to the pairing identity — <c>%APPDATA%\MacPadHost\settings.json</c>.</summary>
public sealed class HostSettings
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MacPadHost", "settings.json");

    /// <summary>Check for updates automatically; on by default.</summary>
    public bool AutomaticallyCheckForUpdates { get; set; } = true;

    /// <summary>When updates were last checked. Not in the settings dialog.</summary>
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    /// <summary>Legacy migration input. New settings persist
    /// <see cref="SleepPrevention"/>; the old boolean keeps its meaning until
    /// the first save.</summary>
    public bool PreventComputerSleep { get; set; }

    /// <summary>Computer sleep policy as stored text; parsed together with the
    /// legacy boolean.</summary>
    public string SleepPrevention { get; set; }

    internal SleepPreventionMode SleepPreventionModeValue =>
        CapturePowerPolicy.ParseMode(SleepPrevention, PreventComputerSleep);

    internal void SetSleepPreventionMode(SleepPreventionMode mode)
    {
        SleepPrevention = CapturePowerPolicy.RawValue(mode);
        PreventComputerSleep = mode != SleepPreventionMode.SystemDefault;
    }

    public string FocusCropEncoding { get; set; } = "relay";

    public MacPad.Host.Video.FocusCropEncodingMode FocusCropEncodingValue =>
        MacPad.Host.Video.FocusCropEncoding.ParseMode(FocusCropEncoding);

    /// <summary>Which rung starts the capture ladder. <c>"auto"</c> is the ordinary
    /// ladder.</summary>
    public string CapturePreference { get; set; } = "auto";

    public MacPad.Host.Video.CaptureBackendPreference CapturePreferenceValue => CapturePreference switch
    {
        "wgc" => MacPad.Host.Video.CaptureBackendPreference.GraphicsCapture,
        "dda" => MacPad.Host.Video.CaptureBackendPreference.DesktopDuplication,
        "gdi" => MacPad.Host.Video.CaptureBackendPreference.Gdi,
        _ => MacPad.Host.Video.CaptureBackendPreference.Auto,
    };

    /// <summary>Move OS control to the console display after a confirmed remote
    /// session ends. This is on by default.</summary>
    public bool AutoConsoleMoveAfterRemoteDisconnect { get; set; } = true;

    public static HostSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(FilePath)) ?? new HostSettings();
        }
        catch (Exception ex) { Log.Line($"settings unreadable, using defaults: {ex.Message}"); }
        return new HostSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Line($"settings not saved: {ex.Message}"); }
    }
}
