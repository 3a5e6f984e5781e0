/*
 * Carries the outcome of starting DisplaySwitch.exe for the extend request.
 */
namespace MacPad.Host.Native;

internal sealed record class DisplaySwitchInvocation(
    bool Started,
    bool Exited,
    int? ExitCode,
    bool ExecutableMissing,
    string? Error);
