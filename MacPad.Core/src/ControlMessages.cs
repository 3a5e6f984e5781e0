/*
 * Defines the control-channel messages between client and host: clipboard commands and results,
 * heartbeats, bitrate and keyframe requests, video stream start and ready, running apps, window
 * focus and controls, display lists and session ownership. Each message exposes static MessageType
 * and Channel values. EncodePayload writes its fields in a fixed order, and a static Decode reads
 * them back in that same order from a ByteReader, so the two must always change together. Several
 * decoders check Remaining and fill defaults when trailing fields are absent, and some encoders
 * leave such a field out when it holds its default. List messages cap their entry count at the
 * width of their count field.
 */
using System.Text;

namespace MacPad.Core;

/// <summary>Identifier of an iOS clipboard update or host clipboard pull (echoed back in <see cref="ClipboardResult"/>).</summary>
public sealed class ClipboardCommand : IWireMessage
{
    public static MessageType MessageType => MessageType.ClipboardCommand;
    public static ChannelId Channel => ChannelId.Control;
    /// <summary>
    /// Sent as a single byte, so every ClipboardCommandAction value must fit in a byte to
    /// round-trip.
    /// </summary>
    public ClipboardCommandAction Action;
    public uint TransferId;

    public ClipboardCommand(ClipboardCommandAction action, uint transferId = 0) { Action = action; TransferId = transferId; }

    /// <summary>
    /// The action byte comes first, then TransferId, matching the read order in Decode.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU8((byte)Action);
        w.PutU32(TransferId);
    }

    public static ClipboardCommand Decode(ByteReader r)
    {
        var action = r.GetU8();
        // An undefined action byte throws WireException before TransferId is read, so an unknown
        // action never yields a message object.
        if (!Enum.IsDefined(typeof(ClipboardCommandAction), action)) throw WireException.Invalid("ClipboardCommandAction");
        return new ClipboardCommand((ClipboardCommandAction)action, r.GetU32());
    }
}

public sealed class ClipboardResult : IWireMessage
{
    public static MessageType MessageType => MessageType.ClipboardResult;
    public static ChannelId Channel => ChannelId.Control;
    public uint TransferId;
    public bool Success;
    public string Message;

    /// <summary>
    /// Message defaults to an empty string, so a result built without text still hands PutString16
    /// a non-null value.
    /// </summary>
    public ClipboardResult(uint transferId, bool success, string message = "")
    {
        TransferId = transferId;
        Success = success;
        Message = message;
    }

    /// <summary>
    /// The layout is TransferId, then the success flag, then the message string, which is also the
    /// order Decode's constructor arguments consume them.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(TransferId);
        w.PutBool(Success);
        w.PutString16(Message);
    }

    /// <summary>
    /// The argument expressions evaluate left to right, which is what lets this one-line
    /// constructor call read the fields in wire order.
    /// </summary>
    public static ClipboardResult Decode(ByteReader r) =>
        new(r.GetU32(), r.GetBool(), r.GetString16());
}

/// <summary>Liveness ping. Receiver replies with <see cref="HeartbeatAck"/> echoing the same <see cref="Seq"/>.</summary>
public sealed class Heartbeat : IWireMessage
{
    public static MessageType MessageType => MessageType.Heartbeat;
    public static ChannelId Channel => ChannelId.Control;
    public uint Seq;
    /// <summary>Sender clock at send time (ns).</summary>
    public ulong TxTimestampNanos;

    public Heartbeat(uint seq, ulong txTimestampNanos) { Seq = seq; TxTimestampNanos = txTimestampNanos; }

    /// <summary>
    /// Seq comes first, then the sender's timestamp. HeartbeatAck uses the same layout, with the
    /// receiver's clock in place of the sender's.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutU64(TxTimestampNanos);
    }

    public static Heartbeat Decode(ByteReader r) => new(r.GetU32(), r.GetU64());
}

