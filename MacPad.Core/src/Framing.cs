/*
 * Turns typed messages into byte frames and turns received bytes back into frame headers and
 * payload readers. Reliable frames carry a length prefix, so FrameParser keeps unconsumed bytes
 * between Append calls and gives back one complete frame per NextFrame call. Datagram frames are
 * parsed one whole packet at a time. Each returned ByteReader starts at the payload, so a
 * message's Decode method can read it directly.
 */
namespace MacPad.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Decoded header of one frame; datagram headers are built without flags, so Flags is 0 for them.
/// </summary>
public readonly struct FrameHeader
{
    public ChannelId Channel { get; }
    public MessageType Type { get; }
    public ushort Flags { get; }

    public FrameHeader(ChannelId channel, MessageType type, ushort flags = 0)
    {
        Channel = channel;
        Type = type;
        Flags = flags;
    }
}

/// <summary>
/// Reliable stream frames have a 4-byte
/// total length followed by [channel:u8][type:u8][flags:u16]. Datagram frames
/// contain no prefix: [channel][type][payload].
/// </summary>
public static class Framing
{
    /// <summary>
    /// The four-byte length prefix plus the four-byte body header: the number of bytes that must be
    /// buffered before a reliable frame's flags can be read.
    /// </summary>
    public const int ReliableHeaderBytes = 8;
    /// <summary>
    /// Channel, type and flags bytes; the length prefix counts these plus the payload, but not its
    /// own four bytes.
    /// </summary>
    public const int BodyHeaderBytes = 4;
    /// <summary>
    /// Default plaintext limit of 160 MiB, used by FrameParser when no limit is passed.
    /// </summary>
    public const int MaximumFrameLength = 160 * 1024 * 1024;
    public const int MaximumUnauthenticatedFrameLength = 64 * 1024;

    /// <summary>
    /// Reads the channel and type from the message type's static members, so M must be the concrete
    /// message type; flags are always 0.
    /// </summary>
    public static byte[] EncodeReliable<M>(M message) where M : IWireMessage
        => EncodeReliableRaw(M.Channel, M.MessageType, 0, Payload(message));

    /// <summary>The message's payload, without any header.</summary>
    internal static byte[] Payload<M>(M message) where M : IWireMessage
    {
        var writer = new ByteWriter();
        message.EncodePayload(writer);
        return writer.ToArray();
    }

    public static byte[] EncodeReliableRaw(ChannelId channel, MessageType type, ushort flags, byte[] payload)
    {
        // Capacity is payload plus body header plus prefix; a 10-byte payload gives an 18-byte
        // frame whose length field is 14.
        var writer = new ByteWriter(payload.Length + BodyHeaderBytes + 4);
        writer.PutU32((uint)(BodyHeaderBytes + payload.Length));
        writer.PutU8((byte)channel);
        writer.PutU8((byte)type);
        writer.PutU16(flags);
        writer.PutBytes(payload);
        return writer.ToArray();
    }

    public static byte[] EncodeDatagramRaw(ChannelId channel, MessageType type, byte[] payload)
    {
        // Two header bytes and then the payload, with no length, because a datagram arrives whole.
        var writer = new ByteWriter(payload.Length + 2);
        writer.PutU8((byte)channel);
        writer.PutU8((byte)type);
        writer.PutBytes(payload);
        return writer.ToArray();
    }

    /// <summary>
    /// Unlike FrameParser, which skips frames with an unknown channel or type, this throws on them.
    /// The returned reader starts at the payload.
    /// </summary>
    public static (FrameHeader Header, ByteReader Body) ParseDatagram(byte[] data)
    {
        var reader = new ByteReader(data);
        byte channelRaw = reader.GetU8();
        byte typeRaw = reader.GetU8();
        if (!Enum.IsDefined(typeof(ChannelId), channelRaw))
        {
            throw WireException.Unknown(channelRaw);
        }
        if (!Enum.IsDefined(typeof(MessageType), typeRaw))
        {
            throw WireException.Unknown(typeRaw);
        }
        return (new FrameHeader((ChannelId)channelRaw, (MessageType)typeRaw), reader);
    }
}

/// <summary>Stateful parser for length-prefixed reliable stream frames.</summary>
public sealed class FrameParser
{
    /// <summary>Maximum plaintext frame length.</summary>
    public int MaximumFrameLength { get; set; }
    /// <summary>Maximum length of an encrypted reliable frame. Defaults to the accepted plaintext limit.</summary>
    public int MaximumEncryptedFrameLength { get; set; }

