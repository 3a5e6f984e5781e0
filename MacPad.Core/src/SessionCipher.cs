using System.Security.Cryptography;
using System.Text;

namespace MacPad.Core;

/// <summary>
/// AES-256-GCM session encryption. Keys are directional: each side derives a
/// send key and a receive key from the session key using a label that contains
/// its own role, so the two directions never share a key.
///
/// Sealed layout:   counter(8) || nonce(12) || ciphertext || tag(16).
/// The 8-byte counter goes on the wire so the receiver can run anti-replay
/// checking; nonces themselves are still random per message.
///
/// The anti-replay window is per stream and direction: the datagram window is
/// much wider, and datagrams never advance the reliable window.
/// </summary>
public sealed class SessionCipher
{
    public enum Stream : byte
    {
        Reliable = 0,
        Datagram = 1,
    }

    private static readonly ulong[] WindowWidth = { 64, 1024 };

    private readonly byte[] _sendKey;
    private readonly byte[] _recvKey;
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private readonly object _lock = new();

    // Per stream (index = Stream): monotonic send counters plus the receive
    // sliding-window bitmap and the highest counter accepted so far.
    private readonly ulong[] _sendCounters = new ulong[2];
    private readonly ulong[] _recvHighest = new ulong[2];
    private readonly ulong[][] _recvBitmap = { new ulong[1], new ulong[WindowWidth[1] / 64] };
    private readonly bool[] _receivedAny = new bool[2];

    public SessionCipher(byte[] sessionKey, bool isInitiator)
    {
        var i2r = DeriveDirectionKey(sessionKey, "macpad-session i2r");
        var r2i = DeriveDirectionKey(sessionKey, "macpad-session r2i");
        _sendKey = isInitiator ? i2r : r2i;
        _recvKey = isInitiator ? r2i : i2r;
    }

    private static byte[] DeriveDirectionKey(byte[] key, string label)
        => HKDF.DeriveKey(System.Security.Cryptography.HashAlgorithmName.SHA256, key, 32, null, Encoding.UTF8.GetBytes(label));

    public byte[] Seal(byte[] plaintext, Stream stream = Stream.Reliable)
    {
        var streamIndex = (int)stream;
        ulong counter;
        lock (_lock) { counter = _sendCounters[streamIndex]; _sendCounters[streamIndex] = counter + 1; }

        var counterBytes = EncodeCounter(counter);
        var aad = Aad((byte)stream, counterBytes);

        var nonce = new byte[NonceLen];
        RandomNumberGenerator.Fill(nonce);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagLen];
        using (var aes = new AesGcm(_sendKey, TagLen))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);

        var output = new byte[8 + NonceLen + ciphertext.Length + TagLen];
        Buffer.BlockCopy(counterBytes, 0, output, 0, 8);
        Buffer.BlockCopy(nonce, 0, output, 8, NonceLen);
        Buffer.BlockCopy(ciphertext, 0, output, 8 + NonceLen, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, output, 8 + NonceLen + ciphertext.Length, TagLen);
        return output;
    }

    /// <exception cref="WireException">Invalid (bad lengths) or ReplayRejected
    /// (authentic but duplicate/stale counter — callers drop it).</exception>
    /// <exception cref="CryptographicException">Authentication failed (wrong key or tampered).</exception>
    public byte[] Open(byte[] frame, Stream stream = Stream.Reliable)
    {
        if (frame.Length < 8 + NonceLen + TagLen)
            throw WireException.Invalid("session frame too short");
        var counterBytes = new byte[8];
        Buffer.BlockCopy(frame, 0, counterBytes, 0, 8);
        var counter = DecodeCounter(counterBytes);

        var nonce = new byte[NonceLen];
        Buffer.BlockCopy(frame, 8, nonce, 0, NonceLen);
        var ciphertextLen = frame.Length - 8 - NonceLen - TagLen;
        var ciphertext = new byte[ciphertextLen];
        var tag = new byte[TagLen];
        Buffer.BlockCopy(frame, 8 + NonceLen, ciphertext, 0, ciphertextLen);
        Buffer.BlockCopy(frame, 8 + NonceLen + ciphertextLen, tag, 0, TagLen);

        var aad = Aad((byte)stream, counterBytes);
        var plaintext = new byte[ciphertextLen];
        // Decrypt (authentication) first, so the window only ever advances on
        // authentic frames.
        using (var aes = new AesGcm(_recvKey, TagLen))
            aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);

        if (!AcceptCounter(counter, stream)) throw WireException.Replay();
        return plaintext;
    }

    private static byte[] Aad(byte streamId, byte[] counterBytes)
    {
        var aad = new byte[1 + counterBytes.Length];
        aad[0] = streamId;
        Buffer.BlockCopy(counterBytes, 0, aad, 1, counterBytes.Length);
        return aad;
    }

    /// <returns>True when the counter is new and was recorded; false for a
    /// duplicate or a counter that fell off the back of the window.</returns>
    private bool AcceptCounter(ulong counter, Stream stream)
    {
        var streamIndex = (int)stream;
        lock (_lock)
        {
            var bitmap = _recvBitmap[streamIndex];
            if (!_receivedAny[streamIndex])
            {
                _receivedAny[streamIndex] = true;
                _recvHighest[streamIndex] = counter;
                Array.Clear(bitmap);
                bitmap[0] = 1;
                return true;
            }

            if (counter > _recvHighest[streamIndex])
            {
                ShiftLeft(bitmap, counter - _recvHighest[streamIndex], WindowWidth[streamIndex]);
                bitmap[0] |= 1UL;
                _recvHighest[streamIndex] = counter;
                return true;
            }

            var diff = _recvHighest[streamIndex] - counter;
            if (diff >= WindowWidth[streamIndex]) return false;
            var word = (int)(diff / 64);
            var bit = 1UL << (int)(diff % 64);
            if ((bitmap[word] & bit) != 0) return false;
            bitmap[word] |= bit;
            return true;
        }
    }

    /// <summary>Shifts in place so bit n now means "highest - n". Bits that
    /// would move past the end of the bitmap are discarded; a shift of the
    /// whole window or more clears it.</summary>
    private static void ShiftLeft(ulong[] words, ulong by, ulong window)
    {
        if (by >= window) { Array.Clear(words); return; }
        var wordShift = (int)(by / 64);
        var bitShift = (int)(by % 64);
        for (var i = words.Length - 1; i >= 0; i--)
        {
            ulong v = 0;
            var src = i - wordShift;
            if (src >= 0)
            {
                v = words[src] << bitShift;
                if (bitShift > 0 && src - 1 >= 0) v |= words[src - 1] >> (64 - bitShift);
            }
            words[i] = v;
        }
    }

    private static byte[] EncodeCounter(ulong value)
    {
        var bytes = new byte[8];
        for (var i = 7; i >= 0; i--) { bytes[i] = (byte)(value & 0xFF); value >>= 8; }
        return bytes;
    }

    private static ulong DecodeCounter(byte[] data)
    {
        ulong value = 0;
        foreach (var b in data) value = (value << 8) | b;
        return value;
    }
}
