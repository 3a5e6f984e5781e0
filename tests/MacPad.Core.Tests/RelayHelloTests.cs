/*
 * Tests the signed hello a host sends to the relay, and the text shown when the relay refuses it.
 * Each case builds a hello with RelayTransport.BuildHello, signed by HostKey for the room named by
 * its fingerprint. It then applies at most one tampering to the dictionary, serialises it to JSON
 * and checks both the verdict of RelayHelloSigning.Verify and whether IsAccepted lets that verdict
 * through. A second test parses relay error events into a RelayHelloRejection and checks the
 * message RejectionReason builds from it.
 */
namespace MacPad.Core.Tests;

using System.Text.Json;
using MacPad.Core;

public class RelayHelloTests
{
    /// <summary>
    /// A fixed clock in Unix seconds. Every hello is signed at this time, and the verifier clock is
    /// set relative to it.
    /// </summary>
    const long Now = 1_750_000_000;
    static readonly Ed25519KeyPair HostKey = PairingCrypto.NewIdentityKeyPair();

    public static IEnumerable<object?[]> Cases()
    {
        // Packs one case: a label, an optional change to the hello dictionary, the verifier's
        // clock and the expected verdict.
        object?[] Row(string name, Action<Dictionary<string, object?>>? tamper, long clock, RelayHelloVerdict verdict) => [name, tamper, clock, verdict];
        yield return Row("as signed", null, Now, RelayHelloVerdict.Signed);
        // Skew exactly at MaximumClockSkewSeconds still verifies. One second beyond it, on the
        // other side, gives ClockSkew, so the limit is inclusive.
        yield return Row("clock at the edge", null, Now + RelayHelloSigning.MaximumClockSkewSeconds, RelayHelloVerdict.Signed);
        yield return Row("clock beyond the edge", null, Now - RelayHelloSigning.MaximumClockSkewSeconds - 1, RelayHelloVerdict.ClockSkew);
        // A room set to another key's fingerprint is reported as RoomMismatch, not BadSignature.
        yield return Row("another room", h => h["room"] = PairingCrypto.Fingerprint(PairingCrypto.NewIdentityKeyPair().PublicKey), Now, RelayHelloVerdict.RoomMismatch);
        // The role and the timestamp are both covered by the signature, so changing either one
        // breaks it.
        yield return Row("role swapped", h => h["role"] = "deck", Now, RelayHelloVerdict.BadSignature);
        yield return Row("timestamp moved", h => h[RelayHelloSigning.TimestampField] = Now + 1, Now, RelayHelloVerdict.BadSignature);
        // A valid signature over the correct canonical message, but made by a different key, is
        // still BadSignature. It must come from the key carried in the hello.
        yield return Row("foreign signature", h => h[RelayHelloSigning.SignatureField] =
            Convert.ToBase64String(PairingCrypto.NewIdentityKeyPair().Sign(RelayHelloSigning.CanonicalMessage((string)h["room"]!, RelayTransport.RelayRole.Host, Now))),
            Now, RelayHelloVerdict.BadSignature);
        // Dropping only the signature makes the hello Malformed. Dropping the signature, public
        // key and timestamp together makes it Unsigned.
        yield return Row("signature dropped", h => h.Remove(RelayHelloSigning.SignatureField), Now, RelayHelloVerdict.Malformed);
        yield return Row("unsigned", h => { h.Remove(RelayHelloSigning.SignatureField); h.Remove(RelayHelloSigning.PublicKeyField); h.Remove(RelayHelloSigning.TimestampField); },
            Now, RelayHelloVerdict.Unsigned);
    }

    /// <summary>The hello the host sends, signed with its identity key for its fingerprint room,
    /// passes the relay's checks; every tampering is caught with its own verdict.</summary>
    [Theory]
    [MemberData(nameof(Cases))]
    public void SignedHelloVerifiesAndTamperingIsCaught(string name, Action<Dictionary<string, object?>>? tamper, long clock, RelayHelloVerdict verdict)
    {
        var hello = RelayTransport.BuildHello(RelayTransport.RelayRole.Host, PairingCrypto.Fingerprint(HostKey.PublicKey), "t0ken",
            RelayHelloSigning.IdentitySigner(HostKey), Now);
        tamper?.Invoke(hello);

        // The hello goes through real JSON, so Verify sees the same shape it would receive from
        // the wire.
        using var json = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(hello));
        var actual = RelayHelloSigning.Verify(json.RootElement, clock);

        // Assert.True with a message, so a failing row reports its case label and the verdict it
        // actually got.
        Assert.True(verdict == actual, $"{name}: {actual}");
        // Only Signed and Unsigned verdicts are accepted. Every tampered case is refused.
        Assert.Equal(verdict is RelayHelloVerdict.Signed or RelayHelloVerdict.Unsigned, RelayHelloSigning.IsAccepted(actual));
    }

    [Theory]
    [InlineData("""{"event":"error","code":"clockSkew","message":"clock skew","now":1000}""",
        "relay rejected hello: clockSkew (clock skew) local clock is 400s ahead of the relay")]
    [InlineData("""{"event":"error","code":"clockSkew","now":1800}""",
        "relay rejected hello: clockSkew (clockSkew) local clock is 400s behind the relay")]
    [InlineData("""{"event":"error","code":"badSignature","message":"bad signature","now":1000}""",
        "relay rejected hello: badSignature (bad signature)")]
    [InlineData("""{"event":"error","code":"signed"}""", null)]
    [InlineData("""{"event":"error","message":"room full"}""", null)]
    public void The_relay_refusal_the_host_shows_names_the_code_and_any_clock_gap(string relayEvent, string? shown)
    {
        using var document = JsonDocument.Parse(relayEvent);
        var rejection = RelayHelloRejection.Parse(document.RootElement);
        // The local time is 1400. Relay time 1000 reads as the local clock 400 s ahead, and 1800
        // as 400 s behind. When no message is given, the code appears in the parentheses. A code
        // of signed, or no code at all, parses to null, and nothing is shown.
        Assert.Equal(shown, rejection is { } r ? RelayTransport.RejectionReason(r, localTime: 1400) : null);
    }
}
