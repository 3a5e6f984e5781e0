/*
 * Defines the input-channel messages for keys, mouse buttons, scroll phases and flings, and
 * multi-finger gesture phases and swipes. Each encodes a fixed field order in EncodePayload, and
 * its static Decode reads the fields back in the same order. Only KeyEvent.Decode validates an
 * enum value, throwing WireException for an unknown key id; the other decoders cast raw bytes
 * directly. ScrollPhaseEvent alone has an optional trailing field.
 */
namespace MacPad.Core;

/// <summary>Keyboard key event. Carries the <see cref="KeyId"/>, the down/up state, the modifier bitmask in effect, and a sequence number.</summary>
public sealed class KeyEvent : IWireMessage
{
    public static MessageType MessageType => MessageType.Key;
    public static ChannelId Channel => ChannelId.Input;
    public KeyId KeyId;
    public bool Down;
    public KeyModifiers Modifiers;
    public uint Seq;

    public KeyEvent(KeyId keyId, bool down, KeyModifiers modifiers, uint seq)
    {
        KeyId = keyId;
        Down = down;
        Modifiers = modifiers;
        Seq = seq;
    }

    public void EncodePayload(ByteWriter w)
    {
        // KeyId and Modifiers are each sent as a U16. Modifiers is cast back without a check, so
        // any combination of bits passes through.
        w.PutU16((ushort)KeyId);
        w.PutBool(Down);
        w.PutU16((ushort)Modifiers);
        w.PutU32(Seq);
    }

    public static KeyEvent Decode(ByteReader r)
    {
        var raw = r.GetU16();
        // The key id is checked before the other fields are read, so an unknown id throws with the
        // rest of the payload left unread.
        if (!KeyIdExtensions.IsDefined(raw))
            throw WireException.Invalid("KeyId");

        bool down = r.GetBool();
        var mods = (KeyModifiers)r.GetU16();
        uint seq = r.GetU32();
        return new KeyEvent((KeyId)raw, down, mods, seq);
    }
}

/// <summary>Mouse button press or release.</summary>
public sealed class MouseButtonEvent : IWireMessage
{
    public static MessageType MessageType => MessageType.MouseButton;
    public static ChannelId Channel => ChannelId.Input;
    public MouseButton Button;
    public bool Down;
    public uint Seq;

    public MouseButtonEvent(MouseButton button, bool down, uint seq)
    {
        Button = button;
        Down = down;
        Seq = seq;
    }

    public void EncodePayload(ByteWriter w)
    {
        // The button goes first as one byte, then the down flag, then Seq.
        w.PutU8((byte)Button);
        w.PutBool(Down);
        w.PutU32(Seq);
    }

    public static MouseButtonEvent Decode(ByteReader r) =>
        new((MouseButton)r.GetU8(), r.GetBool(), r.GetU32());
}

/// <summary>Scroll-gesture phase boundary with an optional trailing momentum flag.</summary>
public sealed class ScrollPhaseEvent : IWireMessage
{
    public static MessageType MessageType => MessageType.ScrollPhase;
    public static ChannelId Channel => ChannelId.Input;
    public ScrollPhaseKind Phase;
    public uint Seq;
    public bool Momentum;

    public ScrollPhaseEvent(ScrollPhaseKind phase, uint seq, bool momentum = false)
    {
        Phase = phase;
        Seq = seq;
        Momentum = momentum;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU8((byte)Phase);
        w.PutU32(Seq);
        // When Momentum is false, nothing is appended, so the payload ends after Seq.
        if (Momentum) w.PutBool(true);
    }

    public static ScrollPhaseEvent Decode(ByteReader r)
    {
        // The && short-circuits, so GetBool runs only when a byte remains. A payload ending after
        // Seq decodes with Momentum false.
        return new ScrollPhaseEvent((ScrollPhaseKind)r.GetU8(), r.GetU32(),
            r.Remaining >= 1 && r.GetBool());
    }
}

public sealed class ScrollFling : IWireMessage
{
    public static MessageType MessageType => MessageType.ScrollFling;
    public static ChannelId Channel => ChannelId.Input;
    public float Vx, Vy; public uint Seq;
    public ScrollFling(float vx, float vy, uint seq) { Vx = vx; Vy = vy; Seq = seq; }
    /// <summary>
    /// The two velocities are written first, as 32-bit floats, followed by Seq, and Decode reads
    /// them in the same order.
    /// </summary>
    public void EncodePayload(ByteWriter w) { w.PutF32(Vx); w.PutF32(Vy); w.PutU32(Seq); }
    public static ScrollFling Decode(ByteReader r) => new(r.GetF32(), r.GetF32(), r.GetU32());
}

/// <summary>Phase boundary for a multi-finger gesture.</summary>
public sealed class GesturePhaseEvent : IWireMessage
{
    public static MessageType MessageType => MessageType.GesturePhase;
    public static ChannelId Channel => ChannelId.Input;
    public GestureKind Gesture;
    public GesturePhaseKind Phase;
    public byte Fingers;
    public uint Seq;

    public GesturePhaseEvent(GestureKind gesture, GesturePhaseKind phase, byte fingers, uint seq)
    {
        Gesture = gesture;
        Phase = phase;
        Fingers = fingers;
        Seq = seq;
    }

    public void EncodePayload(ByteWriter w)
    {
        // Gesture, phase and finger count take one byte each, followed by Seq.
        w.PutU8((byte)Gesture);
        w.PutU8((byte)Phase);
        w.PutU8(Fingers);
        w.PutU32(Seq);
    }

    public static GesturePhaseEvent Decode(ByteReader r) =>
        new((GestureKind)r.GetU8(), (GesturePhaseKind)r.GetU8(), r.GetU8(), r.GetU32());
}

/// <summary>Discrete swipe direction with finger count and phase. DirX/DirY encode (-1/0/1).</summary>
public sealed class GestureSwipe : IWireMessage
{
    public static MessageType MessageType => MessageType.GestureSwipe;
    public static ChannelId Channel => ChannelId.Input;
    public byte Fingers;
    public sbyte DirX;
    public sbyte DirY;
    public GesturePhaseKind Phase;
    public uint Seq;

    public GestureSwipe(byte fingers, sbyte dirX, sbyte dirY, GesturePhaseKind phase, uint seq)
    {
        Fingers = fingers;
        DirX = dirX;
        DirY = dirY;
        Phase = phase;
        Seq = seq;
    }

    public void EncodePayload(ByteWriter w)
    {
        w.PutU8(Fingers);
        // DirX and DirY go through PutI8 and GetI8 so that -1 round-trips as a signed value rather
        // than 255.
        w.PutI8(DirX);
        w.PutI8(DirY);
        w.PutU8((byte)Phase);
        w.PutU32(Seq);
    }

    public static GestureSwipe Decode(ByteReader r) =>
        new(r.GetU8(), r.GetI8(), r.GetI8(), (GesturePhaseKind)r.GetU8(), r.GetU32());
}
