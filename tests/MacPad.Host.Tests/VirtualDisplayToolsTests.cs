/*
 * Tests VirtualDisplayTools.EnableExtendedDesktop against a scripted fake environment that replays
 * display topologies, records switch launches and advances a virtual clock on each delay. The
 * checks cover three things: which session or enumeration states stop the switch before it starts,
 * how a failed DisplaySwitch launch is reported, and which topology changes count as an extended
 * desktop. A final test covers how polling is cut at the timeout.
 */
using MacPad.Core.Windows;
using MacPad.Host.Native;

namespace MacPad.Host.Tests;

public class VirtualDisplayToolsTests
{
    /// <summary>Topologies are read in turn, "|"-separated, the last one repeating; "!" fails the read.</summary>
    private sealed class FakeEnvironment(string topologies) : IVirtualDisplayEnvironment
    {
        /// <summary>
        /// Read index i takes entry min(i, count-1), so "P|!|P" gives P, then a failure, then P for
        /// every later read.
        /// </summary>
        private readonly string[] _topologies = topologies.Split('|');

        public bool IsWindows { get; init; } = true;
        /// <summary>
        /// Time moves only through Delay, so no test really sleeps and the polled waits can be
        /// checked exactly.
        /// </summary>
        public long TickCountMilliseconds { get; private set; } = 5_000;
        /// <summary>
        /// The default session is local and on the console, and it is not remote, so the switch is
        /// allowed unless a test overrides this.
        /// </summary>
        public WindowsSessionSnapshot Session { get; init; } = new(1, 1, "Console", false, true, "test");
        /// <summary>
        /// The default invocation is started, has not exited and has no exit code, which the tests
        /// treat as a launch that was accepted.
        /// </summary>
        public DisplaySwitchInvocation Invocation { get; init; } = new(true, false, null, false, null);
        public int Enumerations { get; private set; }
        public int SwitchCalls { get; private set; }
        public List<int> Delays { get; } = [];

        public WindowsSessionSnapshot QueryCurrentSession() => Session;

        public IReadOnlyList<ActiveDisplaySnapshot> EnumerateActiveDisplays()
        {
            var topology = _topologies[Math.Min(Enumerations++, _topologies.Length - 1)];
            return topology == "!" ? throw new InvalidOperationException("驱动忙") : Displays(topology);
        }

        public DisplaySwitchInvocation StartDisplaySwitchExtend()
        {
            SwitchCalls++;
            return Invocation;
        }

        public void Delay(int milliseconds)
        {
            Delays.Add(milliseconds);
            TickCountMilliseconds += milliseconds;
        }
    }

    private static ActiveDisplaySnapshot[] Displays(string codes) => codes.Split(',',
        StringSplitOptions.RemoveEmptyEntries).Select(code => code switch
    {
        "P" => new ActiveDisplaySnapshot(@"\\.\DISPLAY1", "Dell", "id-p", 1920, 1080, false, false, false),
        "Q" => new ActiveDisplaySnapshot(@"\\.\DISPLAY2", "LG", "id-q", 2560, 1440, false, false, false),
        "V" => new ActiveDisplaySnapshot(@"\\.\DISPLAY3", "MacPad Virtual", "id-v", 2732, 2048, true, true, false),
        _ => new ActiveDisplaySnapshot(@"\\.\DISPLAY4", "", "id-r", 1280, 800, true, true, true)
    }).ToArray();

    [Theory]
    [InlineData(false, false, true, "P", "NotWindows")]
    [InlineData(true, true, true, "P", "RemoteSession")]
    [InlineData(true, false, false, "P", "NotConsoleSession")]
    [InlineData(true, false, true, "!", "DisplayEnumerationFailed")]
    public void DisplaySwitch_is_not_run_outside_a_local_console_session_or_without_a_topology(
        bool windows, bool remote, bool console, string topology, string status)
    {
        var environment = new FakeEnvironment(topology)
        {
            IsWindows = windows,
            Session = new(2, 1, "RDP-Tcp#0", remote, console, "test")
        };
        var result = VirtualDisplayTools.EnableExtendedDesktop(environment);
        Assert.Equal((false, status), (result.Success, result.Status.ToString()));
        // Every refusal here must happen before DisplaySwitch is launched.
        Assert.Equal(0, environment.SwitchCalls);
    }

