namespace MacPad.Host.Session;

internal static class CapturePowerPolicy
{
    internal const long UserActivityIdleThresholdMs = 20_000;
    internal const int UserActivityRenewIntervalMs = 20_000;

    internal static PowerExecutionState RequestedState(
        bool onAcPower, bool captureActive, SleepPreventionMode mode)
    {
        var state = PowerExecutionState.Continuous;
        // Any mode other than the system default, and any active capture, holds SYSTEM_REQUIRED;
        // prevent-lock and active capture also hold DISPLAY_REQUIRED, on every power source.
        if (mode != SleepPreventionMode.SystemDefault || captureActive)
            state |= PowerExecutionState.SystemRequired;
        if (mode == SleepPreventionMode.PreventLock || captureActive)
            state |= PowerExecutionState.DisplayRequired;
        return state;
    }

    // Only prevent-lock, only with no local input for 20 s, never on the
    // secure desktop, never on a remote (RDP) session.
    internal static bool ShouldRenewUserActivity(
        SleepPreventionMode mode, bool secureDesktopActive, bool remoteSession, long idleMs) =>
        mode == SleepPreventionMode.PreventLock &&
        !secureDesktopActive &&
        !remoteSession &&
        idleMs >= UserActivityIdleThresholdMs;

    // A missing or unknown value falls back to the legacy boolean setting.
    internal static SleepPreventionMode ParseMode(string? value, bool legacyPreventComputerSleep) =>
        value switch
        {
            "preventSleep" => SleepPreventionMode.PreventSleep,
            "preventLock" => SleepPreventionMode.PreventLock,
            "systemDefault" => SleepPreventionMode.SystemDefault,
            _ => legacyPreventComputerSleep ? SleepPreventionMode.PreventSleep : SleepPreventionMode.SystemDefault
        };

    internal static string RawValue(SleepPreventionMode mode) => mode switch
    {
        SleepPreventionMode.PreventSleep => "preventSleep",
        SleepPreventionMode.PreventLock => "preventLock",
        _ => "systemDefault"
    };

    internal static bool DropsAssertion(PowerExecutionState current, PowerExecutionState requested) =>
        (current & ~requested &
         (PowerExecutionState.SystemRequired | PowerExecutionState.DisplayRequired)) != 0;

    // Keyboard input wakes a display ahead of logon UI. Do not do that for an
    // unauthenticated client and do not do it in a remote session.
    internal static bool CanWakeDisplay(bool authenticated, bool remoteSession) =>
        authenticated && !remoteSession;

    // SYSTEM_POWER_STATUS.BatteryFlag: 128 means no system battery, 255 an unknown status.
    internal static bool? HasSystemBattery(byte batteryFlag) =>
        batteryFlag == 255 ? null : (batteryFlag & 128) == 0;
}

// Tracks one display wake attempt: retries at fixed offsets while allowed and
// gives up once the timeout has elapsed.
internal sealed class DisplayWakeRecovery
{
    internal const long TimeoutMs = 18_000;
    private static readonly long[] RetryAtMs = { 3_000, 9_000 };
    internal enum Action { None, Retry, Exhausted }

    private long _startedAt;
    private int _retry;
    private bool _pending;

    internal bool IsExhausted { get; private set; }

    internal void Begin(long now)
    {
        _startedAt = now;
        _retry = 0;
        _pending = true;
        IsExhausted = false;
    }

    internal void EnsureStarted(long now)
    {
        if (!_pending && !IsExhausted) Begin(now);
    }

    internal void Complete()
    {
        _pending = false;
        IsExhausted = false;
    }

    internal Action Poll(long now, bool canRetry)
    {
        if (!_pending) return Action.None;
        var elapsed = now - _startedAt;
        if (elapsed >= TimeoutMs)
        {
            _pending = false;
            IsExhausted = true;
            return Action.Exhausted;
        }
        if (!canRetry || _retry >= RetryAtMs.Length || elapsed < RetryAtMs[_retry]) return Action.None;
        _retry++;
        return Action.Retry;
    }
}
