using System.Net.Sockets;

namespace MacPad.Core;

/// <summary>
/// Socket headroom for the high-rate UDP media paths. The framework default receive buffer can evict
/// a frame's datagrams before the receive task wakes.
///
/// The kernel may clamp the requested sizes, so this is a best-effort request the platform may grant
/// less of. <see cref="SendBufferBytes"/> is a buffer-capacity request, not a rate limit and not a timer.
/// </summary>
public static class UdpSocketTuning
{
    /// <summary>Requested send buffer size. This is a buffer-capacity ceiling, not a rate and not a
    /// cadence mechanism.</summary>
    public const int SendBufferBytes = 4 * 1024 * 1024;

    public const int ReceiveBufferBytes = 1 * 1024 * 1024;

    // Win32 SIO_UDP_CONNRESET. On a connectionless socket, Windows otherwise surfaces a PREVIOUS ICMP
    // port-unreachable through a LATER socket call as a SocketException (10054).
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    public static void Apply(Socket socket)
    {
        try { socket.SendBufferSize = SendBufferBytes; } catch { /* clamped request is still headroom */ }
        try { socket.ReceiveBufferSize = ReceiveBufferBytes; } catch { /* clamped request is still headroom */ }
        if (!OperatingSystem.IsWindows()) return;
        try { socket.IOControl(SioUdpConnReset, new byte[4], null); } catch { }
    }
}
