using System.Diagnostics;
using MacPad.Core.Windows;

namespace MacPad.Host.Native;

internal enum ExtendedDesktopEnableStatus
{
    AlreadyActive,
    EnabledByNewVirtualDisplay,
    EnabledBySecondDisplay,
    NotWindows,
    RemoteSession,
    NotConsoleSession,
    DisplayEnumerationFailed,
    DisplaySwitchMissing,
    DisplaySwitchStartFailed,
    DisplaySwitchRejected,
    TopologyDidNotChange,
    TopologyFailed,
    TopologyUnstable,
    NoActivePath,
    ActivationFailed,
    VerificationFailed
}

/// <summary>What <see cref="VirtualDisplayTools"/> asks of Windows to turn on the extended desktop.</summary>
internal interface IVirtualDisplayEnvironment
{
    bool IsWindows { get; }
    long TickCountMilliseconds { get; }
    WindowsSessionSnapshot QueryCurrentSession();
    IReadOnlyList<ActiveDisplaySnapshot> EnumerateActiveDisplays();
    DisplaySwitchInvocation StartDisplaySwitchExtend();
    void Delay(int milliseconds);
}

internal sealed class WindowsVirtualDisplayEnvironment : IVirtualDisplayEnvironment
{
    private const int DisplaySwitchExitWaitMilliseconds = 5_000;

    public bool IsWindows => OperatingSystem.IsWindows();

    public long TickCountMilliseconds => Environment.TickCount64;

    public WindowsSessionSnapshot QueryCurrentSession() => HeadlessDesktop.QuerySession();

    public IReadOnlyList<ActiveDisplaySnapshot> EnumerateActiveDisplays() =>
        Monitors.Enumerate()
            .Select(monitor => new ActiveDisplaySnapshot(monitor.Device, monitor.DisplayName, monitor.StableKey,
                monitor.Width, monitor.Height, monitor.IsVirtual, monitor.IsPreferredVirtual, monitor.IsRemote))
            .ToArray();

    public DisplaySwitchInvocation StartDisplaySwitchExtend()
    {
        string path = Path.Combine(Environment.SystemDirectory, "DisplaySwitch.exe");
        if (!File.Exists(path)) return new DisplaySwitchInvocation(false, false, null, true, null);
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(path, "/extend")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null) return new DisplaySwitchInvocation(false, false, null, false, "进程未启动");
            bool exited = process.WaitForExit(DisplaySwitchExitWaitMilliseconds);
            return new DisplaySwitchInvocation(true, exited, exited ? process.ExitCode : null, false, null);
        }
        catch (Exception error)
        {
            return new DisplaySwitchInvocation(false, false, null, false, error.Message);
        }
    }

    public void Delay(int milliseconds) => Thread.Sleep(milliseconds);
}
