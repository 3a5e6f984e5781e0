/*
 * Answers two keyframe questions from plain millisecond timestamps. It says whether a request
 * reason counts as loss or may restart the encoder, and whether a periodic keyframe is close
 * enough that an extra one can be skipped.
 */
using MacPad.Core;

namespace MacPad.Host.Session;

/// <summary>Pure timing facts for keyframe scheduling: the 250 ms streaming
/// window and the one-second forthcoming-refresh window, testable without
/// starting capture.</summary>
internal static class KeyframeRequestPolicy
{
    internal const long FramesFlowingWithinMs = 250;
    internal const long PeriodicKeyFrameDueWithinMs = 1_000;
    internal const long PeriodicKeyFrameOverdueToleranceMs = 500;

    internal static bool CountsAsLoss(KeyframeRequestReason reason) =>
        reason == KeyframeRequestReason.Loss;

    internal static bool MayRestartEncoder(KeyframeRequestReason reason) =>
        reason == KeyframeRequestReason.Loss;

    internal static bool PeriodicKeyFrameIsImminent(
        long nowMs,
        long lastAccessUnitMs,
        long lastKeyFrameSentMs,
        int gopSeconds,
        int framesSinceKeyFrame,
        int minimumFrames)
    {
        // A zero timestamp means "never happened", and a GOP of zero or less means there is no
        // periodic keyframe to wait for.
        if (gopSeconds <= 0 || lastAccessUnitMs == 0 || lastKeyFrameSentMs == 0)
            return false;
        if (nowMs - lastAccessUnitMs > FramesFlowingWithinMs)
            return false;
        if (framesSinceKeyFrame < minimumFrames)
            return false;

        // Example: last keyframe at 10_000, a GOP of 2 seconds, now 11_200 gives 800, which is
        // imminent. Now 12_600 gives -600, which is more than 500 ms overdue, so the result is
        // false.
        var dueInMs = lastKeyFrameSentMs + (long)gopSeconds * 1_000 - nowMs;
        return dueInMs <= PeriodicKeyFrameDueWithinMs &&
               dueInMs >= -PeriodicKeyFrameOverdueToleranceMs;
    }
}
