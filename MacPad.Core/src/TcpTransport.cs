/*
 * Moves reliable bytes over one connected TCP socket using two background threads. SendReliable
 * puts frames on a bounded queue that the send thread writes out in order. The receive thread
 * reads up to 64 KiB at a time and passes each piece to OnReliableBytes. ReliableBacklogBytes
 * counts the bytes that are queued or still being written. A separately attached datagram lane can
 * carry unreliable traffic. TcpHostListener wraps each accepted socket in a transport and starts
 * it, and TransportState reports each lifecycle change.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MacPad.Core;

/// <summary>
/// TCP transport. Runs the socket on background threads and reports lifecycle through OnState.
/// </summary>
public sealed class TcpTransport : ITransport
{
    private readonly Socket _socket;
    private Thread? _receiveThread;
    private Thread? _sendThread;
    private volatile bool _stopped;

    /// <summary>
    /// Goes up when a frame is queued. Goes down when that frame has been written, when the queue
    /// rejects it, or when Stop drains it unsent.
    /// </summary>
    private long _reliableBacklogBytes;
    public long ReliableBacklogBytes => Interlocked.Read(ref _reliableBacklogBytes);

    public Action<byte[]>? OnReliableBytes { get; set; }
    public Action<byte[]>? OnDatagramBytes { get; set; }
    public Action<TransportState>? OnState { get; set; }

    /// <summary>The peer's address, if the socket has one.</summary>
    public IPEndPoint? RemoteEndPoint => _socket.RemoteEndPoint as IPEndPoint;

    public TcpTransport(Socket socket)
    {
        _socket = socket;
        // If an option can't be set, the socket keeps its default for it; setup still succeeds.
        try
        {
            _socket.NoDelay = true;
            _socket.SendTimeout = 15_000;
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // The keepalive times are in seconds. A silent peer is declared dead after about 5
            // seconds idle plus three failed probes 2 seconds apart, roughly 11 seconds in all.
            _socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 5);
            _socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 2);
            _socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch { /* best effort */ }
    }

    /// <summary>The separate datagram lane; null until one is attached.</summary>
    private Action<byte[]>? _udpSend;
    private Action? _udpStop;

    /// <summary>True while a datagram lane is attached.</summary>
    public bool SupportsDatagrams => _udpSend is not null;

    /// <summary>
    /// Replaces any lane already attached without calling that lane's stop action.
    /// </summary>
    public void AttachDatagramLane(Action<byte[]> send, Action? stop = null)
    {
        _udpSend = send;
        _udpStop = stop;
    }

    public void DetachDatagramLane()
    {
        var stop = _udpStop;
        _udpSend = null;
        _udpStop = null;
        // The lane is unhooked before its stop action runs, so SendDatagram afterwards reaches
        // nothing.
        stop?.Invoke();
    }

    public void DeliverDatagram(byte[] data) => OnDatagramBytes?.Invoke(data);

    public void Start()
    {
        _sendThread = new Thread(SendLoop) { IsBackground = true, Name = "tcp-send" };
        _sendThread.Start();
        _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "tcp-recv" };
        _receiveThread.Start();
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        _udpStop?.Invoke();
        // Ends the consuming loop in SendLoop. Any later TryAdd throws InvalidOperationException,
        // which SendReliable catches. Frames still queued are then drained and taken off the
        // backlog count.
        _sendQueue.CompleteAdding();
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        try { _socket.Close(); } catch { }
        while (_sendQueue.TryTake(out var b)) Interlocked.Add(ref _reliableBacklogBytes, -b.Length);
    }

    public void SendReliable(byte[] data)
    {
        if (_stopped) return;
        bool accepted = false;
        // The count is raised before the frame can be dequeued, so SendLoop's decrement can never
        // run ahead of this increment.
        Interlocked.Add(ref _reliableBacklogBytes, data.Length);
        try { accepted = _sendQueue.TryAdd(data); }
        catch (InvalidOperationException) { return; } // racing Stop()'s CompleteAdding — drop
        finally { if (!accepted) Interlocked.Add(ref _reliableBacklogBytes, -data.Length); }
        // A bounded TryAdd returns false at once when the queue is full. For example, a 1025th
        // frame is refused while the send thread sits blocked on a peer that has stopped reading.
        if (!accepted && !_stopped)
        {
            // Queue is full. Don't silently drop (the peer would lose frames mid-stream while we
            // keep talking). report a failure on another thread; main thread stays untouched.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Stop may already have run by the time this work item executes.
                if (_stopped) return;
                OnState?.Invoke(TransportState.Failed("send queue overflow (peer stopped reading)"));
                Stop();
            });
        }
    }

    public void SendDatagram(byte[] data) => _udpSend?.Invoke(data);

    /// <summary>
    /// The bound is 1024 frames, whatever their size.
    /// </summary>
    private readonly BlockingCollection<byte[]> _sendQueue = new(boundedCapacity: 1024);

    private void SendLoop()
    {
        try
        {
            // GetConsumingEnumerable ends when Stop() calls CompleteAdding.
            foreach (var frame in _sendQueue.GetConsumingEnumerable())
            {
                try
                {
                    int sent = 0;
                    // Send may write only part of the frame, so it loops until every byte is out.
                    // The 15-second SendTimeout turns a stalled write into an exception that ends
                    // the whole loop.
                    while (sent < frame.Length)
                        sent += _socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
                finally { Interlocked.Add(ref _reliableBacklogBytes, -frame.Length); }
            }
        }
        catch (Exception ex)
        {
            // Stop closes the socket, and the Send error that follows is expected, so it is not
            // reported.
            if (!_stopped) OnState?.Invoke(TransportState.Failed("send failed: " + ex.Message));
        }
    }

    private void ReceiveLoop()
    {
        // Ready is reported on the receive thread before any byte has been read.
        OnState?.Invoke(TransportState.Ready);
        var chunk = new byte[64 * 1024];
        try
        {
            while (!_stopped)
            {
                // A count of zero means the peer shut the connection down cleanly.
                int n = _socket.Receive(chunk, 0, chunk.Length, SocketFlags.None);
                if (n <= 0) { OnState?.Invoke(TransportState.Cancelled); return; }
                // Each piece is copied because chunk is overwritten on the next read.
                var data = new byte[n];
                Buffer.BlockCopy(chunk, 0, data, 0, n);
                OnReliableBytes?.Invoke(data);
            }
        }
        catch (Exception ex)
        {
            if (!_stopped) OnState?.Invoke(TransportState.Failed(ex.Message));
            else OnState?.Invoke(TransportState.Cancelled);
        }
    }
}

