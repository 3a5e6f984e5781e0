/*
 * Defines the protocol's shared numeric vocabulary: a frame flag bit, one-byte message codes,
 * enums carried in payloads, and host and client capability bitmasks. Every member has an explicit
 * value, so meaning rests on the number, not on declaration order. The host and client capability
 * sets are separate masks whose bit positions differ for features of the same name.
 */
namespace MacPad.Core;

public static class FrameFlags
{
    /// <summary>
    /// Bit 0 of a 16-bit frame flags word; test it with (flags &amp; Encrypted) != 0 so other bits
    /// set in the word do not interfere.
    /// </summary>
    public const ushort Encrypted = 0x0001;
}

/// <summary>
/// Codes fit in one byte and fall in blocks 1 to 48, 64 to 69, 128 to 136, and 192; a byte in a gap
/// still casts to MessageType without error, and only Enum.IsDefined shows it names no member.
/// </summary>
public enum MessageType : byte
{
    Hello = 1,
    HelloAck = 2,
    PairBegin = 3,
    KxEphemeral = 4,
    KxConfirm = 5,
    PairIdentity = 6,
    PairResult = 7,
    SessionKeys = 8,
    DisplayGeometry = 9,
    CursorMode = 10,
    VideoFormat = 11,
    Clipboard = 12,
    Heartbeat = 13,
    HeartbeatAck = 14,
    BitrateHint = 15,
    RequestKeyframe = 16,
    OpenInputStream = 17,
    OpenVideoDatagram = 18,
    ShowAirPlayPicker = 19,
    VideoStreamControl = 20,
    TextInput = 21,
    RequestRunningApps = 22,
    RunningApps = 23,
    ActivateApp = 24,
    WindowFocusMode = 25,
    WindowControl = 26,
    SessionBusy = 27,
    TakeoverSession = 28,
    DisplayList = 29,
    SelectDisplay = 30,
    VideoStreamBegin = 31,
    VideoStreamReady = 32,
    ClipboardCommand = 33,
    ClipboardResult = 34,
    ClipboardChunk = 35,
    VideoFrameAck = 36,
    RequestVideoRecovery = 37,
    CursorShape = 38,
    HostNotice = 39,
    DeckAction = 40,
    RequestAppIcons = 41,
    AppIcons = 42,
    AudioFormat = 43,
    AudioStreamControl = 44,
    MicFormat = 45,
    MicControl = 46,
    // Windows → Android only: what the host can actually do with microphone
    // audio right now (virtual device installed? Typeless present/running?).
    // Never sent Android → Windows.
    MicStatus = 47,
    DatagramLaneRequest = 48,
    Key = 64,
    MouseButton = 65,
    ScrollPhase = 66,
    ScrollFling = 67,
    GesturePhase = 68,
    GestureSwipe = 69,
    MoveDelta = 128,
    ScrollDelta = 129,
    MagnifyDelta = 130,
    RotateDelta = 131,
    PointerPosition = 132,
    PointerMotion = 133,
    CursorPosition = 134,
    AudioFrame = 135,
    MicFrame = 136,
    VideoSlice = 192,
}

public enum HostPairState
{
    Required = 0,
    Known = 1,
}

public enum CursorMode : byte
{
    Absolute = 0,
    Relative = 1,
}

public enum KeyframeRequestReason : byte
{
    Loss = 0,
    Resync = 1,
}

/// <summary>
/// A peer supporting both codecs is Hevc | H264, which is 3; None (0) means no codec at all.
/// </summary>
[Flags]
public enum CodecSet : byte
{
    None = 0,
    Hevc = 1 << 0,
    H264 = 1 << 1,
}

public enum AudioCodec : byte
{
    AacLc = 1,
}

public enum ClipboardCommandAction : byte
{
    Copy = 0,
    Paste = 1,
    Read = 2,
}

