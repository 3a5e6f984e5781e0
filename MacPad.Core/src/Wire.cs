/*
 * Provides the big-endian byte codec and the link's message types. Each message writes its fields
 * in a fixed order in EncodePayload, and its static Decode reads them back in that same order from
 * a ByteReader. The reader throws a Truncated WireException when input runs short. Decoders check
 * counts and lengths against caps before they allocate memory, and either reject or default
 * unknown enum values; encoders clamp a value or throw where a wire field is too narrow. Each
 * message exposes static MessageType and Channel values for routing. AppIcons.Batches keeps the
 * icon messages within the same size limit that AppIcons.Decode enforces.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MacPad.Core;

/// <summary>Wire-format and read failures.</summary>
public class WireException : Exception
{
    public enum Kind
    {
        Truncated,
        InvalidValue,
        UnknownType,
        Unsupported,
        ReplayRejected,
        FrameTooLarge,
    }

    /// <summary>
    /// Lets callers tell the class of a failure apart without parsing the message text.
    /// </summary>
    public Kind Reason { get; }

    public WireException(Kind reason, string message) : base(message)
    {
        Reason = reason;
    }

    public static WireException Truncated() => new(Kind.Truncated, "truncated");

    public static WireException Invalid(string what) => new(Kind.InvalidValue, what);

    public static WireException Unknown(byte t) => new(Kind.UnknownType, $"unknown type {t:x2}");

    public static WireException Replay() => new(Kind.ReplayRejected, "replay rejected");

    /// <summary>
    /// Takes a long, so a frame length beyond int range can still be reported exactly.
    /// </summary>
    public static WireException FrameTooLarge(long length, int limit) =>
        new(Kind.FrameTooLarge, $"frame too large: {length} bytes exceeds the {limit}-byte limit");
}

/// <summary>Append-only big-endian writer.</summary>
public sealed class ByteWriter
{
    private readonly List<byte> _data;

    public ByteWriter(int capacity = 64)
    {
        _data = new List<byte>(capacity);
    }

    /// <summary>The bytes written so far.</summary>
    public byte[] ToArray() => _data.ToArray();

    /// <summary>Byte count so far.</summary>
    public int Count => _data.Count;

    public void PutU8(byte v) => _data.Add(v);

    /// <summary>
    /// Writes the high byte first: 0x1234 becomes 0x12, 0x34.
    /// </summary>
    public void PutU16(ushort v)
    {
        _data.Add((byte)(v >> 8));
        _data.Add((byte)v);
    }

    public void PutU32(uint v)
    {
        _data.Add((byte)(v >> 24));
        _data.Add((byte)(v >> 16));
        _data.Add((byte)(v >> 8));
        _data.Add((byte)v);
    }

    public void PutU64(ulong v)
    {
        // The high 32 bits go first, so all eight bytes stay big-endian.
        PutU32((uint)(v >> 32));
        PutU32((uint)v);
    }

    /// <summary>
    /// Reinterprets the bits without changing them: -1 is written as 0xFF.
    /// </summary>
    public void PutI8(sbyte v) => PutU8(unchecked((byte)v));

    public void PutBool(bool v) => PutU8(v ? (byte)1 : (byte)0);

    /// <summary>
    /// Writes the IEEE bit pattern, so NaN payloads and negative zero survive a round trip through
    /// GetF32.
    /// </summary>
    public void PutF32(float v) => PutU32(BitConverter.SingleToUInt32Bits(v));

    public void PutF64(double v) => PutU64(BitConverter.DoubleToUInt64Bits(v));

    public void PutBytes(byte[] b) => _data.AddRange(b);

    public void PutBytes(ReadOnlySpan<byte> b)
    {
        foreach (var x in b)
        {
            _data.Add(x);
        }
    }

    /// <summary>u16 length prefix + bytes.</summary>
    public void PutVarData16(byte[] d)
    {
        // 65535 is the largest length the u16 prefix can hold; longer data throws InvalidValue
        // instead of being cut short. PutString16 applies this limit to UTF-8 bytes, not to
        // characters.
        if (d.Length > 0xFFFF)
        {
            throw WireException.Invalid("varData16 too large");
        }
        PutU16((ushort)d.Length);
        _data.AddRange(d);
    }

    /// <summary>u32 length prefix + bytes.</summary>
    public void PutVarData32(byte[] d)
    {
        // No check is needed here because an array length always fits in the u32 prefix.
        PutU32((uint)d.Length);
        _data.AddRange(d);
    }

    /// <summary>u16 length + UTF-8.</summary>
    public void PutString16(string s) => PutVarData16(Encoding.UTF8.GetBytes(s));
}

/// <summary>Bounds-checked big-endian reader.</summary>
public sealed class ByteReader
{
    /// <summary>
    /// The byte[] constructor keeps the caller's array itself, while the span constructor copies
    /// the bytes.
    /// </summary>
    private readonly byte[] _bytes;
    private int _pos;

    public ByteReader(byte[] bytes)
    {
        _bytes = bytes;
        _pos = 0;
    }

    public ByteReader(ReadOnlySpan<byte> bytes)
    {
        _bytes = bytes.ToArray();
        _pos = 0;
    }

    /// <summary>Unread byte count.</summary>
    public int Remaining => _bytes.Length - _pos;

    /// <summary>True when every byte has been consumed.</summary>
    public bool IsAtEnd => _pos >= _bytes.Length;

    public byte GetU8()
    {
        // This is the only bounds check for numeric reads, since GetU16, GetU32 and GetU64 are all
        // built on it. A short read can consume some bytes before it throws: GetU32 with 3 bytes
        // left advances by 2 and then throws.
        if (_pos >= _bytes.Length)
        {
            throw WireException.Truncated();
        }
        return _bytes[_pos++];
    }

    public ushort GetU16()
    {
        var a = GetU8();
        var b = GetU8();
        // Bytes 0x12 then 0x34 give 0x1234.
        return (ushort)((a << 8) | b);
    }

    public uint GetU32()
    {
        uint hi = GetU16();
        uint lo = GetU16();
        return (hi << 16) | lo;
    }

    public ulong GetU64()
    {
        ulong hi = GetU32();
        ulong lo = GetU32();
        return (hi << 32) | lo;
    }

    public sbyte GetI8() => unchecked((sbyte)GetU8());

    public bool GetBool() => GetU8() != 0;

    public float GetF32() => BitConverter.UInt32BitsToSingle(GetU32());

    public double GetF64() => BitConverter.UInt64BitsToDouble(GetU64());

    public byte[] GetBytes(int n)
    {
        // The n < 0 test matters for GetVarData32, where a u32 prefix of 0x80000000 casts to a
        // negative int and is rejected as Truncated. Comparing with Remaining also means _pos + n
        // is never computed out of range.
        if (n < 0 || Remaining < n)
        {
            throw WireException.Truncated();
        }
        var v = new byte[n];
        Array.Copy(_bytes, _pos, v, 0, n);
        _pos += n;
        return v;
    }

    public byte[] GetVarData16() => GetBytes(GetU16());

    public byte[] GetVarData32() => GetBytes((int)GetU32());

    public string GetString16() => Encoding.UTF8.GetString(GetVarData16());

    /// <summary>The rest, copied. End at exactly zero remaining.</summary>
    public byte[] GetRemaining()
    {
        // Never throws; at the end it returns an empty array.
        var v = new byte[Remaining];
        Array.Copy(_bytes, _pos, v, 0, v.Length);
        _pos = _bytes.Length;
        return v;
    }
}

/// <summary>Host to client notice. TLV 0x18.</summary>
public sealed class HostNotice : IWireMessage
{
    /// <summary>
    /// Only Decode enforces this cap, counting UTF-8 bytes; encoding is bounded only by the
    /// 65535-byte prefix.
    /// </summary>
    public const int MaximumTextBytes = 4096;

    /// <summary>Severity.</summary>
    public HostNoticeSeverity Severity;

    /// <summary>Notice code.</summary>
    public HostNoticeCode Code;

    /// <summary>Plain text for unknown codes.</summary>
    public string Text;

    /// <summary>Deck affordance.</summary>
    public HostNoticeAction Action;

    /// <summary>Identifier echoed by deck actions.</summary>
    public uint NoticeId;

    public static MessageType MessageType => MessageType.HostNotice;

    public static ChannelId Channel => ChannelId.Control;

    public HostNotice(HostNoticeSeverity severity, HostNoticeCode code, string text, uint noticeId, HostNoticeAction action = HostNoticeAction.None)
    {
        Severity = severity;
        Code = code;
        Text = text;
        Action = action;
        NoticeId = noticeId;
    }

    /// <summary>
    /// Layout: severity u8, code u16, text as u16 length plus UTF-8, action u16, id u32. Decode
    /// must read the fields in exactly this order.
    /// </summary>
    public void EncodePayload(ByteWriter w)
    {
        w.PutU8((byte)Severity);
        w.PutU16((ushort)Code);
        w.PutString16(Text);
        w.PutU16((ushort)Action);
        w.PutU32(NoticeId);
    }

    public static HostNotice Decode(ByteReader r)
    {
        var severity = r.GetU8();
        var code = r.GetU16();
        // The text length is read by hand rather than through GetString16, so the cap is checked
        // before the bytes are copied.
        var textLength = r.GetU16();
        if (textLength > MaximumTextBytes)
        {
            throw WireException.Invalid("host notice text too long");
        }

        var text = Encoding.UTF8.GetString(r.GetBytes(textLength));
        var action = r.GetU16();
        var noticeId = r.GetU32();
        // A severity, code or action value that the enum does not define becomes the enum's
        // default instead of failing the message. The text and the id are kept as they were
        // received.
        return new HostNotice(
            Enum.IsDefined(typeof(HostNoticeSeverity), severity) ? (HostNoticeSeverity)severity : default,
            Enum.IsDefined(typeof(HostNoticeCode), code) ? (HostNoticeCode)code : default,
            text,
            noticeId,
            Enum.IsDefined(typeof(HostNoticeAction), action) ? (HostNoticeAction)action : default);
    }
}

/// <summary>Client to host deck affordance selection. TLV 0x19.</summary>
public sealed class DeckAction : IWireMessage
{
    /// <summary>Selected affordance.</summary>
    public HostNoticeAction Action;

    /// <summary>Notice identifier whose host actions are requested.</summary>
    public uint NoticeId;

    public static MessageType MessageType => MessageType.DeckAction;

    public static ChannelId Channel => ChannelId.Control;

    public DeckAction(HostNoticeAction action, uint noticeId)
    {
        Action = action;
        NoticeId = noticeId;
    }

    public void EncodePayload(ByteWriter w)
    {
        // The payload is a fixed 6 bytes.
        w.PutU16((ushort)Action);
        w.PutU32(NoticeId);
    }

    public static DeckAction Decode(ByteReader r)
    {
        var action = r.GetU16();
        var noticeId = r.GetU32();
        // An undefined action value decodes to the default action, as it does in HostNotice.
        return new DeckAction(Enum.IsDefined(typeof(HostNoticeAction), action) ? (HostNoticeAction)action : default, noticeId);
    }
}

/// <summary>
/// Stable identifier for a host application's icon bytes: FNV-1a 32 over the
/// PNG. Nonzero (zero means "no icon").
/// </summary>
public static class AppIconHash
{
    public static uint Of(byte[] png)
    {
        // This is the FNV-1a 32 offset basis, so an empty PNG hashes to 0x811C9DC5. Each byte is
        // first XORed in and then multiplied by the FNV prime.
        uint h = 0x811C9DC5;
        foreach (var b in png)
        {
            h ^= b;
            h *= 0x01000193;
        }
        // A result of zero is remapped to 1 so that zero keeps meaning "no icon"; inputs hashing
        // to 0 and to 1 therefore share the id 1.
        return h != 0 ? h : 1u;
    }
}

/// <summary>Client to host request for application icons. TLV 0x20.</summary>
public sealed class RequestAppIcons : IWireMessage
{
    /// <summary>Bounds the number of app ids a client can request per message.</summary>
    public const int MaximumCount = 256;

    /// <summary>App group ids whose icons are wanted.</summary>
    public List<string> AppIds;

    public static MessageType MessageType => MessageType.RequestAppIcons;

    public static ChannelId Channel => ChannelId.Control;

    public RequestAppIcons(List<string> appIds)
    {
        AppIds = appIds;
    }

    public void EncodePayload(ByteWriter w)
    {
        // Only the first 256 ids are sent, which matches what Decode accepts: a list of 300 ids
        // sends 256 and drops the rest.
        var count = Math.Min(AppIds.Count, MaximumCount);
        w.PutU16((ushort)count);
        for (int i = 0; i < count; i++)
        {
            w.PutString16(AppIds[i]);
        }
    }

    public static RequestAppIcons Decode(ByteReader r)
    {
        var count = r.GetU16();
        // Checked before the list is allocated, so the capacity passed to it is at most 256.
        if (count > MaximumCount)
        {
            throw WireException.Invalid("app icon request count");
        }
        var ids = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            ids.Add(r.GetString16());
        }
        return new RequestAppIcons(ids);
    }
}

/// <summary>One application's icon bytes. Within TLV 0x21.</summary>
public sealed class AppIconEntry
{
    /// <summary>App group id the icon belongs to.</summary>
    public string AppId;

    /// <summary>FNV-1a 32 content id, from <see cref="AppIconHash"/> (nonzero).</summary>
    public uint Hash;

    /// <summary>Encoded PNG, no larger than <see cref="AppIcons.MaximumIconBytes"/>.</summary>
    public byte[] Png;

    public AppIconEntry(string appId, uint hash, byte[] png)
    {
        AppId = appId;
        Hash = hash;
        Png = png;
    }

    /// <summary>Bytes this entry occupies on the wire.</summary>
    public int EncodedSize => 2 + System.Text.Encoding.UTF8.GetByteCount(AppId) + 4 + 4 + Png.Length;

    public void Encode(ByteWriter w)
    {
        // The layout matches EncodedSize: 2 + id bytes + 4 for the hash + 4 for the length + the
        // PNG. For example, id "ab" with a 1000-byte PNG takes 1012 bytes.
        w.PutString16(AppId);
        w.PutU32(Hash);
        w.PutVarData32(Png);
    }

    public static AppIconEntry Decode(ByteReader r)
    {
        var appId = r.GetString16();
        var hash = r.GetU32();
        // The u32 length is compared before the int cast, so a large value cannot turn negative.
        // The hash is taken as sent.
        var length = r.GetU32();
        if (length > AppIcons.MaximumIconBytes)
        {
            throw WireException.Invalid("app icon too large");
        }
        return new AppIconEntry(appId, hash, r.GetBytes((int)length));
    }
}

/// <summary>
/// Application icon bytes, host to client. TLV 0x21. A message stays under
/// <see cref="MaximumPayloadBytes"/>; a large catalogue arrives as several messages.
/// </summary>
public sealed class AppIcons : IWireMessage
{
    /// <summary>
    /// Counts the 2-byte icon count plus every entry's EncodedSize; the outer message frame is not
    /// included.
    /// </summary>
    public const int MaximumPayloadBytes = 200 * 1024;

    /// <summary>Largest icon accepted.</summary>
    public const int MaximumIconBytes = 96 * 1024;

    /// <summary>Icons carried, in request order.</summary>
    public List<AppIconEntry> Icons;

    public static MessageType MessageType => MessageType.AppIcons;

    public static ChannelId Channel => ChannelId.Control;

    public AppIcons(List<AppIconEntry> icons)
    {
        Icons = icons;
    }

    /// <summary>Splits icons into messages that each stay under the payload limit.</summary>
    public static List<AppIcons> Batches(IEnumerable<AppIconEntry> icons)
    {
        var batches = new List<AppIcons>();
        var current = new List<AppIconEntry>();
        // Starts at 2 for the count field that EncodePayload writes.
        var used = 2;
        foreach (var icon in icons)
        {
            // An oversized icon is skipped and never split across messages.
            if (icon.Png.Length > MaximumIconBytes)
            {
                continue;
            }
            var size = icon.EncodedSize;
            // A new batch starts only when the current one is not empty, so every batch holds at
            // least one entry. For example, with id "a" and 90 KiB PNGs each entry takes 92171
            // bytes. Two entries bring used to 184344; a third would reach 276515, which is over
            // 204800, so it starts the next batch.
            if (current.Count > 0 && used + size > MaximumPayloadBytes)
            {
                batches.Add(new AppIcons(current));
                current = new List<AppIconEntry>();
                used = 2;
            }
            current.Add(icon);
            used += size;
        }
        // Empty input returns an empty list, so no message is sent at all.
        if (current.Count > 0)
        {
            batches.Add(new AppIcons(current));
        }
        return batches;
    }

    public void EncodePayload(ByteWriter w)
    {
        // Every entry is at least 10 bytes, so a batch from Batches holds far fewer than 65535
        // entries and this clamp never cuts it.
        var count = Math.Min(Icons.Count, 0xFFFF);
        w.PutU16((ushort)count);
        for (int i = 0; i < count; i++)
        {
            Icons[i].Encode(w);
        }
    }

    public static AppIcons Decode(ByteReader r)
    {
        var count = r.GetU16();
        // The initial capacity is capped so that a large claimed count does not allocate memory in
        // advance; the list still grows if the entries are really there.
        var icons = new List<AppIconEntry>(Math.Min((int)count, RequestAppIcons.MaximumCount));
        int used = 2;
        for (int i = 0; i < count; i++)
        {
            var icon = AppIconEntry.Decode(r);
            used += icon.EncodedSize;
            // The running total uses the same sum as Batches and is checked after each entry. A
            // message that grows past 200 KiB therefore fails as soon as the total passes the
            // limit.
            if (used > MaximumPayloadBytes)
            {
                throw WireException.Invalid("app icons message too large");
            }
            icons.Add(icon);
        }
        return new AppIcons(icons);
    }
}

/// <summary>
/// The system-audio stream's format and current configuration. Describes the
/// payload of the <see cref="MessageType.AudioFrame"/> messages that follow it. TLV 0x12.
/// </summary>
public sealed class AudioFormat : IWireMessage
{
    /// <summary>Largest accepted codec configuration record.</summary>
    public const int MaximumCodecConfigBytes = 256;

    /// <summary>Codec.</summary>
    public AudioCodec Codec;

    /// <summary>Sample rate in Hz.</summary>
    public uint SampleRate;

    /// <summary>Channel count.</summary>
    public byte Channels;

    /// <summary>Samples per channel in one coded frame.</summary>
    public ushort SamplesPerFrame;

    /// <summary>Codec configuration record handed to the decoder.</summary>
    public byte[] CodecConfig;

    /// <summary>Generation of this announcement.</summary>
    public uint Generation;

    public static MessageType MessageType => MessageType.AudioFormat;

    public static ChannelId Channel => ChannelId.Control;

    public AudioFormat(AudioCodec codec, uint sampleRate, byte channels, ushort samplesPerFrame, byte[] codecConfig, uint generation)
    {
        Codec = codec;
        SampleRate = sampleRate;
        Channels = channels;
        SamplesPerFrame = samplesPerFrame;
        CodecConfig = codecConfig;
        Generation = generation;
    }

    public void EncodePayload(ByteWriter w)
    {
        // Layout: codec u8, rate u32, channels u8, samples u16, config as u16 length plus bytes,
        // generation u32.
        w.PutU8((byte)Codec);
        w.PutU32(SampleRate);
        w.PutU8(Channels);
        w.PutU16(SamplesPerFrame);
        w.PutVarData16(CodecConfig);
        w.PutU32(Generation);
    }

    public static AudioFormat Decode(ByteReader r)
    {
        var codec = r.GetU8();
        // Unlike the notice enums, an unknown codec rejects the whole message.
        if (!Enum.IsDefined(typeof(AudioCodec), codec))
        {
            throw WireException.Invalid("AudioCodec");
        }
        var sampleRate = r.GetU32();
        var channels = r.GetU8();
        var samplesPerFrame = r.GetU16();
        var configLength = r.GetU16();
        // The config length is checked before its bytes are read.
        if (configLength > MaximumCodecConfigBytes)
        {
            throw WireException.Invalid("audio codec config too large");
        }
        var codecConfig = r.GetBytes(configLength);
        var generation = r.GetU32();
        // These checks run after every field has been read and accept 8–192 kHz, 1 to 8 channels
        // and a nonzero frame size. EncodePayload does not check them.
        if (sampleRate < 8_000 || sampleRate > 192_000 || channels < 1 || channels > 8 || samplesPerFrame == 0)
        {
            throw WireException.Invalid("audio format");
        }
        return new AudioFormat((AudioCodec)codec, sampleRate, channels, samplesPerFrame, codecConfig, generation);
    }
}

/// <summary>
/// An encoded system-audio packet. TLV 0x13. The payload runs to the end of
/// the message, so the frame carries its own bound on size.
/// </summary>
public sealed class AudioFrame : IWireMessage
{
    /// <summary>Largest accepted payload.</summary>
    public const int MaximumPayloadBytes = 32 * 1024;

    /// <summary>Stream generation, from the matching format message.</summary>
    public uint Generation;

    /// <summary>Monotonic sequence number within the generation.</summary>
    public uint Seq;

    /// <summary>Capture time, in microseconds.</summary>
    public ulong TimestampMicros;

    /// <summary>Encoded audio payload.</summary>
    public byte[] Payload;

    public static MessageType MessageType => MessageType.AudioFrame;

    /// <summary>
    /// Travels on the Pointer channel, while every other message here uses Control.
    /// </summary>
    public static ChannelId Channel => ChannelId.Pointer;

    public AudioFrame(uint generation, uint seq, ulong timestampMicros, byte[] payload)
    {
        Generation = generation;
        Seq = seq;
        TimestampMicros = timestampMicros;
        Payload = payload;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(Generation);
        w.PutU32(Seq);
        w.PutU64(TimestampMicros);
        // The payload has no length prefix; it is whatever follows the 16-byte header, so the
        // frame must fill its buffer exactly. A 100-byte payload makes a 116-byte message.
        w.PutBytes(Payload);
    }

    public static AudioFrame Decode(ByteReader r)
    {
        var generation = r.GetU32();
        var seq = r.GetU32();
        var timestampMicros = r.GetU64();
        // The size is checked before GetRemaining copies the payload. An empty payload is
        // accepted.
        if (r.Remaining > MaximumPayloadBytes)
        {
            throw WireException.Invalid("audio frame too large");
        }
        return new AudioFrame(generation, seq, timestampMicros, r.GetRemaining());
    }
}

/// <summary>
/// Client's request for the host to start or stop sending system audio,
/// with a volume. TLV 0x14.
/// </summary>
public sealed class AudioStreamControl : IWireMessage
{
    /// <summary>Largest accepted volume.</summary>
    public const byte MaximumVolume = 100;

    /// <summary>Whether the client wants the stream at all.</summary>
    public bool Enabled;

    /// <summary>Volume percent, 0 through 100.</summary>
    public byte Volume;

    public static MessageType MessageType => MessageType.AudioStreamControl;

    public static ChannelId Channel => ChannelId.Control;

    /// <summary>Clamps the volume to the supported range.</summary>
    public AudioStreamControl(bool enabled, byte volume = MaximumVolume)
    {
        Enabled = enabled;
        // Decode also goes through this constructor, so a received volume of 250 becomes 100.
        Volume = Math.Min(volume, MaximumVolume);
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutBool(Enabled);
        w.PutU8(Volume);
    }

    /// <summary>
    /// Arguments are evaluated left to right, so the flag is read before the volume, matching the
    /// encode order. Any nonzero flag byte means enabled.
    /// </summary>
    public static AudioStreamControl Decode(ByteReader r) => new AudioStreamControl(r.GetBool(), r.GetU8());
}

/// <summary>HostPairState helpers kept outside the enum so the enum stays data.</summary>
public static class HostPairStateExtensions
{
    /// <summary>
    /// Every state other than Known is written as "required".
    /// </summary>
    public static string Wire(this HostPairState s) => s == HostPairState.Known ? "known" : "required";

    /// <summary>
    /// The match is exact and case-sensitive; any other string gives null.
    /// </summary>
    public static HostPairState? Parse(string raw) => raw switch
    {
        "known" => HostPairState.Known,
        "required" => HostPairState.Required,
        _ => null,
    };
}
