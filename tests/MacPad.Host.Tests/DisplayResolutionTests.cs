/*
 * Drives DisplayResolutionController against an in-memory backend that records each driver call as
 * "kind WxH", returns queued result codes and can change its displays during a call. A change runs
 * in order: TryBeginChange checks the request, tests the mode and applies it temporarily, then
 * Confirm persists it or Revert restores the original, with only one change pending at a time.
 * Requests that can be judged from the display list are refused before any driver call.
 */
using MacPad.Host.Native;

namespace MacPad.Host.Tests;

public class DisplayResolutionTests
{
    /// <summary>
    /// A successful non-test apply updates the current mode only while DriverApplies is true, which
    /// fakes a driver that reports success but keeps the old mode.
    /// </summary>
    private sealed class FakeBackend : IDisplayResolutionBackend
    {
        public string? SessionRestriction;
        public bool Throws;
        public bool DriverApplies = true;
        public Action<DisplayResolutionApplyKind>? AfterApply;
        public readonly List<DisplayResolutionSnapshot> Displays = [];
        public readonly Queue<int> Results = new();
        public readonly List<string> Calls = [];

        public string? GetSessionRestriction() => SessionRestriction;

        /// <summary>
        /// Returns a copy, so later edits to Displays do not alter a list the controller already
        /// holds.
        /// </summary>
        public IReadOnlyList<DisplayResolutionSnapshot> Enumerate() =>
            Throws ? throw new IOException() : Displays.ToArray();

        public int Apply(string deviceName, DisplayResolutionMode mode, DisplayResolutionApplyKind kind)
        {
            Calls.Add($"{kind} {mode.Width}x{mode.Height}");
            // An empty queue means success; the Throw sentinel makes the call throw after it has
            // been recorded.
            var result = Results.TryDequeue(out var next) ? next : 0;
            if (result == Throw) throw new IOException();
            if (result == 0 && kind != DisplayResolutionApplyKind.Test && DriverApplies)
                Update(deviceName, display => display with { CurrentMode = mode });
            // Runs after the mode update, so a hook can move another display right after a test or
            // trial apply.
            AfterApply?.Invoke(kind);
            return result;
        }

        public void Update(string deviceName, Func<DisplayResolutionSnapshot, DisplayResolutionSnapshot> change)
        {
            var index = Displays.FindIndex(display => display.DeviceName == deviceName);
            Displays[index] = change(Displays[index]);
        }
    }

    private const int Throw = int.MinValue;
    private const string Primary = @"\\.\DISPLAY1";
    private const string Second = @"\\.\DISPLAY2";
    /// <summary>
    /// Expected refusal texts for remote and cloned displays, compared verbatim.
    /// </summary>
    private const string Remote = "远程桌面的虚拟屏幕由 RDP 客户端管理，不能在这里调整。";
    private const string Clone = "此屏幕处于复制显示模式，请先在 Windows 中切换为扩展显示。";
    private readonly FakeBackend _backend = new();
    private readonly DisplayResolutionController _controller;

    public DisplayResolutionTests()
    {
        _controller = new DisplayResolutionController(_backend);
        _backend.Displays.Add(Display(Primary, M(1920, 1080), M(1920, 1080), M(1280, 720), M(1024, 768)));
        // Second sits right of Primary at Left 1920; tests move it to fake a layout change.
        _backend.Displays.Add(Display(Second, M(2560, 1440), M(2560, 1440), M(1920, 1080)) with { Left = 1920 });
    }

    private static DisplayResolutionMode M(int width, int height, int hz = 60, int bpp = 32, int orientation = 0,
        uint flags = 0) => new(width, height, hz, bpp, orientation, flags);

    private static DisplayResolutionSnapshot Display(string device, DisplayResolutionMode current,
        params DisplayResolutionMode[] modes) =>
        new(device, "id" + device[^1], "Monitor", false, false, 0, 0, current, modes);

    /// <summary>
    /// Asserts the change started, using the controller's error as the failure message.
    /// </summary>
    private DisplayResolutionChange Begin(string device = Primary, int width = 1280, int height = 720)
    {
        Assert.True(_controller.TryBeginChange(device, width, height, out var change, out var error), error);
        return change!;
    }

