using System.Text;

namespace MacPad.Core;

/// <summary>
/// Typed remote microphone control message: a session, an action and a purpose, plus an
/// optional dictation hotkey with its mode and, for resume, the last received sequence.
/// </summary>
public sealed class MicControl : IWireMessage
{
    /// <summary>Default computer-dictation hotkey. Supported hotkeys are named in
    /// <see cref="SupportedHotkeys"/>.</summary>
    public const KeyId DefaultHotkey = KeyId.OptionRight;
    /// <summary>
    /// Every key accepted as a computer-dictation hotkey: the left and right Option, Command,
    /// Control and Shift modifiers.
    /// </summary>
    public static readonly KeyId[] SupportedHotkeys =
    {
        KeyId.OptionRight, KeyId.OptionLeft, KeyId.CommandRight, KeyId.CommandLeft,
        KeyId.ControlRight, KeyId.ControlLeft, KeyId.ShiftRight, KeyId.ShiftLeft,
    };

    public uint SessionId;
    public MicControlAction Action;
    public MicPurpose Purpose;
    public MicControlFlags Flags;
    /// <summary>Dictation hotkey, or null when none is carried.</summary>
    public KeyId? Hotkey;
    public MicHotkeyMode HotkeyMode;
    /// <summary>Last sequence number received, for resuming.</summary>
    public uint LastSeq;

    public static MessageType MessageType => MessageType.MicControl;
    public static ChannelId Channel => ChannelId.Control;

    public MicControl(
        uint sessionId, MicControlAction action, MicPurpose purpose,
        MicControlFlags flags = MicControlFlags.None, KeyId? hotkey = null,
        MicHotkeyMode hotkeyMode = MicHotkeyMode.Hold, uint lastSeq = 0)
    {
        SessionId = sessionId;
        Action = action;
        Purpose = purpose;
        Flags = flags;
        Hotkey = hotkey;
        HotkeyMode = hotkeyMode;
        LastSeq = lastSeq;
    }

    /// <summary>The hotkey of a dictation request, when it is one of <see cref="SupportedHotkeys"/>; otherwise null.</summary>
    public KeyId? EffectiveHotkey =>
        Purpose == MicPurpose.Dictation &&
            Hotkey is not null &&
            Array.IndexOf(SupportedHotkeys, Hotkey.Value) >= 0
            ? Hotkey.Value
            : null;

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(SessionId);
        w.PutU8((byte)Action);
        w.PutU8((byte)Purpose);
        w.PutU8((byte)Flags);
        w.PutU16(Hotkey is { } key ? (ushort)key : (ushort)0);
        w.PutU8((byte)HotkeyMode);
        w.PutU32(LastSeq);
    }

    public static MicControl Decode(ByteReader r)
    {
        uint sessionId = r.GetU32();
        byte action = r.GetU8();
        byte purpose = r.GetU8();
        byte flags = r.GetU8();
        ushort raw = r.GetU16();
        byte mode = r.GetU8();
        uint lastSeq = r.GetU32();
        return new MicControl(
            sessionId,
            // Unknown values fall back to defaults; each endpoint acts only on the values it understands.
            Enum.IsDefined(typeof(MicControlAction), action) ? (MicControlAction)action : MicControlAction.Stop,
            Enum.IsDefined(typeof(MicPurpose), purpose) ? (MicPurpose)purpose : MicPurpose.Forward,
            (MicControlFlags)flags,
            raw is not 0 && KeyIdExtensions.IsDefined(raw) ? (KeyId)raw : null,
            Enum.IsDefined(typeof(MicHotkeyMode), mode) ? (MicHotkeyMode)mode : MicHotkeyMode.Hold,
            lastSeq);
    }
}

/// <summary>Host -> client computer-dictation status.</summary>
public sealed class MicStatus : IWireMessage
{
    public const int MaximumTextBytes = 4096;
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public uint SessionId;
    public MicStatusState State;
    public MicStatusReason Reason;
    public MicStatusFlags Flags;
    public string Text;

    public static MessageType MessageType => MessageType.MicStatus;
    public static ChannelId Channel => ChannelId.Control;

    /// <summary>True when the host advertises computer dictation as ready and is ready or active.</summary>
    public bool SupportsComputerDictation =>
        (Flags & MicStatusFlags.ComputerDictationReady) == MicStatusFlags.ComputerDictationReady &&
        (State is MicStatusState.Ready or MicStatusState.Active);

    public MicStatus(
        uint sessionId, MicStatusState state, MicStatusReason reason = MicStatusReason.Ok,
        MicStatusFlags flags = MicStatusFlags.None, string text = "")
    {
        SessionId = sessionId; State = state; Reason = reason; Flags = flags; Text = text;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU32(SessionId);
        w.PutU8((byte)State);
        w.PutU16((ushort)Reason);
        w.PutU8((byte)Flags);
        w.PutString16(Text);
    }

    public static MicStatus Decode(ByteReader r)
    {
        uint sessionId = r.GetU32();
        byte state = r.GetU8();
        ushort reason = r.GetU16();
        byte flags = r.GetU8();
        int textLength = r.GetU16();
        if (textLength > MaximumTextBytes)
            throw WireException.Invalid("mic status text too long");
        string text;
        try { text = StrictUtf8.GetString(r.GetBytes(textLength)); }
        catch (DecoderFallbackException) { throw WireException.Invalid("utf8"); }
        return new MicStatus(
            sessionId,
            Enum.IsDefined(typeof(MicStatusState), state) ? (MicStatusState)state : MicStatusState.Starting,
            Enum.IsDefined(typeof(MicStatusReason), reason) ? (MicStatusReason)reason : MicStatusReason.Unknown,
            (MicStatusFlags)flags,
            text);
    }
}
