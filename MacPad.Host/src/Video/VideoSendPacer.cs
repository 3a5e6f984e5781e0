using MacPad.Core;

namespace MacPad.Host.Video;

/// <summary>
/// The video datagram send path: takes whole-frame datagram groups and hands them to
/// the datagram lane at a steady bitrate-derived rate, in small batches ON a dedicated
/// thread pinned at above-normal priority.
///
/// Batches (by default up to 32 KiB or 24 datagrams) are separated by a
/// stopwatch deadline, so each batch goes out as one short burst while the
/// long-run rate follows the target.
///
/// A keyframe supersedes every frame still waiting in the queue.
///
/// The queue is capped by frame count and by bytes. A P frame that would
/// overflow it releases the whole backlog together with itself, and every
/// later P frame is dropped until the next keyframe, since those frames could
/// not be decoded anyway.
///
/// Only one frame is being transmitted at a time.
/// </summary>
public sealed class VideoSendPacer : IDisposable
{
    internal const int MaxQueuedFrames = 6;
    internal const int MinimumQueuedBytesCap = 256 * 1024;
    internal const double QueuedSecondsCap = 0.2;

    private const int DefaultMaxBatchPayloadBytes = 32 * 1024;
    private const int DefaultMaxBatchDatagrams = 24;

    private const int DefaultTargetKbps = 12_000;

    // Datagrams are paced at this multiple of the target bitrate.
    private const int DefaultPacingRateMultiplier = 4;

    private const int MinimumTargetKbps = 250;
    private const int MaximumTargetKbps = 100_000;

    private readonly Action<VideoDatagram, uint> _send;
    private readonly IVideoSendPacerTiming _timing;
    private readonly int _maxBatchPayloadBytes;
    private readonly int _maxBatchDatagrams;
    private readonly int _pacingRateMultiplier;
    /// <summary>
    /// Stopped, not abandoned. Dispose() signals and joins this worker, then
    /// disposes the wake event. The join is bounded because a send callback
    /// may block; once it returns, the worker finds the pacer stopped and
    /// exits.
    /// </summary>
    private readonly Thread _thread;
    private int _queuedBytes;
    private bool _droppingUntilKey;
    private bool _stopped;
    private uint _resetGeneration;
    private uint _rateGeneration;

    /// <summary>
    /// The currently applied target bitrate in kb/s, guarded by the gate.
    /// SetTargetBitrate also advances the rate generation so the send loop
    /// restarts its deadline at the new rate.
    /// </summary>
    private int _targetKbps;

    private long _sentFrames;
    private long _sentBytes;
    private long _droppedFrames;
    private long _overflowEvents;
    private long _supersededFrames;
    private int _maxKeyFrameBytes;

    private sealed class FrameWork
    {
        public readonly List<VideoDatagram> Slices;
        public readonly bool IsKey;
        public readonly uint Generation;
        public readonly int PayloadBytes;
        public int NextSlice;
        public FrameWork(List<VideoDatagram> slices, bool isKey, uint generation)
        {
            Slices = slices;
            IsKey = isKey;
            Generation = generation;
            var b = 0;
            foreach (var s in slices)
            {
                b += Math.Max(1, s.Payload?.Length ?? 0);
            }
            PayloadBytes = b;
        }
    }

    private readonly object _gate = new object();
    private readonly AutoResetEvent _wake = new AutoResetEvent(false);
    private readonly Queue<FrameWork> _queue = new Queue<FrameWork>();

    public VideoSendPacer(Action<VideoDatagram, uint> send)
        : this(
            send,
            StopwatchVideoSendPacerTiming.Instance,
            DefaultTargetKbps,
            DefaultMaxBatchPayloadBytes,
            DefaultMaxBatchDatagrams,
            DefaultPacingRateMultiplier)
    {
    }

