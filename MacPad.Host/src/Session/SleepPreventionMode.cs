namespace MacPad.Host.Session;

/// <summary>The tray's sleep and lock choice; stored as "systemDefault", "preventSleep" or "preventLock".</summary>
internal enum SleepPreventionMode
{
    SystemDefault,
    PreventSleep,
    PreventLock,
}
