/*
 * Switches Windows to an extended desktop by running DisplaySwitch.exe /extend, then checks
 * active-display snapshots to confirm the topology actually changed. The public entry points all
 * end up in the EnableExtendedDesktop overload that takes an environment. That overload checks the
 * platform and session and samples the displays. It stops early if a preferred virtual display is
 * already active. Otherwise it starts DisplaySwitch and polls until TryConfirmExtendedTopology
 * succeeds or the timeout passes. Each outcome comes back as an ExtendedDesktopEnableResult with a
 * status and a readable detail built by the private suffix and summary helpers.
 */
using System.Diagnostics;
using System.Linq;
using MacPad.Core.Windows;

namespace MacPad.Host.Native;

internal static class VirtualDisplayTools
{
    /// <summary>
    /// Polling step and total wait for the topology to change after DisplaySwitch starts; the
    /// default allows about 24 waits of 500 ms.
    /// </summary>
    internal const int TopologyPollIntervalMilliseconds = 500;
    internal const int TopologyTimeoutMilliseconds = 12_000;
    public const string SignedDriverProjectUrl = "https://github.com/VirtualDrivers/Virtual-Display-Driver/releases/latest";

    /// <summary>
    /// Blocking wrapper that runs the full polled attempt, up to the 12 s timeout, and reduces the
    /// result to a flag plus a message.
    /// </summary>
    public static bool TryEnableExtendedDesktop(out string detail)
    {
        var result = EnableExtendedDesktop();
        detail = result.Detail;
        return result.Success;
    }

    public static ExtendedDesktopEnableResult EnableExtendedDesktop()
    {
        return EnableExtendedDesktop(new WindowsVirtualDisplayEnvironment(), TopologyTimeoutMilliseconds);
    }

    /// <summary>
    /// GUI 顶层调用入口：在当前线程上调用 DisplaySwitch.exe，只采样一次拓扑，不等待拓扑变化。
    /// </summary>
    public static ExtendedDesktopEnableResult BeginExtendedDesktop()
    {
        // With a zero timeout the polling loop enumerates once, sees elapsed >= 0 and exits, so a
        // change that is not yet visible is reported as TopologyDidNotChange.
        return EnableExtendedDesktop(new WindowsVirtualDisplayEnvironment(), topologyTimeoutMilliseconds: 0);
    }

    public static VirtualDisplayState InspectCurrentState()
    {
        var environment = new WindowsVirtualDisplayEnvironment();
        // The session query sits outside the try, so only enumeration failures become an error
        // message, and the display list is then empty.
        var session = environment.QueryCurrentSession();
        try
        {
            return new VirtualDisplayState(session, environment.EnumerateActiveDisplays(), null);
        }
        catch (Exception exception)
        {
            return new VirtualDisplayState(session, Array.Empty<ActiveDisplaySnapshot>(), "枚举活动显示器失败：" + exception.Message);
        }
    }

