/*
 * Validates and applies display resolution changes through an injected backend, keeping at most
 * one change pending until it is confirmed or reverted. Every public entry takes _gate and hands
 * off to a Core method, so enumeration, the test, temporary and persist applies, and the
 * pending-change field never interleave across threads. A change starts with TryBeginChange, which
 * tests the mode, applies it temporarily and checks the result. The caller then calls Confirm to
 * persist it or Revert to go back to the original mode. Failures come back as user-facing messages
 * in out parameters instead of exceptions.
 */
namespace MacPad.Host.Native;

/// <summary>
/// Immutable view of one display as read from the backend; StableIdentity, Left, Top and the remote
/// and clone flags feed the comparisons that detect whether the display set changed between two
/// reads.
/// </summary>
internal sealed record DisplayResolutionSnapshot(
    string DeviceName,
    string StableIdentity,
    string DisplayName,
    bool IsRemote,
    bool IsClone,
    int Left,
    int Top,
    DisplayResolutionMode CurrentMode,
    IReadOnlyList<DisplayResolutionMode> Modes);

internal sealed class DisplayResolutionController
{
    /// <summary>
    /// Backend Apply result codes; ResultMessage reports any other value by its raw number.
    /// </summary>
    private const int ChangeSuccessful = 0;
    private const int ChangeRestart = 1;
    private const int ChangeBadMode = -2;
    private const int ChangeNotUpdated = -3;
    private const int ChangeBadParameter = -5;

    /// <summary>
    /// _gate serialises every public operation; _pending holds the one change that is applied but
    /// neither confirmed nor reverted, and while it is non-null TryBeginChange refuses a new
    /// change.
    /// </summary>
    private readonly object _gate = new();
    private readonly IDisplayResolutionBackend _backend;
    private DisplayResolutionChange? _pending;

    /// <summary>
    /// The parameterless constructor uses the native backend; the internal overload lets another
    /// IDisplayResolutionBackend be supplied.
    /// </summary>
    public DisplayResolutionController() : this(new NativeDisplayResolutionBackend()) { }

    internal DisplayResolutionController(IDisplayResolutionBackend backend)
    {
        _backend = backend;
    }

    public DisplayResolutionCatalog EnumerateDisplays()
    {
        lock (_gate) return EnumerateDisplaysCore();
    }

    private DisplayResolutionCatalog EnumerateDisplaysCore()
    {
        try
        {
            // A session-wide restriction short-circuits enumeration, so the catalog then lists no
            // displays and carries only that message.
            var restriction = _backend.GetSessionRestriction();
            if (restriction != null)
                return new DisplayResolutionCatalog([], restriction);
            // Remote or cloned displays are still listed, and their restriction text travels with
            // them so the menu can explain why they cannot be changed.
            var displays = _backend.Enumerate()
                .Select(display => new DisplayResolutionDisplay(
                    display.DeviceName,
                    display.DisplayName,
                    display.CurrentMode,
                    SelectModes(display),
                    Restriction(display)))
                .ToArray();
            return new DisplayResolutionCatalog(displays, displays.Length == 0
                ? "没有可调整的活动显示器。" : null);
        }
        catch
        {
            // Any backend exception becomes an empty catalog with a generic message instead of
            // propagating.
            return new DisplayResolutionCatalog([],
                "无法读取显示器分辨率，请检查显示驱动后重试。");
        }
    }

    public bool TryBeginChange(
        string deviceName,
        int width,
        int height,
        out DisplayResolutionChange? pending,
        out string? error)
    {
        lock (_gate)
        {
            // If the core step failed after storing a candidate in _pending, for instance when its
            // own revert also failed, the candidate is marked completed and cleared so that a
            // change nobody can confirm does not block later attempts.
            var earlier = _pending;
            if (TryBeginChangeCore(deviceName, width, height, out pending, out error)) return true;
            if (_pending != earlier) Complete(_pending!);
            return false;
        }
    }

