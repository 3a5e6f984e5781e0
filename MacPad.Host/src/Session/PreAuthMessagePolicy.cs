using MacPad.Core;

namespace MacPad.Host.Session;

/// <summary>What becomes of a message that arrives before the session cipher exists.</summary>
internal static class PreAuthMessagePolicy
{
    internal enum Disposition
    {
        /// <summary>A pairing handshake frame, handed to the pairing state machine.</summary>
        Pairing,
        /// <summary>Answered at once: Hello and Heartbeat.</summary>
        Handle,
        /// <summary>A session request kept until pairing completes, then replayed.</summary>
        Defer,
        /// <summary>Anything else; never acted on without the cipher.</summary>
        Drop,
    }

    internal static Disposition Classify(MessageType type) => type switch
    {
        MessageType.PairBegin or MessageType.KxEphemeral or MessageType.KxConfirm
            or MessageType.PairIdentity or MessageType.PairResult => Disposition.Pairing,
        MessageType.Hello or MessageType.Heartbeat => Disposition.Handle,
        MessageType.BitrateHint or MessageType.SelectDisplay or MessageType.WindowFocusMode
            or MessageType.VideoStreamControl or MessageType.RequestKeyframe
            or MessageType.RequestVideoRecovery => Disposition.Defer,
        _ => Disposition.Drop,
    };
}
