/*
 * Answers questions about the Windows session the Host process runs in by combining
 * GetSystemMetrics, WTS session queries and the input desktop's name, and can move the session to
 * the physical console by running tscon. The session id is read once at type initialisation and
 * reused by every check. A disconnect seen elsewhere can be recorded for this session through
 * ConfirmCurrentSessionRemoteDisconnect, and that record counts as remote-desktop evidence even
 * when the remote-session metric does not report it. TryGetInteractiveConsoleDesktop and
 * QuerySession combine these reads into one decision or one snapshot.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MacPad.Core.Windows;
using static MacPad.Host.Native.Win32;

namespace MacPad.Host.Native;

/// <summary>
/// The Windows session the Host runs in: remote (RDP) or console, connected or disconnected, and which
/// desktop receives input. Moves the session to the physical console with tscon when asked.
/// </summary>
internal static class HeadlessDesktop
{
    /// <summary>
    /// Win32 values for the remote-session metric, WTS information classes and connection state,
    /// desktop read access, the object-name index, error codes, and the tscon wait limit in
    /// milliseconds.
    /// </summary>
    private const int SM_REMOTESESSION = 0x1000;
    private const uint WTS_CURRENT_SESSION = uint.MaxValue;
    private const int WTSWinStationName = 6;
    private const int WTSConnectState = 8;
    private const int WTSDisconnected = 4;
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int UOI_NAME = 2;
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_CANCELLED = 1223;
    private const int TsconTimeoutMs = 15_000;

    /// <summary>
    /// Names indexed by the WTS connection state value, so index 4 is Disconnected, matching
    /// WTSDisconnected.
    /// </summary>
    private static readonly string[] ConnectStateNames =
        ["Active", "Connected", "ConnectQuery", "Shadow", "Disconnected", "Idle", "Listen", "Reset", "Down", "Init"];

    // Session id whose RDP disconnect was observed (session-switch event or an RDP display seen while
    // disconnected); -1 for none.
    private static int s_confirmedRemoteDisconnectSession = -1;

    /// <summary>The automatic move to the console needs no UAC prompt: tscon runs with this process's rights.</summary>
    public static bool AllowAutomaticConsoleMove => Environment.IsPrivilegedProcess;

    public static bool IsRemoteSession => GetSystemMetrics(SM_REMOTESESSION) != 0;

    /// <summary>
    /// False when the connection state cannot be read, because ConnectState then returns null.
    /// </summary>
    public static bool IsCurrentSessionDisconnected => ConnectState() == WTSDisconnected;

    /// <summary>
    /// True when the remote-session metric is set now, or when a disconnect was recorded for this
    /// session id; a record for another session does not count.
    /// </summary>
    public static bool HasConfirmedRdpEvidence =>
        IsRemoteSession || Volatile.Read(ref s_confirmedRemoteDisconnectSession) == CurrentSessionId();

    public static bool IsDisconnectedRemoteSession => IsCurrentSessionDisconnected && HasConfirmedRdpEvidence;

    /// <summary>
    /// WTSGetActiveConsoleSessionId returns uint.MaxValue when no session owns the console, which
    /// then does not match this session.
    /// </summary>
    public static bool IsCurrentSessionAttachedToConsole => (uint)CurrentSessionId() == WTSGetActiveConsoleSessionId();

    /// <summary>The input desktop is not the user's Default desktop (UAC prompt, lock or Ctrl+Alt+Del screen).</summary>
    public static bool IsSecureInputDesktopActive =>
        TryGetInputDesktopName(out string name, out int error)
            ? !name.Equals("Default", StringComparison.OrdinalIgnoreCase)
            : error == ERROR_ACCESS_DENIED;

    /// <summary>
    /// Volatile access keeps the record visible across threads without a lock; -1 means nothing is
    /// recorded.
    /// </summary>
    public static void ConfirmCurrentSessionRemoteDisconnect() =>
        Volatile.Write(ref s_confirmedRemoteDisconnectSession, CurrentSessionId());

    public static void ClearCurrentSessionRemoteDisconnectConfirmation() =>
        Volatile.Write(ref s_confirmedRemoteDisconnectSession, -1);

    /// <summary>True when this session owns the physical console, is connected and shows the Default desktop.</summary>
    public static bool TryGetInteractiveConsoleDesktop(out string detail)
    {
        // Checks run in order and the first one that fails puts its reason in detail; only a
        // console-owning, connected session showing the Default desktop passes.
        int session = CurrentSessionId();
        uint console = WTSGetActiveConsoleSessionId();
        if (console == uint.MaxValue)
        {
            detail = "no session is attached to the console";
            return false;
        }
        if ((uint)session != console)
        {
            detail = $"session {session} is not the console session {console}";
            return false;
        }
        if (IsCurrentSessionDisconnected)
        {
            detail = $"console session {session} is disconnected";
            return false;
        }
        if (!TryGetInputDesktopName(out string name, out int error))
        {
            detail = $"input desktop unavailable (error {error})";
            return false;
        }
        if (!name.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            detail = $"input desktop is {name}";
            return false;
        }
        detail = $"console session {session} shows the Default desktop";
        return true;
    }

    /// <summary>
    /// Runs <c>tscon &lt;session&gt; /dest:console</c>, through a UAC prompt when <paramref name="requestElevation"/>.
    /// Without <paramref name="force"/> a remote session whose client is still connected is left alone.
    /// </summary>
    public static bool TryMoveCurrentSessionToConsole(bool requestElevation, bool force, out string detail)
    {
        int session = CurrentSessionId();
        if (IsCurrentSessionAttachedToConsole)
        {
            detail = $"session {session} is already attached to the console";
            return true;
        }
        // Without force, a remote session whose client is still connected is refused, because
        // moving it would take the view away from that client; sessions that are disconnected or
        // not remote go on.
        if (!force && IsRemoteSession && !IsCurrentSessionDisconnected)
        {
            detail = $"remote session {session} is still connected";
            return false;
        }
        // UseShellExecute is turned on only for elevation because the runas verb needs the shell;
        // otherwise tscon starts directly with this process's rights.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tscon.exe"), $"{session} /dest:console")
        {
            UseShellExecute = requestElevation,
            Verb = requestElevation ? "runas" : "",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            using Process? process = Process.Start(start);
            if (process is null)
            {
                detail = "tscon did not start";
                return false;
            }
            // Waits at most TsconTimeoutMs; on a timeout failure is reported without reading an
            // exit code.
            if (!process.WaitForExit(TsconTimeoutMs))
            {
                detail = "tscon did not finish in time";
                return false;
            }
            detail = process.ExitCode == 0
                ? $"tscon {session} /dest:console completed"
                : $"tscon exit code {process.ExitCode}";
            return process.ExitCode == 0;
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ERROR_CANCELLED)
        {
            // ERROR_CANCELLED from the shell means the UAC prompt was declined.
            detail = "administrator approval was declined";
            return false;
        }
        catch (Exception error)
        {
            detail = "tscon could not start: " + error.Message;
            return false;
        }
    }

    /// <summary>The session facts read in one pass, for the extended-desktop switch.</summary>
    internal static WindowsSessionSnapshot QuerySession()
    {
        // The console flag is null when no session owns the console, and a connection state that
        // cannot be read or falls outside the name table is shown as unknown.
        uint session = (uint)CurrentSessionId();
        uint console = WTSGetActiveConsoleSessionId();
        bool remote = IsRemoteSession;
        int? state = ConnectState();
        string stateName = state is int value && value >= 0 && value < ConnectStateNames.Length ? ConnectStateNames[value] : "未知";
        return new WindowsSessionSnapshot(
            session,
            console,
            QueryString(WTSWinStationName) ?? "",
            remote,
            console == uint.MaxValue ? null : session == console,
            $"连接状态={stateName}，远程桌面标志={(remote ? "是" : "否")}");
    }

    // A process never changes session.
    private static readonly int s_sessionId = ReadSessionId();

    private static int CurrentSessionId() => s_sessionId;

    /// <summary>
    /// Read once into s_sessionId; the Process object is disposed right after.
    /// </summary>
    private static int ReadSessionId()
    {
        using Process current = Process.GetCurrentProcess();
        return current.SessionId;
    }

    private static int? ConnectState()
    {
        // The local server handle 0 with WTS_CURRENT_SESSION targets this process's session; WTS
        // allocates the buffer, so it is freed even when it is too short to hold a state.
        if (!WTSQuerySessionInformation(0, WTS_CURRENT_SESSION, WTSConnectState, out nint buffer, out uint bytes)) return null;
        try
        {
            return bytes >= sizeof(int) ? Marshal.ReadInt32(buffer) : null;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? QueryString(int infoClass)
    {
        // The returned buffer holds a null-terminated UTF-16 string.
        if (!WTSQuerySessionInformation(0, WTS_CURRENT_SESSION, infoClass, out nint buffer, out _)) return null;
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static bool TryGetInputDesktopName(out string name, out int error)
    {
        name = "";
        // On failure the last Win32 error is returned; IsSecureInputDesktopActive treats access
        // denied as a secure desktop being active.
        nint desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == 0)
        {
            error = Marshal.GetLastWin32Error();
            return false;
        }
        try
        {
            // 256 characters are offered with the length passed in bytes, and the trailing NULs
            // from the unused part are trimmed.
            var buffer = new char[256];
            if (!GetUserObjectInformation(desktop, UOI_NAME, buffer, (uint)(buffer.Length * sizeof(char)), out _))
            {
                error = Marshal.GetLastWin32Error();
                return false;
            }
            error = 0;
            name = new string(buffer).TrimEnd('\0');
            return true;
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, uint sessionId, int infoClass, out nint buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(nint handle, int index, [Out] char[] info, uint length, out uint needed);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);
}
