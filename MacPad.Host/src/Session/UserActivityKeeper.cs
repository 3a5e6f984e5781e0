using System.Runtime.InteropServices;
using MacPad.Host.Native;

namespace MacPad.Host.Session;

/// <summary>
/// In prevent-lock mode, renews user activity with a zero-distance mouse move once local input has been
/// idle long enough, so Windows' inactivity lock does not start (see <see cref="CapturePowerPolicy.ShouldRenewUserActivity"/>).
/// </summary>
internal sealed class UserActivityKeeper : IDisposable
{
    private const uint MOUSEEVENTF_MOVE = 0x0001;

    private readonly Func<SleepPreventionMode> _mode;
    private readonly Timer _timer;

    public UserActivityKeeper(Func<SleepPreventionMode> mode)
    {
        _mode = mode;
        _timer = new Timer(_ => Renew(), null, CapturePowerPolicy.UserActivityRenewIntervalMs, CapturePowerPolicy.UserActivityRenewIntervalMs);
    }

    /// <summary>Sends a mouse move of zero distance: counts as user input and wakes a dark display.</summary>
    public static bool WakeDisplayByInput()
    {
        Win32.INPUT[] inputs = [new Win32.INPUT { type = Win32.INPUT_MOUSE, U = { mi = { dwFlags = MOUSEEVENTF_MOVE } } }];
        return Win32.SendInput(1, inputs, Win32.INPUT.Size) == 1;
    }

    public void Dispose() => _timer.Dispose();

    private void Renew()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return;
        long idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
        if (CapturePowerPolicy.ShouldRenewUserActivity(_mode(), HeadlessDesktop.IsSecureInputDesktopActive,
                HeadlessDesktop.IsRemoteSession, idleMs))
            WakeDisplayByInput();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
}