    private bool TryBeginChangeCore(
        string deviceName,
        int width,
        int height,
        out DisplayResolutionChange? pending,
        out string? error)
    {
        pending = null;
        error = null;
        // Only one change may be outstanding; the caller must Confirm or Revert it first.
        if (_pending != null) return Fail("请先保持或恢复上一次分辨率调整。", out error);
        try
        {
            var restriction = _backend.GetSessionRestriction();
            if (restriction != null) return Fail(restriction, out error);
            var before = _backend.Enumerate();
            var display = before.FirstOrDefault(item => SameDevice(item.DeviceName, deviceName));
            if (display == null) return Fail("该显示器已断开或不可用，请重新打开分辨率菜单。", out error);
            var displayRestriction = Restriction(display);
            if (displayRestriction != null) return Fail(displayRestriction, out error);
            // The size is looked up among the filtered modes from SelectModes, so refresh rate and
            // colour depth come from that selection, not from the caller.
            var mode = SelectModes(display).FirstOrDefault(mode => mode.Width == width && mode.Height == height);
            if (mode == null) return Fail("显示器不支持此分辨率，请重新选择。", out error);
            if (display.CurrentMode == mode) return Fail("当前已经使用此分辨率。", out error);
            // A test apply asks the backend to check the mode without switching the display; only
            // a successful test goes on.
            var test = _backend.Apply(display.DeviceName, mode, DisplayResolutionApplyKind.Test);
            if (test != ChangeSuccessful)
                return Fail(ResultMessage(test, "此分辨率未通过系统测试"), out error);
            // Restriction and topology are read again after the test, so a session switch or
            // display change during testing aborts before anything is applied.
            var afterTest = _backend.GetSessionRestriction();
            if (afterTest != null) return Fail(afterTest, out error);
            var beforeStable = _backend.Enumerate();
            if (!SameTopology(before, beforeStable))
                return Fail("显示器状态已变化，请重新打开分辨率菜单。", out error);
            var candidate = new DisplayResolutionChange(display, mode);
            // _pending is set before the temporary apply so that the exception handler and Revert
            // can find and undo the candidate if the apply throws or only partly succeeds.
            _pending = candidate;
            var temporary = _backend.Apply(display.DeviceName, mode, DisplayResolutionApplyKind.Temporary);
            if (temporary != ChangeSuccessful)
            {
                // Revert is entered again while _gate is already held, which the reentrant lock
                // allows; its failure text is appended to the apply error.
                var restored = Revert(candidate, out var restoreError);
                return Fail(ResultMessage(temporary, "未能临时切换分辨率") + (restored ? "" : restoreError), out error);
            }
            // After applying, the target must keep its StableIdentity and report exactly the
            // requested mode, and every other display must match its earlier snapshot; otherwise
            // the change is undone.
            var after = _backend.Enumerate();
            var actual = after.FirstOrDefault(item => SameDevice(item.DeviceName, display.DeviceName));
            if (actual == null || actual.StableIdentity != display.StableIdentity ||
                actual.CurrentMode != mode || !OtherDisplaysUnchanged(before, after, display.DeviceName))
            {
                return Fail(Revert(candidate, out var restoreError)
                    ? "显示驱动未按预期应用分辨率，已结束本次调整。"
                    : "显示驱动未按预期应用分辨率。" + restoreError, out error);
            }
            pending = candidate;
            return true;
        }
        catch
        {
            // An exception after _pending was set triggers a revert; before that point nothing was
            // applied, so only a generic message is returned.
            var candidate = _pending;
            if (candidate != null)
                return Fail(Revert(candidate, out var restoreError)
                    ? "分辨率调整失败，已恢复原设置。" : "分辨率调整失败。" + restoreError, out error);
            return Fail("分辨率调整失败，请检查显示驱动后重试。", out error);
        }
    }

    public bool Confirm(DisplayResolutionChange change, out string? error)
    {
        lock (_gate) return ConfirmCore(change, out error);
    }