    /// <summary>
    /// Asserts a refusal with no change object, then returns the refusal text.
    /// </summary>
    private string? Refusal(string device = Primary, int width = 1280, int height = 720)
    {
        Assert.False(_controller.TryBeginChange(device, width, height, out var change, out var error));
        Assert.Null(change);
        return error;
    }

    /// <summary>
    /// A session restriction is reported as given; an empty display list and a failing enumeration
    /// each get their own message, and no display is listed in any case.
    /// </summary>
    [Theory]
    [InlineData("locked", false, false, "locked")]
    [InlineData(null, true, false, "没有可调整的活动显示器。")]
    [InlineData(null, false, true, "无法读取显示器分辨率，请检查显示驱动后重试。")]
    public void The_menu_shows_why_no_display_can_be_listed(string? session, bool none, bool throws, string error)
    {
        _backend.SessionRestriction = session;
        _backend.Throws = throws;
        if (none) _backend.Displays.Clear();
        var catalog = _controller.EnumerateDisplays();
        Assert.Equal(error, catalog.Error);
        Assert.Empty(catalog.Displays);
    }

    [Fact]
    public void Each_size_is_offered_once_in_the_mode_closest_to_the_current_one_largest_first()
    {
        _backend.Displays.Clear();
        // Per size, the kept mode is the one nearest the current 1920x1080 at 60 Hz and 32 bpp: 60
        // Hz beats 75 Hz, 1600x900 with other flags beats 59 Hz, 59 Hz is nearest of 50, 72 and
        // 59, and at 1280x720 the 32 bpp 75 Hz mode beats the 64 bpp one.
        _backend.Displays.Add(Display(Primary, M(1920, 1080),
            M(1920, 1080, 75), M(1920, 1080), M(1280, 720, bpp: 64), M(1280, 720, 75),
            M(1600, 900, 59), M(1600, 900, flags: 2), M(1024, 768, 50), M(1024, 768, 72), M(1024, 768, 59),
            M(1280, 960), M(1600, 768), M(800, 600, bpp: 16), M(1080, 1920, orientation: 1), M(0, 0)));
        _backend.Displays.Add(Display(Second, M(1920, 1080)) with { IsRemote = true });
        _backend.Displays.Add(Display(@"\\.\DISPLAY3", M(1920, 1080)) with { IsClone = true });

        var catalog = _controller.EnumerateDisplays();

        Assert.Null(catalog.Error);
        // The 800x600 16 bpp, portrait 1080x1920 and 0x0 modes are absent, and sizes run from
        // largest down.
        Assert.Equal([M(1920, 1080), M(1600, 900, flags: 2), M(1600, 768), M(1280, 960), M(1280, 720, 75),
            M(1024, 768, 59)], catalog.Displays[0].Modes);
        // Remote and cloned displays are still listed, each with its reason.
        Assert.Equal([null, Remote, Clone], catalog.Displays.Select(display => display.RestrictionReason));
    }

    [Theory]
    [InlineData("locked", Primary, false, 1280, "locked")]
    [InlineData(null, @"\\.\DISPLAY9", false, 1280, "该显示器已断开或不可用，请重新打开分辨率菜单。")]
    [InlineData(null, Primary, true, 1280, Remote)]
    [InlineData(null, Primary, false, 1366, "显示器不支持此分辨率，请重新选择。")]
    [InlineData(null, Primary, false, 1920, "当前已经使用此分辨率。")]
    public void A_change_the_display_cannot_take_is_refused_before_the_driver_is_asked(
        string? session, string device, bool remote, int width, string error)
    {
        _backend.SessionRestriction = session;
        _backend.Update(Primary, display => display with { IsRemote = remote });
        // Height is width*9/16: 1280 gives 720, 1366 gives 768, a size Primary lacks, and 1920
        // gives 1080, its current mode.
        Assert.Equal(error, Refusal(device, width, width * 9 / 16));
        Assert.Empty(_backend.Calls);
    }

