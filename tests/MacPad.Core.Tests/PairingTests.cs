/*
 * Runs the pairing handshake between an initiator and a responder PairingStateMachine in memory,
 * and tests PairingAttemptLimiter, which throttles wrong PINs. Run starts the initiator, carries
 * each Send frame to the other machine through a queue, and keeps the first non-Send event of each
 * side as that side's outcome. Tests then check for Completed or Failed events and compare session
 * keys and identities. The lockout test joins the two pieces as a host would: wrong-PIN failures
 * go into the limiter, and the responder's gate asks the limiter before accepting a PIN.
 */
namespace MacPad.Core.Tests;

using MacPad.Core;

public class PairingTests
{
    /// <summary>
    /// Both machines in every test are built with this same salt.
    /// </summary>
    static readonly byte[] Salt = PairingCrypto.PairingSalt;

    /// <summary>Carries every frame one side emits to the other until both fall silent; returns each
    /// side's terminal event.</summary>
    static (PairingEvent? Initiator, PairingEvent? Responder) Run(PairingStateMachine initiator, PairingStateMachine responder)
    {
        // Frames in flight, each tagged with the machine that must receive it. A FIFO delivers
        // them in the order they were emitted.
        var wire = new Queue<(PairingStateMachine To, byte[] Data)>();
        PairingEvent? initiatorEnd = null, responderEnd = null;
        // Sorts one batch of events. A Send goes onto the wire, addressed to the machine that did
        // not emit it. Any other event is an outcome for the emitting side, and ??= keeps only
        // that side's first one.
        void Emit(PairingStateMachine from, List<PairingEvent> events)
        {
            foreach (var e in events)
            {
                if (e is PairingEvent.Send send) wire.Enqueue((from == initiator ? responder : initiator, send.Data));
                else if (from == initiator) initiatorEnd ??= e;
                else responderEnd ??= e;
            }
        }
        Emit(initiator, initiator.Start());
        // Ends once a delivered frame produces no further Send, so both sides have fallen silent.
        while (wire.TryDequeue(out var item))
        {
            // Uses a new parser for each frame, capped at the unauthenticated frame limit because
            // pairing runs before any session key exists. The ! on NextFrame assumes that each
            // Send holds exactly one complete frame.
            var parser = new FrameParser(Framing.MaximumUnauthenticatedFrameLength);
            parser.Append(item.Data);
            var (header, body) = parser.NextFrame()!.Value;
            Emit(item.To, item.To.Receive(header, body));
        }
        return (initiatorEnd, responderEnd);
    }

    /// <summary>
    /// A PIN-mode responder with a new identity key pair. The optional trust check and gate are
    /// passed straight to the constructor.
    /// </summary>
    static PairingStateMachine HostResponder(string pin, Func<bool>? gate = null, Func<byte[], bool>? trusted = null) =>
        new(PairingRole.Responder, Salt, PairMode.Pin, pin, PairingCrypto.NewIdentityKeyPair(), trusted, gate);

    [Fact]
    public void RightPinCompletesBothSidesWithTheSameSessionKeyAndEachOthersIdentity()
    {
        // This machine is built without an identity key pair, yet the assertions below read its
        // IdentityPublicKey and the host learns it as the peer identity.
        var deck = new PairingStateMachine(PairingRole.Initiator, Salt, PairMode.Pin, "482913");
        var host = HostResponder("482913");

        var (deckEnd, hostEnd) = Run(deck, host);

        var deckDone = Assert.IsType<PairingEvent.Completed>(deckEnd).Success;
        var hostDone = Assert.IsType<PairingEvent.Completed>(hostEnd).Success;
        // A successful pairing gives both sides the same 32-byte session key, and each side ends
        // up holding the other's identity public key.
        Assert.Equal(32, deckDone.SessionKey.Length);
        Assert.Equal(deckDone.SessionKey, hostDone.SessionKey);
        Assert.Equal(host.IdentityPublicKey, deckDone.PeerIdentityPublicKey);
        Assert.Equal(deck.IdentityPublicKey, hostDone.PeerIdentityPublicKey);
        Assert.Equal(PairMode.Pin, hostDone.Mode);
    }

    [Fact]
    public void WrongPinFailsBothSidesAsWrongPin()
    {
        // A PIN mismatch is reported as WrongPin on both sides, not only on the responder that
        // checks the PIN.
        var (deckEnd, hostEnd) = Run(new PairingStateMachine(PairingRole.Initiator, Salt, PairMode.Pin, "000000"), HostResponder("482913"));

        Assert.Equal(PairFailureReason.WrongPin, Assert.IsType<PairingEvent.Failed>(hostEnd).Reason);
        Assert.Equal(PairFailureReason.WrongPin, Assert.IsType<PairingEvent.Failed>(deckEnd).Reason);
    }