    /// <summary>
    /// All platform access, including the clock and the delay, goes through the environment. The
    /// guards run in order: non-Windows, remote session, non-console session, then enumeration
    /// failure. Each returns before DisplaySwitch is started.
    /// </summary>
    internal static ExtendedDesktopEnableResult EnableExtendedDesktop(IVirtualDisplayEnvironment environment, int topologyTimeoutMilliseconds = TopologyTimeoutMilliseconds)
    {
        var session = environment.QueryCurrentSession();
        var empty = Array.Empty<ActiveDisplaySnapshot>();

        if (!environment.IsWindows)
        {
            return Failure(
                ExtendedDesktopEnableStatus.NotWindows,
                "当前系统不是 Windows，无法调用 DisplaySwitch.exe。",
                session,
                empty,
                empty);
        }

        if (session.IsRemote)
        {
            return Failure(
                ExtendedDesktopEnableStatus.RemoteSession,
                "当前进程运行在远程桌面（RDP）会话中，为避免切换远程显示拓扑，未调用 DisplaySwitch.exe。请先将会话切换到本机控制台后重试。" + SessionSuffix(session),
                session,
                empty,
                empty);
        }

        if (session.IsConsoleSession == false)
        {
            return Failure(
                ExtendedDesktopEnableStatus.NotConsoleSession,
                "当前进程不在活动的本机控制台会话中，为避免切换其他用户或断开会话的显示拓扑，未调用 DisplaySwitch.exe。" + SessionSuffix(session),
                session,
                empty,
                empty);
        }

        IReadOnlyList<ActiveDisplaySnapshot> before;
        try
        {
            before = environment.EnumerateActiveDisplays();
        }
        catch (Exception exception)
        {
            return Failure(
                ExtendedDesktopEnableStatus.DisplayEnumerationFailed,
                "调用 DisplaySwitch.exe 前无法枚举活动显示器：" + exception.Message,
                session,
                empty,
                empty);
        }

        // A non-remote preferred virtual display that is already active counts as success without
        // running DisplaySwitch; before is returned as both lists and the exit code is null.
        var activeVirtual = before.FirstOrDefault(display => !display.IsRemote && display.IsPreferredVirtual);
        if (activeVirtual is not null)
        {
            return new ExtendedDesktopEnableResult(
                true,
                ExtendedDesktopEnableStatus.AlreadyActive,
                $"MacPad 使用的虚拟显示器“{DisplayLabel(activeVirtual)}”已经处于活动状态，" + $"无需再次切换。{TopologySuffix(before)}",
                session,
                before,
                before,
                null);
        }

        var invocation = environment.StartDisplaySwitchExtend();
        if (!invocation.Started)
        {
            // A failed start is split by ExecutableMissing; the message falls back to a generic
            // text when Error is null.
            var status = invocation.ExecutableMissing
                ? ExtendedDesktopEnableStatus.DisplaySwitchMissing
                : ExtendedDesktopEnableStatus.DisplaySwitchStartFailed;
            var detail = invocation.ExecutableMissing
                ? "系统中未找到 DisplaySwitch.exe。"
                : "Windows 无法启动 DisplaySwitch.exe：" + (invocation.Error ?? "未知错误");
            return Failure(status, detail, session, before, before);
        }

        // Only a known nonzero exit code counts as a rejection; a process that has not exited, or
        // exited with 0 or no code, goes on to polling.
        if (invocation.Exited && invocation.ExitCode is int exitCode && exitCode != 0)
        {
            return Failure(
                ExtendedDesktopEnableStatus.DisplaySwitchRejected,
                $"DisplaySwitch.exe /extend 退出码为 {invocation.ExitCode}，Windows 未接受扩展桌面请求。",
                session,
                before,
                before,
                invocation.ExitCode);
        }

        var startedAt = environment.TickCountMilliseconds;
        // after starts as before so the failure report still has a list if every poll throws.
        // lastError holds only the latest poll's exception, because a successful enumeration
        // resets it.
        var after = before;
        string? lastError = null;
        while (true)
        {
            try
            {
                after = environment.EnumerateActiveDisplays();
                lastError = null;
                if (TryConfirmExtendedTopology(before, after, out var confirmedStatus, out var reason))
                {
                    return new ExtendedDesktopEnableResult(
                        true,
                        confirmedStatus,
                        reason + TopologyTransitionSuffix(before, after),
                        session,
                        before,
                        after,
                        invocation.ExitCode);
                }
            }
            catch (Exception exception)
            {
                lastError = exception.Message;
            }

            // Clamped at zero so a backward clock step cannot give a negative elapsed time. The
            // check comes after the enumeration, so at least one sample is taken even with a zero
            // timeout.
            var elapsed = Math.Max(0L, environment.TickCountMilliseconds - startedAt);
            if (elapsed >= topologyTimeoutMilliseconds)
            {
                break;
            }

            // The last sleep is cut to the time left: with a 12000 ms timeout and 11800 ms
            // elapsed, it waits 200 ms instead of 500.
            environment.Delay((int)Math.Min(TopologyPollIntervalMilliseconds, topologyTimeoutMilliseconds - elapsed));
        }

        var errorSuffix = lastError is null ? "" : " 最后一次枚举错误：" + lastError + "。";
        // The message wording depends on the timeout; 12000 ms formats as 12 seconds through the
        // 0.# pattern.
        var window = topologyTimeoutMilliseconds <= 0
            ? "当前采样尚未"
            : $"在约 {topologyTimeoutMilliseconds / 1000d:0.#} 秒内没有";
        return Failure(
            ExtendedDesktopEnableStatus.TopologyDidNotChange,
            $"Windows 已执行 DisplaySwitch.exe /extend，但{window}检测到新增的非远程虚拟显示器，" + $"也没有检测到第二个非远程活动显示器。{TopologyTransitionSuffix(before, after)}" + errorSuffix,
            session,
            before,
            after,
            invocation.ExitCode);
    }

