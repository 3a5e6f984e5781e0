using System.Security.Cryptography;

namespace MacPad.Core;

/// <summary>
/// Pure pairing handshake state machine (one instance per connection attempt).
/// Drive it with the bytes of received frames; it returns send-actions and a
/// terminal result. No sockets, timers, or UI.
///
/// Both modes start with PairBegin(mode) and an exchange of X25519 ephemerals,
/// from which each side derives the session key.
///
/// PIN mode: the initiator then sends KxConfirm with a tag bound to the PIN;
/// the responder checks it (behind its attempt gate) and answers with its own
/// tag. TOFU mode skips KxConfirm. Each side then proves possession of its
/// Ed25519 identity key by signing the key transcript; in TOFU mode the peer's
/// key must also pass a separate trust check.
/// </summary>
public sealed class PairingStateMachine
{
    public PairingRole Role { get; }
    private PairMode _mode;
    private readonly string _pin;
    private readonly byte[] _salt;
    private readonly Ed25519KeyPair _identityKey;
    private readonly Func<byte[], bool>? _peerIdentityTrusted;
    private readonly Func<bool>? _pinAttemptAllowed;
    private readonly X25519KeyPair _ephemeral;
    private byte[]? _initiatorPub;
    private byte[]? _responderPub;
    private byte[]? _sessionKey;
    private bool _peerConfirmed;
    private bool _sentIdentity;
    private bool _finished;

    /// <param name="pinAttemptAllowed"> PIN mode, responder only: returns false
    /// while the gate is locked out.</param>
    public PairingStateMachine(
        PairingRole role,
        byte[] salt,
        PairMode mode = PairMode.Pin,
        string pin = "",
        Ed25519KeyPair? identityKey = null,
        Func<byte[], bool>? peerIdentityTrusted = null,
        Func<bool>? pinAttemptAllowed = null)
    {
        Role = role;
        _mode = mode;
        _pin = pin;
        _salt = salt;
        _identityKey = identityKey ?? PairingCrypto.NewIdentityKeyPair();
        _peerIdentityTrusted = peerIdentityTrusted;
        _pinAttemptAllowed = pinAttemptAllowed;
        _ephemeral = PairingCrypto.NewEphemeralKeyPair();
        if (role == PairingRole.Initiator) _initiatorPub = _ephemeral.PublicKey;
        else _responderPub = _ephemeral.PublicKey;
    }

    public byte[] IdentityPublicKey => _identityKey.PublicKey;

    /// <summary>Initiator sends PairBegin + KxEphemeral first (PIN or TOFU).</summary>
    public List<PairingEvent> Start()
    {
        if (Role != PairingRole.Initiator) return new List<PairingEvent>();
        return new List<PairingEvent>
        {
            new PairingEvent.Send(Framing.EncodeReliable(new PairBegin(_mode))),
            new PairingEvent.Send(Framing.EncodeReliable(new KxEphemeral(_initiatorPub))),
        };
    }

    /// <summary>Handles handshake frames on the reliable channel; anything
    /// else is ignored. A frame that fails to decode ends the attempt as a
    /// protocol mismatch.</summary>
    public List<PairingEvent> Receive(FrameHeader header, ByteReader reader)
    {
        if (_finished || !header.Channel.IsReliable()) return new List<PairingEvent>();
        try
        {
            switch (header.Type)
            {
                case MessageType.PairBegin:
                    _mode = PairBegin.Decode(reader).Mode;
                    // Responder: adopt the initiator's mode and consult the
                    // attempt gate before answering.
                    if (PinAttemptPermitted()) return new List<PairingEvent>();
                    return Fail(PairFailureReason.LockedOut);

                case MessageType.KxEphemeral:
                    {
                        var kx = KxEphemeral.Decode(reader);
                        return HandleKx(kx.PublicKey);
                    }

                case MessageType.KxConfirm:
                    {
                        var confirm = KxConfirm.Decode(reader);
                        return HandleConfirm(confirm.Tag);
                    }

                case MessageType.PairIdentity:
                    {
                        var identity = PairIdentity.Decode(reader);
                        return HandleIdentity(identity.LongTermPublicKey, identity.Signature);
                    }

                case MessageType.PairResult:
                    {
                        var result = PairResult.Decode(reader);
                        return result.Ok ? new List<PairingEvent>() : Fail(result.Reason);
                    }
                default:
                    return new List<PairingEvent>();
            }
        }
        catch { return Fail(PairFailureReason.ProtocolMismatch); }
    }

