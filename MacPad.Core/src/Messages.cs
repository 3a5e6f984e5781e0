/*
 * Defines the control-channel messages. Each one names its channel and type through static
 * members, writes its fields to a ByteWriter in a fixed order, and reads them back in the same
 * order in Decode. HelloAck, DisplayGeometry and VideoFormat check Remaining before reading
 * trailing fields, so shorter payloads decode with default values. Clipboard decoding checks the
 * MIME type and length against ClipboardPolicy before reading the payload. ClipboardFilePayload is
 * a second envelope nested inside file clipboard payloads.
 */
namespace MacPad.Core;

using System;

/// <summary>Client greeting carrying the protocol revision, client model and name, and capability bits.</summary>
public sealed class Hello : IWireMessage
{
    public static MessageType MessageType => MessageType.Hello;
    public static ChannelId Channel => ChannelId.Control;
    public ushort ProtocolRevision;
    public string ClientModel;
    public string ClientName;
    public uint Capabilities;

    public Hello(string clientModel, string clientName, uint capabilities = 0, ushort protocolRevision = MacPad.Core.ProtocolRevision.Current)
    { ProtocolRevision = protocolRevision; ClientModel = clientModel; ClientName = clientName; Capabilities = capabilities; }

    public void EncodePayload(ByteWriter w)
    { w.PutU16(ProtocolRevision); w.PutString16(ClientModel); w.PutString16(ClientName); w.PutU32(Capabilities); }

    /// <summary>
    /// Capabilities is read inside the argument list; C# evaluates arguments left to right, so it
    /// is still read after both strings.
    /// </summary>
    public static Hello Decode(ByteReader r)
    {
        ushort revision = r.GetU16();
        string clientModel = r.GetString16();
        string clientName = r.GetString16();
        return new Hello(clientModel, clientName, r.GetU32(), revision);
    }
}

public sealed class HelloAck : IWireMessage
{
    public static MessageType MessageType => MessageType.HelloAck;
    public static ChannelId Channel => ChannelId.Control;
    public ushort ProtocolRevision;
    public byte DisplayCount;
    public CodecSet SupportedCodecs;
    public ushort MaxWidth, MaxHeight;
    public byte MaxFps;
    public ushort UdpPort;
    public string HostModel;        // optional capability; absent decodes as ""
    public uint Capabilities;       // optional bits
    /// <summary>
    /// Parameter order differs from wire order: the protocol revision comes last here but first on
    /// the wire.
    /// </summary>
    public HelloAck(byte displayCount, CodecSet codecs, ushort maxWidth, ushort maxHeight, byte maxFps, ushort udpPort = 0,
        ushort protocolRevision = MacPad.Core.ProtocolRevision.Current, string hostModel = "", uint capabilities = 0)
    { ProtocolRevision = protocolRevision; DisplayCount = displayCount; SupportedCodecs = codecs; MaxWidth = maxWidth; MaxHeight = maxHeight; MaxFps = maxFps; UdpPort = udpPort; HostModel = hostModel; Capabilities = capabilities; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU16(ProtocolRevision); w.PutU8(DisplayCount); w.PutU8((byte)SupportedCodecs);
        w.PutU16(MaxWidth); w.PutU16(MaxHeight); w.PutU8(MaxFps); w.PutU16(UdpPort);
        w.PutString16(HostModel);
        // Zero capabilities are left out, and Decode gives 0 when fewer than 4 bytes remain, so
        // the value round-trips either way.
        if (Capabilities != 0) { w.PutU32(Capabilities); }
    }

    public static HelloAck Decode(ByteReader r)
    {
        ushort protocolRevision = r.GetU16();
        byte displays = r.GetU8();
        var codecs = (CodecSet)r.GetU8();
        ushort maxWidth = r.GetU16();
        ushort maxHeight = r.GetU16();
        byte maxFps = r.GetU8();
        ushort udpPort = r.GetU16();
        // HostModel is always written by EncodePayload; this check only lets payloads that end
        // after UdpPort decode with an empty model.
        string hostModel = r.Remaining > 0 ? r.GetString16() : "";
        uint capabilities = r.Remaining >= 4 ? r.GetU32() : 0U;
        return new HelloAck(displays, codecs, maxWidth, maxHeight, maxFps, udpPort, protocolRevision, hostModel, capabilities);
    }
}

