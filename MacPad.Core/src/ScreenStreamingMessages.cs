/*
 * Holds two client-to-host Control messages for screen video. VideoFrameAck carries one 32-bit
 * frame id. RequestVideoRecovery has an empty payload, so the message type alone carries its
 * meaning, and its Decode reads nothing from the reader.
 */
namespace MacPad.Core;

/// <summary>
/// VideoFrameAck - client -> host (Control).
/// </summary>
public sealed class VideoFrameAck : IWireMessage
{
    public uint FrameId;

    public static MessageType MessageType => MessageType.VideoFrameAck;
    public static ChannelId Channel => ChannelId.Control;

    public VideoFrameAck(uint frameId) => FrameId = frameId;

    public void EncodePayload(ByteWriter w) => w.PutU32(FrameId);

    public static VideoFrameAck Decode(ByteReader r) => new(r.GetU32());
}

/// <summary>
/// RequestVideoRecovery - client -> host (Control).
/// </summary>
public sealed class RequestVideoRecovery : IWireMessage
{
    public static MessageType MessageType => MessageType.RequestVideoRecovery;
    public static ChannelId Channel => ChannelId.Control;

    public void EncodePayload(ByteWriter w) { }
    public static RequestVideoRecovery Decode(ByteReader r) => new();
}
