namespace MacPad.Core.Windows;

/// <summary>One display that is part of the desktop, as the extended-desktop switch compares them.</summary>
internal sealed record ActiveDisplaySnapshot(
    string DeviceName,
    string FriendlyName,
    string Identity,
    int Width,
    int Height,
    bool IsVirtual,
    bool IsPreferredVirtual,
    bool IsRemote);

/// <summary>
/// The Windows session the Host runs in. <see cref="IsConsoleSession"/> is null when no session is
/// attached to the physical console; <see cref="ActiveConsoleSessionId"/> is then <see cref="uint.MaxValue"/>.
/// </summary>
internal sealed record WindowsSessionSnapshot(
    uint CurrentSessionId,
    uint ActiveConsoleSessionId,
    string SessionName,
    bool IsRemote,
    bool? IsConsoleSession,
    string DetectionDetail);

internal sealed record VirtualDisplayState(
    WindowsSessionSnapshot Session,
    IReadOnlyList<ActiveDisplaySnapshot> Displays,
    string? Error);
