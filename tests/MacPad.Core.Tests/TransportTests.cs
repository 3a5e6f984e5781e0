/*
 * Integration tests over loopback sockets for MessageChannel on TcpTransport, the UDP host lane
 * and the relay WebSocket transport. Link connects a deck channel to a host channel through
 * TcpHostListener and collects each side's received frames in blocking queues. Assertions
 * therefore wait up to Patience for delivery that happens on other threads. The tests cover
 * encrypted delivery and dropped plaintext, lane choice for pointer messages, the frame size limit
 * before the session, UDP token binding, and the order in which relay frames reach the handler.
 */
namespace MacPad.Core.Tests;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using MacPad.Core;

public class TransportTests
{
    /// <summary>
    /// The bound on every blocking wait, so a stalled test fails instead of hanging.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>A deck MessageChannel dialled into a host MessageChannel accepted by TcpHostListener on
    /// loopback, each recording what it receives.</summary>
    sealed class Link : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which the test reads back through
        /// Listener.Port.
        /// </summary>
        public readonly TcpHostListener Listener = new(0);
        public MessageChannel Host = null!, Deck;
        public TcpTransport HostTransport = null!, DeckTransport;
        public readonly BlockingCollection<(FrameHeader Header, byte[] Body)> HostInbox = new(), DeckInbox = new();
        public readonly BlockingCollection<TransportState> HostStates = new();

