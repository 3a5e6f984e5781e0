/*
 * Gives the video send pacer real clock readings in Stopwatch ticks, plus a deadline wait that the
 * pacer's wake event can cut short.
 */
using System.Diagnostics;

namespace MacPad.Host.Video;

internal sealed class StopwatchVideoSendPacerTiming : IVideoSendPacerTiming
{
    public static readonly StopwatchVideoSendPacerTiming Instance = new();

    private StopwatchVideoSendPacerTiming()
    {
    }

    public long Timestamp => Stopwatch.GetTimestamp();

    public long Frequency => Stopwatch.Frequency;

    public void WaitUntil(AutoResetEvent wake, long deadline)
    {
        while (true)
        {
            var remainingTicks = deadline - Stopwatch.GetTimestamp();
            if (remainingTicks <= 0)
            {
                return;
            }

            // Remaining ticks become milliseconds rounded up and at least 1, so 0.3 ms waits 1 ms;
            // on timeout the loop rechecks the clock.
            var remainingMs = remainingTicks * 1000.0 / Stopwatch.Frequency;
            var waitMs = remainingMs >= int.MaxValue
                ? int.MaxValue
                : Math.Max(1, (int)Math.Ceiling(remainingMs));
            if (wake.WaitOne(waitMs))
            {
                return;
            }
        }
    }
}
