/*
 * Defines the pointer-channel and video-channel datagram messages: relative and absolute pointer
 * moves, scroll, magnify and rotate steps, cumulative fixed-point motion, host cursor updates and
 * video frame slices. Each writes a fixed sequence of fields in EncodePayload and reads them back
 * in the same order in Decode, so the two must change together. Most carry a Seq, but none of
 * these types compare Seq values themselves. None of the decoders here check Remaining for
 * optional fields, and VideoDatagram takes everything after its header as the slice payload.
 */
namespace MacPad.Core;

public sealed class MoveDelta : IWireMessage
{
    public static MessageType MessageType => MessageType.MoveDelta;
    public static ChannelId Channel => ChannelId.Pointer;
    public uint Seq;
    public float Dx, Dy;

    public MoveDelta(uint seq, float dx, float dy) { Seq = seq; Dx = dx; Dy = dy; }

    /// <summary>
    /// Seq comes first, then Dx and Dy as 32-bit floats. ScrollDelta and PointerPosition share this
    /// layout and are told apart only by MessageType.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutF32(Dx);
        w.PutF32(Dy);
    }

    public static MoveDelta Decode(ByteReader r) => new(r.GetU32(), r.GetF32(), r.GetF32());
}

/// <summary>Absolute host-display point for the pointer.</summary>
public sealed class PointerPosition : IWireMessage
{
    public static MessageType MessageType => MessageType.PointerPosition;
    public static ChannelId Channel => ChannelId.Pointer;
    public uint Seq;
    public float X, Y;

    public PointerPosition(uint seq, float x, float y) { Seq = seq; X = x; Y = y; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutF32(X);
        w.PutF32(Y);
    }

    public static PointerPosition Decode(ByteReader r) => new(r.GetU32(), r.GetF32(), r.GetF32());
}

public sealed class ScrollDelta : IWireMessage
{
    public static MessageType MessageType => MessageType.ScrollDelta;
    public static ChannelId Channel => ChannelId.Pointer;
    public uint Seq;
    public float Dx, Dy;

    public ScrollDelta(uint seq, float dx, float dy) { Seq = seq; Dx = dx; Dy = dy; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutF32(Dx);
        w.PutF32(Dy);
    }

    public static ScrollDelta Decode(ByteReader r) => new(r.GetU32(), r.GetF32(), r.GetF32());
}

/// <summary>A magnify gesture's incremental scale step since the last emit.</summary>
public sealed class MagnifyDelta : IWireMessage
{
    public static MessageType MessageType => MessageType.MagnifyDelta;
    public static ChannelId Channel => ChannelId.Pointer;
    public uint Seq;
    /// <summary>
    /// This is the scale change since the previous emitted step, not a running total.
    /// </summary>
    public float Magnification;

    public MagnifyDelta(uint seq, float magnification) { Seq = seq; Magnification = magnification; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutF32(Magnification);
    }

    public static MagnifyDelta Decode(ByteReader r) => new(r.GetU32(), r.GetF32());
}

/// <summary>Incremental delta for a two-finger rotation gesture, in degrees.</summary>
public sealed class RotateDelta : IWireMessage
{
    public static MessageType MessageType => MessageType.RotateDelta;
    public static ChannelId Channel => ChannelId.Pointer;
    public uint Seq;
    /// <summary>
    /// This is the change in degrees since the previous emitted step, not an absolute angle.
    /// </summary>
    public float RotationDegrees;

    public RotateDelta(uint seq, float rotationDegrees) { Seq = seq; RotationDegrees = rotationDegrees; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutF32(RotationDegrees);
    }

    public static RotateDelta Decode(ByteReader r) => new(r.GetU32(), r.GetF32());
}

/// <summary>A host capture frame slice delivered over UDP. Frames larger than a single datagram are split into slices that the client reassembles by FrameId + SliceIndex.</summary>
public sealed class VideoDatagram : IWireMessage
{
    public static MessageType MessageType => MessageType.VideoSlice;
    public static ChannelId Channel => ChannelId.Video;
    public uint FrameId;
    /// <summary>
    /// Together with FrameId, this identifies which slice of a multi-slice frame this datagram
    /// holds. SliceCount gives the number of slices in that frame.
    /// </summary>
    public ushort SliceIndex;
    public ushort SliceCount;
    public ulong CaptureTimestampNanos;
    public VideoFrameType FrameType;
    public byte Flags;
    public byte[] Payload;

