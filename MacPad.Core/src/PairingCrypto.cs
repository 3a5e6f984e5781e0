using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Security.Cryptography;

namespace MacPad.Core;

/// <summary>
/// Key material for a pairing attempt: an X25519 key pair, and an Ed25519 identity key pair.
/// </summary>
public sealed class X25519KeyPair
{
    public X25519PrivateKeyParameters Private { get; }
    public byte[] PublicKey { get; }

    public X25519KeyPair(X25519PrivateKeyParameters priv)
    {
        Private = priv;
        PublicKey = priv.GeneratePublicKey().GetEncoded();
    }

    public static X25519KeyPair Generate() => new(new X25519PrivateKeyParameters(SecureRandomBytes(32)));

    public static X25519KeyPair FromRaw(byte[] raw) => new(new X25519PrivateKeyParameters(raw));

    static byte[] SecureRandomBytes(int count)
    {
        var bytes = new byte[count];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }
}

public sealed class Ed25519KeyPair
{
    public Ed25519PrivateKeyParameters Private { get; }
    public byte[] PublicKey { get; }

    public Ed25519KeyPair(Ed25519PrivateKeyParameters priv)
    {
        Private = priv;
        PublicKey = priv.GeneratePublicKey().GetEncoded();
    }

    public static Ed25519KeyPair Generate()
    {
        var seed = new byte[32];
        RandomNumberGenerator.Fill(seed);
        return new(new Ed25519PrivateKeyParameters(seed, 0));
    }

    public static Ed25519KeyPair FromSeed(byte[] seed) => new(new Ed25519PrivateKeyParameters(seed, 0));

    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, Private);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }
}

/// <summary>
/// Pairing primitives: X25519 key agreement with HKDF-SHA256, PIN-keyed HMAC-SHA256
/// confirmation tags, Ed25519 signatures, and domain-separated HMAC-SHA256 for UDP bind tokens.
/// </summary>
public static class PairingCrypto
{
    const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static X25519KeyPair NewEphemeralKeyPair() => X25519KeyPair.Generate();

    public static Ed25519KeyPair NewIdentityKeyPair() => Ed25519KeyPair.Generate();