public sealed class PairBegin : IWireMessage
{
    public static MessageType MessageType => MessageType.PairBegin;
    public static ChannelId Channel => ChannelId.Control;
    public PairMode Mode;
    public PairBegin(PairMode mode) => Mode = mode;
    public void EncodePayload(ByteWriter w) => w.PutU8((byte)Mode);
    public static PairBegin Decode(ByteReader r) => new((PairMode)r.GetU8());
}

public sealed class KxEphemeral : IWireMessage
{
    public static MessageType MessageType => MessageType.KxEphemeral;
    public static ChannelId Channel => ChannelId.Control;
    public byte[] PublicKey;
    public KxEphemeral(byte[] publicKey) => PublicKey = publicKey;
    public void EncodePayload(ByteWriter w) => w.PutVarData16(PublicKey);
    public static KxEphemeral Decode(ByteReader r) => new(r.GetVarData16());
}

public sealed class KxConfirm : IWireMessage
{
    public static MessageType MessageType => MessageType.KxConfirm;
    public static ChannelId Channel => ChannelId.Control;
    public byte[] Tag;
    public KxConfirm(byte[] tag) => Tag = tag;
    public void EncodePayload(ByteWriter w) => w.PutVarData16(Tag);
    public static KxConfirm Decode(ByteReader r) => new(r.GetVarData16());
}

public sealed class PairIdentity : IWireMessage
{
    public static MessageType MessageType => MessageType.PairIdentity;
    public static ChannelId Channel => ChannelId.Control;
    public byte[] LongTermPublicKey;
    public byte[] Signature;
    public PairIdentity(byte[] longTermPublicKey, byte[] signature)
    { LongTermPublicKey = longTermPublicKey; Signature = signature; }

    public void EncodePayload(ByteWriter w) { w.PutVarData16(LongTermPublicKey); w.PutVarData16(Signature); }
    /// <summary>
    /// Arguments are evaluated left to right, so the first length-prefixed block becomes the
    /// long-term public key and the second the signature.
    /// </summary>
    public static PairIdentity Decode(ByteReader r) => new(r.GetVarData16(), r.GetVarData16());
}

public sealed class PairResult : IWireMessage
{
    public static MessageType MessageType => MessageType.PairResult;
    public static ChannelId Channel => ChannelId.Control;
    public bool Ok;
    public PairFailureReason Reason;
    public byte RetriesRemaining;

    public PairResult(bool ok, PairFailureReason reason = PairFailureReason.None, byte retriesRemaining = 0)
    {
        Ok = ok;
        Reason = reason;
        RetriesRemaining = retriesRemaining;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutBool(Ok);
        w.PutU8((byte)Reason);
        w.PutU8(RetriesRemaining);
    }

    /// <summary>
    /// Wire layout is one bool, then the reason byte, then the retry count.
    /// </summary>
    public static PairResult Decode(ByteReader r) => new(r.GetBool(), (PairFailureReason)r.GetU8(), r.GetU8());
}

public sealed class SessionKeys : IWireMessage
{
    public static MessageType MessageType => MessageType.SessionKeys;
    public static ChannelId Channel => ChannelId.Control;
    public uint SessionKeyId;
    public SessionKeys(uint id) => SessionKeyId = id;
    public void EncodePayload(ByteWriter w) => w.PutU32(SessionKeyId);
    public static SessionKeys Decode(ByteReader r) => new(r.GetU32());
}

/// <summary>
/// FocusGeometry.Viewport fills these with display-relative fractions, each clamped to 0..1 and
/// rounded to four decimal places.
/// </summary>
public readonly struct VideoViewport
{
    public float X { get; }
    public float Y { get; }
    public float Width { get; }
    public float Height { get; }

    public VideoViewport(float x, float y, float width, float height)
    { X = x; Y = y; Width = width; Height = height; }

    /// <summary>
    /// The whole display: origin 0,0 with width and height 1.
    /// </summary>
    public static readonly VideoViewport Fullscreen = new(0, 0, 1, 1);
}

