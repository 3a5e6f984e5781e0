/*
 * Raises or lowers one monitor's brightness by a number of steps and reports the resulting
 * percentage. Adjust first tries DDC/CI through the monitor's physical monitor handles. Only when
 * that yields no value does it turn to WMI for a built-in panel, found by device instance. Both
 * paths compute the new level with DisplayBrightnessPolicy.AdjustedValue and ask stillCurrent just
 * before writing, so a request that a newer one has replaced writes nothing.
 */
using System.Management;
using System.Runtime.InteropServices;

namespace MacPad.Host.Native;

/// <summary>Changes one monitor's brightness; <c>stillCurrent</c> turns false once the request was superseded.</summary>
internal interface IDisplayBrightnessBackend
{
    DisplayBrightnessResult Adjust(BrightnessTarget target, int steps, Func<bool> stillCurrent);
}

/// <summary>
/// External monitors through DDC/CI (dxva2), built-in panels through WMI's WmiMonitorBrightness, matched to
/// the monitor by the device instance behind its PnP interface path.
/// </summary>
internal sealed class WindowsDisplayBrightnessBackend : IDisplayBrightnessBackend
{
    public DisplayBrightnessResult Adjust(BrightnessTarget target, int steps, Func<bool> stillCurrent)
    {
        // The WMI path runs whenever DDC/CI set no monitor, including when it stopped for a
        // superseded request.
        int? percent = AdjustPhysicalMonitors(target.HMonitor, steps, stillCurrent) ??
                       AdjustBuiltInPanel(target.StableKey, steps, stillCurrent);
        // Success carries the new percentage in its message; failure carries a fixed notice.
        return percent is int value
            ? new DisplayBrightnessResult(true, $"亮度已调整为 {value}%。")
            : new DisplayBrightnessResult(false, "这台显示器不支持调节亮度；外接显示器请在其菜单中开启 DDC/CI。");
    }

    private static int? AdjustPhysicalMonitors(nint monitor, int steps, Func<bool> stillCurrent)
    {
        // A failed count or zero physical monitors returns null, so the WMI path gets its turn.
        if (!GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out uint count) || count == 0) return null;
        var physical = new PHYSICAL_MONITOR[count];
        if (!GetPhysicalMonitorsFromHMONITOR(monitor, count, physical)) return null;
        try
        {
            int? percent = null;
            foreach (PHYSICAL_MONITOR item in physical)
            {
                if (!GetMonitorBrightness(item.hPhysicalMonitor, out uint minimum, out uint current, out uint maximum)) continue;
                uint value = DisplayBrightnessPolicy.AdjustedValue(minimum, current, maximum, steps);
                // stillCurrent is asked right before each write, so a newer request stops the
                // remaining monitors.
                if (!stillCurrent() || !SetMonitorBrightness(item.hPhysicalMonitor, value)) continue;
                // Maps the value onto the device's own range: minimum 0, maximum 80 and value 40
                // give 50, and a device with no range reports 100. With several physical monitors,
                // the last one set gives the result.
                percent = maximum > minimum ? (int)Math.Round(100.0 * (value - minimum) / (maximum - minimum)) : 100;
            }
            return percent;
        }
        finally
        {
            // The physical monitor handles are released in finally, even when a read or write
            // fails.
            DestroyPhysicalMonitors(count, physical);
        }
    }

    private static int? AdjustBuiltInPanel(string monitorInterfacePath, int steps, Func<bool> stillCurrent)
    {
        string? deviceInstance = DisplayBrightnessPolicy.DeviceInstanceFromInterface(monitorInterfacePath);
        if (deviceInstance is null) return null;
        using ManagementObject? brightness = FindWmiInstance("WmiMonitorBrightness", deviceInstance);
        if (brightness is null) return null;
        // WMI brightness is a level from 0 to 100, so AdjustedValue gets that fixed range.
        uint value = DisplayBrightnessPolicy.AdjustedValue(0, Convert.ToUInt32(brightness["CurrentBrightness"]), 100, steps);
        using ManagementObject? methods = FindWmiInstance("WmiMonitorBrightnessMethods", deviceInstance);
        // Returns null without writing when no methods instance matches or the request was
        // superseded.
        if (methods is null || !stillCurrent()) return null;
        // The first argument is the timeout; the level, already within 0 to 100, goes as a byte.
        methods.InvokeMethod("WmiSetBrightness", [1u, (byte)value]);
        return (int)value;
    }

    private static ManagementObject? FindWmiInstance(string className, string deviceInstance)
    {
        // Queries only active instances. The first one whose InstanceName matches is returned and
        // the caller disposes it; each rejected candidate is disposed as it is passed.
        using var searcher = new ManagementObjectSearcher(@"root\wmi", $"SELECT * FROM {className} WHERE Active = TRUE");
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject candidate in results)
        {
            if (candidate["InstanceName"] is string name && DisplayBrightnessPolicy.MatchesWmiInstance(deviceInstance, name))
                return candidate;
            candidate.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Matches the dxva2 PHYSICAL_MONITOR: a handle followed by a 128-character description, with
    /// no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct PHYSICAL_MONITOR
    {
        public nint hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }

    [DllImport("dxva2.dll")]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint monitor, out uint count);

    [DllImport("dxva2.dll")]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(nint monitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);

    [DllImport("dxva2.dll")]
    private static extern bool GetMonitorBrightness(nint physicalMonitor, out uint minimum, out uint current, out uint maximum);

    [DllImport("dxva2.dll")]
    private static extern bool SetMonitorBrightness(nint physicalMonitor, uint brightness);

    [DllImport("dxva2.dll")]
    private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);
}