    internal VideoSendPacer(
        Action<VideoDatagram, uint> send,
        IVideoSendPacerTiming timing,
        int targetKbps,
        int maxBatchPayloadBytes,
        int maxBatchDatagrams,
        int pacingRateMultiplier)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _timing = timing ?? throw new ArgumentNullException(nameof(timing));
        if (maxBatchPayloadBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBatchPayloadBytes));
        }
        if (maxBatchDatagrams <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBatchDatagrams));
        }
        if (pacingRateMultiplier <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pacingRateMultiplier));
        }
        _targetKbps = ClampTargetKbps(targetKbps);
        _maxBatchPayloadBytes = maxBatchPayloadBytes;
        _maxBatchDatagrams = maxBatchDatagrams;
        _pacingRateMultiplier = pacingRateMultiplier;
        _thread = new Thread(SendLoop) { IsBackground = true, Name = "video-pacer", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Enqueue(List<VideoDatagram> slices, bool isKey)
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }
            var f = new FrameWork(slices, isKey, _resetGeneration);
            if (isKey)
            {
                _supersededFrames += _queue.Count;
                _queue.Clear();
                _queuedBytes = 0;
                _droppingUntilKey = false;
                if (f.PayloadBytes > _maxKeyFrameBytes)
                {
                    _maxKeyFrameBytes = f.PayloadBytes;
                }
            }
            else
            {
                if (_droppingUntilKey)
                {
                    _droppedFrames++;
                    return;
                }
                var byteCap = Math.Max(
                    MinimumQueuedBytesCap,
                    (long)(TargetBytesPerSecond(_targetKbps, _pacingRateMultiplier) * QueuedSecondsCap));
                if (_queue.Count >= MaxQueuedFrames || _queuedBytes + f.PayloadBytes > byteCap)
                {
                    // A P frame depends on prior frame state, so once one is
                    // dropped every later P frame is undecodable until the next
                    // keyframe. Release the queued frames instead of spending
                    // more time delivering a frozen stream. The drop start
                    // counts as one overflow event; the dropped-frame counter
                    // includes the new frame and the released backlog.
                    _overflowEvents++;
                    _droppedFrames += 1 + _queue.Count;
                    _queue.Clear();
                    _queuedBytes = 0;
                    _droppingUntilKey = true;
                    return;
                }
            }
            _queue.Enqueue(f);
            _queuedBytes += f.PayloadBytes;
        }
        _wake.Set();
    }

    public void SetTargetBitrate(int kbps)
    {
        var clamped = ClampTargetKbps(kbps);
        var changed = false;
        lock (_gate)
        {
            if (_stopped || clamped == _targetKbps)
            {
                return;
            }
            _targetKbps = clamped;
            _rateGeneration++;
            changed = true;
        }
        if (changed)
        {
            _wake.Set();
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }
            _resetGeneration++;
            _queue.Clear();
            _queuedBytes = 0;
            _droppingUntilKey = false;
        }
        // Wake the sender so a frame it was in the middle of pacing out is
        // abandoned at the next batch boundary.
        _wake.Set();
    }

    /// <summary>Advances on Reset. The sender uses it to abandon a frame that was
    /// already dequeued when the reset happened; its remaining datagrams are
    /// no longer sent.</summary>
    public uint Generation { get { lock (_gate) { return _resetGeneration; } } }


    /// <summary>
    /// True while new non-key frames are being thrown away waiting for the
    /// next keyframe to flush the backlog. This must clear on a later key
    /// frame; a "key seen" latch would throttle every outage after the first.
    /// </summary>
    public bool IsDroppingUntilKey { get { lock (_gate) { return _droppingUntilKey; } } }

    public Statistics Snapshot()
    {
        lock (_gate)
        {
            return new Statistics(
                _sentFrames,
                _sentBytes,
                _droppedFrames,
                _overflowEvents,
                _supersededFrames,
                _maxKeyFrameBytes,
                _queue.Count);
        }
    }

    /// <summary>
    /// A dedicated thread paces batch after batch. Pacing advances a DEADLINE
    /// in the timing source's timebase, not the thread's wake time: each batch
    /// of n payload bytes earns n/(target·multiplier) seconds, with the
    /// division remainder carried into the next batch. Send-call duration
    /// therefore consumes the pacing budget instead of stretching the wire
    /// rate. The deadline restarts after an idle wait, a reset of the current
    /// frame or a rate change. Dequeue and supersede checks run under the gate
    /// on every pass, so a new keyframe cuts the backlog ahead.
    /// </summary>
    private void SendLoop()
    {
        FrameWork current = null;
        var bootstrap = false;
        var deadline = 0L;
        var error = 0L;
        var lastRateGeneration = 0u;
        while (true)
        {
            bool empty;
            int targetKbps;
            lock (_gate)
            {
                if (_stopped)
                {
                    break;
                }
                if (current != null && current.Generation != _resetGeneration)
                {
                    current = null;
                    bootstrap = false;
                }
                if (current == null)
                {
                    current = DequeueLocked();
                }
                empty = current == null;
                targetKbps = _targetKbps;
                if (lastRateGeneration != _rateGeneration)
                {
                    lastRateGeneration = _rateGeneration;
                    bootstrap = false;
                }
            }
            if (empty)
            {
                _wake.WaitOne();
                bootstrap = false;
                continue;
            }
            if (!bootstrap)
            {
                deadline = _timing.Timestamp;
                error = 0;
                bootstrap = true;
            }
            if (_timing.Timestamp < deadline)
            {
                _timing.WaitUntil(_wake, deadline);
                continue;
            }
            var sent = SendOneBatch(ref current);
            if (sent > 0)
            {
                var step = TargetBytesPerSecond(targetKbps, _pacingRateMultiplier);
                var numerator = checked(sent * _timing.Frequency) + error;
                var ticks = numerator / step;
                error = numerator % step;
                deadline += ticks;
            }
        }
    }
    /// <summary>
    /// Sends at most _maxBatchPayloadBytes and _maxBatchDatagrams of
    /// `current`'s remaining slices (always at least one datagram, so an
    /// oversized single slice still makes progress). Each datagram is claimed
    /// from its frame under the gate immediately before it is sent, so a stop
    /// or a reset landing mid-batch stops the batch at the next slice.
    /// Releases `current` when its slices are exhausted. Only the SEND CALL
    /// runs outside the gate.
    /// </summary>
    private int SendOneBatch(ref FrameWork current)
    {
        var sentBytes = 0;
        var sentDatagrams = 0;
        while (current != null && current.NextSlice < current.Slices.Count)
        {
            VideoDatagram slice;
            lock (_gate)
            {
                if (_stopped)
                {
                    return sentBytes;
                }
                if (current.Generation != _resetGeneration)
                {
                    // Reset since this frame was queued: the rest of it is
                    // no longer sent.
                    current = null;
                    return sentBytes;
                }
                slice = current.Slices[current.NextSlice];
            }
            var slicePayloadBytes = Math.Max(1, slice.Payload?.Length ?? 0);
            if (sentDatagrams > 0 &&
                (sentDatagrams >= _maxBatchDatagrams ||
                 sentBytes + slicePayloadBytes > _maxBatchPayloadBytes))
            {
                break;
            }
            _send(slice, current.Generation);
            current.NextSlice++;
            sentDatagrams++;
            sentBytes += slicePayloadBytes;
        }
        if (current != null && current.NextSlice >= current.Slices.Count)
        {
            lock (_gate)
            {
                _sentFrames++;
                _sentBytes += current.PayloadBytes;
            }
            current = null;
        }
        return sentBytes;
    }

    private FrameWork DequeueLocked()
    {
        if (_queue.Count == 0)
        {
            return null;
        }
        var f = _queue.Dequeue();
        _queuedBytes -= f.PayloadBytes;
        return f;
    }
    private static int ClampTargetKbps(int kbps)
    {
        return Math.Clamp(kbps, MinimumTargetKbps, MaximumTargetKbps);
    }

    private static long TargetBytesPerSecond(int targetKbps, int multiplier)
    {
        return Math.Max(1, targetKbps * 1000L * multiplier / 8);
    }


    public void Dispose()
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _queue.Clear();
            _queuedBytes = 0;
        }
        _wake.Set();
        // Wait up to one second for the worker. If it is still inside a send
        // call, keep the wake event open: disposing it under a worker that
        // resumes later would surface an ObjectDisposedException on an
        // already-stopped pacer. Called from the worker itself, the event is
        // left open as well.
        if ((Thread.CurrentThread == _thread || _thread.Join(TimeSpan.FromSeconds(1))) && Thread.CurrentThread != _thread)
        {
            _wake.Dispose();
        }
    }

    /// <summary>
    /// Why datagrams stopped reaching the client: cumulative counters over
    /// the send session, the largest keyframe seen and the current queue
    /// depth.
    /// </summary>
    public readonly record struct Statistics(
        long SentFrames,
        long SentBytes,
        long DroppedFrames,
        long OverflowEvents,
        long SupersededFrames,
        int MaxKeyFrameBytes,
        int QueuedFrames);

}