public enum FocusClientLayout
{
    Pad = 0,
    PadPortrait = 1,
    PadLandscape = 2,
    PhonePortrait = 3,
    PhoneLandscape = 4,
}

/// <summary>
/// Each constant is one bit of a 32-bit mask, combined with | and tested with &amp;; bit 10 (0x400)
/// has no constant here, so ExternalDisplay1080p is 0x800.
/// </summary>
public static class HostCapabilities
{
    public const uint PointerMotion = 1u << 0;
    public const uint ChunkedClipboard = 1u << 1;
    public const uint VideoParityFEC = 1u << 2;
    public const uint VideoLTRRecovery = 1u << 3;
    // Cursor appearance travels on its own channel, independent of the
    // video stream.
    public const uint CursorChannel = 1u << 4;
    public const uint HostNotices = 1u << 5;
    public const uint AppIconsOnDemand = 1u << 6;
    public const uint AudioStreaming = 1u << 7;
    public const uint HighFrameRate = 1u << 8;
    // Windows accepts phone-captured PCM and injects it into the chosen
    // consumer. This does not imply an installed virtual capture device.
    public const uint MicrophoneInput = 1u << 9;
    public const uint ExternalDisplay1080p = 1u << 11;
}

/// <summary>
/// Bits do not line up with HostCapabilities: VideoParityFEC is bit 1 here but bit 2 there, and
/// ChunkedClipboard is bit 4 here but bit 1 there, so a mask must be read against the set it came
/// from.
/// </summary>
public static class ClientCapabilities
{
    public const uint DetectsVideoFrameGaps = 1u << 0;
    public const uint VideoParityFEC = 1u << 1;
    public const uint VideoLTRRecovery = 1u << 2;
    public const uint LocalCursor = 1u << 3;
    public const uint ChunkedClipboard = 1u << 4;
    public const uint HostNotices = 1u << 5;
    public const uint AppIconsOnDemand = 1u << 6;
    public const uint AudioPlayback = 1u << 7;
    public const uint HighFrameRate = 1u << 8;
    // Client can push microphone PCM to the host. Does not imply 60 fps.
    public const uint MicrophoneUplink = 1u << 9;
}

public enum HostNoticeCode : ushort
{
    Generic = 0,
    ScreenRecordingPermissionMissing = 1,
    AccessibilityPermissionMissing = 2,
    InputBlockedByElevatedWindow = 3,
    MovedToConsole = 4,
    CapturingRdpSession = 5,
    EncoderRestarted = 6,
    CaptureBackendDegraded = 7,
    AudioUnavailable = 8,
    DisplayLocked = 9,
    NoConnection = 10,
    /// <summary>
    /// VideoUnavailable shares the value 10 with NoConnection, so the two cannot be told apart once
    /// encoded, and ToString on 10 may print either name.
    /// </summary>
    VideoUnavailable = NoConnection,
}

public enum HostNoticeSeverity : byte
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Blocking = 3,
}

public enum HostNoticeAction : ushort
{
    None = 0,
    MoveToConsole = 1,
    OpenHostSettings = 2,
}

