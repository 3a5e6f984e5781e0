/*
 * Enumerations for pairing mode, pairing role, pairing failure reasons and window control actions;
 * most are byte-backed with explicit values.
 */
namespace MacPad.Core;

public enum PairMode : byte
{
    Pin = 0,
    Tofu = 1,
}

public enum PairingRole
{
    Initiator = 0,
    Responder = 1,
}

public enum PairFailureReason : byte
{
    None = 0,
    WrongPin = 1,
    IdentityChanged = 2,
    ProtocolMismatch = 3,
    LockedOut = 4,
    Cancelled = 5,
}

public enum WindowControlAction : byte
{
    Close = 0,
    Minimize = 1,
    Maximize = 2,
}
