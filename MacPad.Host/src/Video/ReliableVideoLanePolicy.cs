using System;

namespace MacPad.Host.Video;

/// <summary>
/// Pure decisions for keeping video available while only the reliable lane is usable.
/// </summary>
internal static class ReliableVideoLanePolicy
{
    // While only the reliable lane is usable, video is capped to a more conservative
    // 24fps/5Mbps profile.
    internal const int FallbackFps = 24;
    internal const int FallbackMaxKbps = 5000;
    internal const long LaneConfirmationGraceMs = 3_000;

    internal static int TargetFps(int profileFps, bool reliableLaneOnly) =>
        reliableLaneOnly ? Math.Min(profileFps, FallbackFps) : profileFps;

    internal static int TargetKbps(int kbps, bool reliableLaneOnly) =>
        reliableLaneOnly ? Math.Min(kbps, FallbackMaxKbps) : kbps;

    internal static bool LaneLossNeedsKeyframe(bool wasReady, bool usable) =>
        wasReady && !usable;
}

/// <summary>
/// Relay datagram lane health. The lane is usable while the path is direct, or while
/// the relay has acknowledged this host recently. This model deliberately separates
/// "a direct path exists" from "the relay still acknowledges this host".
/// </summary>
internal sealed class RelayDatagramLaneHealth
{
    internal enum Transition { None, Ready, Lost }

    internal const long RelayAckTimeoutMs = 6_000;
    internal const long ConfirmTimeoutMs = 3_000;

    private readonly long _startedTick;

    private bool _registeredOnce;
    private long _lastRelayAckTick;
    private bool _direct;
    private bool _usable;
    private bool _unconfirmedReported;

    public RelayDatagramLaneHealth(long nowTick) => _startedTick = nowTick;

    public bool Direct => _direct;
    public bool Usable => _usable;
    public bool Confirmed => _registeredOnce;

    /// <summary>The relay acknowledged this host's registration.</summary>
    public Transition NoteReady(long nowTick)
    {
        _registeredOnce = true;
        _lastRelayAckTick = nowTick;
        return Update(nowTick);
    }

    /// <summary>
    /// Update the reported path. A report that the path goes through the relay is also
    /// a fresh confirmation that the relay still works.
    /// </summary>
    public Transition NotePath(bool direct, long nowTick, out bool pathChanged)
    {
        pathChanged = direct != _direct;
        _direct = direct;
        if (!direct)
        {
            _registeredOnce = true;
            _lastRelayAckTick = nowTick;
        }
        return Update(nowTick);
    }

    /// <summary>The path query failed: drop the direct route and expire the relay acknowledgement.</summary>
    public Transition NoteLost(long nowTick)
    {
        _direct = false;
        _lastRelayAckTick = nowTick - RelayAckTimeoutMs - 1;
        return Update(nowTick);
    }

    /// <summary>Expire a relay acknowledgement solely because time elapsed.</summary>
    public Transition Poll(long nowTick) => Update(nowTick);

    /// <summary>
    /// Report, once, that no relay registration was acknowledged within the
    /// confirmation period.
    /// </summary>
    public bool NoteUnconfirmed(long nowTick)
    {
        if (_registeredOnce || _unconfirmedReported)
        {
            return false;
        }
        if (nowTick - _startedTick < ConfirmTimeoutMs)
        {
            return false;
        }
        _unconfirmedReported = true;
        return true;
    }

    private Transition Update(long nowTick)
    {
        var relayFresh = _registeredOnce && nowTick - _lastRelayAckTick <= RelayAckTimeoutMs;
        var usable = _direct || relayFresh;
        if (usable == _usable)
        {
            return Transition.None;
        }

        _usable = usable;
        return usable ? Transition.Ready : Transition.Lost;
    }
}