    private bool ConfirmCore(DisplayResolutionChange change, out string? error)
    {
        error = null;
        // The change must be the current pending instance by reference and not yet completed; a
        // stale or finished change is refused.
        if (!ReferenceEquals(_pending, change) || change.Completed)
            return Fail("本次分辨率调整已经结束。", out error);
        try
        {
            if (!ValidatePending(change, out var actual, out error))
                return false;
            // Persist saves the applied mode as the stored setting; the change completes only when
            // this succeeds.
            var result = _backend.Apply(change.DeviceName, change.AppliedMode, DisplayResolutionApplyKind.Persist);
            if (result != ChangeSuccessful)
            {
                // When the backend answers that a restart is needed, the original mode is
                // persisted back after checking again. The change completes only if that restore
                // succeeds, and the call still fails because the new mode was not kept.
                if (result == ChangeRestart &&
                    ValidatePending(change, out actual, out _))
                {
                    var restore = _backend.Apply(change.DeviceName, change.OriginalMode, DisplayResolutionApplyKind.Persist);
                    if (restore == ChangeSuccessful) Complete(change);
                    return Fail(restore == ChangeSuccessful
                        ? "该分辨率需要重启，已恢复原设置；未保持此次调整。"
                        : "该分辨率需要重启，且无法恢复保存的设置。请打开 Windows 显示设置检查。",
                        out error);
                }
                // For other results the change stays pending, so the caller can still Revert it.
                return Fail(ResultMessage(result, "无法保存分辨率；请恢复原设置"), out error);
            }
            Complete(change);
            return true;
        }
        catch
        {
            return Fail("无法保存分辨率；请恢复原设置。", out error);
        }
    }

    public bool Revert(DisplayResolutionChange change, out string? error)
    {
        lock (_gate) return RevertCore(change, out error);
    }

    private bool RevertCore(DisplayResolutionChange change, out string? error)
    {
        error = null;
        // Reverting a change that is already completed succeeds without doing anything, so
        // repeated reverts are harmless.
        if (change.Completed) return true;
        if (!ReferenceEquals(_pending, change))
            return Fail("不是当前待确认的分辨率调整。", out error);
        try
        {
            // allowOriginal accepts a display that is already back at its original mode; if the
            // check fails for any other reason, such as another program changing the mode,
            // tracking is dropped without touching the display.
            if (!ValidatePending(change, out var actual, out error, allowOriginal: true))
            {
                Complete(change);
                return false;
            }
            // Nothing needs applying when the display already shows the original mode.
            if (actual.CurrentMode == change.OriginalMode)
            {
                Complete(change);
                return true;
            }
            // The original mode is restored with a temporary apply and then confirmed by
            // enumerating again; on failure the change stays pending so Revert can be retried.
            var result = _backend.Apply(change.DeviceName, change.OriginalMode, DisplayResolutionApplyKind.Temporary);
            if (result != ChangeSuccessful)
                return Fail(ResultMessage(result, "无法恢复原分辨率，请打开 Windows 显示设置检查"), out error);
            var restored = _backend.Enumerate().FirstOrDefault(item => SameDevice(item.DeviceName, change.DeviceName));
            if (restored == null || restored.StableIdentity != change.Original.StableIdentity ||
                restored.CurrentMode != change.OriginalMode)
                return Fail("显示驱动未恢复原分辨率，请打开 Windows 显示设置检查。", out error);
            Complete(change);
            return true;
        }
        catch
        {
            return Fail("无法恢复原分辨率，请打开 Windows 显示设置检查。", out error);
        }
    }

    /// <summary>
    /// Shared check for Confirm and Revert: the session is unrestricted, the same display by
    /// StableIdentity still exists and is neither remote nor cloned, and its current mode is still
    /// the applied one, or the original one when allowOriginal is set.
    /// </summary>
    private bool ValidatePending(
        DisplayResolutionChange change,
        out DisplayResolutionSnapshot actual,
        out string? error,
        bool allowOriginal = false)
    {
        actual = null!;
        error = _backend.GetSessionRestriction();
        if (error != null) return false;
        // actual is left null only when the check fails, so callers read it only after a true
        // result.
        actual = _backend.Enumerate().FirstOrDefault(item => SameDevice(item.DeviceName, change.DeviceName))!;
        if (actual == null || actual.StableIdentity != change.Original.StableIdentity)
            return Fail("原显示器已断开或发生变化，未修改其他显示器。", out error);
        var restriction = Restriction(actual);
        if (restriction != null) return Fail(restriction, out error);
        if (actual.CurrentMode != change.AppliedMode &&
            (!allowOriginal || actual.CurrentMode != change.OriginalMode))
            return Fail("分辨率已被其他程序更改，MacPad 不会覆盖新设置。", out error);
        return true;
    }