/// <summary>Reply to a <see cref="Heartbeat"/>. Carries the receiver's clock at the time it processed the ping.</summary>
public sealed class HeartbeatAck : IWireMessage
{
    public static MessageType MessageType => MessageType.HeartbeatAck;
    public static ChannelId Channel => ChannelId.Control;
    public uint Seq;
    public ulong RxTimestampNanos;

    /// <summary>
    /// Seq should be the value taken from the Heartbeat being answered, so the sender can pair the
    /// ack with its ping.
    /// </summary>
    public HeartbeatAck(uint seq, ulong rxTimestampNanos) { Seq = seq; RxTimestampNanos = rxTimestampNanos; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutU64(RxTimestampNanos);
    }

    public static HeartbeatAck Decode(ByteReader r) => new(r.GetU32(), r.GetU64());
}

public sealed class BitrateHint : IWireMessage
{
    public static MessageType MessageType => MessageType.BitrateHint;
    public static ChannelId Channel => ChannelId.Control;
    public uint TargetKbps;

    public BitrateHint(uint targetKbps) { TargetKbps = targetKbps; }

    /// <summary>
    /// The whole payload is one U32 holding the target rate in kilobits per second.
    /// </summary>
    public void EncodePayload(ByteWriter w) => w.PutU32(TargetKbps);

    public static BitrateHint Decode(ByteReader r) => new(r.GetU32());
}

public sealed class Empty<TSelf>
{
    public Empty() { }
}

public sealed class RequestKeyframe : IWireMessage
{
    public static MessageType MessageType => MessageType.RequestKeyframe;
    public static ChannelId Channel => ChannelId.Control;
    public KeyframeRequestReason Reason;

    /// <summary>
    /// Loss is the default reason, and it is also what Decode falls back to for empty or
    /// unrecognised payloads.
    /// </summary>
    public RequestKeyframe(KeyframeRequestReason reason = KeyframeRequestReason.Loss) { Reason = reason; }

    public void EncodePayload(ByteWriter w) => w.PutU8((byte)Reason);

    public static RequestKeyframe Decode(ByteReader r)
    {
        // An empty payload is accepted and treated as a Loss request, so a message carrying no
        // reason byte still decodes.
        if (r.Remaining < 1)
            return new RequestKeyframe(KeyframeRequestReason.Loss);

        byte raw = r.GetU8();
        // Only the exact Resync byte yields Resync. Any other byte value maps to Loss instead of
        // throwing, unlike ClipboardCommand.Decode.
        return new RequestKeyframe(raw == (byte)KeyframeRequestReason.Resync
            ? KeyframeRequestReason.Resync
            : KeyframeRequestReason.Loss);
    }
}

public sealed class OpenInputStream : IWireMessage
{
    public static MessageType MessageType => MessageType.OpenInputStream;
    public static ChannelId Channel => ChannelId.Control;
    /// <summary>
    /// The payload is empty because the message type alone carries the meaning, and Decode reads
    /// nothing. The next two classes follow the same pattern.
    /// </summary>
    public void EncodePayload(ByteWriter w) { }
    public static OpenInputStream Decode(ByteReader r) => new();
}

public sealed class OpenVideoDatagram : IWireMessage
{
    public static MessageType MessageType => MessageType.OpenVideoDatagram;
    public static ChannelId Channel => ChannelId.Control;
    public void EncodePayload(ByteWriter w) { }
    public static OpenVideoDatagram Decode(ByteReader r) => new();
}

public sealed class RequestRunningApps : IWireMessage
{
    public static MessageType MessageType => MessageType.RequestRunningApps;
    public static ChannelId Channel => ChannelId.Control;
    public void EncodePayload(ByteWriter w) { }
    public static RequestRunningApps Decode(ByteReader r) => new();
}

public sealed class ShowAirPlayPicker : IWireMessage
{
    public static MessageType MessageType => MessageType.ShowAirPlayPicker;
    public static ChannelId Channel => ChannelId.Control;
    public ushort TargetWidth;
    public ushort TargetHeight;

    /// <summary>
    /// 640 by 320 are the defaults used both by callers that omit the size and by Decode when the
    /// payload is short.
    /// </summary>
    public ShowAirPlayPicker(ushort targetWidth = 640, ushort targetHeight = 320)
    {
        TargetWidth = targetWidth;
        TargetHeight = targetHeight;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU16(TargetWidth);
        w.PutU16(TargetHeight);
    }

