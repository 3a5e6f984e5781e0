/*
 * Tests VideoSendPacer's pacing, backlog cap and keyframe handling with a controllable clock and a
 * send callback. The callbacks block while the test thread keeps enqueueing, so sending runs on
 * another thread. That is why the clock uses Interlocked, results go into concurrent queues, and
 * the test waits with Until. With a non-jumping clock, the test releases each pacing deadline only
 * after the pacer has started waiting on it; a jumping clock lets every wait finish at once.
 */
using System.Collections.Concurrent;
using MacPad.Core;
using MacPad.Host.Video;

namespace MacPad.Host.Tests;

public class VideoSendPacerTests
{
    /// <summary>A clock in microseconds that moves when the test moves it, or, when it
    /// <paramref name="jumps"/>, straight to each deadline the pacer waits for.</summary>
    private sealed class ManualClock(bool jumps) : IVideoSendPacerTiming
    {
        /// <summary>
        /// Read and written by both the pacer's thread and the test thread, hence the Interlocked
        /// calls.
        /// </summary>
        private long _now;
        private long _waitingFor;

        public long Timestamp => Interlocked.Read(ref _now);
        public long Frequency => 1_000_000;
        public long WaitingFor => Interlocked.Read(ref _waitingFor);

        public void Set(long now) => Interlocked.Exchange(ref _now, now);

        /// <summary>
        /// Publishes the deadline for the test to see. In jump mode it moves time straight to the
        /// deadline; otherwise it waits at most 5 ms for a wake, and the pacer checks the time
        /// again.
        /// </summary>
        public void WaitUntil(AutoResetEvent wake, long deadline)
        {
            Interlocked.Exchange(ref _waitingFor, deadline);
            if (jumps) Set(deadline);
            else wake.WaitOne(5);
        }
    }

    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Polls every 2 ms and fails the test after 20 s.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "the pacer did not get there in time");
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// A frame of the given number of slices, each with the given payload size and the key or delta
    /// type.
    /// </summary>
    private static List<VideoDatagram> Frame(uint id, int slices, int bytes, bool key) =>
        Enumerable.Range(0, slices).Select(i => new VideoDatagram(id, (ushort)i, (ushort)slices, 0,
            key ? VideoFrameType.Key : VideoFrameType.Delta, new byte[bytes])).ToList();

    [Fact]
    public void Datagrams_go_out_in_batches_spaced_by_the_target_rate()
    {
        var clock = new ManualClock(jumps: false);
        var sent = new ConcurrentQueue<(ushort Slice, long At)>();
        // 800 kb/s at multiplier 1 is 100 000 B/s: a 2000-byte batch earns 20 ms.
        using var pacer = new VideoSendPacer((datagram, _) => sent.Enqueue((datagram.SliceIndex, clock.Timestamp)),
            clock, targetKbps: 800, maxBatchPayloadBytes: 2000, maxBatchDatagrams: 24, pacingRateMultiplier: 1);

        // Five 1 000-byte slices with 2 000-byte batches give slices 0 and 1 at time 0. Each batch
        // earns 20 ms, so slices 2 and 3 go at 20 000 µs and slice 4 at 40 000 µs.
        pacer.Enqueue(Frame(1, 5, 1000, key: true), isKey: true);
        foreach (var deadline in new long[] { 20_000, 40_000 })
        {
            Until(() => clock.WaitingFor == deadline);
            clock.Set(deadline);
        }
        Until(() => pacer.Snapshot().SentFrames == 1);

        Assert.Equal(new (ushort, long)[] { (0, 0), (1, 0), (2, 20_000), (3, 20_000), (4, 40_000) }, sent);
    }

    [Theory]
    [InlineData(100, 6)]
    [InlineData(200 * 1024, 1)]
    public void A_backlog_past_its_cap_is_dropped_until_the_next_keyframe(int deltaBytes, int queuedBeforeOverflow)
    {
        using var inSend = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The callback blocks on the first keyframe, so every later frame can only queue.
        using var pacer = new VideoSendPacer((_, _) => { inSend.Set(); release.Wait(); },
            new ManualClock(jumps: true), targetKbps: 250, maxBatchPayloadBytes: 1 << 20, maxBatchDatagrams: 24,
            pacingRateMultiplier: 1);
        pacer.Enqueue(Frame(1, 1, 100, key: true), isKey: true);
        Assert.True(inSend.Wait(Patience));

        // 100-byte deltas queue six before the cap is hit; a 200 KiB delta allows only one.
        for (var i = 0; i < queuedBeforeOverflow; i++)
            pacer.Enqueue(Frame((uint)(2 + i), 1, deltaBytes, key: false), isKey: false);
        Assert.Equal((queuedBeforeOverflow, false), (pacer.Snapshot().QueuedFrames, pacer.IsDroppingUntilKey));
        // The overflow discards the queued frames and both new deltas, counts one overflow event
        // and empties the queue. The next keyframe ends the dropping, and after release the first
        // keyframe and frame 22 are the two sent.
        pacer.Enqueue(Frame(20, 1, deltaBytes, key: false), isKey: false);
        pacer.Enqueue(Frame(21, 1, 100, key: false), isKey: false);
        var overflowed = pacer.Snapshot();
        Assert.Equal((queuedBeforeOverflow + 2L, 1L, 0), (overflowed.DroppedFrames, overflowed.OverflowEvents, overflowed.QueuedFrames));
        Assert.True(pacer.IsDroppingUntilKey);

        pacer.Enqueue(Frame(22, 1, 100, key: true), isKey: true);
        Assert.False(pacer.IsDroppingUntilKey);
        release.Set();
        Until(() => pacer.Snapshot().SentFrames == 2);
    }

    [Fact]
    public void A_keyframe_supersedes_the_queue_and_a_reset_abandons_the_frame_in_flight()
    {
        using var inSend = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var sent = new ConcurrentQueue<(uint Frame, uint Generation)>();
        using var pacer = new VideoSendPacer((datagram, generation) =>
            {
                sent.Enqueue((datagram.FrameId, generation));
                inSend.Set();
                release.Wait();
            },
            new ManualClock(jumps: true), targetKbps: 800, maxBatchPayloadBytes: 1 << 20, maxBatchDatagrams: 24,
            pacingRateMultiplier: 1);

        // Frame 1 blocks on its first slice. Keyframes 2 and 4 arrive behind it, and two frames
        // are counted as superseded. Reset then abandons the rest of frame 1 and its queue, so
        // only frame 5 is counted as sent, under the new generation 1.
        pacer.Enqueue(Frame(1, 3, 1000, key: true), isKey: true);
        Assert.True(inSend.Wait(Patience));
        pacer.Enqueue(Frame(2, 1, 1000, key: true), isKey: true);
        pacer.Enqueue(Frame(3, 1, 1000, key: false), isKey: false);
        pacer.Enqueue(Frame(4, 1, 1000, key: true), isKey: true);
        pacer.Reset();
        pacer.Enqueue(Frame(5, 1, 1000, key: true), isKey: true);
        release.Set();
        Until(() => pacer.Snapshot().SentFrames == 1);

        Assert.Equal(new (uint, uint)[] { (1, 0), (5, 1) }, sent);
        Assert.Equal(2, pacer.Snapshot().SupersededFrames);
    }
}
