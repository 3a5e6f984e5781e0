namespace MacPad.Core;

/// <summary>
/// Splits one encoded access unit into bounded datagram slices. Slices are sized to stay under the
/// datagram/MTU budget (a conservative 1200-byte payload by default).
/// </summary>
public sealed class VideoSlicer
{
    /// <summary>Largest group of slices protected by one parity datagram.</summary>
    public const int MaxParityGroupSize = 8;
    /// <summary>Parity envelope prefix: UInt16 group count, UInt16 slice payload size,
    /// UInt32 total original bytes.</summary>
    internal const int ParityHeaderBytes = 8;
    public int MaxPayload { get; }

    public VideoSlicer(int maxPayload = 1200)
    {
        if (maxPayload <= 0) throw new ArgumentOutOfRangeException(nameof(maxPayload));
        MaxPayload = maxPayload;
    }

    public List<VideoDatagram> Slice(byte[] accessUnit, uint frameId, VideoFrameType frameType,
                                     ulong captureTimestampNanos, byte flags = 0)
    {
        int total = accessUnit.Length;
        int count = Math.Max(1, (total + MaxPayload - 1) / MaxPayload);
        var output = new List<VideoDatagram>(count);
        byte sliceFlags = (byte)(flags & ~VideoSliceFlags.Parity); // data slices never carry the parity flag
        for (int index = 0; index < count; index++)
        {
            int start = index * MaxPayload, end = Math.Min(start + MaxPayload, total);
            byte[] payload = start < end ? accessUnit[start..end] : Array.Empty<byte>();
            output.Add(new VideoDatagram(frameId, (ushort)index, (ushort)count,
                                         captureTimestampNanos, frameType, payload, sliceFlags));
        }
        return output;
    }

    /// <summary>
    /// XOR parity for isolated datagram loss. Each parity datagram carries a header with the group count,
    /// the slice payload size and the total original bytes, followed by the XOR of its group's payloads.
    /// Parity datagrams use the group index as their slice index and share the frame's slice count.
    /// </summary>
    public List<VideoDatagram> Parity(List<VideoDatagram> slices, int maxGroupSize = MaxParityGroupSize)
    {
        if (slices.Count == 0) return new List<VideoDatagram>();
        VideoDatagram first = slices[0];
        int groupSize = Math.Max(1, maxGroupSize);
        int groupCount = (slices.Count + groupSize - 1) / groupSize;
        int totalPayload = 0;
        foreach (VideoDatagram slice in slices) totalPayload += slice.Payload.Length;
        byte flags = (byte)(first.Flags | VideoSliceFlags.Parity);
        var output = new List<VideoDatagram>(groupCount);
        for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
        {
            // Group `g = index % groupCount` holds every k-th slice, so a burst loss of up to
            // `groupCount` consecutive datagrams still touches each recovery group at most once.
            int width = 0;
            for (int index = groupIndex; index < slices.Count; index += groupCount)
                width = Math.Max(width, slices[index].Payload.Length);
            var payload = new byte[width];
            for (int index = groupIndex; index < slices.Count; index += groupCount)
            {
                byte[] source = slices[index].Payload;
                for (int i = 0; i < source.Length; i++) payload[i] ^= source[i];
            }
            var envelope = new ByteWriter(ParityHeaderBytes + payload.Length);
            envelope.PutU16((ushort)groupCount);
            envelope.PutU16((ushort)MaxPayload);
            envelope.PutU32((uint)totalPayload);
            envelope.PutBytes(payload);
            output.Add(new VideoDatagram(first.FrameId, (ushort)groupIndex, first.SliceCount,
                                         first.CaptureTimestampNanos, first.FrameType, envelope.ToArray(), flags));
        }
        return output;
    }
}

/// <summary>
/// Reassembles slices into whole access units. Ignores duplicates and slices of frames already
/// completed; when an incomplete frame is abandoned for a different one, sets <see cref="NeedsKeyframe"/>
/// until a keyframe completes.
/// </summary>
public sealed class VideoReassembler
{
    public sealed class Frame
    {
        public uint FrameId { get; }
        public VideoFrameType FrameType { get; }
        public ulong CaptureTimestampNanos { get; }
        public byte[] Data { get; }

        public Frame(uint frameId, VideoFrameType frameType, ulong ts, byte[] data)
        {
            FrameId = frameId;
            FrameType = frameType;
            CaptureTimestampNanos = ts;
            Data = data;
        }
    }

    private Partial? _partial;
    private uint _highestCompleted;
    private bool _hasCompleted;
    public bool NeedsKeyframe { get; private set; }

    public Frame? Add(VideoDatagram datagram)
    {
        // Drop slices for frames we already completed or that are older than the one being assembled,
        // so reorder alone can never decode a frame out of order nor discard the newer partial frame.
        if (_hasCompleted && datagram.FrameId <= _highestCompleted || datagram.FrameId < _partial?.FrameId) return null;
        if (_partial?.FrameId != datagram.FrameId)
        {
            if (_partial is { IsComplete: false }) NeedsKeyframe = true;
            _partial = new Partial(datagram);
        }
        Partial p = _partial!;
        int index = datagram.SliceIndex;
        if (index >= p.Slices.Length || p.Slices[index] != null) return null;
        p.Slices[index] = datagram.Payload; p.Received++;
        if (!p.IsComplete) return null;
        _highestCompleted = p.FrameId;
        _hasCompleted = true;
        _partial = null;
        if (p.FrameType == VideoFrameType.Key) NeedsKeyframe = false;
        return new Frame(p.FrameId, p.FrameType, p.Timestamp, p.Assembled());
    }

    private sealed class Partial
    {
        public uint FrameId;
        public VideoFrameType FrameType;
        public ulong Timestamp;
        public byte[]?[] Slices;
        public int Received;

        public Partial(VideoDatagram d)
        {
            FrameId = d.FrameId;
            FrameType = d.FrameType;
            Timestamp = d.CaptureTimestampNanos;
            Slices = new byte[d.SliceCount][];
        }

        public bool IsComplete => Received == Slices.Length;

        public byte[] Assembled()
        {
            using var output = new MemoryStream();
            foreach (byte[]? slice in Slices)
            {
                if (slice != null) output.Write(slice, 0, slice.Length);
            }
            return output.ToArray();
        }
    }
}