    [Theory]
    [InlineData(true, "Persist 1280x720", 1280)]
    [InlineData(false, "Temporary 1920x1080", 1920)]
    public void A_tested_trial_change_is_kept_or_reverted_and_only_one_is_pending_at_a_time(
        bool keep, string finalCall, int finalWidth)
    {
        // A lower-case device name still matches Primary.
        var change = Begin(@"\\.\display1");
        // Starting a change makes exactly two calls: a test of the mode, then a temporary switch.
        Assert.Equal(["Test 1280x720", "Temporary 1280x720"], _backend.Calls);
        // While this change is pending, a change on another display is refused.
        Assert.Equal("请先保持或恢复上一次分辨率调整。", Refusal(Second, 1920, 1080));

        Assert.True(keep ? _controller.Confirm(change, out var error) : _controller.Revert(change, out error), error);
        Assert.Equal(finalCall, _backend.Calls[^1]);
        Assert.Equal(finalWidth, _backend.Displays[0].CurrentMode.Width);

        // An ended change cannot be confirmed, yet reverting it again succeeds with no further
        // driver call.
        Assert.False(_controller.Confirm(change, out error));
        Assert.Equal("本次分辨率调整已经结束。", error);
        Assert.True(_controller.Revert(change, out _));
        Assert.Equal(3, _backend.Calls.Count);
        // Ending the change frees the controller for a new one.
        Begin(Second, 1920, 1080);
    }

    [Theory]
    [InlineData(1, 0, "此分辨率未通过系统测试：显示驱动要求重启电脑。")]
    [InlineData(-2, 0, "此分辨率未通过系统测试：显示器不支持该模式。")]
    [InlineData(-3, 0, "此分辨率未通过系统测试：Windows 无法保存此设置。")]
    [InlineData(-5, 0, "此分辨率未通过系统测试：显示参数被驱动拒绝。")]
    [InlineData(0, -1, "未能临时切换分辨率（系统返回 -1）。")]
    public void A_mode_the_driver_rejects_ends_the_change_with_the_reason(int test, int temporary, string error)
    {
        // The first code answers the test call, the second the temporary switch.
        _backend.Results.Enqueue(test);
        _backend.Results.Enqueue(temporary);
        Assert.Equal(error, Refusal());
        // A failed test stops before the switch; a failed switch reports its raw code. Either way
        // nothing stays pending, as the next Begin shows.
        Assert.Equal(test == 0 ? 2 : 1, _backend.Calls.Count);
        Begin();
    }

    [Theory]
    [InlineData("moved after test", "显示器状态已变化，请重新打开分辨率菜单。", 1)]
    [InlineData("driver kept mode", "显示驱动未按预期应用分辨率，已结束本次调整。", 2)]
    [InlineData("moved on trial", "显示驱动未按预期应用分辨率，已结束本次调整。", 3)]
    [InlineData("restore fails", "显示驱动未按预期应用分辨率。无法恢复原分辨率，请打开 Windows 显示设置检查（系统返回 -1）。", 3)]
    [InlineData("trial throws", "分辨率调整失败，已恢复原设置。", 2)]
    public void A_trial_that_does_not_go_as_tested_is_undone_and_ended(string scenario, string error, int calls)
    {
        void MoveSecond() => _backend.Update(Second, display => display with { Left = 1280 });
        // "moved after test" changes the layout between test and trial, so only the test call is
        // made; "moved on trial" changes it after the switch, so a third call restores the
        // original mode.
        _backend.AfterApply = scenario switch
        {
            "moved after test" => kind => { if (kind == DisplayResolutionApplyKind.Test) MoveSecond(); },
            "moved on trial" or "restore fails" => kind => { if (kind != DisplayResolutionApplyKind.Test) MoveSecond(); },
            _ => null
        };
        // With the driver keeping the old mode, the switch reports success but changes nothing,
        // and the change ends after two calls.
        _backend.DriverApplies = scenario != "driver kept mode";
        // "restore fails" lets test and trial succeed and fails the restoring call with -1; "trial
        // throws" makes the temporary switch throw, after which no further call is made.
        foreach (var result in scenario == "restore fails" ? [0, 0, -1] : scenario == "trial throws" ? new[] { 0, Throw } : [])
            _backend.Results.Enqueue(result);

        Assert.Equal(error, Refusal());
        Assert.Equal(calls, _backend.Calls.Count);

        (_backend.AfterApply, _backend.DriverApplies) = (null, true);
        // With the fake reset, a new change must start, proving none was left pending.
        Begin(Second, 1920, 1080);
    }

