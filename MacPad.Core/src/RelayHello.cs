using System.Text.Json;

namespace MacPad.Core;

/// <summary>One side's contribution to the relay-auth signature.</summary>
public readonly record struct RelayHelloSignature(byte[] PublicKey, byte[] Signature);

/// <summary>A parsed relay-auth rejection verdict. <c>Message</c> is the relay's own
/// <c>message</c> when present, else its bare code; callers branch on
/// <see cref="Verdict"/>, never on the prose. <see cref="RelayTime"/> rides along
/// only on <see cref="RelayHelloVerdict.ClockSkew"/>.</summary>
public readonly record struct RelayHelloRejection(
    RelayHelloVerdict Verdict,
    string Message,
    long? RelayTime = null)
{
    /// <summary>Whole seconds of <c>localTime − relayTime</c>, or
    /// <see langword="null"/> when the relay gave no usable time.</summary>
    public long? ClockOffsetSeconds(long localTime) =>
        RelayTime is { } t ? localTime - t : null;

    public static RelayHelloRejection? Parse(JsonElement evt)
    {
        if (evt.ValueKind != JsonValueKind.Object) return null;
        if (!evt.TryGetProperty("event", out var ev)
            || ev.ValueKind != JsonValueKind.String || ev.GetString() != "error")
            return null;
        if (!evt.TryGetProperty(RelayHelloSigning.ErrorCodeField, out var co) || co.ValueKind != JsonValueKind.String)
            return null;
        if (RelayHelloSigning.VerdictFromCode(co.GetString()) is not { } verdict
            || RelayHelloSigning.IsAccepted(verdict))
            return null;

        var relayTime = verdict == RelayHelloVerdict.ClockSkew
            && evt.TryGetProperty(RelayHelloSigning.RelayTimeField, out var n) &&
            n.ValueKind == JsonValueKind.Number &&
            n.TryGetInt64(out var t)
            && t >= 0
            ? t : (long?)null;

        var message = evt.TryGetProperty("message", out var m)
            && m.ValueKind == JsonValueKind.String
            ? m.GetString()! : co.GetString()!;
        return new RelayHelloRejection(verdict, message, relayTime);
    }
}