        public Link()
        {
            // OnAccept is assigned before Start so that no connection is missed. The constructor
            // waits on this event, so Host and HostTransport are set before any test touches them.
            using var accepted = new ManualResetEventSlim();
            Listener.OnAccept = transport =>
            {
                HostTransport = transport;
                Host = new MessageChannel(transport)
                {
                    OnMessage = (h, r) => HostInbox.Add((h, r.GetRemaining())),
                    OnState = HostStates.Add,
                };
                accepted.Set();
            };
            Listener.Start();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, Listener.Port);
            DeckTransport = new TcpTransport(socket);
            Deck = new MessageChannel(DeckTransport) { OnMessage = (h, r) => DeckInbox.Add((h, r.GetRemaining())) };
            Deck.Start();
            Assert.True(accepted.Wait(Patience), "host never accepted");
        }

        /// <summary>
        /// Gives both channels the same random key, the deck as initiator and the host as
        /// responder. Frames sent before this call travel without a cipher.
        /// </summary>
        public void Encrypt()
        {
            var key = RandomNumberGenerator.GetBytes(32);
            Deck.Cipher = new SessionCipher(key, isInitiator: true);
            Host.Cipher = new SessionCipher(key, isInitiator: false);
        }

        public void Dispose()
        {
            Deck.Stop();
            // Host is null-conditional because it stays unset if the accept never happened.
            Host?.Stop();
            Listener.Stop();
        }
    }

    static (FrameHeader Header, byte[] Body) Next(BlockingCollection<(FrameHeader, byte[])> inbox)
    {
        Assert.True(inbox.TryTake(out var item, Patience), "nothing arrived");
        return item;
    }

    [Fact]
    public void EncryptedMessagesArriveDecodedBothWaysAndPlainFramesAreIgnoredOnceEncrypted()
    {
        using var link = new Link();
        link.Encrypt();

        // A plaintext frame is sent raw after encryption is on. The first item in the host inbox
        // is the key event, so the plaintext frame was never delivered.
        link.Deck.SendRawReliable(Framing.EncodeReliable(new TextInput("plaintext after the session began")));
        link.Deck.Send(new KeyEvent(KeyId.Escape, true, KeyModifiers.ControlLeft, 77));
        var (header, body) = Next(link.HostInbox);
        Assert.Equal(MessageType.Key, header.Type);
        var key = KeyEvent.Decode(new ByteReader(body));
        Assert.Equal((KeyId.Escape, KeyModifiers.ControlLeft, 77u), (key.KeyId, key.Modifiers, key.Seq));

        // Non-ASCII text checks that strings survive the encrypted round trip intact.
        link.Host.Send(new HostNotice(HostNoticeSeverity.Warning, HostNoticeCode.DisplayLocked, "屏幕已锁定", 3));
        (header, body) = Next(link.DeckInbox);
        Assert.Equal(MessageType.HostNotice, header.Type);
        Assert.Equal("屏幕已锁定", HostNotice.Decode(new ByteReader(body)).Text);
    }

    /// <summary>Pointer-channel messages take the datagram lane while one is attached, else the
    /// stream; Control/Input messages always take the stream.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnreliableChannelGoesAsDatagramOnlyWhenALaneIsAttached(bool lane)
    {
        using var link = new Link();
        link.Encrypt();
        var laneTraffic = new List<byte[]>();
        // Simulates a datagram lane: each datagram is recorded, then handed straight to the host
        // transport.
        if (lane) link.DeckTransport.AttachDatagramLane(d => { laneTraffic.Add(d); link.HostTransport.DeliverDatagram(d); });

        link.Deck.Send(new MoveDelta(5, 3.5f, -1f));
        link.Deck.Send(new MouseButtonEvent(MouseButton.Left, true, 6));

        // When one message goes by datagram, the two can arrive in either order, so they are keyed
        // by message type.
        var arrived = new[] { Next(link.HostInbox), Next(link.HostInbox) }.ToDictionary(m => m.Header.Type, m => m.Body);
        Assert.Equal(3.5f, MoveDelta.Decode(new ByteReader(arrived[MessageType.MoveDelta])).Dx);
        Assert.True(MouseButtonEvent.Decode(new ByteReader(arrived[MessageType.MouseButton])).Down);
        // Only MoveDelta uses the lane. The mouse button message stays on the stream in both rows.
        Assert.Equal(lane ? 1 : 0, laneTraffic.Count);
        if (lane) Assert.Equal(MessageType.MoveDelta, Framing.ParseDatagram(laneTraffic[0]).Header.Type);
    }

    /// <summary>Before the session key a peer may not declare frames over 64 KiB; after it, it may.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FramesOver64KiBAreRefusedBeforeTheSessionOnly(bool session)
    {
        using var link = new Link();
        // 70,000 characters make a frame larger than the 64 KiB allowed before the session key.
        string text = new('x', 70_000);
        if (session)
        {
            link.Encrypt();
            link.Deck.Send(new TextInput(text));
            Assert.Equal(text, TextInput.Decode(new ByteReader(Next(link.HostInbox).Body)).Text);
            return;
        }

        link.Deck.SendRawReliable(Framing.EncodeReliable(new TextInput(text)));
        TransportState state;
        // Skips earlier states until Failed arrives. Its reason must mention the size, and nothing
        // must reach the inbox.
        do Assert.True(link.HostStates.TryTake(out state, Patience), "no failure reported");
        while (state.Kind != TransportStateKind.Failed);
        Assert.Contains("too large", state.Reason);
        Assert.Empty(link.HostInbox);
    }

    [Fact]
    public void UdpLaneBindsOnlyTheExactTokenAndThenCarriesThatPeersTraffic()
    {
        // The bind token is derived from a random 32-byte secret.
        byte[] token = PairingCrypto.UdpBindToken(RandomNumberGenerator.GetBytes(32));
        var lane = new UdpHostLane([]);
        lane.SetExpectedToken(token);
        using var bound = new SemaphoreSlim(0);
        var received = new BlockingCollection<byte[]>();
        lane.OnBound = () => bound.Release();
        lane.OnReceive = received.Add;
        lane.Start();
        using var stranger = UdpSocket();
        using var deck = UdpSocket();
        var to = new IPEndPoint(IPAddress.Loopback, lane.Port);
        try
        {
            // Near misses: the last byte flipped, one byte extra, one byte short, and unrelated
            // data. None of them may bind before the exact token does.
            byte[] wrong = (byte[])token.Clone();
            wrong[^1] ^= 1;
            stranger.SendTo(wrong, to);
            stranger.SendTo([.. token, 0], to);
            stranger.SendTo(token[..^1], to);
            stranger.SendTo("before"u8.ToArray(), to);
            deck.SendTo(token, to);
            Assert.True(bound.Wait(Patience), "exact token never bound");

            // After binding, traffic from the stranger is not delivered, and a repeated token from
            // the deck is neither passed on as data nor signalled as a new bind. Bound's count
            // stays 0 once the first Wait has consumed it.
            stranger.SendTo("stranger"u8.ToArray(), to);
            deck.SendTo(token, to);
            deck.SendTo("deck"u8.ToArray(), to);
            Assert.True(received.TryTake(out var first, Patience));
            Assert.Equal("deck"u8.ToArray(), first);
            Assert.Equal(0, bound.CurrentCount);

            // Send goes to the endpoint that bound, which is the deck socket.
            lane.Send("reply"u8.ToArray());
            var buffer = new byte[64];
            Assert.Equal("reply"u8.ToArray(), buffer[..deck.Receive(buffer)]);
        }
        finally { lane.Stop(); }
    }

    /// <summary>A relay frame that arrives while frames queued before the handler are being handed over
    /// waits its turn: the handler sees them in order and never runs twice at once.</summary>
    [Fact]
    public async Task RelayFramesQueuedBeforeTheHandlerAreHandedOverFirstAndOneAtATime()
    {
        // Finds a free port by binding a TcpListener to port 0 and releasing it, then gives that
        // port to HttpListener, which serves the WebSocket.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{port}/relay/");
        relay.Start();
        var transport = new RelayTransport($"ws://127.0.0.1:{port}/relay", RelayTransport.RelayRole.Deck, "room");
        using var connected = new ManualResetEventSlim();
        transport.OnState = s => { if (s.Kind == TransportStateKind.Ready) connected.Set(); };
        transport.Start();
        using var socket = (await (await relay.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        // Consumes the hello the transport sends. Frame 1 is sent before the connected event and
        // before any OnReliableBytes handler exists, so it waits in a queue.
        await socket.ReceiveAsync(new byte[4096], default);
        await socket.SendAsync(new byte[] { 1 }, WebSocketMessageType.Binary, true, default);
        await socket.SendAsync("""{"event":"connected"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
        Assert.True(connected.Wait(Patience), "never connected");

        var seen = new ConcurrentQueue<string>();
        using var secondStarted = new ManualResetEventSlim();
        using var secondEnded = new ManualResetEventSlim();
        // Frame 1's handler sends frame 2 and then waits up to 500 ms for frame 2 to start. If
        // handlers ran concurrently, "start 2" would appear before "end 1". Run one at a time, the
        // wait times out and frame 2 follows.
        transport.OnReliableBytes = data =>
        {
            seen.Enqueue("start " + data[0]);
            if (data[0] == 1)
            {
                socket.SendAsync(new byte[] { 2 }, WebSocketMessageType.Binary, true, default).Wait();
                secondStarted.Wait(TimeSpan.FromMilliseconds(500));
            }
            else secondStarted.Set();
            seen.Enqueue("end " + data[0]);
            if (data[0] == 2) secondEnded.Set();
        };
        Assert.True(secondEnded.Wait(Patience), "second frame never handed over");
        transport.Stop();
        Assert.Equal(["start 1", "end 1", "start 2", "end 2"], seen);
    }

    static Socket UdpSocket()
    {
        // The receive timeout of 30,000 ms equals Patience, so deck.Receive cannot block forever.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 30_000 };
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return socket;
    }
}
