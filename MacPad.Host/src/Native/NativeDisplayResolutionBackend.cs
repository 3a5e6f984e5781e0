using System.Runtime.InteropServices;

namespace MacPad.Host.Native;

internal enum DisplayResolutionApplyKind
{
    /// <summary>Only ask the driver whether the mode would be accepted (CDS_TEST).</summary>
    Test,
    /// <summary>Switch now without saving the mode.</summary>
    Temporary,
    /// <summary>Switch and save the mode for later sessions (CDS_UPDATEREGISTRY).</summary>
    Persist
}

/// <summary>What <see cref="DisplayResolutionController"/> asks of Windows; Apply returns a DISP_CHANGE_* code.</summary>
internal interface IDisplayResolutionBackend
{
    string? GetSessionRestriction();
    IReadOnlyList<DisplayResolutionSnapshot> Enumerate();
    int Apply(string deviceName, DisplayResolutionMode mode, DisplayResolutionApplyKind kind);
}

internal sealed class NativeDisplayResolutionBackend : IDisplayResolutionBackend
{
    private const uint CDS_UPDATEREGISTRY = 0x01;
    private const uint CDS_TEST = 0x02;
    private const uint DM_DISPLAYORIENTATION = 0x00000080;
    private const uint DM_BITSPERPEL = 0x00040000;
    private const uint DM_PELSWIDTH = 0x00080000;
    private const uint DM_PELSHEIGHT = 0x00100000;
    private const uint DM_DISPLAYFLAGS = 0x00200000;
    private const uint DM_DISPLAYFREQUENCY = 0x00400000;

    public string? GetSessionRestriction()
    {
        if (HeadlessDesktop.IsRemoteSession)
            return "远程桌面会话的分辨率由 RDP 客户端决定，不能在这里调整。";
        if (HeadlessDesktop.IsCurrentSessionDisconnected)
            return "当前 Windows 会话已断开，暂时不能调整分辨率。";
        return HeadlessDesktop.IsSecureInputDesktopActive
            ? "Windows 已锁定或正在显示安全桌面，请解锁后再调整分辨率。"
            : null;
    }

    public IReadOnlyList<DisplayResolutionSnapshot> Enumerate() =>
        Monitors.Enumerate()
            .Select(monitor => new DisplayResolutionSnapshot(monitor.Device, monitor.StableKey, monitor.DisplayName,
                monitor.IsRemote, monitor.IsClone, monitor.Left, monitor.Top, CurrentMode(monitor.Device), Modes(monitor.Device)))
            .ToArray();

    public int Apply(string deviceName, DisplayResolutionMode mode, DisplayResolutionApplyKind kind)
    {
        var devMode = Win32.DEVMODE.Create();
        devMode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_BITSPERPEL | DM_DISPLAYORIENTATION | DM_DISPLAYFLAGS;
        devMode.dmPelsWidth = (uint)mode.Width;
        devMode.dmPelsHeight = (uint)mode.Height;
        devMode.dmDisplayFrequency = (uint)mode.Frequency;
        devMode.dmBitsPerPel = (uint)mode.BitsPerPixel;
        devMode.dmDisplayOrientation = (uint)mode.Orientation;
        devMode.dmDisplayFlags = mode.DisplayFlags;
        uint flags = kind switch
        {
            DisplayResolutionApplyKind.Test => CDS_TEST,
            DisplayResolutionApplyKind.Persist => CDS_UPDATEREGISTRY,
            _ => 0
        };
        return ChangeDisplaySettingsEx(deviceName, ref devMode, 0, flags, 0);
    }

    private static DisplayResolutionMode CurrentMode(string device)
    {
        var devMode = Win32.DEVMODE.Create();
        if (!Win32.EnumDisplaySettingsEx(device, Win32.ENUM_CURRENT_SETTINGS, ref devMode, 0))
            throw new InvalidOperationException("EnumDisplaySettingsEx failed for " + device);
        return ModeOf(devMode);
    }

    private static IReadOnlyList<DisplayResolutionMode> Modes(string device)
    {
        var modes = new List<DisplayResolutionMode>();
        var devMode = Win32.DEVMODE.Create();
        for (int index = 0; Win32.EnumDisplaySettingsEx(device, index, ref devMode, 0); index++)
            modes.Add(ModeOf(devMode));
        return modes;
    }

    private static DisplayResolutionMode ModeOf(Win32.DEVMODE devMode) =>
        new((int)devMode.dmPelsWidth, (int)devMode.dmPelsHeight, (int)devMode.dmDisplayFrequency,
            (int)devMode.dmBitsPerPel, (int)devMode.dmDisplayOrientation, devMode.dmDisplayFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, ref Win32.DEVMODE devMode, nint window, uint flags, nint param);
}
