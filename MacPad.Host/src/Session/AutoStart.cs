/*
 * Manages the per-user Windows Run registry value that launches this executable with the tray
 * argument at logon. A marker file under the roaming application data folder records that the
 * default-on registration has already happened once. After that, startup only rewrites an existing
 * value so it points at the current executable path, and a value the user removed stays removed.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace MacPad.Host.Session;

public static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MacPadHost";
    public const string TrayArgument = "--tray";

    private static string ExePath()
    {
        // Falls back to the main module path, then to an empty string, which StartupCommand treats
        // as having no command.
        return Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? "";
    }

    // First-run marker tracking the one-time, silent default-on registration.
    private static string MarkerPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ValueName, "autostart.configured");

    // Current registration quoted the same way Windows parses Run values:
    // `"<exe>" --tray`.
    private static string? StartupCommand()
    {
        var exe = ExePath().Trim();
        if (exe.Length == 0) return null;
        return "\"" + exe + "\" " + TrayArgument;
    }

    public static bool IsEnabled()
    {
        var expected = StartupCommand();
        if (expected == null) return false;
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var value = runKey?.GetValue(ValueName) as string;
        // The comparison is trimmed and case-insensitive, so a value that points at a different
        // executable path reads as disabled.
        return value != null &&
               value.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    public static void SetEnabled(bool enabled)
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
                           ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (runKey == null) return;
        if (enabled)
        {
            var command = StartupCommand();
            if (command != null) runKey.SetValue(ValueName, command);
        }
        else
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    public static void EnsureDefaultOnFirstRun()
    {
        try
        {
            var marker = MarkerPath();
            if (File.Exists(marker))
            {
                // Refresh an existing registration so it follows the current executable path.
                using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                if (runKey?.GetValue(ValueName) is string) SetEnabled(true);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            SetEnabled(true);
            // The marker is written only after SetEnabled returns, and any exception is swallowed,
            // so a first run that fails is tried again on the next start.
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception) { }
    }
}
