using Microsoft.Win32;

namespace MacPad.Host.Native;

/// <summary>
/// One observed window. `Handle` is the HWND as an opaque nint; the other values are a
/// snapshot taken when the window was observed.
/// </summary>
public sealed record AppWindow(nint Handle, uint Pid, string Title, string ExePath, bool Foreground);
