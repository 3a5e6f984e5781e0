namespace MacPad.Host.Session;

/// <summary>
/// Whether the host may move a disconnected remote session to the local console on its own. Doing so shows
/// the unlocked desktop on the local screen, so it waits until an authenticated deck is streaming.
/// </summary>
internal static class AutomaticConsoleMovePolicy
{
    /// <summary>Null when the move may proceed, else why it waits.</summary>
    internal static string? DeferralReason(bool authenticatedDeckStreaming, bool automaticMoveEnabled,
        bool allowAutomaticConsoleMove)
    {
        if (!automaticMoveEnabled) return "automatic console move is turned off";
        if (!allowAutomaticConsoleMove) return "automatic console move is not allowed on this computer";
        if (!authenticatedDeckStreaming) return "no authenticated deck is streaming";
        return null;
    }
}
