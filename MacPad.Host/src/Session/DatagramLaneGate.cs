/*
 * Wraps an ITransport with a switch that retires its datagram lane, while passing reliable sends,
 * callbacks, start, stop and backlog straight to the inner transport.
 */
using MacPad.Core;

namespace MacPad.Host.Session;

/// <summary>
/// Wraps a transport so its datagram lane can be retired; reliable traffic
/// passes through unchanged.
/// </summary>
internal sealed class DatagramLaneGate : ITransport
{
    private readonly ITransport _inner;
    /// <summary>
    /// Volatile, so a change made on one thread is seen by sends on another.
    /// </summary>
    private volatile bool _usable = true;

    public DatagramLaneGate(ITransport inner)
    {
        _inner = inner;
    }

    public bool Usable
    {
        get => _usable;
        set => _usable = value;
    }

    public Action<byte[]>? OnReliableBytes
    {
        get => _inner.OnReliableBytes;
        set => _inner.OnReliableBytes = value;
    }

    public Action<byte[]>? OnDatagramBytes
    {
        get => _inner.OnDatagramBytes;
        set => _inner.OnDatagramBytes = value;
    }

    public Action<TransportState>? OnState
    {
        get => _inner.OnState;
        set => _inner.OnState = value;
    }

    /// <summary>
    /// Reports datagram support only while the gate is open, even when the inner transport supports
    /// datagrams.
    /// </summary>
    public bool SupportsDatagrams => _usable && _inner.SupportsDatagrams;

    public long ReliableBacklogBytes => _inner.ReliableBacklogBytes;

    public void Start() => _inner.Start();

    public void Stop() => _inner.Stop();

    public void SendReliable(byte[] data) => _inner.SendReliable(data);

    public void DetachDatagramLane()
    {
        _usable = false;
        _inner.DetachDatagramLane();
    }

    public void SendDatagram(byte[] data)
    {
        // While the gate is closed, datagrams are dropped silently instead of being passed on.
        if (_usable) _inner.SendDatagram(data);
    }
}