    private List<PairingEvent> HandleKx(byte[] peerPublicKey)
    {
        var actions = new List<PairingEvent>();
        if (Role == PairingRole.Responder)
        {
            _initiatorPub = peerPublicKey;
            actions.Add(new PairingEvent.Send(Framing.EncodeReliable(new KxEphemeral(_responderPub))));
        }
        else
        {
            _responderPub = peerPublicKey;
        }

        var info = PairingCrypto.KeyAgreementInfo(_initiatorPub!, _responderPub!);
        _sessionKey = PairingCrypto.DeriveSessionKey(_ephemeral.Private, peerPublicKey, _salt, info);

        if (_mode == PairMode.Pin)
        {
            // PIN mode: the initiator proves knowledge of the PIN first; the
            // responder answers once that tag checks out.
            if (Role == PairingRole.Initiator)
                actions.Add(new PairingEvent.Send(Framing.EncodeReliable(new KxConfirm(ConfirmTag(Role)))));
        }
        else
        {
            _peerConfirmed = true; // TOFU: the peer is authenticated by its identity signature.
            actions.AddRange(SendIdentity());
        }
        return actions;
    }

    private List<PairingEvent> HandleConfirm(byte[] tag)
    {
        // PIN mode only: the peer's tag proves it derived the same session key
        // and knows the PIN. Once confirmed, present the long-term identity.
        if (_sessionKey == null || _mode != PairMode.Pin) return Fail(PairFailureReason.ProtocolMismatch);
        if (_peerConfirmed) return new List<PairingEvent>();
        if (!PinAttemptPermitted()) return Fail(PairFailureReason.LockedOut);
        if (!PairingCrypto.ConstantTimeEquals(tag, ConfirmTag(PeerRole))) return Fail(PairFailureReason.WrongPin);
        _peerConfirmed = true;

        var actions = new List<PairingEvent>();
        if (Role == PairingRole.Responder)
            actions.Add(new PairingEvent.Send(Framing.EncodeReliable(new KxConfirm(ConfirmTag(Role)))));
        actions.AddRange(SendIdentity());
        return actions;
    }

    private List<PairingEvent> SendIdentity()
    {
        if (_sentIdentity) return new List<PairingEvent>();
        _sentIdentity = true;
        byte[] signature;
        try { signature = _identityKey.Sign(Transcript()); }
        catch { signature = Array.Empty<byte>(); }
        return new List<PairingEvent>
        {
            new PairingEvent.Send(Framing.EncodeReliable(new PairIdentity(IdentityPublicKey, signature))),
        };
    }

    private List<PairingEvent> HandleIdentity(byte[] peerPublicKey, byte[] signature)
    {
        if (_sessionKey == null || !_peerConfirmed) return Fail(PairFailureReason.ProtocolMismatch);
        if (!PairingCrypto.VerifyIdentitySignature(peerPublicKey, Transcript(), signature))
            return Fail(PairFailureReason.IdentityChanged);
        if (_mode == PairMode.Tofu && _peerIdentityTrusted?.Invoke(peerPublicKey) != true)
            return Fail(PairFailureReason.IdentityChanged);

        _finished = true;
        return new List<PairingEvent>
        {
            new PairingEvent.Completed(new PairingSuccess(_sessionKey!, peerPublicKey, _mode)),
        };
    }

    /// <summary>May this PIN attempt proceed? Only gated in PIN mode for the
    /// responder role.</summary>
    private bool PinAttemptPermitted() =>
        Role == PairingRole.Responder && _mode == PairMode.Pin
            ? _pinAttemptAllowed?.Invoke() != false
            : true;

    private List<PairingEvent> Fail(PairFailureReason reason)
    {
        if (_finished) return new List<PairingEvent>();
        _finished = true;
        return new List<PairingEvent>
        {
            new PairingEvent.Send(Framing.EncodeReliable(new PairResult(false, reason))),
            new PairingEvent.Failed(reason),
        };
    }

    private PairingRole PeerRole => Role == PairingRole.Initiator ? PairingRole.Responder : PairingRole.Initiator;

    /// initiator_pub ‖ responder_pub — shared by the KxConfirm tags and the
    /// identity signature, independent of which role is speaking.
    private byte[] Transcript()
    {
        var buf = new byte[_initiatorPub!.Length + _responderPub!.Length];
        Buffer.BlockCopy(_initiatorPub!, 0, buf, 0, _initiatorPub!.Length);
        Buffer.BlockCopy(_responderPub!, 0, buf, _initiatorPub!.Length, _responderPub!.Length);
        return buf;
    }

    /// Binds session key, PIN, role and both ephemeral keys.
    private byte[] ConfirmTag(PairingRole role)
    {
        var t = Transcript();
        var info = new byte[t.Length + 1];
        Buffer.BlockCopy(t, 0, info, 0, t.Length);
        info[t.Length] = role == PairingRole.Initiator ? (byte)'I' : (byte)'R';
        return PairingCrypto.ConfirmationTag(_sessionKey!, _pin, info);
    }
}
