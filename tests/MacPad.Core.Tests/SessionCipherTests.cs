/*
 * Tests SessionCipher, which seals and opens frames under one shared 32-byte key, with the
 * initiator and the responder sending in opposite directions. The cases cover separation by
 * direction and by stream (Reliable versus Datagram), rejection of replayed frames, the window for
 * late frames on each stream, and detection of a single flipped bit.
 */
namespace MacPad.Core.Tests;

using System.Security.Cryptography;
using MacPad.Core;

public class SessionCipherTests
{
    /// <summary>
    /// The same key on both sides with opposite roles, as after pairing.
    /// </summary>
    static (SessionCipher Deck, SessionCipher Host) Pair()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        return (new SessionCipher(key, isInitiator: true), new SessionCipher(key, isInitiator: false));
    }

    [Fact]
    public void EachSideOpensWhatTheOtherSealsButNotItsOwn()
    {
        var (deck, host) = Pair();
        byte[] up = [1, 2, 3], down = [4, 5, 6, 7];

        Assert.Equal(up, host.Open(deck.Seal(up)));
        Assert.Equal(down, deck.Open(host.Seal(down)));
        Assert.Equal(down, deck.Open(host.Seal(down, SessionCipher.Stream.Datagram), SessionCipher.Stream.Datagram));
        // A side cannot open its own sealed frames, so the two directions are kept apart. A frame
        // opened on the wrong stream also fails authentication.
        Assert.ThrowsAny<CryptographicException>(() => deck.Open(deck.Seal(up)));
        Assert.ThrowsAny<CryptographicException>(() => host.Open(deck.Seal(up), SessionCipher.Stream.Datagram));
    }

    [Theory]
    [InlineData(SessionCipher.Stream.Reliable)]
    [InlineData(SessionCipher.Stream.Datagram)]
    public void TheSameFrameTwiceIsRejectedAsReplay(SessionCipher.Stream stream)
    {
        var (deck, host) = Pair();
        var frame = deck.Seal([42], stream);
        // The first open succeeds. The identical bytes a second time raise WireException
        // ReplayRejected rather than a cryptographic failure.
        host.Open(frame, stream);

        Assert.Equal(WireException.Kind.ReplayRejected, Assert.Throws<WireException>(() => host.Open(frame, stream)).Reason);
    }

    /// <summary>Late frames are accepted inside the stream's window (64 reliable, 1024 datagram) and
    /// rejected beyond it; the two streams keep separate windows.</summary>
    [Theory]
    [InlineData(SessionCipher.Stream.Reliable, 63, true)]
    [InlineData(SessionCipher.Stream.Reliable, 64, false)]
    [InlineData(SessionCipher.Stream.Datagram, 1023, true)]
    [InlineData(SessionCipher.Stream.Datagram, 1024, false)]
    public void LateFramesAreAcceptedOnlyInsideTheWindow(SessionCipher.Stream stream, int lateness, bool accepted)
    {
        var (deck, host) = Pair();
        // Seals lateness + 1 frames and opens the last one first, so frames[0] is that many
        // counters behind. Example: Reliable with lateness 64 seals 65 frames, and frame 0 falls
        // outside the 64 window.
        var frames = Enumerable.Range(0, lateness + 1).Select(i => deck.Seal([(byte)i], stream)).ToList();
        var other = stream == SessionCipher.Stream.Reliable ? SessionCipher.Stream.Datagram : SessionCipher.Stream.Reliable;
        // A frame on the other stream is opened first. The outcome shows that it does not move
        // this stream's window.
        host.Open(deck.Seal([0], other), other);
        host.Open(frames[^1], stream);

        if (accepted) Assert.Equal([0], host.Open(frames[0], stream));
        else Assert.Throws<WireException>(() => host.Open(frames[0], stream));
    }

    /// <summary>Counter, nonce, ciphertext and tag are all authenticated.</summary>
    [Theory]
    [InlineData(7)]
    [InlineData(8)]
    [InlineData(20)]
    [InlineData(51)]
    public void TamperedFrameFailsAuthentication(int flipAt)
    {
        var (deck, host) = Pair();
        var frame = deck.Seal(new byte[16]);
        // Flips one bit at byte 7, 8, 20 or 51 of a frame carrying 16 zero bytes. Each position
        // makes Open throw.
        frame[flipAt] ^= 0x01;

        Assert.ThrowsAny<CryptographicException>(() => host.Open(frame));
    }
}