public sealed class DisplayGeometry : IWireMessage
{
    public static MessageType MessageType => MessageType.DisplayGeometry;
    public static ChannelId Channel => ChannelId.Control;
    public ushort Width;
    public ushort Height;
    public float Scale;
    public bool ExternalConnected;
    public VideoViewport Viewport;
    public uint VideoEpoch;
    public uint ViewportTransitionId;
    public uint MinimumFrameId;
    public bool CaptureSourceIsWindow;
    public DisplayGeometry(ushort width, ushort height, float scale, bool externalConnected,
        VideoViewport? viewport = null, uint videoEpoch = 0, uint viewportTransitionId = 0, uint minimumFrameId = 0,
        bool captureSourceIsWindow = false)
    {
        Width = width;
        Height = height;
        Scale = scale;
        ExternalConnected = externalConnected;
        Viewport = viewport ?? VideoViewport.Fullscreen;
        VideoEpoch = videoEpoch;
        ViewportTransitionId = viewportTransitionId;
        MinimumFrameId = minimumFrameId;
        CaptureSourceIsWindow = captureSourceIsWindow;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU16(Width); w.PutU16(Height); w.PutF32(Scale); w.PutBool(ExternalConnected);
        w.PutF32(Viewport.X); w.PutF32(Viewport.Y); w.PutF32(Viewport.Width); w.PutF32(Viewport.Height);
        w.PutU32(VideoEpoch); w.PutU32(ViewportTransitionId); w.PutU32(MinimumFrameId);
        w.PutBool(CaptureSourceIsWindow);
    }

    /// <summary>
    /// Trailing groups are optional and read only when enough bytes remain: 16 for the four
    /// viewport floats, then 12 for the three ids, then 1 for the capture-source flag. Missing
    /// groups default to Fullscreen, zeros and false.
    /// </summary>
    public static DisplayGeometry Decode(ByteReader r)
    {
        ushort width = r.GetU16(), height = r.GetU16();
        float scale = r.GetF32();
        bool attached = r.GetBool();
        VideoViewport viewport = r.Remaining >= 16 ? new(r.GetF32(), r.GetF32(), r.GetF32(), r.GetF32()) : VideoViewport.Fullscreen;
        uint epoch = 0, transition = 0, minimum = 0;
        if (r.Remaining >= 12)
        {
            epoch = r.GetU32();
            transition = r.GetU32();
            minimum = r.GetU32();
        }
        bool captureIsWindow = r.Remaining >= 1 && r.GetBool();
        return new(width, height, scale, attached, viewport, epoch, transition, minimum, captureIsWindow);
    }
}

public sealed class CursorModeMessage : IWireMessage
{
    public static MessageType MessageType => MessageType.CursorMode;
    public static ChannelId Channel => ChannelId.Control;
    public CursorMode Mode;
    public CursorModeMessage(CursorMode mode) => Mode = mode;
    public void EncodePayload(ByteWriter w) => w.PutU8((byte)Mode);
    public static CursorModeMessage Decode(ByteReader r) => new((CursorMode)r.GetU8());
}

public sealed class VideoFormat : IWireMessage
{
    public static MessageType MessageType => MessageType.VideoFormat;
    public static ChannelId Channel => ChannelId.Control;
    public VideoCodec Codec;
    public uint Generation, Epoch;
    public byte[] Vps;          // present for HEVC; empty for H.264
    public byte[] Sps, Pps;
    /// <summary>
    /// Parameter order is sps, pps, vps, while the wire order is vps, sps, pps. A null vps becomes
    /// an empty array, so EncodePayload always has something to write.
    /// </summary>
    public VideoFormat(VideoCodec codec, uint generation, byte[] sps, byte[] pps, byte[] vps = null, uint epoch = 0)
    { Codec = codec; Generation = generation; Sps = sps; Pps = pps; Vps = vps ?? Array.Empty<byte>(); Epoch = epoch; }

    public void EncodePayload(ByteWriter w)
    {
        // Vps is written even when empty, so every payload has all three length-prefixed blocks
        // before the epoch.
        w.PutU8((byte)Codec); w.PutU32(Generation); w.PutVarData16(Vps); w.PutVarData16(Sps); w.PutVarData16(Pps);
        w.PutU32(Epoch);
    }

    public static VideoFormat Decode(ByteReader r)
    {
        byte raw = r.GetU8();
        uint gen = r.GetU32();
        var vps = r.GetVarData16();
        var sps = r.GetVarData16();
        var pps = r.GetVarData16();
        // Epoch is optional at the end; payloads without it decode with epoch 0.
        uint epoch = r.Remaining >= 4 ? r.GetU32() : 0;
        return new((VideoCodec)raw, gen, sps, pps, vps, epoch);
    }
}

/// <summary>One clipboard transfer; on decode the MIME type must be one that <see cref="ClipboardPolicy"/>
/// allows and the payload must stay within its limit.</summary>
public sealed class Clipboard : IWireMessage
{
    public static MessageType MessageType => MessageType.Clipboard;
    public static ChannelId Channel => ChannelId.Control;
    public uint TransferId;
    public string Mime;
    public byte[] Payload;

