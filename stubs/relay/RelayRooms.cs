using System.Net.WebSockets;
using System.Text.Json;
using MacPad.Core;

namespace MacPad.Stubs.Relay;

/// <summary>
/// The WebSocket rendezvous. A room is named by the host's fingerprint and holds every socket still waiting
/// for a peer, so a host may keep standby sockets there; a deck pairs with the first waiting host (and a host
/// with the first waiting deck). Paired sockets exchange binary messages unchanged until one leaves.
/// </summary>
public sealed class RelayRooms
{
    private readonly object _lock = new();
    private readonly Dictionary<string, List<Connection>> _waiting = new();

    private sealed class Connection(WebSocket socket, string role, string room, string name)
    {
        public readonly WebSocket Socket = socket;
        public readonly string Role = role, Room = room, Name = name;
        public Connection? Peer;
        private readonly SemaphoreSlim _sendGate = new(1, 1);

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _sendGate.WaitAsync();
            try
            {
                if (Socket.State == WebSocketState.Open) await Socket.SendAsync(data, type, true, CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _sendGate.Release(); }
        }

        public Task SendEventAsync(Dictionary<string, object> evt) =>
            SendAsync(JsonSerializer.SerializeToUtf8Bytes(evt), WebSocketMessageType.Text);

        public async Task CloseAsync()
        {
            await _sendGate.WaitAsync();
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _sendGate.Release(); }
        }
    }

    public async Task ServeAsync(WebSocket socket, string remote)
    {
        var hello = await ReceiveAsync(socket);
        if (hello is null) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var verdict = ReadHello(hello.Value.Data, hello.Value.Type, now, out string role, out string room);
        var connection = new Connection(socket, role, room, remote);
        if (!RelayHelloSigning.IsAccepted(verdict))
        {
            string code = RelayHelloSigning.VerdictCode(verdict);
            await connection.SendEventAsync(new()
            {
                ["event"] = "error",
                [RelayHelloSigning.ErrorCodeField] = code,
                ["message"] = "hello rejected: " + code,
                [RelayHelloSigning.RelayTimeField] = now,
            });
            await connection.CloseAsync();
            Console.WriteLine($"{remote}: {role} hello rejected ({code})");
            return;
        }

        await connection.SendEventAsync(new() { ["event"] = "registered" });
        Connection? peer;
        lock (_lock)
        {
            var waiting = _waiting.TryGetValue(connection.Room, out var list) ? list : _waiting[connection.Room] = new();
            peer = waiting.Find(c => c.Role != connection.Role);
            if (peer is null) waiting.Add(connection);
            else
            {
                waiting.Remove(peer);
                if (waiting.Count == 0) _waiting.Remove(connection.Room);
                peer.Peer = connection;
                connection.Peer = peer;
            }
        }
        Console.WriteLine($"{remote}: {connection.Role} in room {connection.Room}" + (peer is null ? ", waiting" : ", paired with " + peer.Name));
        if (peer is not null)
        {
            await peer.SendEventAsync(new() { ["event"] = "connected" });
            await connection.SendEventAsync(new() { ["event"] = "connected" });
        }

        while (await ReceiveAsync(socket) is { } message)
        {
            if (message.Type != WebSocketMessageType.Binary) continue;
            if (Volatile.Read(ref connection.Peer) is { } to) await to.SendAsync(message.Data, WebSocketMessageType.Binary);
        }

        lock (_lock)
        {
            if (_waiting.TryGetValue(connection.Room, out var waiting) && waiting.Remove(connection) && waiting.Count == 0)
                _waiting.Remove(connection.Room);
            peer = connection.Peer;
            connection.Peer = null;
            if (peer is not null) peer.Peer = null;
        }
        Console.WriteLine($"{remote}: {connection.Role} left room {connection.Room}");
        await connection.CloseAsync();
        if (peer is not null)
        {
            await peer.SendEventAsync(new() { ["event"] = "peer-gone" });
            await peer.CloseAsync();
        }
    }

    /// <summary>Reads the hello RelayTransport sends; a host's signed hello must pass <see cref="RelayHelloSigning.Verify"/>.</summary>
    private static RelayHelloVerdict ReadHello(byte[] data, WebSocketMessageType type, long now, out string role, out string room)
    {
        role = room = "";
        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (type != WebSocketMessageType.Text || root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("role", out var r) || r.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("room", out var m) || m.GetString() is not { Length: > 0 } name)
                return RelayHelloVerdict.Malformed;
            role = r.GetString()!;
            room = name;
            return role == "host" ? RelayHelloSigning.Verify(root, now)
                : role == "deck" ? RelayHelloVerdict.Unsigned : RelayHelloVerdict.Malformed;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return RelayHelloVerdict.Malformed; }
    }

    /// <summary>One whole message, or null once the socket closes or breaks.</summary>
    private static async Task<(byte[] Data, WebSocketMessageType Type)?> ReceiveAsync(WebSocket socket)
    {
        var chunk = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(chunk, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(chunk, 0, result.Count);
            } while (!result.EndOfMessage);
            return (message.ToArray(), result.MessageType);
        }
        catch (WebSocketException) { return null; }
    }
}
