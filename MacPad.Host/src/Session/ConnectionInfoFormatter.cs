/*
 * Builds the text copied for pairing by validating a host fingerprint and a pairing code and
 * cleaning the computer name. TryFormat returns false with a null text when either the fingerprint
 * or the code is rejected, while any name, even null, is accepted.
 */
namespace MacPad.Host.Session;

using System.Diagnostics.CodeAnalysis;
using MacPad.Core;

// Clipboard text: a title line followed by three fields, LF-separated, no trailing
// separator. Values are normalized from their raw inputs.
internal static class ConnectionInfoFormatter
{
    /// <summary>
    /// The pairing-code alphabet is the digits and the uppercase letters except I, L, O and U.
    /// </summary>
    private const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    internal const int MaximumNameScalars = 128;

    internal static bool TryFormat(
        string? computerName,
        string? fingerprint,
        string? pairingCode,
        [NotNullWhen(true)] out string? text)
    {
        text = null;
        if (!TryNormalizeFingerprint(fingerprint, out var normalizedFingerprint) ||
            !TryNormalizeCode(pairingCode, out var normalizedCode)) return false;
        text = "MacPad\n" +
               $"Name: {CleanName(computerName)}\n" +
               $"Host ID: {normalizedFingerprint}\n" +
               $"Code: {normalizedCode}";
        return true;
    }

    internal static string CleanName(string? name)
    {
        var builder = new System.Text.StringBuilder();
        var scalarCount = 0;
        var spacePending = false;
        foreach (var rune in (name ?? "").EnumerateRunes())
        {
            if (System.Text.Rune.IsWhiteSpace(rune))
            {
                // A run of whitespace collapses to one pending space, which is written only before
                // a later kept character, so leading and trailing whitespace disappear.
                spacePending = builder.Length > 0;
                continue;
            }
            var category = System.Text.Rune.GetUnicodeCategory(rune);
            if (category is System.Globalization.UnicodeCategory.Control or
                System.Globalization.UnicodeCategory.Format) continue;
            if (spacePending)
            {
                // The space counts toward the 128-scalar limit, so a name at the limit is cut off
                // instead of ending in a space.
                if (scalarCount >= MaximumNameScalars) break;
                builder.Append(' ');
                scalarCount++;
                spacePending = false;
            }
            if (scalarCount >= MaximumNameScalars) break;
            builder.Append(rune.ToString());
            scalarCount++;
        }
        var normalized = builder.ToString().TrimEnd();
        // For example, null, blank or control-only input yields "Computer".
        return normalized.Length == 0 ? "Computer" : normalized;
    }

    private static bool TryNormalizeFingerprint(string? raw, [NotNullWhen(true)] out string? fingerprint)
    {
        fingerprint = null;
        if (raw == null) return false;
        var normalized = new System.Text.StringBuilder(16);
        foreach (var character in raw)
        {
            if (character is '\t' or '\n' or '\r' or ' ' or '-' or ':') continue;
            var hex = character is >= '0' and <= '9' or
                      >= 'a' and <= 'f' or
                      >= 'A' and <= 'F';
            if (!hex) return false;
            normalized.Append(char.ToLowerInvariant(character));
            // Separators are skipped and exactly 16 hex digits must remain; longer input fails as
            // soon as the 17th digit appears.
            if (normalized.Length > 16) return false;
        }
        if (normalized.Length != 16) return false;
        fingerprint = normalized.ToString();
        return true;
    }

    private static bool TryNormalizeCode(string? raw, [NotNullWhen(true)] out string? code)
    {
        code = null;
        if (raw == null) return false;
        foreach (var character in raw)
        {
            if (char.IsWhiteSpace(character) || character == '-') continue;
            var alphanumeric = character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';
            // This prescan rejects anything other than ASCII letters, digits, whitespace and
            // hyphens before PairingCrypto.NormalizePairingCode runs.
            if (!alphanumeric) return false;
        }
        var normalized = PairingCrypto.NormalizePairingCode(raw);
        if (normalized.Length != 10) return false;
        foreach (var character in normalized)
            if (!CodeAlphabet.Contains(character)) return false;
        // The ten normalized characters are split five and five, so ABCDE12345 becomes
        // ABCDE-12345.
        code = normalized[..5] + "-" + normalized[5..];
        return true;
    }
}
