namespace MacPad.Host.Session;

/// <summary>The Win32 EXECUTION_STATE flags passed to SetThreadExecutionState.</summary>
[Flags]
internal enum PowerExecutionState : uint
{
    SystemRequired = 0x00000001,
    DisplayRequired = 0x00000002,
    Continuous = 0x80000000,
}