    public static ShowAirPlayPicker Decode(ByteReader r)
    {
        // Both dimensions are read only when at least 4 bytes remain. For example, a 2-byte
        // payload is ignored entirely and the result is 640 by 320, not a half-read size.
        return r.Remaining >= 4
            ? new ShowAirPlayPicker(r.GetU16(), r.GetU16())
            : new ShowAirPlayPicker();
    }
}

public sealed class TextInput : IWireMessage
{
    public static MessageType MessageType => MessageType.TextInput;
    public static ChannelId Channel => ChannelId.Control;
    public string Text;
    public TextInput(string text) { Text = text; }
    /// <summary>
    /// The text travels as UTF-8 bytes through PutVarData32, and Decode turns the GetVarData32
    /// result back into a string, so both sides rely on UTF-8.
    /// </summary>
    public void EncodePayload(ByteWriter w) => w.PutVarData32(Encoding.UTF8.GetBytes(Text));
    public static TextInput Decode(ByteReader r) => new(Encoding.UTF8.GetString(r.GetVarData32()));
}

/// <summary>Start/stop the host's video pipeline for this client.</summary>
public sealed class VideoStreamControl : IWireMessage
{
    public static MessageType MessageType => MessageType.VideoStreamControl;
    public static ChannelId Channel => ChannelId.Control;
    public bool Enabled;
    /// <summary>Optional trailing byte, only written when set.</summary>
    public bool ExternalDisplay1080p;

    public VideoStreamControl(bool enabled, bool externalDisplay1080p = false)
    {
        Enabled = enabled;
        ExternalDisplay1080p = externalDisplay1080p;
    }

    /// <summary>
    /// When ExternalDisplay1080p is false, only the Enabled byte is written. When it is true, a
    /// second byte is appended.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutBool(Enabled);
        if (ExternalDisplay1080p) w.PutBool(true);
    }

    public static VideoStreamControl Decode(ByteReader r)
    {
        var enabled = r.GetBool();
        // The && short-circuits, so GetBool is only called when a byte remains. A 1-byte payload
        // therefore decodes with ExternalDisplay1080p false.
        bool external = r.Remaining > 0 && r.GetBool();
        return new VideoStreamControl(enabled, external);
    }
}

/// <summary>Host sends this at the start of a video stream so the client can pair subsequent <see cref="VideoDatagram"/>s with a fresh decompression session.</summary>
public sealed class VideoStreamBegin : IWireMessage
{
    public static MessageType MessageType => MessageType.VideoStreamBegin;
    public static ChannelId Channel => ChannelId.Control;
    public uint Epoch;

    /// <summary>
    /// Epoch identifies the stream that a later VideoStreamReady names in its own Epoch field.
    /// </summary>
    public VideoStreamBegin(uint epoch) { Epoch = epoch; }

    public void EncodePayload(ByteWriter w) => w.PutU32(Epoch);

    public static VideoStreamBegin Decode(ByteReader r) => new(r.GetU32());
}

/// <summary>Client acknowledgement that it has decoded its first frame of the given epoch.</summary>
public sealed class VideoStreamReady : IWireMessage
{
    public static MessageType MessageType => MessageType.VideoStreamReady;
    public static ChannelId Channel => ChannelId.Control;
    public uint Epoch;
    public uint FrameId;

    /// <summary>
    /// FrameId is the id of the first frame the client decoded for this Epoch.
    /// </summary>
    public VideoStreamReady(uint epoch, uint frameId) { Epoch = epoch; FrameId = frameId; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Epoch);
        w.PutU32(FrameId);
    }

    public static VideoStreamReady Decode(ByteReader r) => new(r.GetU32(), r.GetU32());
}

public sealed class RunningAppInfo
{
    public uint Pid;
    public string Name;
    public string BundleIdentifier;
    public bool Active;
    public byte[] IconPng;   // null when no icon
    /// <summary>
    /// IconHash is not part of this entry's own encoding. RunningApps writes and reads it in a
    /// separate block after all the entries.
    /// </summary>
    public uint IconHash;   // 0 = no hash

