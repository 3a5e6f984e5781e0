/*
 * Shared protocol constants and enumerations: the current protocol revision, video codec, frame
 * and slice descriptors, client and link classes, relay hello verdicts, pointer input kinds and
 * microphone status values.
 */
namespace MacPad.Core;

public static class ProtocolRevision
{
    /// <summary>
    /// Revision number of the protocol defined here, held as a 16-bit unsigned constant.
    /// </summary>
    public const ushort Current = 15;
}

public enum VideoCodec : byte { Hevc = 0, H264 = 1 }
public enum VideoHostKind { Mac = 0, Windows = 1 }
public enum VideoFrameType : byte { Key = 0, Delta = 1 }
/// <summary>
/// Each slice flag is a distinct single bit, so several can be combined with bitwise OR in one
/// byte.
/// </summary>
public static class VideoSliceFlags
{
    public const byte Parity = 0x01;
    public const byte LtrCandidate = 0x02;
    public const byte RecoveryPoint = 0x04;
}

public enum VideoClientClass { ModernTablet, A12XTablet, LegacyTablet, Phone, PhysicalPad }
public enum VideoLinkKind { LanWired, LanWireless, RelayDirect, RelayUdp, RelayWebSocket }
public enum VideoResolutionTier { Constrained, Balanced, Native, Sharp }

public enum RelayHelloVerdict
{
    Unsigned,
    Signed,
    Malformed,
    RoomMismatch,
    BadSignature,
    ClockSkew,
}

/// <summary>
/// Takes a relay hello message's bytes and returns its signature; the nullable return lets a signer
/// produce none.
/// </summary>
public delegate RelayHelloSignature? RelayHelloSigner(byte[] message);

public enum WindowFocusClientOrientation : byte
{
    Unspecified = 0,
    Portrait = 1,
    Landscape = 2,
}

public enum MouseButton : byte
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

public enum ScrollPhaseKind : byte
{
    Began = 0,
    Changed = 1,
    Ended = 2,
    Cancelled = 3,
    MayBegin = 4,
}

public enum MicStatusReason : ushort
{
    Ok = 0,
    DriverNotInstalled = 1,
    DeviceUnavailable = 2,
    TypelessNotRunning = 3,
    UnsupportedHost = 4,
    Generic = 5,
    Unknown = 6,
}

public enum MicStatusState : byte
{
    Unavailable = 0,
    Ready = 1,
    Active = 2,
    Error = 3,
    Starting = 4,
}
