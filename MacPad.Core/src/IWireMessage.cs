/*
 * Gives each wire message type a static message code and channel, plus payload encoding.
 */
namespace MacPad.Core;

public enum ChannelId : byte
{
    Control = 0,
    Input = 1,
    Pointer = 2,
    Video = 3,
}

public interface IWireMessage
{
    static abstract MessageType MessageType { get; }
    static abstract ChannelId Channel { get; }
    void EncodePayload(ByteWriter w);
}
