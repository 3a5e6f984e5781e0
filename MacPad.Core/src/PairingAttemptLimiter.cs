namespace MacPad.Core;

/// <summary>
/// Small, testable policy for repeated wrong-PIN attempts and the bounded lockout they cause.
/// Monotonic time is supplied by the caller; each further lockout doubles in length up to a
/// maximum. Only a successful pairing clears it.
/// </summary>
public sealed class PairingAttemptLimiter
{
    public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan InitialLockDuration = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MaximumLockDuration = TimeSpan.FromMinutes(15);
    public const int FailureLimit = 5;
    public const int SecretRotationInterval = 3;

    readonly List<TimeSpan> _recentFailures = new();
    TimeSpan? _lockedUntil;

    public int ConsecutiveFailures { get; private set; }
    public int LockoutCount { get; private set; }

    public bool IsLocked(TimeSpan now) => RemainingLockTime(now) > TimeSpan.Zero;

    public TimeSpan RemainingLockTime(TimeSpan now)
        => _lockedUntil is { } until && until > now ? until - now : TimeSpan.Zero;

    public bool ShouldRotateSecret => ConsecutiveFailures > 0 && ConsecutiveFailures % SecretRotationInterval == 0;

    public void RecordFailure(TimeSpan now)
    {
        ConsecutiveFailures++;
        _recentFailures.RemoveAll(t => now - t >= FailureWindow);
        _recentFailures.Add(now);
        if (_recentFailures.Count < FailureLimit)
            return;
        int exponent = Math.Min(LockoutCount, 16);
        var duration = TimeSpan.FromTicks(Math.Min(
            MaximumLockDuration.Ticks,
            InitialLockDuration.Ticks << exponent));
        var candidate = now + duration;
        _lockedUntil = _lockedUntil is { } current && current > candidate ? current : candidate;
        LockoutCount++;
        _recentFailures.Clear();
    }

    public void RecordSuccess()
    {
        ConsecutiveFailures = 0;
        LockoutCount = 0;
        _recentFailures.Clear();
        _lockedUntil = null;
    }
}