    public Clipboard(string mime, byte[] payload, uint transferId = 0)
    {
        TransferId = transferId;
        Mime = mime;
        Payload = payload;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(TransferId);
        w.PutString16(Mime);
        w.PutVarData32(Payload);
    }

    public static Clipboard Decode(ByteReader r)
    {
        uint transfer = r.GetU32();
        // The type is lowercased before the policy lookup, so a decoded Mime is always lowercase.
        string mime = r.GetString16().ToLowerInvariant();
        int maximum = ClipboardPolicy.MaximumBytes(mime);
        // A limit of 0 is how ClipboardPolicy marks a type it does not accept.
        if (maximum == 0) { throw WireException.Invalid("clipboard mime"); }
        // The length is read on its own, not as one length-prefixed block, so it can be checked
        // against the MIME limit before any payload bytes are read.
        uint length = r.GetU32();
        if (length > maximum) { throw WireException.Invalid("clipboard payload too large"); }
        // The cast is in range: length has just been bounded by an int maximum.
        return new(mime, r.GetBytes((int)length), transfer);
    }
}

/// <summary>Clipboard MIME types allowed by the protocol and their payload size limits.</summary>
public static class ClipboardPolicy
{
    public const string TextMime = "text/plain;charset=utf-8";
    public const string PngMime = "image/png";
    public const string JpegMime = "image/jpeg";
    public const string FileMime = "application/x-macpad-file";
    public const string ErrorMime = "application/x-macpad-clipboard-error";
    public const string HostLocalFileNotice = "设备中转一次仅支持 1 个不超过 100 MB 的文件";
    /// <summary>
    /// Text and the error type share this 512 KiB limit.
    /// </summary>
    public const int MaximumTextBytes = 512 * 1024;
    public const int MaximumImageBytes = 4 * 1024 * 1024;
    public const int MaximumFileBytes = 100_000_000;
    public const int MaximumFileNameBytes = 1024;
    /// <summary>Filename prefix plus a 100 MB file and its 32-bit prefix.</summary>
    public const int MaximumFilePayloadBytes = MaximumFileNameBytes + MaximumFileBytes + 6;
    /// <summary>
    /// Lowercases again, so callers other than Clipboard.Decode get the same case-insensitive
    /// match; any other type maps to 0.
    /// </summary>
    public static int MaximumBytes(string mime) => mime.ToLowerInvariant() switch {
        TextMime or ErrorMime => MaximumTextBytes,
        PngMime or JpegMime => MaximumImageBytes,
        FileMime => MaximumFilePayloadBytes,
        _ => 0,
    };
}

/// <summary>File-name plus contents envelope used solely inside <see cref="Clipboard"/>
/// payloads carrying <see cref="ClipboardPolicy.FileMime"/>.</summary>
public sealed class ClipboardFilePayload
{
    public string FileName { get; }
    public byte[] Data { get; }

    public ClipboardFilePayload(string fileName, byte[] data)
    {
        int nameBytes = System.Text.Encoding.UTF8.GetByteCount(fileName);
        // Rejects empty or overlong UTF-8 names, the names "." and "..", and any name containing a
        // slash, backslash or NUL character.
        bool unsafeName = nameBytes == 0 || nameBytes > ClipboardPolicy.MaximumFileNameBytes
            || fileName is "." or ".." || fileName.IndexOfAny(['/', '\\', '\0']) >= 0;
        if (unsafeName) { throw WireException.Invalid("clipboard filename"); }
        // The 100,000,000-byte file limit applies on both encode and decode, because Decode also
        // goes through this constructor.
        if (data.Length > ClipboardPolicy.MaximumFileBytes) { throw WireException.Invalid("clipboard file too large"); }
        FileName = fileName;
        Data = data;
    }

    public byte[] Encode()
    {
        // Capacity is the data plus the name's UTF-8 bytes plus 6 prefix bytes; the same 6 appears
        // in ClipboardPolicy.MaximumFilePayloadBytes.
        var writer = new ByteWriter(Data.Length + System.Text.Encoding.UTF8.GetByteCount(FileName) + 6);
        writer.PutString16(FileName);
        writer.PutVarData32(Data);
        return writer.ToArray();
    }

    public static ClipboardFilePayload Decode(byte[] payload)
    {
        var reader = new ByteReader(payload);
        string fileName = reader.GetString16();
        byte[] data = reader.GetVarData32();
        // The envelope must fill the clipboard payload exactly; any trailing bytes after the data
        // block throw.
        if (!reader.IsAtEnd) { throw WireException.Invalid("clipboard file trailing bytes"); }
        return new(fileName, data);
    }
}
