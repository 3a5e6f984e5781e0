/*
 * Defines the two messages that carry remote dictation audio. MicFormat is sent on Control and
 * describes a generation's codec and sampling. MicFrame is sent on the Pointer channel and carries
 * one encoded frame; its Generation ties it to the format it must be decoded with. In each
 * message, Decode reads the fields in the same order EncodePayload writes them, and it throws
 * WireException on out-of-range sizes or values.
 */
namespace MacPad.Core;

/// <summary>
/// MicFormat - host -> client (Control). A dictation generation's complete codec description,
/// from which the client initializes its decoder for <see cref="MicFrame"/> data.
/// </summary>
public sealed class MicFormat : IWireMessage
{
    public const int MaximumCodecConfigBytes = 256;

    public uint Generation;
    public MicCodec Codec;
    /// <summary>Captured-source sample rate in Hz.</summary>
    public uint SampleRate;
    /// <summary>Captured-source channel count.</summary>
    public byte Channels;
    /// <summary>Samples per channel represented by one protocol frame.</summary>
    public ushort SamplesPerFrame;
    /// <summary>Codec-specific configuration bytes; may be empty.</summary>
    public byte[] CodecConfig;

    public static MessageType MessageType => MessageType.MicFormat;
    public static ChannelId Channel => ChannelId.Control;

    public MicFormat(
        uint generation, MicCodec codec, uint sampleRate, byte channels,
        ushort samplesPerFrame, byte[]? codecConfig = null)
    {
        Generation = generation; Codec = codec; SampleRate = sampleRate; Channels = channels;
        SamplesPerFrame = samplesPerFrame; CodecConfig = codecConfig ?? Array.Empty<byte>();
    }

    /// <summary>
    /// Seconds of audio per frame; for example, 960 samples at 48000 Hz gives 0.02 s. Decoded
    /// formats always have SampleRate of at least 8000, so the divisor is nonzero for them.
    /// </summary>
    public double FrameDuration => SamplesPerFrame / (double)SampleRate;

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Generation);
        w.PutU8((byte)Codec);
        w.PutU32(SampleRate);
        w.PutU8(Channels);
        w.PutU16(SamplesPerFrame);
        w.PutVarData16(CodecConfig);
    }

    public static MicFormat Decode(ByteReader r)
    {
        uint generation = r.GetU32();
        byte codec = r.GetU8();
        // An unknown codec byte is rejected outright, because the client could not initialize a
        // decoder for it.
        if (!Enum.IsDefined(typeof(MicCodec), codec))
            throw WireException.Invalid(nameof(MicCodec));
        uint sampleRate = r.GetU32();
        byte channels = r.GetU8();
        ushort samplesPerFrame = r.GetU16();
        // The 16-bit length is checked against the 256-byte limit before any config bytes are
        // read.
        int configLength = r.GetU16();
        if (configLength > MaximumCodecConfigBytes)
            throw WireException.Invalid("mic codec config too large");
        byte[] config = r.GetBytes(configLength);
        // These range checks run only after the config bytes have been consumed: 8 kHz to 192 kHz,
        // 1 to 8 channels, and a nonzero frame size.
        if (sampleRate is < 8_000 or > 192_000 || channels is < 1 or > 8 || samplesPerFrame == 0)
            throw WireException.Invalid("mic format");
        return new MicFormat(
            generation, (MicCodec)codec, sampleRate, channels, samplesPerFrame, config);
    }
}

/// <summary>
/// One opaque, already-encoded audio frame, tagged with its generation, sequence number and
/// capture time.
/// </summary>
public sealed class MicFrame : IWireMessage
{
    public const int MaximumPayloadBytes = 32_768;

    public uint Generation;
    public uint Seq;
    public ulong CaptureTimeMicros;
    public byte[] Payload;

    public static MessageType MessageType => MessageType.MicFrame;
    public static ChannelId Channel => ChannelId.Pointer;

    public MicFrame(uint generation, uint seq, ulong captureTimeMicros, byte[] payload)
    {
        Generation = generation; Seq = seq; CaptureTimeMicros = captureTimeMicros; Payload = payload;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Generation);
        w.PutU32(Seq);
        w.PutU64(CaptureTimeMicros);
        // The payload has no length prefix, so it must stay the last field; Decode takes every
        // remaining byte as the payload.
        w.PutBytes(Payload);
    }

    public static MicFrame Decode(ByteReader r)
    {
        uint generation = r.GetU32();
        uint seq = r.GetU32();
        ulong captureTime = r.GetU64();
        // Remaining is checked against the 32768-byte limit before the payload bytes are taken.
        if (r.Remaining > MaximumPayloadBytes)
            throw WireException.Invalid("mic frame too large");
        return new MicFrame(generation, seq, captureTime, r.GetRemaining());
    }
}
