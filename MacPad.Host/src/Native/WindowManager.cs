/*
 * Lists the desktop's top-level application windows and the taskbar's pinned shortcuts, and
 * carries out focus, layout, placement, minimize, maximize and close requests on window handles.
 * AppWindows walks every top-level window with EnumWindows and keeps those AppWindowTitle accepts.
 * It resolves each process's executable once per walk, and EnumerateApps, FindMainWindow and
 * FindMainWindowByExecutable all search that one list. Pinned shortcuts are read from the user's
 * TaskBar pinned folder and carried as app ids made by LaunchIdentifier, which IsLaunchIdentifier
 * tells apart and ShortcutPathFromLaunchIdentifier unwraps. Geometry uses the DWM visible frame
 * rather than the raw window rectangle, so sizes leave out invisible resize borders. The class
 * keeps no state between calls.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using MacPad.Host.Session;
using static MacPad.Host.Native.Win32;

namespace MacPad.Host.Native;

/// <summary>
/// The desktop's application windows and taskbar-pinned shortcuts for the deck's dock, and the window
/// operations its dock, window focus mode and window controls drive.
/// </summary>
internal static class WindowManager
{
    // A pinned shortcut's app id; an executable path or "hwnd:" id can never start like this.
    private const string LaunchPrefix = "lnk:";
    /// <summary>
    /// Edge length in pixels asked of Icon.ExtractIcon in AppIconPng.
    /// </summary>
    private const int IconSize = 64;
    /// <summary>
    /// Win32 and DWM constants with their documented values, passed to the P/Invoke declarations
    /// below.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const uint GW_OWNER = 4;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    private const int SW_MAXIMIZE = 3;
    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;
    private const uint WM_CLOSE = 0x0010;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Recomputed on each access: the folder under the roaming AppData folder where Explorer keeps
    /// the .lnk files pinned to the taskbar.
    /// </summary>
    private static string PinnedFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

    /// <summary>One window per application, topmost first.</summary>
    public static List<AppWindow> EnumerateApps(int maxApps)
    {
        var apps = new List<AppWindow>();
        foreach (AppWindow window in AppWindows())
        {
            // Windows with a known executable are merged by path, ignoring case, so two windows of
            // one program yield only the first, which is the topmost since AppWindows keeps
            // EnumWindows' Z order. A window with an empty path is compared by handle, which never
            // repeats, so every such window stays: two windows of one program plus two windows
            // with empty paths give three entries.
            bool known = apps.Exists(app => window.ExePath.Length > 0
                ? string.Equals(app.ExePath, window.ExePath, StringComparison.OrdinalIgnoreCase)
                : app.Handle == window.Handle);
            if (!known)
            {
                apps.Add(window);
            }
            // The limit is checked after adding, so a maxApps of 0 or less still returns one
            // window when any exist.
            if (apps.Count >= maxApps)
            {
                break;
            }
        }
        return apps;
    }

    public static List<PinnedApp> EnumeratePinnedApps(int maxApps)
    {
        var apps = new List<PinnedApp>();
        if (!Directory.Exists(PinnedFolder))
        {
            return apps;
        }
        // Sorting by file name, ignoring case, gives the same order on every call, since a
        // directory listing guarantees none.
        foreach (string shortcut in Directory.GetFiles(PinnedFolder, "*.lnk").Order(StringComparer.OrdinalIgnoreCase))
        {
            // Unlike EnumerateApps, the limit is checked before adding, so a maxApps of 0 or less
            // returns an empty list.
            if (apps.Count >= maxApps)
            {
                break;
            }
            // The display name is the shortcut's file name without .lnk; the target is "" for
            // shell items that name no file.
            apps.Add(new PinnedApp(Path.GetFileNameWithoutExtension(shortcut), shortcut, ResolveShortcutTarget(shortcut)));
        }
        return apps;
    }

    public static string AppDisplayName(AppWindow window)
    {
        // Windows whose executable could not be read fall back to their title.
        if (window.ExePath.Length == 0)
        {
            return window.Title;
        }
        // Prefers the FileDescription from the executable's version resource; an unreadable or
        // blank one falls through to the file name without its extension.
        try
        {
            string? description = FileVersionInfo.GetVersionInfo(window.ExePath).FileDescription;
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description.Trim();
            }
        }
        catch (Exception)
        {
        }
        return Path.GetFileNameWithoutExtension(window.ExePath);
    }

    /// <summary>The icon of an executable, or the shell's icon of any other file, as PNG.</summary>
    public static byte[]? AppIconPng(string path)
    {
        // An empty or missing path yields null before any shell call.
        if (path.Length == 0 || !File.Exists(path))
        {
            return null;
        }
        // ExtractIcon at index 0 gives the file's own first icon at IconSize; when it returns
        // null, ExtractAssociatedIcon asks the shell for the icon it shows for that file.
        try
        {
            using Icon? icon = Icon.ExtractIcon(path, 0, IconSize) ?? Icon.ExtractAssociatedIcon(path);
            if (icon is null)
            {
                return null;
            }
            using Bitmap bitmap = icon.ToBitmap();
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
        catch (Exception)
        {
            // Any failure to extract or encode counts the same as having no icon.
            return null;
        }
    }

    /// <summary>
    /// Example: C:\Links\App.lnk becomes "lnk:C:\Links\App.lnk", and
    /// ShortcutPathFromLaunchIdentifier strips the four-character prefix back off.
    /// </summary>
    public static string LaunchIdentifier(string shortcutPath) => LaunchPrefix + shortcutPath;

    public static bool IsLaunchIdentifier(string appId) => appId.StartsWith(LaunchPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Returns "" for any id without the prefix, such as an executable path.
    /// </summary>
    public static string ShortcutPathFromLaunchIdentifier(string launchIdentifier) =>
        IsLaunchIdentifier(launchIdentifier) ? launchIdentifier[LaunchPrefix.Length..] : "";

    /// <summary>The file a shortcut points at, "" when it names none (a shell item such as a store app).</summary>
    public static string ResolveShortcutTarget(string shortcutPath)
    {
        if (!File.Exists(shortcutPath))
        {
            return "";
        }
        object? link = null;
        try
        {
            // Creates the shell's link object through COM. IPersistFile.Load reads the .lnk, then
            // IShellLinkW.GetPath copies the target path into a 1024-character buffer, with no
            // find data and no flags.
            link = new ShellLink();
            ((IPersistFile)link).Load(shortcutPath, 0);
            var target = new StringBuilder(1024);
            ((IShellLinkW)link).GetPath(target, target.Capacity, 0, 0);
            return target.ToString();
        }
        catch (Exception)
        {
            return "";
        }
        finally
        {
            if (link is not null)
            {
                // Releases the COM object at once rather than at finalization, on success and
                // failure alike.
                Marshal.ReleaseComObject(link);
            }
        }
    }

    /// <summary>Opens a shortcut from the taskbar's pinned folder as Explorer would.</summary>
    public static bool LaunchPinnedShortcut(string shortcutPath)
    {
        // With UseShellExecute, Windows opens the .lnk as Explorer does, so its arguments, working
        // folder and shell-item targets apply. Process.Start may return null when no new process
        // starts, and that still counts as success; any process object is disposed at once and not
        // waited on.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(shortcutPath) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Line("launch pinned shortcut failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the topmost qualifying window of the process, or 0 when it has none.
    /// </summary>
    public static nint FindMainWindow(uint pid) => AppWindows().Find(window => window.Pid == pid)?.Handle ?? 0;

    /// <summary>
    /// An empty path returns 0 at once, so windows with an unknown executable, whose ExePath is
    /// empty, are never matched.
    /// </summary>
    public static nint FindMainWindowByExecutable(string executablePath) =>
        executablePath.Length == 0 ? 0 : AppWindows().Find(window =>
            string.Equals(window.ExePath, executablePath, StringComparison.OrdinalIgnoreCase))?.Handle ?? 0;

    public static nint Foreground() => Win32.GetForegroundWindow();

    /// <summary>Restores and brings a window to the front; when Windows refuses a background process the
    /// foreground, joining the foreground thread's input state lets the request through.</summary>
    public static bool Activate(nint hWnd)
    {
        if (hWnd == 0 || !IsWindow(hWnd))
        {
            return false;
        }
        // A minimized window would stay minimized even when made foreground, so it is restored
        // first.
        if (IsIconic(hWnd))
        {
            ShowWindow(hWnd, SW_RESTORE);
        }
        if (SetForegroundWindow(hWnd))
        {
            return true;
        }
        // With no foreground window the thread id is 0, which skips attaching.
        uint foregroundThread = Win32.GetWindowThreadProcessId(Foreground(), out _);
        uint currentThread = GetCurrentThreadId();
        // The current thread is never attached to itself; attached records whether detaching is
        // owed.
        bool attached = foregroundThread != 0 && foregroundThread != currentThread
            && AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            BringWindowToTop(hWnd);
            return SetForegroundWindow(hWnd);
        }
        finally
        {
            // Detaching in finally keeps this thread from staying joined to another thread's input
            // state, even when a call throws.
            if (attached)
            {
                AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }

    /// <summary>The visible frame of a window, without the invisible resize borders.</summary>
    public static (int X, int Y, int W, int H)? WindowRect(nint hWnd) =>
        hWnd != 0 && VisibleFrame(hWnd) is { } frame
            ? (frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top)
            : null;

    /// <summary>Places a window so that its visible frame covers the given rectangle.</summary>
    public static bool LayoutWindow(nint hWnd, int x, int y, int width, int height)
    {
        if (hWnd == 0 || !IsWindow(hWnd))
        {
            return false;
        }
        // Restoring first makes the new rectangle apply to a normal window, not to a maximized or
        // minimized one.
        if (IsZoomed(hWnd) || IsIconic(hWnd))
        {
            ShowWindow(hWnd, SW_RESTORE);
        }
        // All zeros when the frame cannot be measured, so the rectangle is then used as given.
        RECT border = default;
        // Border is how far the outer rectangle reaches past the visible frame on each side.
        // Example: outer left 92 and right 1208 against visible left 100 and right 1200 give Left
        // 8 and Right 8, so x 0 with width 600 becomes x -8 with width 616.
        if (GetWindowRect(hWnd, out RECT outer) && VisibleFrame(hWnd) is { } visible)
        {
            border = new RECT
            {
                Left = visible.Left - outer.Left,
                Top = visible.Top - outer.Top,
                Right = outer.Right - visible.Right,
                Bottom = outer.Bottom - visible.Bottom,
            };
        }
        // SWP_NOZORDER and SWP_NOACTIVATE limit the call to moving and sizing, so stacking and
        // focus stay as they are.
        return SetWindowPos(hWnd, 0, x - border.Left, y - border.Top,
            width + border.Left + border.Right, height + border.Top + border.Bottom, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    public static WindowPlacementSnapshot? CaptureWindowPlacement(nint hWnd)
    {
        // length must be set before GetWindowPlacement is called, as the Win32 API requires.
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (hWnd == 0 || !GetWindowPlacement(hWnd, ref placement))
        {
            return null;
        }
        // Copies every field into a managed snapshot that the caller can keep and later pass to
        // RestoreWindowPlacement.
        return new WindowPlacementSnapshot(placement.flags, placement.showCmd,
            placement.ptMinPosition.X, placement.ptMinPosition.Y, placement.ptMaxPosition.X, placement.ptMaxPosition.Y,
            placement.rcNormalPosition.Left, placement.rcNormalPosition.Top,
            placement.rcNormalPosition.Right, placement.rcNormalPosition.Bottom);
    }

    public static void RestoreWindowPlacement(nint hWnd, WindowPlacementSnapshot placement)
    {
        // Rebuilds the native struct field by field, the reverse of CaptureWindowPlacement. A 0
        // handle does nothing, and the result of SetWindowPlacement is not reported.
        var native = new WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<WINDOWPLACEMENT>(),
            flags = placement.Flags,
            showCmd = placement.ShowCommand,
            ptMinPosition = new Win32.POINT { X = placement.MinX, Y = placement.MinY },
            ptMaxPosition = new Win32.POINT { X = placement.MaxX, Y = placement.MaxY },
            rcNormalPosition = new RECT
            {
                Left = placement.NormalLeft,
                Top = placement.NormalTop,
                Right = placement.NormalRight,
                Bottom = placement.NormalBottom,
            },
        };
        if (hWnd != 0)
        {
            SetWindowPlacement(hWnd, ref native);
        }
    }

    public static void CloseWindow(nint hWnd)
    {
        if (hWnd != 0)
        {
            // Posts WM_CLOSE and returns without waiting, so the window may still prompt or
            // decline to close.
            PostMessageW(hWnd, WM_CLOSE, 0, 0);
        }
    }

    /// <summary>
    /// Like MaximizeWindow, a 0 handle is ignored and the result of ShowWindow is dropped.
    /// </summary>
    public static void MinimizeWindow(nint hWnd)
    {
        if (hWnd != 0)
        {
            ShowWindow(hWnd, SW_MINIMIZE);
        }
    }

    public static void MaximizeWindow(nint hWnd)
    {
        if (hWnd != 0)
        {
            ShowWindow(hWnd, SW_MAXIMIZE);
        }
    }

    /// <summary>Full path of a process's executable from a handle opened for limited query.</summary>
    internal static string ProcessImagePath(nint process)
    {
        // size goes in as the buffer length in characters and comes back as the count written,
        // without the terminator; a path too long for the buffer makes the call fail and gives "".
        var buffer = new char[1024];
        uint size = (uint)buffer.Length;
        return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : "";
    }

    /// <summary>Visible, titled, unowned top-level windows that are not tool windows, topmost first.</summary>
    private static List<AppWindow> AppWindows()
    {
        // The foreground process is read once, before the walk, so every window of that process is
        // flagged as foreground, not only the active window.
        nint foreground = Foreground();
        Win32.GetWindowThreadProcessId(foreground, out uint foregroundPid);
        // Executable paths cached per process for this walk only, so a process with many windows
        // is opened once.
        var paths = new Dictionary<uint, string>();
        var windows = new List<AppWindow>();
        EnumWindows((hWnd, _) =>
        {
            string title = AppWindowTitle(hWnd);
            if (title.Length > 0)
            {
                Win32.GetWindowThreadProcessId(hWnd, out uint pid);
                if (!paths.TryGetValue(pid, out string? path))
                {
                    paths[pid] = path = ExecutablePath(pid);
                }
                // The foreground != 0 test keeps any window from being flagged when no window is
                // in the foreground.
                windows.Add(new AppWindow(hWnd, pid, title, path, foreground != 0 && pid == foregroundPid));
            }
            // Returning true keeps EnumWindows going through all top-level windows.
            return true;
        }, 0);
        return windows;
    }

    /// <summary>The title of a window the taskbar would show, "" for any other window.</summary>
    private static string AppWindowTitle(nint hWnd)
    {
        // Rejects hidden windows, owned windows such as dialogs, tool windows, and windows DWM
        // reports as cloaked, such as those on another virtual desktop. A failed cloak query
        // counts as not cloaked.
        if (!IsWindowVisible(hWnd) || GetWindow(hWnd, GW_OWNER) != 0
            || (GetWindowLongW(hWnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0
            || (DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0))
        {
            return "";
        }
        int length = GetWindowTextLengthW(hWnd);
        // Untitled windows are rejected too.
        if (length <= 0)
        {
            return "";
        }
        // A capacity of length + 1 leaves room for the terminator; a title that grew meanwhile is
        // cut to fit.
        var title = new StringBuilder(length + 1);
        GetWindowTextW(hWnd, title, title.Capacity);
        return title.ToString();
    }

    private static string ExecutablePath(uint pid)
    {
        // PROCESS_QUERY_LIMITED_INFORMATION is the right QueryFullProcessImageNameW needs. A
        // process that cannot be opened gives "", and EnumerateApps then tells its windows apart
        // by handle.
        nint process = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0)
        {
            return "";
        }
        try
        {
            return ProcessImagePath(process);
        }
        finally
        {
            // The process handle is closed in finally, even when the query throws.
            Win32.CloseHandle(process);
        }
    }

    private static RECT? VisibleFrame(nint hWnd)
    {
        // DWMWA_EXTENDED_FRAME_BOUNDS leaves out the invisible resize borders. When DWM returns a
        // failing HRESULT, the full window rectangle is used instead, and the result is null only
        // if that fails too.
        if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frame, Marshal.SizeOf<RECT>()) == 0)
        {
            return frame;
        }
        return GetWindowRect(hWnd, out RECT rect) ? rect : null;
    }

    /// <summary>
    /// Field order and types follow the Win32 WINDOWPLACEMENT, so it marshals by value as is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPLACEMENT
    {
        public int length;
        public uint flags;
        public uint showCmd;
        public Win32.POINT ptMinPosition;
        public Win32.POINT ptMaxPosition;
        public RECT rcNormalPosition;
    }

    /// <summary>
    /// COM class of the shell's link object: new ShellLink() creates it, and its interfaces are
    /// reached by casting.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        /// <summary>
        /// GetPath is the first method of IShellLinkW after IUnknown's, so declaring only this slot
        /// is enough for the one call made.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, nint findData, uint flags);
    }

    /// <summary>
    /// EnumWindows calls this once per top-level window; returning false stops the walk.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hWnd, uint command);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(nint hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hWnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Two overloads of one entry point, one per result type; size must match the out value so DWM
    /// writes exactly that many bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out int value, int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, char[] buffer, ref uint size);
}