    [Theory]
    [InlineData(-3, 0, "无法保存分辨率；请恢复原设置：Windows 无法保存此设置。", "Temporary 1920x1080")]
    [InlineData(1, 0, "该分辨率需要重启，已恢复原设置；未保持此次调整。", "Persist 1920x1080")]
    [InlineData(1, -1, "该分辨率需要重启，且无法恢复保存的设置。请打开 Windows 显示设置检查。", "Temporary 1920x1080")]
    public void A_mode_that_cannot_be_saved_is_restored_at_once_or_left_for_revert(
        int persist, int restore, string error, string lastCallAfterRevert)
    {
        // Begin uses two default successes; the queued codes answer the next two driver calls.
        var change = Begin();
        _backend.Results.Enqueue(persist);
        _backend.Results.Enqueue(restore);

        // Code -3 leaves the trial for Revert to switch back; code 1 makes Confirm persist the
        // original mode at once, so Revert needs no call; if that restore fails with -1, Revert
        // switches back temporarily. Each case ends at 1920x1080.
        Assert.False(_controller.Confirm(change, out var message));
        Assert.Equal(error, message);
        Assert.True(_controller.Revert(change, out message), message);
        Assert.Equal(lastCallAfterRevert, _backend.Calls[^1]);
        Assert.Equal(M(1920, 1080), _backend.Displays[0].CurrentMode);
    }

    [Theory]
    [InlineData("other mode", "分辨率已被其他程序更改，MacPad 不会覆盖新设置。", false)]
    [InlineData("original mode", "分辨率已被其他程序更改，MacPad 不会覆盖新设置。", true)]
    [InlineData("unplugged", "原显示器已断开或发生变化，未修改其他显示器。", false)]
    public void A_display_changed_by_someone_else_is_neither_saved_nor_overwritten(
        string scenario, string error, bool reverted)
    {
        var change = Begin();
        // "original mode" fakes another program setting the display back, "other mode" setting a
        // third mode, and "unplugged" removes the display.
        var mode = scenario == "other mode" ? M(1024, 768) : M(1920, 1080);
        if (scenario == "unplugged") _backend.Displays.RemoveAt(0);
        else _backend.Update(Primary, display => display with { CurrentMode = mode });

        Assert.False(_controller.Confirm(change, out var message));
        Assert.Equal(error, message);
        // Revert succeeds without a message only when the display already shows the original mode;
        // otherwise it repeats the error and overwrites nothing.
        Assert.Equal(reverted, _controller.Revert(change, out message));
        Assert.Equal(reverted ? null : error, message);
        // Neither Confirm nor this Revert called the driver beyond Begin's two calls.
        Assert.Equal(2, _backend.Calls.Count);
        Assert.True(_controller.Revert(change, out _));
    }

    [Theory]
    [InlineData(true, "无法恢复原分辨率，请打开 Windows 显示设置检查：显示器不支持该模式。")]
    [InlineData(false, "显示驱动未恢复原分辨率，请打开 Windows 显示设置检查。")]
    public void A_revert_the_driver_does_not_carry_out_stays_pending_for_another_try(bool rejected, string error)
    {
        var change = Begin();
        // A rejected restore returns -2; otherwise the driver reports success but keeps the trial
        // mode.
        if (rejected) _backend.Results.Enqueue(-2);
        _backend.DriverApplies = rejected;

        // Both failures keep the change pending, so a later Revert with a working driver restores
        // 1920x1080.
        Assert.False(_controller.Revert(change, out var message));
        Assert.Equal(error, message);
        _backend.DriverApplies = true;
        Assert.True(_controller.Revert(change, out message), message);
        Assert.Equal(M(1920, 1080), _backend.Displays[0].CurrentMode);
    }
}