    public RunningAppInfo(uint pid, string name, string bundleIdentifier, bool active, byte[] iconPng = null, uint iconHash = 0)
    {
        Pid = pid;
        Name = name;
        BundleIdentifier = bundleIdentifier;
        Active = active;
        IconPng = iconPng;
        IconHash = iconHash;
    }

    /// <summary>
    /// Writes no message header. RunningApps.EncodePayload calls this once per entry, back to back.
    /// </summary>
    public void Encode(ByteWriter w)
    {
        w.PutU32(Pid);
        w.PutString16(Name);
        w.PutString16(BundleIdentifier);
        w.PutBool(Active);
        // A null icon is written as an empty block, and Decode maps an empty block back to null,
        // so null and zero-length icons look the same on the wire.
        w.PutVarData16(IconPng ?? Array.Empty<byte>());
    }

    public static RunningAppInfo Decode(ByteReader r)
    {
        uint pid = r.GetU32();
        string name = r.GetString16();
        string bundleIdentifier = r.GetString16();
        bool active = r.GetBool();
        byte[] icon = r.GetVarData16();
        // iconHash left 0; RunningApps.Decode reads it from the trailing block when present.
        return new RunningAppInfo(pid, name, bundleIdentifier, active, icon.Length == 0 ? null : icon);
    }
}

public sealed class RunningApps : IWireMessage
{
    public static MessageType MessageType => MessageType.RunningApps;
    public static ChannelId Channel => ChannelId.Control;
    public List<RunningAppInfo> Apps;

    /// <summary>
    /// The list is stored as given, not copied, so changes made to it after construction affect
    /// what EncodePayload writes.
    /// </summary>
    public RunningApps(List<RunningAppInfo> apps) { Apps = apps; }

    public void EncodePayload(ByteWriter w)
    {
        // The count is capped at 65535 so it fits the U16 prefix, and entries past that are not
        // written. The hash loops below use the same n, so the hash block lines up with the
        // entries actually written.
        int n = Math.Min(Apps.Count, 65535);
        w.PutU16((ushort)n);
        for (int i = 0; i < n; i++) Apps[i].Encode(w);

        // Only emit the trailing icon-hash block when at least one app has a non-zero
        // hash. Older peers ignore the trailing bytes (their decoder doesn't read them),
        // and they keep working with the byte-for-byte wire format they were built against.
        bool any = false;
        for (int i = 0; i < n; i++) if (Apps[i].IconHash != 0) { any = true; break; }
        if (!any) return;
        // One U32 is written per written entry, including apps whose hash is zero, so the i-th U32
        // belongs to entry i. For example, three apps add 12 bytes.
        for (int i = 0; i < n; i++)
            w.PutU32(Apps[i].IconHash);
    }

    public static RunningApps Decode(ByteReader r)
    {
        int n = r.GetU16();
        var apps = new List<RunningAppInfo>(n);
        for (int i = 0; i < n; i++) apps.Add(RunningAppInfo.Decode(r));
        // Hash block is optional — only present when the host populated hashes.
        if (n > 0 && r.Remaining >= 4 * n)
        {
            // This is reached only when n is positive and at least 4 times n bytes remain. With n
            // = 3 and 11 trailing bytes, the block is skipped and every IconHash stays 0. Because
            // n is at most 65535, 4 times n cannot overflow an int.
            for (int i = 0; i < n; i++)
                apps[i].IconHash = r.GetU32();
        }
        return new RunningApps(apps);
    }
}

public sealed class ActivateApp : IWireMessage
{
    public static MessageType MessageType => MessageType.ActivateApp;
    public static ChannelId Channel => ChannelId.Control;
    public uint Pid;
    public string BundleIdentifier;

