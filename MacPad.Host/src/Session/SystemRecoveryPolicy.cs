namespace MacPad.Host.Session;

/// <summary>
/// Reads the reasons MainForm joins with ", " ("session …", "power resume", "network …"). Network
/// changes alone only rebuild the listeners; any other reason also recovers the display and capture.
/// </summary>
internal static class SystemRecoveryPolicy
{
    internal static bool NeedsDisplayRecovery(string reason) =>
        reason.Split(", ").Any(part => !part.StartsWith("network ", StringComparison.Ordinal));
}
