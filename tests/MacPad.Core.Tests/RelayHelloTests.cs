namespace MacPad.Core.Tests;

using System.Text.Json;
using MacPad.Core;

public class RelayHelloTests
{
    const long Now = 1_750_000_000;
    static readonly Ed25519KeyPair HostKey = PairingCrypto.NewIdentityKeyPair();

    public static IEnumerable<object?[]> Cases()
    {
        object?[] Row(string name, Action<Dictionary<string, object?>>? tamper, long clock, RelayHelloVerdict verdict) => [name, tamper, clock, verdict];
        yield return Row("as signed", null, Now, RelayHelloVerdict.Signed);
        yield return Row("clock at the edge", null, Now + RelayHelloSigning.MaximumClockSkewSeconds, RelayHelloVerdict.Signed);
        yield return Row("clock beyond the edge", null, Now - RelayHelloSigning.MaximumClockSkewSeconds - 1, RelayHelloVerdict.ClockSkew);
        yield return Row("another room", h => h["room"] = PairingCrypto.Fingerprint(PairingCrypto.NewIdentityKeyPair().PublicKey), Now, RelayHelloVerdict.RoomMismatch);
        yield return Row("role swapped", h => h["role"] = "deck", Now, RelayHelloVerdict.BadSignature);
        yield return Row("timestamp moved", h => h[RelayHelloSigning.TimestampField] = Now + 1, Now, RelayHelloVerdict.BadSignature);
        yield return Row("foreign signature", h => h[RelayHelloSigning.SignatureField] =
            Convert.ToBase64String(PairingCrypto.NewIdentityKeyPair().Sign(RelayHelloSigning.CanonicalMessage((string)h["room"]!, RelayTransport.RelayRole.Host, Now))),
            Now, RelayHelloVerdict.BadSignature);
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

        using var json = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(hello));
        var actual = RelayHelloSigning.Verify(json.RootElement, clock);

        Assert.True(verdict == actual, $"{name}: {actual}");
        Assert.Equal(verdict is RelayHelloVerdict.Signed or RelayHelloVerdict.Unsigned, RelayHelloSigning.IsAccepted(actual));
    }

    [Fact]
    public void RelayRejectionCarriesItsVerdictAndClock()
    {
        using var json = JsonDocument.Parse("""{"event":"error","code":"clockSkew","now":1750000400}""");

        var rejection = RelayHelloRejection.Parse(json.RootElement)!.Value;

        Assert.Equal(RelayHelloVerdict.ClockSkew, rejection.Verdict);
        Assert.Equal(-400, rejection.ClockOffsetSeconds(Now));
    }
}
