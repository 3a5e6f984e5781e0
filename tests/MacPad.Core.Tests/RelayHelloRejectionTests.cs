using System.Text.Json;
using MacPad.Core;

namespace MacPad.Core.Tests;

public class RelayHelloRejectionTests
{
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
        Assert.Equal(shown, rejection is { } r ? RelayTransport.RejectionReason(r, localTime: 1400) : null);
    }
}
