using MacPad.Core;
using MacPad.Host.Session;

namespace MacPad.Host.Services;

/// <summary>
/// Sends a host file clipboard to the deck whole, as one <see cref="Clipboard"/> message. The pending
/// transfer sits in a single slot that whoever sends it first empties.
/// </summary>
internal static class CompleteFileTransferService
{
    /// <summary>The link the transfer goes over.</summary>
    internal readonly record struct PayloadPolicy(bool RelayLink)
    {
        public static PayloadPolicy Relay(bool relayLink) => new(relayLink);
    }

    /// <summary>
    /// Takes the pending transfer out of <paramref name="files"/> and sends it while the session and its
    /// cipher still hold. False when nothing was pending.
    /// </summary>
    public static bool Send(MessageChannel? channel, Func<bool> generationGate, Func<bool> cipherGate,
        PayloadPolicy policy, ref Clipboard? files)
    {
        Clipboard? pending = Interlocked.Exchange(ref files, null);
        if (pending is null) return false;
        if (channel is null || !generationGate() || !cipherGate()) return true;
        channel.Send(pending);
        Log.Line($"clipboard file sent over {(policy.RelayLink ? "relay" : "LAN")}: {pending.Payload.Length} bytes");
        return true;
    }
}