    public VideoDatagram(uint frameId, ushort sliceIndex, ushort sliceCount, ulong captureTimestampNanos, VideoFrameType frameType, byte[] payload, byte flags = 0)
    {
        FrameId = frameId;
        SliceIndex = sliceIndex;
        SliceCount = sliceCount;
        CaptureTimestampNanos = captureTimestampNanos;
        FrameType = frameType;
        Payload = payload;
        Flags = flags;
    }

    /// <summary>
    /// The header is a fixed 18 bytes (4 + 2 + 2 + 8 + 1 + 1) followed by the slice bytes. Payload
    /// has no length field, so it must stay the last field written.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(FrameId);
        w.PutU16(SliceIndex);
        w.PutU16(SliceCount);
        w.PutU64(CaptureTimestampNanos);
        w.PutU8((byte)FrameType);
        w.PutU8(Flags);
        w.PutBytes(Payload);
    }

    public static VideoDatagram Decode(ByteReader r)
    {
        uint frameId = r.GetU32();
        ushort sliceIndex = r.GetU16();
        ushort sliceCount = r.GetU16();
        ulong captureTimestamp = r.GetU64();
        var frameType = (VideoFrameType)r.GetU8();
        byte flags = r.GetU8();
        // Everything after the header is taken as the payload, so a datagram with an 18-byte
        // header and 1000 trailing bytes yields a 1000-byte Payload.
        byte[] payload = r.GetRemaining();
        return new VideoDatagram(frameId, sliceIndex, sliceCount, captureTimestamp, frameType, payload, flags);
    }
}

/// <summary>Cumulative pointer motion totals in fixed-point units. Every packet carries the full <see cref="TotalX"/> / <see cref="TotalY"/> snapshot.</summary>
public sealed class PointerMotion : IWireMessage
{
    public static MessageType MessageType => MessageType.PointerMotion;
    public static ChannelId Channel => ChannelId.Pointer;

    /// <summary>Sub-point resolution: 256 fractional steps per point.</summary>
    public const double UnitsPerPoint = 256.0;

    public uint Seq;
    /// <summary>Cumulative X offset in <see cref="UnitsPerPoint"/> fixed-point units.</summary>
    public int TotalX;
    /// <summary>
    /// Uses the same units as TotalX, 256 per point. For example, a total of 640 means 2.5 points.
    /// </summary>
    public int TotalY;

    /// <summary>
    /// Because each packet carries totals rather than steps, any single packet gives the full
    /// offset on its own.
    /// </summary>
    public PointerMotion(uint seq, int totalX, int totalY) { Seq = seq; TotalX = totalX; TotalY = totalY; }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        // The signed totals are cast to uint for the wire and back to int in Decode, so the bit
        // pattern round-trips. For example, -256 (minus one point) travels as 0xFFFFFF00.
        w.PutU32((uint)TotalX);
        w.PutU32((uint)TotalY);
    }

    public static PointerMotion Decode(ByteReader r) =>
        new(r.GetU32(), (int)r.GetU32(), (int)r.GetU32());
}

/// <summary>Host→client cursor update carrying coordinates, visibility, and the latest applied input Seq.</summary>
public sealed class CursorPosition : IWireMessage
{
    public static MessageType MessageType => MessageType.CursorPosition;
    public static ChannelId Channel => ChannelId.Pointer;
    public uint Seq;
    public float X, Y;
    public bool Visible;
    /// <summary>
    /// This is the echoed Seq of an input the host applied, and it is separate from this message's
    /// own Seq.
    /// </summary>
    public uint LastAppliedInputSeq;

    public CursorPosition(uint seq, float x, float y, bool visible, uint lastAppliedInputSeq)
    {
        Seq = seq;
        X = x;
        Y = y;
        Visible = visible;
        LastAppliedInputSeq = lastAppliedInputSeq;
    }

    /// <summary>
    /// The layout is Seq, X, Y as floats, the visibility flag, and then LastAppliedInputSeq. Decode
    /// reads these as separate locals in the same order.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Seq);
        w.PutF32(X);
        w.PutF32(Y);
        w.PutBool(Visible);
        w.PutU32(LastAppliedInputSeq);
    }

    public static CursorPosition Decode(ByteReader r)
    {
        uint seq = r.GetU32();
        float x = r.GetF32();
        float y = r.GetF32();
        bool visible = r.GetBool();
        uint lastApplied = r.GetU32();
        return new CursorPosition(seq, x, y, visible, lastApplied);
    }
}