    /// <summary>
    /// X25519 shared secret → HKDF-SHA256 with the given salt and info, 32-byte output.
    /// </summary>
    public static byte[] DeriveSessionKey(
        X25519PrivateKeyParameters localPrivate,
        byte[] remotePublic,
        byte[]? salt,
        byte[]? info)
    {
        var peerKey = new X25519PublicKeyParameters(remotePublic);
        var agreement = new X25519Agreement();
        agreement.Init(localPrivate);
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(peerKey, shared, 0);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, info);
    }

    /// <summary>
    /// HKDF info = "macpad-kx-v1" || initiator public key || responder public key.
    /// </summary>
    public static byte[] KeyAgreementInfo(byte[] initiatorPublicKey, byte[] responderPublicKey)
    {
        var label = System.Text.Encoding.UTF8.GetBytes("macpad-kx-v1");
        var info = new byte[label.Length + initiatorPublicKey.Length + responderPublicKey.Length];
        Buffer.BlockCopy(label, 0, info, 0, label.Length);
        Buffer.BlockCopy(initiatorPublicKey, 0, info, label.Length, initiatorPublicKey.Length);
        Buffer.BlockCopy(
            responderPublicKey, 0, info, label.Length + initiatorPublicKey.Length,
            responderPublicKey.Length);
        return info;
    }

    /// <summary>HMAC-SHA256(sessionKey, "macpad-confirm" || pin || transcript).</summary>
    public static byte[] ConfirmationTag(byte[] sessionKey, string pin, byte[] transcript)
    {
        byte[] data = Concat(
            System.Text.Encoding.UTF8.GetBytes("macpad-confirm"),
            System.Text.Encoding.UTF8.GetBytes(pin),
            transcript);
        return HmacSha256(sessionKey, data);
    }

    /// <summary>HMAC-SHA256(sessionKey, "macpad-tofu" || localIdentityPub || remoteIdentityPub).</summary>
    public static byte[] TofuConfirmationTag(byte[] sessionKey, byte[] localIdentityPublicKey, byte[] remoteIdentityPublicKey)
    {
        byte[] data = Concat(
            System.Text.Encoding.UTF8.GetBytes("macpad-tofu"),
            localIdentityPublicKey,
            remoteIdentityPublicKey);
        return HmacSha256(sessionKey, data);
    }

    public static bool VerifyConfirmationTag(byte[] tag, byte[] sessionKey, string pin, byte[] transcript) =>
        ConstantTimeEquals(tag, ConfirmationTag(sessionKey, pin, transcript));

    public static bool ConstantTimeEquals(byte[] a, byte[] b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>First 8 bytes of SHA-256 over the public key's raw bytes, as lowercase hex.</summary>
    public static string Fingerprint(byte[] publicKey)
    {
        byte[] digest = SHA256.HashData(publicKey);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 8; i++)
            sb.Append(digest[i].ToString("x2"));
        return sb.ToString();
    }

    /// <summary>First 16 bytes of HMAC-SHA256(sessionKey, "macpad-udp-bind").</summary>
    public static byte[] UdpBindToken(byte[] sessionKey)
    {
        byte[] full = HmacSha256(sessionKey, System.Text.Encoding.UTF8.GetBytes("macpad-udp-bind"));
        var token = new byte[16];
        Buffer.BlockCopy(full, 0, token, 0, 16);
        return token;
    }

    /// <summary>
    /// Ed25519 signature verification. Returns false rather than throwing on a malformed
    /// public key or signature.
    /// </summary>
    public static bool VerifyIdentitySignature(byte[] publicKey, byte[] message, byte[] signature)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }

    public static string RandomPin() =>
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    // Ten characters from a 32-symbol alphabet (50 bits) that excludes I, L, O and U, so a
    // manually transcribed code cannot mistake visually ambiguous glyphs.
    public static string RandomPairingCode()
    {
        var chars = new char[10];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(0, CodeAlphabet.Length)];
        return new string(chars, 0, 5) + "-" +
            new string(chars, 5, 5);
    }

    public static string NormalizePairingCode(string raw)
    {
        var output = new System.Text.StringBuilder();
        foreach (char ch in raw.ToUpperInvariant())
        {
            switch (ch)
            {
                case '-' or ' ' or '\t' or '\r' or '\n':
                    continue;
                case 'I' or 'L':
                    output.Append('1');
                    continue;
                case 'O':
                    output.Append('0');
                    continue;
            }
            if ((ch is >= '0' and <= '9') || ch is >= 'A' and <= 'Z')
                output.Append(ch);
        }
        return output.ToString();
    }

    static byte[] HmacSha256(byte[] key, byte[] message)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(message);
    }

    static byte[] Concat(params byte[][] parts)
    {
        int total = 0;
        foreach (byte[] p in parts) total += p.Length;
        var output = new byte[total];
        int off = 0;
        foreach (byte[] p in parts)
        {
            Buffer.BlockCopy(p, 0, output, off, p.Length);
            off += p.Length;
        }
        return output;
    }

    /// <summary>Fixed HKDF salt.</summary>
    public static readonly byte[] PairingSalt =
        System.Text.Encoding.UTF8.GetBytes("macpad/pairing/v1");
}

/// <summary>Result of a successfully-completed pairing handshake (outgoing or incoming).</summary>
public sealed class PairingSuccess
{
    public byte[] SessionKey { get; }
    /// <summary>The remote peer's Ed25519 public key.</summary>
    public byte[] PeerIdentityPublicKey { get; }
    public PairMode Mode { get; }

    public PairingSuccess(byte[] sessionKey, byte[] peerIdentityPublicKey, PairMode mode)
    {
        SessionKey = sessionKey;
        PeerIdentityPublicKey = peerIdentityPublicKey;
        Mode = mode;
    }
}

/// <summary>Output of a pairing handshake: either bytes to send, or a terminal event.</summary>
public abstract class PairingEvent
{
    /// <summary>Raw bytes the client must transmit (a complete serialized pairing message).</summary>
    public sealed class Send : PairingEvent
    {
        public byte[] Data { get; }
        public Send(byte[] data) => Data = data;
    }

    public sealed class Completed : PairingEvent
    {
        public PairingSuccess Success { get; }
        public Completed(PairingSuccess s) => Success = s;
    }

    public sealed class Failed : PairingEvent
    {
        public PairFailureReason Reason { get; }
        public Failed(PairFailureReason r) => Reason = r;
    }
}