    internal static bool TryConfirmExtendedTopology(
        IReadOnlyList<ActiveDisplaySnapshot> before,
        IReadOnlyList<ActiveDisplaySnapshot> after,
        out ExtendedDesktopEnableStatus status,
        out string reason)
    {
        // Identities are compared case-insensitively, so a display whose identity differs only in
        // letter case is not treated as new.
        var previousIdentities = new HashSet<string>(before.Select(display => display.Identity), StringComparer.OrdinalIgnoreCase);
        var newVirtual = after.FirstOrDefault(display =>
            !display.IsRemote && display.IsPreferredVirtual && !previousIdentities.Contains(display.Identity));
        if (newVirtual is not null)
        {
            status = ExtendedDesktopEnableStatus.EnabledByNewVirtualDisplay;
            reason = "已检测到新增的非远程虚拟显示器“" + DisplayLabel(newVirtual) + "”，扩展桌面已启用。";
            return true;
        }

        // Fallback rule: success when the non-remote count goes from below two to two or more,
        // e.g. 1 to 2. If two non-remote displays were already active, only a new preferred
        // virtual display can confirm.
        if (UsableDisplayCount(before) < 2 && UsableDisplayCount(after) >= 2)
        {
            status = ExtendedDesktopEnableStatus.EnabledBySecondDisplay;
            reason = "已检测到第二个非远程活动显示器，扩展桌面已启用。";
            return true;
        }

        status = ExtendedDesktopEnableStatus.TopologyDidNotChange;
        reason = "显示拓扑尚未满足扩展桌面条件。";
        return false;
    }

    public static bool TryOpenSignedDriverPage(out string detail)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler; any failure is
            // caught and returned as detail instead of thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = SignedDriverProjectUrl,
                UseShellExecute = true
            });
            detail = "已打开签名虚拟显示驱动的下载页面。";
            return true;
        }
        catch (Exception exception)
        {
            detail = "无法打开签名虚拟显示驱动页面：" + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Failures default to a null exit code; only the rejection path and the post-launch timeout
    /// path pass DisplaySwitch's code.
    /// </summary>
    private static ExtendedDesktopEnableResult Failure(
        ExtendedDesktopEnableStatus status,
        string detail,
        WindowsSessionSnapshot session,
        IReadOnlyList<ActiveDisplaySnapshot> before,
        IReadOnlyList<ActiveDisplaySnapshot> after,
        int? exitCode = null)
    {
        return new ExtendedDesktopEnableResult(false, status, detail, session, before, after, exitCode);
    }

    private static int UsableDisplayCount(IReadOnlyList<ActiveDisplaySnapshot> displays)
    {
        // Remote displays are left out of the second-display count.
        return displays.Count(display => !display.IsRemote);
    }

    private static string SessionSuffix(WindowsSessionSnapshot session)
    {
        // uint.MaxValue is shown as unknown rather than as a session number.
        var console = session.ActiveConsoleSessionId == uint.MaxValue ? "未知" : session.ActiveConsoleSessionId.ToString();
        return $" 会话名={session.SessionName}，当前会话={session.CurrentSessionId}，" + $"活动控制台={console}；{session.DetectionDetail}";
    }

    private static string TopologyTransitionSuffix(IReadOnlyList<ActiveDisplaySnapshot> before, IReadOnlyList<ActiveDisplaySnapshot> after)
    {
        return $" 切换前：{TopologySummary(before)}；切换后：{TopologySummary(after)}。";
    }

    private static string TopologySuffix(IReadOnlyList<ActiveDisplaySnapshot> displays)
    {
        return " 当前拓扑：" + TopologySummary(displays) + "。";
    }

    private static string TopologySummary(IReadOnlyList<ActiveDisplaySnapshot> displays)
    {
        if (displays.Count == 0)
        {
            return "0 个活动显示器";
        }

        // Each display renders as label[WxH] followed by its virtual, preferred and remote flags,
        // and the entries are joined with a full-width comma.
        return string.Join("，", displays.Select(display =>
            $"{DisplayLabel(display)}[{display.Width}x{display.Height}{(display.IsVirtual ? ",虚拟" : "")}{(display.IsPreferredVirtual ? ",MacPad首选" : "")}{(display.IsRemote ? ",远程" : "")}]"));
    }

    private static string DisplayLabel(ActiveDisplaySnapshot display)
    {
        // Falls back to the device name when the friendly name is null, empty or whitespace.
        return !string.IsNullOrWhiteSpace(display.FriendlyName) ? display.FriendlyName : display.DeviceName;
    }
}