    /// <summary>As the host joins them: each wrong PIN is recorded on the limiter, and the responder's
    /// gate asks the limiter, so even the right PIN is refused while locked out.</summary>
    [Fact]
    public void LimiterLocksOutPinPairingAfterRepeatedWrongPins()
    {
        var limiter = new PairingAttemptLimiter();
        // The clock is fixed and moves only when the test advances it, so every failure falls at
        // the same instant.
        var now = TimeSpan.FromHours(1);
        PairingEvent? Attempt(string pin)
        {
            var (_, hostEnd) = Run(new PairingStateMachine(PairingRole.Initiator, Salt, PairMode.Pin, pin),
                HostResponder("482913", () => !limiter.IsLocked(now)));
            // Only WrongPin outcomes are recorded. A LockedOut refusal does not add to the count.
            if (hostEnd is PairingEvent.Failed { Reason: PairFailureReason.WrongPin }) limiter.RecordFailure(now);
            return hostEnd;
        }

        // FailureLimit wrong PINs at one instant are enough to lock.
        for (int i = 0; i < PairingAttemptLimiter.FailureLimit; i++)
            Assert.Equal(PairFailureReason.WrongPin, Assert.IsType<PairingEvent.Failed>(Attempt("111111")).Reason);

        Assert.Equal(PairFailureReason.LockedOut, Assert.IsType<PairingEvent.Failed>(Attempt("482913")).Reason);
        // Once InitialLockDuration has passed, the same limiter lets the correct PIN complete.
        now += PairingAttemptLimiter.InitialLockDuration;
        Assert.IsType<PairingEvent.Completed>(Attempt("482913"));
    }

    /// <summary>A trusted reconnect: the deck opens in TOFU mode, the host adopts it (its PIN gate does
    /// not apply) and completes only when its trust check knows the deck's identity key. The deck,
    /// which trusts the host, completes first either way; the host's refusal ends the session.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TofuCompletesOnlyForATrustedIdentity(bool hostTrustsDeck)
    {
        var deckKey = PairingCrypto.NewIdentityKeyPair();
        var hostKey = PairingCrypto.NewIdentityKeyPair();
        // The deck uses TOFU mode with an empty PIN and trusts only the host's public key.
        var deck = new PairingStateMachine(PairingRole.Initiator, Salt, PairMode.Tofu, "", deckKey,
            peer => peer.AsSpan().SequenceEqual(hostKey.PublicKey));
        // The host is set up for PIN mode with a gate that always refuses. A trusted TOFU
        // reconnect still completes, so the gate is not consulted on this path.
        var host = new PairingStateMachine(PairingRole.Responder, Salt, PairMode.Pin, "482913", hostKey,
            peer => hostTrustsDeck && peer.AsSpan().SequenceEqual(deckKey.PublicKey), () => false);

        var (deckEnd, hostEnd) = Run(deck, host);

        // The deck completes in both cases. Only the host's verdict depends on hostTrustsDeck.
        Assert.IsType<PairingEvent.Completed>(deckEnd);
        if (hostTrustsDeck)
            Assert.Equal(PairMode.Tofu, Assert.IsType<PairingEvent.Completed>(hostEnd).Success.Mode);
        else
            Assert.Equal(PairFailureReason.IdentityChanged, Assert.IsType<PairingEvent.Failed>(hostEnd).Reason);
    }

    [Fact]
    public void LimiterCountsOnlyFailuresInsideTheWindowAndDoublesEachLockout()
    {
        var limiter = new PairingAttemptLimiter();
        var t = TimeSpan.Zero;
        // Four failures at time zero, then one exactly FailureWindow later. The host is not
        // locked, so the earlier four no longer count at the window's edge.
        for (int i = 0; i < 4; i++) limiter.RecordFailure(t);
        t += PairingAttemptLimiter.FailureWindow;
        limiter.RecordFailure(t);
        Assert.False(limiter.IsLocked(t));

        // Four more at the same instant make five inside the window, which starts the first
        // lockout at its initial length.
        for (int i = 0; i < 4; i++) limiter.RecordFailure(t);
        Assert.Equal(PairingAttemptLimiter.InitialLockDuration, limiter.RemainingLockTime(t));

        t += TimeSpan.FromMinutes(1);
        // Five more failures a minute later start a second lockout with two minutes remaining.
        for (int i = 0; i < 5; i++) limiter.RecordFailure(t);
        Assert.Equal(TimeSpan.FromMinutes(2), limiter.RemainingLockTime(t));

        // Thirty further failures keep lengthening the lock, but the remaining time stops at
        // MaximumLockDuration.
        for (int round = 0; round < 6; round++)
            for (int i = 0; i < 5; i++) limiter.RecordFailure(t);
        Assert.Equal(PairingAttemptLimiter.MaximumLockDuration, limiter.RemainingLockTime(t));

        // RecordSuccess clears both the lock and the count, so a single failure afterwards does
        // not lock.
        limiter.RecordSuccess();
        Assert.False(limiter.IsLocked(t));
        limiter.RecordFailure(t);
        Assert.False(limiter.IsLocked(t));
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(3, true)]
    [InlineData(4, false)]
    [InlineData(6, true)]
    public void SecretRotatesEveryThirdConsecutiveFailure(int failures, bool rotate)
    {
        var limiter = new PairingAttemptLimiter();
        // Failures are spaced 11 minutes apart. The rows show rotation at 3 and 6 failures but not
        // at 2 or 4.
        for (int i = 0; i < failures; i++) limiter.RecordFailure(TimeSpan.FromMinutes(11 * i));

        Assert.Equal(rotate, limiter.ShouldRotateSecret);
    }
}
