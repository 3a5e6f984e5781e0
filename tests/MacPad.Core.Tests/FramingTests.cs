namespace MacPad.Core.Tests;

using MacPad.Core;

public class FramingTests
{
    [Fact]
    public void FramesSplitAcrossArbitraryChunksComeOutWholeAndInOrder()
    {
        byte[] stream = [.. Framing.EncodeReliable(new Heartbeat(7, 123456789)),
            .. Framing.EncodeReliable(new KeyEvent(KeyId.Return, true, KeyModifiers.ShiftLeft, 9))];
        var parser = new FrameParser();

        parser.Append(stream.AsSpan(0, 3));
        Assert.Null(parser.NextFrame());
        parser.Append(stream.AsSpan(3, 10));
        Assert.Null(parser.NextFrame());
        parser.Append(stream.AsSpan(13));

        var (first, firstBody) = parser.NextFrame()!.Value;
        Assert.Equal((ChannelId.Control, MessageType.Heartbeat), (first.Channel, first.Type));
        Assert.Equal(123456789UL, Heartbeat.Decode(firstBody).TxTimestampNanos);
        var (second, secondBody) = parser.NextFrame()!.Value;
        Assert.Equal((ChannelId.Input, MessageType.Key), (second.Channel, second.Type));
        Assert.Equal(9u, KeyEvent.Decode(secondBody).Seq);
        Assert.Null(parser.NextFrame());
    }

    /// <summary>A frame between the plaintext (64 KiB) and the encrypted limit passes only with the
    /// encrypted flag; until the flags have arrived the parser waits instead of deciding.</summary>
    [Theory]
    [InlineData(FrameFlags.Encrypted, false)]
    [InlineData((ushort)0, true)]
    public void LengthBetweenTheLimitsIsDecidedByTheEncryptedFlag(ushort flags, bool throws)
    {
        var parser = new FrameParser(Framing.MaximumUnauthenticatedFrameLength, 1024 * 1024);
        byte[] frame = Framing.EncodeReliableRaw(ChannelId.Control, MessageType.TextInput, flags, new byte[100_000]);

        parser.Append(frame.AsSpan(0, 6));
        Assert.Null(parser.NextFrame());
        parser.Append(frame.AsSpan(6, 2));
        if (throws)
        {
            var ex = Assert.Throws<WireException>(() => parser.NextFrame());
            Assert.Equal(WireException.Kind.FrameTooLarge, ex.Reason);
            return;
        }
        Assert.Null(parser.NextFrame());
        parser.Append(frame.AsSpan(8));
        Assert.Equal(flags, parser.NextFrame()!.Value.Header.Flags);
    }

    [Theory]
    [InlineData(1024 * 1024 + 1, WireException.Kind.FrameTooLarge)]
    [InlineData(3, WireException.Kind.InvalidValue)]
    public void ImpossibleLengthsThrowFromTheLengthPrefixAlone(uint declared, WireException.Kind kind)
    {
        var parser = new FrameParser(Framing.MaximumUnauthenticatedFrameLength, 1024 * 1024);
        parser.Append([(byte)(declared >> 24), (byte)(declared >> 16), (byte)(declared >> 8), (byte)declared]);

        Assert.Equal(kind, Assert.Throws<WireException>(() => parser.NextFrame()).Reason);
    }

    [Fact]
    public void FramesOfUnknownChannelOrTypeAreSkipped()
    {
        var parser = new FrameParser();
        parser.Append(Framing.EncodeReliableRaw(ChannelId.Control, (MessageType)250, 0, [1, 2, 3]));
        parser.Append(Framing.EncodeReliableRaw((ChannelId)9, MessageType.Hello, 0, [4]));
        parser.Append(Framing.EncodeReliable(new SelectDisplay(42)));

        var (header, body) = parser.NextFrame()!.Value;

        Assert.Equal(MessageType.SelectDisplay, header.Type);
        Assert.Equal(42u, SelectDisplay.Decode(body).DisplayID);
        Assert.Null(parser.NextFrame());
    }

    [Fact]
    public void DatagramsCarryChannelAndTypeWithoutLengthAndRejectUnknownTypes()
    {
        byte[] datagram = Framing.EncodeDatagramRaw(ChannelId.Pointer, MessageType.MoveDelta,
            Framing.Payload(new MoveDelta(5, 1.5f, -2f)));

        var (header, body) = Framing.ParseDatagram(datagram);

        Assert.Equal((ChannelId.Pointer, MessageType.MoveDelta), (header.Channel, header.Type));
        Assert.Equal(-2f, MoveDelta.Decode(body).Dy);
        Assert.Equal(WireException.Kind.UnknownType,
            Assert.Throws<WireException>(() => Framing.ParseDatagram([(byte)ChannelId.Pointer, 250, 0])).Reason);
    }
}