    [Theory]
    [InlineData(false, false, null, true, null, "DisplaySwitchMissing", "系统中未找到 DisplaySwitch.exe。")]
    [InlineData(false, false, null, false, "拒绝访问。", "DisplaySwitchStartFailed", "Windows 无法启动 DisplaySwitch.exe：拒绝访问。")]
    [InlineData(true, true, 2, false, null, "DisplaySwitchRejected", "DisplaySwitch.exe /extend 退出码为 2，Windows 未接受扩展桌面请求。")]
    public void A_DisplaySwitch_that_is_missing_fails_to_start_or_refuses_ends_without_waiting(
        bool started, bool exited, int? exitCode, bool missing, string? error, string status, string detail)
    {
        var environment = new FakeEnvironment("P") { Invocation = new(started, exited, exitCode, missing, error) };
        var result = VirtualDisplayTools.EnableExtendedDesktop(environment);
        Assert.Equal((false, status, detail), (result.Success, result.Status.ToString(), result.Detail));
        // A single enumeration means only the before-read ran, with no polling after the launch
        // failed; the exit code is passed through unchanged.
        Assert.Equal((1, exitCode), (environment.Enumerations, result.DisplaySwitchExitCode));
    }

    [Theory]
    [InlineData("P,V", "P,V", "AlreadyActive", 0)]
    [InlineData("P", "P,V", "EnabledByNewVirtualDisplay", 500)]
    [InlineData("P", "P,Q", "EnabledBySecondDisplay", 500)]
    [InlineData("P,R", "P,Q,R", "EnabledBySecondDisplay", 500)]
    [InlineData("P,Q", "P,Q", "TopologyDidNotChange", 12_000)]
    [InlineData("P", "P,R", "TopologyDidNotChange", 12_000)]
    public void The_desktop_counts_as_extended_once_a_local_macpad_virtual_display_or_a_second_local_display_is_on(
        string before, string after, string status, int waited)
    {
        // The first read sees the before topology, the next one still sees it, and the third read
        // onward sees the after topology.
        var environment = new FakeEnvironment($"{before}|{before}|{after}");
        var result = VirtualDisplayTools.EnableExtendedDesktop(environment);
        // The 12 000 ms rows are the cases with no change, where polling runs to the default
        // timeout, so success is expected exactly when the total wait stays below that.
        Assert.Equal((waited < 12_000, status), (result.Success, result.Status.ToString()));
        Assert.Equal(Displays(after), result.After);
        // AlreadyActive waits 0; a topology that changes on the first poll waits one 500 ms step.
        Assert.Equal(waited, environment.Delays.Sum());
    }

    [Theory]
    [InlineData(0, "", "当前采样尚未检测到", true)]
    [InlineData(1_200, "500,500,200", "在约 1.2 秒内没有检测到", false)]
    public void Polling_stops_at_the_timeout_and_tells_the_last_read_error_if_it_still_stands(
        int timeout, string delays, string window, bool lastReadFailed)
    {
        var environment = new FakeEnvironment("P|!|P");
        // With 1 200 ms the steps are 500, 500 and a cut-off 200. With 0 the single read after the
        // launch hits "!", so that error is still the last one and is appended.
        var result = VirtualDisplayTools.EnableExtendedDesktop(environment, timeout);
        Assert.Equal(ExtendedDesktopEnableStatus.TopologyDidNotChange, result.Status);
        Assert.Equal(delays, string.Join(",", environment.Delays));
        Assert.Contains(window, result.Detail);
        Assert.Equal(lastReadFailed, result.Detail.EndsWith(" 最后一次枚举错误：驱动忙。"));
    }
}