/// <summary>
/// Accepts TCP clients on a background thread and hands each one back as a fresh, started TcpTransport.
/// </summary>
public sealed class TcpHostListener
{
    private readonly TcpListener _listener;
    private Thread? _acceptThread;
    private volatile bool _stopped;

    public Action<TcpTransport>? OnAccept;
    public Action<TransportState>? OnState;

    public TcpHostListener(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    }

    /// <summary>
    /// With port 0 the system picks a free port. This reports that port only once Start has bound
    /// the listener.
    /// </summary>
    public ushort Port => (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        OnState?.Invoke(TransportState.Ready);
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "tcp-accept" };
        _acceptThread.Start();
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        try { _listener.Stop(); } catch { }
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            Socket acceptedSocket;
            try { acceptedSocket = _listener.AcceptSocket(); }
            catch
            {
                // Stop makes AcceptSocket throw, and _stopped keeps that from being reported as a
                // failure.
                if (!_stopped) OnState?.Invoke(TransportState.Failed("listener stopped"));
                break;
            }

            var transport = new TcpTransport(acceptedSocket);
            // The handler runs before Start so it can assign callbacks before Ready or any bytes
            // arrive.
            OnAccept?.Invoke(transport);
            transport.Start();
        }
    }
}

/// <summary>Connection lifecycle.</summary>
public readonly struct TransportState
{
    public TransportStateKind Kind { get; }
    /// <summary>
    /// Set only by Failed; null for Setup, Ready and Cancelled.
    /// </summary>
    public string? Reason { get; }

    private TransportState(TransportStateKind kind, string? reason) { Kind = kind; Reason = reason; }

    public static readonly TransportState Setup = new(TransportStateKind.Setup, null);
    public static readonly TransportState Ready = new(TransportStateKind.Ready, null);
    public static readonly TransportState Cancelled = new(TransportStateKind.Cancelled, null);
    public static TransportState Failed(string reason) => new(TransportStateKind.Failed, reason);
}