    /// <summary>
    /// Both the pid and the bundle identifier are sent, and Decode reads them back in that order.
    /// </summary>
    public ActivateApp(uint pid, string bundleIdentifier) { Pid = pid; BundleIdentifier = bundleIdentifier; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Pid);
        w.PutString16(BundleIdentifier);
    }

    public static ActivateApp Decode(ByteReader r) => new(r.GetU32(), r.GetString16());
}

/// <summary>Client tells the host whether app-window targeting is active and its target dimensions in points. Optional trailing byte describes the client orientation.</summary>
public sealed class WindowFocusMode : IWireMessage
{
    public static MessageType MessageType => MessageType.WindowFocusMode;
    public static ChannelId Channel => ChannelId.Control;
    public bool Enabled;
    public ushort TargetWidth;   // width in points
    public ushort TargetHeight;  // height in points
    public WindowFocusClientOrientation ClientOrientation;

    public WindowFocusMode(bool enabled, ushort targetWidth, ushort targetHeight, WindowFocusClientOrientation clientOrientation = WindowFocusClientOrientation.Unspecified)
    {
        Enabled = enabled;
        TargetWidth = targetWidth;
        TargetHeight = targetHeight;
        ClientOrientation = clientOrientation;
    }

    /// <summary>True when the requested app-window capture configuration is unchanged.</summary>
    public bool HasSameConfigurationAs(WindowFocusMode other)
    {
        // Compares all four fields. A null argument returns false instead of throwing.
        return other != null
            && Enabled == other.Enabled
            && TargetWidth == other.TargetWidth
            && TargetHeight == other.TargetHeight
            && ClientOrientation == other.ClientOrientation;
    }

    /// <summary>
    /// The orientation byte is always written here, even when it is Unspecified. Decode also
    /// accepts payloads that end right after the height.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutBool(Enabled);
        w.PutU16(TargetWidth);
        w.PutU16(TargetHeight);
        w.PutU8((byte)ClientOrientation);
    }

    public static WindowFocusMode Decode(ByteReader r)
    {
        bool enabled = r.GetBool();
        ushort w = r.GetU16();
        ushort h = r.GetU16();
        // A missing byte becomes Unspecified. Any raw value other than Portrait or Landscape is
        // also folded to Unspecified below, so an out-of-range orientation never reaches the
        // constructed message.
        byte raw = r.Remaining >= 1 ? r.GetU8() : (byte)WindowFocusClientOrientation.Unspecified;
        var clientOrientation = (WindowFocusClientOrientation)raw;
        if (clientOrientation != WindowFocusClientOrientation.Portrait &&
            clientOrientation != WindowFocusClientOrientation.Landscape)
        {
            clientOrientation = WindowFocusClientOrientation.Unspecified;
        }
        return new WindowFocusMode(enabled, w, h, clientOrientation);
    }
}

/// <summary>Client→host command for the focused app's window controls.</summary>
public sealed class WindowControl : IWireMessage
{
    public static MessageType MessageType => MessageType.WindowControl;
    public static ChannelId Channel => ChannelId.Control;
    public WindowControlAction Action;

    public WindowControl(WindowControlAction action) { Action = action; }

    /// <summary>
    /// Sent as one byte, so WindowControlAction values must fit in a byte.
    /// </summary>
    public void EncodePayload(ByteWriter w) => w.PutU8((byte)Action);

    public static WindowControl Decode(ByteReader r) => new((WindowControlAction)r.GetU8());
}

/// <summary>One host display entry: id, name, logical size, scale factor, and primary/active flags.</summary>
public sealed class HostDisplayInfo
{
    public uint DisplayID;
    public string Name;
    public ushort Width;   // logical / point width
    public ushort Height;  // logical / point height
    public float Scale;    // scale factor: Retina=2.0, standard=1.0
    public bool IsPrimary; // true when this is the host's main display
    public bool IsActive;

    public HostDisplayInfo(uint displayID, string name, ushort width, ushort height, float scale, bool isPrimary, bool isActive)
    {
        DisplayID = displayID;
        Name = name;
        Width = width;
        Height = height;
        Scale = scale;
        IsPrimary = isPrimary;
        IsActive = isActive;
    }

