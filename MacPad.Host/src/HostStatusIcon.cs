using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MacPad.Host;

/// Loads the Host's tray icons as real HICONs. The status glyph is drawn
/// with the taskbar's own ink rather than as brand pixel art, so it has to
/// track the taskbar theme: light ink on a dark taskbar, dark ink on a light
/// one.
internal static class HostStatusIcon
{
    internal static Icon Load(bool useLightInk)
    {
        var resource = "MacPad.Host.HostStatus-" + (useLightInk ? "light" : "dark") + ".ico";
        using var stream = typeof(HostStatusIcon).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing Host status icon: " + resource);
        using var icon = new Icon(stream, SystemInformation.SmallIconSize);
        return (Icon)icon.Clone();
    }

    /// True when the tray needs its light-ink glyph. High contrast uses the
    /// window colour, because it overrides the user's chosen theme.
    internal static bool UseLightInk()
    {
        if (SystemInformation.HighContrast)
            return SystemColors.Window.GetBrightness() < 0.5f;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value is treated as a dark taskbar, which
            // gets the light-ink glyph.
            if (key?.GetValue("SystemUsesLightTheme") is int light)
                return light == 0;
        }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        return true;
    }
}
