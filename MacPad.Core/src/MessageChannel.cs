namespace MacPad.Core;

/// <summary>
/// Length-prefixed message framing over a transport's reliable stream. Feeds raw
/// bytes in, emits complete (header, payload) frames.
/// </summary>
public sealed class MessageChannel
{
    private const int MaxSessionFrame = Framing.MaximumFrameLength;
    private const int MaxPreSessionFrame = Framing.MaximumUnauthenticatedFrameLength;

    private readonly ITransport _transport;
    private FrameParser _parser = new FrameParser(MaxSessionFrame, null);
    private readonly object _sendLock = new object();
    private bool _receiveFailed;

    public Action<FrameHeader, ByteReader>? OnMessage;
    public Action<TransportState>? OnState;

    /// <summary>
    /// Optional session cipher. When set, incoming encrypted frames and
    /// datagrams are opened before being handed to OnMessage.
    /// </summary>
    public volatile SessionCipher? Cipher;

    public MessageChannel(ITransport transport)
    {
        _transport = transport;
        _transport.OnReliableBytes = HandleReliable;
        _transport.OnDatagramBytes = HandleDatagram;
        _transport.OnState = s => OnState?.Invoke(s);
    }

    public bool SupportsDatagrams => _transport.SupportsDatagrams;
    public long ReliableBacklogBytes => _transport.ReliableBacklogBytes;

    public void Start() => _transport.Start();
    public void Stop() => _transport.Stop();

    /// <summary>Pre-session bytes (version negotiation); never encrypted.</summary>
    public void SendRawReliable(byte[] data) => _transport.SendReliable(data);

    /// <summary>
    /// Frames a message by its channel and type, sealed with the cipher once it is set. Messages on
    /// an unreliable channel go as datagrams while the transport has a datagram lane, else reliably.
    /// </summary>
    public void Send<M>(M message) where M : IWireMessage
    {
        var payload = Framing.Payload(message);
        lock (_sendLock)
        {
            var cipher = Cipher;
            if (!M.Channel.IsReliable() && _transport.SupportsDatagrams)
            {
                if (cipher != null) payload = cipher.Seal(payload, SessionCipher.Stream.Datagram);
                _transport.SendDatagram(Framing.EncodeDatagramRaw(M.Channel, M.MessageType, payload));
                return;
            }
            ushort flags = 0;
            if (cipher != null)
            {
                payload = cipher.Seal(payload);
                flags = FrameFlags.Encrypted;
            }
            _transport.SendReliable(Framing.EncodeReliableRaw(M.Channel, M.MessageType, flags, payload));
        }
    }

    private void HandleReliable(byte[] data)
    {
        if (_receiveFailed) return;
        _parser.Append(data);
        try
        {
            while (true)
            {
                (FrameHeader, ByteReader)? next;
                try
                {
                    ApplyFrameLengthLimits();
                    next = _parser.NextFrame();
                }
                catch (Exception ex)
                {
                    _receiveFailed = true;
                    _parser = new FrameParser(MaxSessionFrame, null);
                    OnState?.Invoke(TransportState.Failed(
                        ex is WireException { Reason: WireException.Kind.FrameTooLarge } ? ex.Message : $"frame parse error: {ex.Message}"));
                    return;
                }
                if (next == null) break;
                Deliver(next.Value.Item1, next.Value.Item2);
            }
        }
        catch (Exception ex) { OnState?.Invoke(TransportState.Failed($"frame parse error: {ex.Message}")); }
    }

    /// <summary>
    /// Pre-session frames are bounded to 64 KiB; a live encrypted session
    /// admits frames up to 160 MiB. The limit is checked against the header's
    /// declared length before any payload is reserved.
    /// </summary>
    private void ApplyFrameLengthLimits()
    {
        var limit = Cipher == null ? MaxPreSessionFrame : MaxSessionFrame;
        _parser.MaximumFrameLength = limit;
        _parser.MaximumEncryptedFrameLength = limit;
    }

    private void HandleDatagram(byte[] data)
    {
        FrameHeader header;
        ByteReader reader;
        try { (header, reader) = Framing.ParseDatagram(data); }
        catch { return; }
        if (Cipher != null)
        {
            byte[] plain;
            try { plain = Cipher.Open(reader.GetRemaining(), SessionCipher.Stream.Datagram); }
            catch { return; } // wrong session key / tampered / stale-window datagram: silently dropped
            OnMessage?.Invoke(header, new ByteReader(plain));
            return;
        }
        OnMessage?.Invoke(header, reader);
    }

    private void Deliver(FrameHeader header, ByteReader reader)
    {
        var encrypted = (header.Flags & FrameFlags.Encrypted) != 0;
        if (!encrypted)
        {
            // Pre-session (version negotiation): never interpreted once the stream is encrypted.
            if (Cipher != null) return;
            OnMessage?.Invoke(header, reader);
            return;
        }
        if (Cipher == null) return; // encrypted frame with no session key: drop silently
        byte[] plain;
        try { plain = Cipher.Open(reader.GetRemaining()); }
        catch (WireException ex) when (ex.Reason == WireException.Kind.ReplayRejected) { return; }
        catch { OnState?.Invoke(TransportState.Failed("decryption failed")); return; }
        OnMessage?.Invoke(header, new ByteReader(plain));
    }
}