    /// <summary>
    /// Marks a change finished and frees the pending slot only if it holds this change, so
    /// completing a stale change never clears a newer one.
    /// </summary>
    private void Complete(DisplayResolutionChange change)
    {
        change.Completed = true;
        if (ReferenceEquals(_pending, change)) _pending = null;
    }

    /// <summary>
    /// Keeps one mode per resolution. The current mode is appended so it can be chosen even when
    /// missing from the list. Modes with a non-positive size, under 32 bits per pixel or with
    /// another orientation are dropped. Within each size the current mode wins, then modes matching
    /// its depth, refresh rate and flags, then the nearest refresh rate. For example, with a 144 Hz
    /// current mode, a 1920x1080 group holding 60 Hz and 144 Hz keeps 144 Hz. The result is sorted
    /// by pixel area, then width, both descending.
    /// </summary>
    private static IReadOnlyList<DisplayResolutionMode> SelectModes(DisplayResolutionSnapshot display)
    {
        var current = display.CurrentMode;
        return display.Modes.Append(current)
            .Where(mode => mode.Width > 0 && mode.Height > 0 &&
                           mode.BitsPerPixel >= 32 && mode.Orientation == current.Orientation)
            .GroupBy(mode => (mode.Width, mode.Height))
            .Select(group => group.OrderBy(mode => mode != current ? 1 : 0)
                .ThenBy(mode => mode.BitsPerPixel != current.BitsPerPixel ? 1 : 0)
                .ThenBy(mode => mode.Frequency != current.Frequency ? 1 : 0)
                .ThenBy(mode => mode.DisplayFlags != current.DisplayFlags ? 1 : 0)
                .ThenBy(mode => Math.Abs((long)mode.Frequency - current.Frequency)).First())
            .OrderByDescending(mode => (long)mode.Width * mode.Height)
            .ThenByDescending(mode => mode.Width)
            .ToArray();
    }

    private static string? Restriction(DisplayResolutionSnapshot display)
    {
        if (display.IsRemote) return "远程桌面的虚拟屏幕由 RDP 客户端管理，不能在这里调整。";
        return display.IsClone ? "此屏幕处于复制显示模式，请先在 Windows 中切换为扩展显示。" : null;
    }

    private static bool SameDevice(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires equal counts and, for each left entry, some right entry with the same device name,
    /// identity, mode, position and flags.
    /// </summary>
    private static bool SameTopology(
        IReadOnlyList<DisplayResolutionSnapshot> left,
        IReadOnlyList<DisplayResolutionSnapshot> right) =>
        left.Count == right.Count && left.All(before => right.Any(after =>
            SameDevice(before.DeviceName, after.DeviceName) &&
            before.StableIdentity == after.StableIdentity &&
            before.CurrentMode == after.CurrentMode &&
            before.Left == after.Left && before.Top == after.Top &&
            before.IsRemote == after.IsRemote && before.IsClone == after.IsClone));

    /// <summary>
    /// Applies the same comparison with the target display removed from both lists, so only the
    /// other displays must stay as they were.
    /// </summary>
    private static bool OtherDisplaysUnchanged(
        IReadOnlyList<DisplayResolutionSnapshot> before,
        IReadOnlyList<DisplayResolutionSnapshot> after,
        string target) =>
        SameTopology(before.Where(item => !SameDevice(item.DeviceName, target)).ToArray(),
            after.Where(item => !SameDevice(item.DeviceName, target)).ToArray());

    private static bool Fail(string message, out string? error)
    {
        error = message;
        return false;
    }

    /// <summary>
    /// Adds a suffix for the backend result code to the given prefix; unknown codes are shown as
    /// their number.
    /// </summary>
    private static string ResultMessage(int result, string prefix)
    {
        var detail = result switch
        {
            ChangeRestart => "：显示驱动要求重启电脑。",
            ChangeBadMode => "：显示器不支持该模式。",
            ChangeNotUpdated => "：Windows 无法保存此设置。",
            ChangeBadParameter => "：显示参数被驱动拒绝。",
            _ => $"（系统返回 {result}）。"
        };
        return prefix + detail;
    }
}