    /// <summary>
    /// Received bytes not yet consumed as complete frames; a partial frame stays here across Append
    /// calls.
    /// </summary>
    private readonly List<byte> _buffer = new();

    public FrameParser(int maximumFrameLength = Framing.MaximumFrameLength, int? maximumEncryptedFrameLength = null)
    {
        MaximumFrameLength = maximumFrameLength;
        MaximumEncryptedFrameLength = maximumEncryptedFrameLength ?? maximumFrameLength;
    }

    public void Append(byte[] data) => _buffer.AddRange(data);
    /// <summary>
    /// Adds one byte at a time because the span cannot be passed to AddRange.
    /// </summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            _buffer.Add(value);
        }
    }

    /// <summary>
    /// Returns the next complete frame, or null when more bytes are needed. The caller should call
    /// it again until it returns null, because one Append can complete several frames.
    /// </summary>
    public (FrameHeader Header, ByteReader Body)? NextFrame()
    {
        while (true)
        {
            if (_buffer.Count < 4)
            {
                return null;
            }
            // Big-endian length from the first four bytes, built as a long so that a set top bit
            // still gives a positive value for the limit checks.
            long totalLength = ((long)_buffer[0] << 24) | ((long)_buffer[1] << 16) | ((long)_buffer[2] << 8) | _buffer[3];
            // A length below 4 cannot hold the body header, so it throws; for example a prefix of
            // 00 00 00 02.
            if (totalLength < Framing.BodyHeaderBytes)
            {
                throw WireException.Invalid($"frame length {totalLength}");
            }
            // False means the length falls between the two limits and the flag bytes that choose
            // between them have not arrived yet.
            if (!LengthIsWithinLimit(totalLength))
            {
                return null;
            }
            // The cast cannot overflow: the limit check has already bounded totalLength by an int
            // limit.
            int frameBytes = 4 + (int)totalLength;
            if (_buffer.Count < frameBytes)
            {
                return null;
            }

            var framed = new byte[frameBytes];
            // The whole frame is copied out and removed before validation, so a skipped frame does
            // not stay in the buffer.
            _buffer.CopyTo(0, framed, 0, frameBytes);
            _buffer.RemoveRange(0, frameBytes);

            var reader = new ByteReader(framed);
            reader.GetU32(); // length is already represented in frameBytes
            byte channelRaw = reader.GetU8();
            byte typeRaw = reader.GetU8();
            ushort flags = reader.GetU16();
            if (!Enum.IsDefined(typeof(ChannelId), channelRaw) || !Enum.IsDefined(typeof(MessageType), typeRaw))
            {
                // The complete frame is already consumed, so a frame with an
                // unknown channel or type is skipped and parsing continues.
                continue;
            }
            return (new FrameHeader((ChannelId)channelRaw, (MessageType)typeRaw, flags), reader);
        }
    }

    /// <summary>
    /// With a plaintext limit of 65536 and an encrypted limit of 1048576, a length of 100000 passes
    /// only when the frame is flagged encrypted; a length above 1048576 throws at once.
    /// </summary>
    private bool LengthIsWithinLimit(long length)
    {
        int normalLimit = Math.Min(MaximumFrameLength, MaximumEncryptedFrameLength);
        if (length <= normalLimit)
        {
            return true;
        }

        // Lengths between the two limits depend on the frame flags: bit 0x0001 selects the
        // encrypted limit. Until the flags have arrived, wait for more data.
        int hardMaximum = Math.Max(MaximumFrameLength, MaximumEncryptedFrameLength);
        if (length > hardMaximum)
        {
            throw WireException.FrameTooLarge(length, hardMaximum);
        }
        if (_buffer.Count < Framing.ReliableHeaderBytes)
        {
            return false;
        }
        // Flags sit in bytes 6 and 7, right after the length, channel and type bytes, read
        // big-endian.
        ushort flags = (ushort)((_buffer[6] << 8) | _buffer[7]);
        int applicableLimit = (flags & FrameFlags.Encrypted) != 0 ? MaximumEncryptedFrameLength : MaximumFrameLength;
        if (length > applicableLimit)
        {
            throw WireException.FrameTooLarge(length, applicableLimit);
        }
        return true;
    }
}
