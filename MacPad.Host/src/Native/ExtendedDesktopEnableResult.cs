/*
 * Reports one extend attempt: success, status, message, session, display lists before and after,
 * and the DisplaySwitch exit code.
 */
using MacPad.Core.Windows;

namespace MacPad.Host.Native;

internal sealed record class ExtendedDesktopEnableResult(
    bool Success,
    ExtendedDesktopEnableStatus Status,
    string Detail,
    WindowsSessionSnapshot Session,
    IReadOnlyList<ActiveDisplaySnapshot> Before,
    IReadOnlyList<ActiveDisplaySnapshot> After,
    int? DisplaySwitchExitCode);