/// <summary>
/// Letters A to Z are 0x01 to 0x1A, so a letter c maps to (KeyId)(c - 'A' + 1), e.g. 'C' gives 3;
/// digits D0 to D9 are 0x30 to 0x39, so digit n is KeyId.D0 + n, e.g. D7 is 0x37.
/// </summary>
public enum KeyId : ushort
{
    A = 0x0001,
    B = 0x0002,
    C = 0x0003,
    D = 0x0004,
    E = 0x0005,
    F = 0x0006,
    G = 0x0007,
    H = 0x0008,
    I = 0x0009,
    J = 0x000A,
    K = 0x000B,
    L = 0x000C,
    M = 0x000D,
    N = 0x000E,
    O = 0x000F,
    P = 0x0010,
    Q = 0x0011,
    R = 0x0012,
    S = 0x0013,
    T = 0x0014,
    U = 0x0015,
    V = 0x0016,
    W = 0x0017,
    X = 0x0018,
    Y = 0x0019,
    Z = 0x001A,
    D0 = 0x0030,
    D1 = 0x0031,
    D2 = 0x0032,
    D3 = 0x0033,
    D4 = 0x0034,
    D5 = 0x0035,
    D6 = 0x0036,
    D7 = 0x0037,
    D8 = 0x0038,
    D9 = 0x0039,
    Minus = 0x0040,
    Equal = 0x0041,
    LeftBracket = 0x0042,
    RightBracket = 0x0043,
    Backslash = 0x0044,
    Semicolon = 0x0045,
    Quote = 0x0046,
    Grave = 0x0047,
    Comma = 0x0048,
    Period = 0x0049,
    Slash = 0x004A,
    Space = 0x0050,
    Return = 0x0051,
    Tab = 0x0052,
    Delete = 0x0053,
    ForwardDelete = 0x0054,
    Escape = 0x0055,
    /// <summary>
    /// These key codes are separate from the KeyModifiers bits below; ShiftLeft is 0x66 as a key
    /// but 0x0040 as a modifier bit.
    /// </summary>
    CommandLeft = 0x0060,
    CommandRight = 0x0061,
    OptionLeft = 0x0062,
    OptionRight = 0x0063,
    ControlLeft = 0x0064,
    ControlRight = 0x0065,
    ShiftLeft = 0x0066,
    ShiftRight = 0x0067,
    Fn = 0x0068,
    CapsLock = 0x0069,
    ArrowLeft = 0x0070,
    ArrowRight = 0x0071,
    ArrowUp = 0x0072,
    ArrowDown = 0x0073,
    Home = 0x0074,
    End = 0x0075,
    PageUp = 0x0076,
    PageDown = 0x0077,
    F1 = 0x0080,
    F2 = 0x0081,
    F3 = 0x0082,
    F4 = 0x0083,
    F5 = 0x0084,
    F6 = 0x0085,
    F7 = 0x0086,
    F8 = 0x0087,
    F9 = 0x0088,
    F10 = 0x0089,
    F11 = 0x008A,
    F12 = 0x008B,
    BrightnessDown = 0x0090,
    BrightnessUp = 0x0091,
    MissionControl = 0x0092,
    Spotlight = 0x0093,
    Dictation = 0x0094,
    DoNotDisturb = 0x0095,
    MediaPrevious = 0x0096,
    MediaPlayPause = 0x0097,
    MediaNext = 0x0098,
    Mute = 0x0099,
    VolumeDown = 0x009A,
    VolumeUp = 0x009B,
    Eject = 0x009C,
    VoiceInput = 0x009D,
    InputSourceToggle = 0x00A0,
}

public enum GesturePhaseKind : byte
{
    Began = 0,
    Changed = 1,
    Ended = 2,
    Cancelled = 3,
}

public enum GestureKind : byte
{
    Magnify = 0,
    Rotate = 1,
    Swipe = 2,
    Pinch4 = 3,
}

[Flags]
public enum KeyModifiers : ushort
{
    None = 0,
    CommandLeft = 0x0001,
    CommandRight = 0x0002,
    OptionLeft = 0x0004,
    OptionRight = 0x0008,
    ControlLeft = 0x0010,
    ControlRight = 0x0020,
    ShiftLeft = 0x0040,
    ShiftRight = 0x0080,
    Fn = 0x0100,
    CapsLock = 0x0200,
    /// <summary>
    /// Test the Any masks with (mods &amp; AnyShift) != 0: HasFlag(AnyShift) needs both bits, so
    /// ShiftLeft alone (0x0040) gives a nonzero &amp; with 0x00C0 but HasFlag returns false.
    /// </summary>
    AnyCommand = CommandLeft | CommandRight,
    AnyOption = OptionLeft | OptionRight,
    AnyControl = ControlLeft | ControlRight,
    AnyShift = ShiftLeft | ShiftRight,
}