    /// <summary>
    /// The name sits between the id and the sizes, so its variable length shifts every later field.
    /// Encode and Decode must keep exactly this order.
    /// </summary>
    public void Encode(ByteWriter w)
    {
        w.PutU32(DisplayID);
        w.PutString16(Name);
        w.PutU16(Width);
        w.PutU16(Height);
        // Scale is sent as a 32-bit float, for example 2.0 for the Retina case noted on the field.
        w.PutF32(Scale);
        w.PutBool(IsPrimary);
        w.PutBool(IsActive);
    }

    public static HostDisplayInfo Decode(ByteReader r)
    {
        uint displayID = r.GetU32();
        string name = r.GetString16();
        ushort width = r.GetU16();
        ushort height = r.GetU16();
        float scale = r.GetF32();
        bool isPrimary = r.GetBool();
        bool isActive = r.GetBool();
        return new HostDisplayInfo(displayID, name, width, height, scale, isPrimary, isActive);
    }
}

public sealed class DisplayList : IWireMessage
{
    public static MessageType MessageType => MessageType.DisplayList;
    public static ChannelId Channel => ChannelId.Control;
    public List<HostDisplayInfo> Displays;

    /// <summary>
    /// The list is stored by reference, not copied.
    /// </summary>
    public DisplayList(List<HostDisplayInfo> displays) { Displays = displays; }

    public void EncodePayload(ByteWriter w)
    {
        // At most 255 displays fit the one-byte count. Any entries past that are not written.
        int n = Math.Min(Displays.Count, 255);
        w.PutU8((byte)n);
        for (int i = 0; i < n; i++) Displays[i].Encode(w);
    }

    public static DisplayList Decode(ByteReader r)
    {
        int n = r.GetU8();
        var ds = new List<HostDisplayInfo>(n);
        // Entries are decoded strictly in sequence, because each name's length decides where the
        // next entry begins.
        for (int i = 0; i < n; i++) ds.Add(HostDisplayInfo.Decode(r));
        return new DisplayList(ds);
    }
}

/// <summary>Client→host command to switch which display to capture next.</summary>
public sealed class SelectDisplay : IWireMessage
{
    public static MessageType MessageType => MessageType.SelectDisplay;
    public static ChannelId Channel => ChannelId.Control;
    public uint DisplayID;

    public SelectDisplay(uint displayID) { DisplayID = displayID; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(DisplayID);
    }

    public static SelectDisplay Decode(ByteReader r)
    {
        return new SelectDisplay(r.GetU32());
    }
}

/// <summary>Host→client signal that another client already owns the session.</summary>
public sealed class SessionBusy : IWireMessage
{
    public static MessageType MessageType => MessageType.SessionBusy;
    public static ChannelId Channel => ChannelId.Control;
    public string ActiveClientName;
    public bool AllowTakeover;

    /// <summary>
    /// Takeover is allowed by default. When AllowTakeover is false, the client is told the active
    /// session cannot be replaced.
    /// </summary>
    public SessionBusy(string activeClientName, bool allowTakeover = true)
    {
        ActiveClientName = activeClientName;
        AllowTakeover = allowTakeover;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutString16(ActiveClientName);
        w.PutBool(AllowTakeover);
    }

    public static SessionBusy Decode(ByteReader r)
    {
        // The active client's name is read first and the takeover flag second, matching
        // EncodePayload.
        return new SessionBusy(r.GetString16(), r.GetBool());
    }
}

/// <summary>Control request asking the host to terminate the current client session and accept this one.</summary>
public sealed class TakeoverSession : IWireMessage
{
    public static MessageType MessageType => MessageType.TakeoverSession;
    public static ChannelId Channel => ChannelId.Control;
    public bool Confirmed;

    public TakeoverSession(bool confirmed = true) { Confirmed = confirmed; }

    /// <summary>
    /// The whole payload is the Confirmed flag, which defaults to true when the message is
    /// constructed without arguments.
    /// </summary>
    public void EncodePayload(ByteWriter w) => w.PutBool(Confirmed);

    public static TakeoverSession Decode(ByteReader r) => new(r.GetBool());
}
