/*
 * Checks the video path end to end. VideoSlicer cuts an access unit into numbered slices plus XOR
 * parity packets, and VideoReassembler rebuilds frames from slices that arrive out of order,
 * repeated, late or recovered. The second test also follows when the reassembler asks for a
 * keyframe after a frame is given up.
 */
namespace MacPad.Core.Tests;

using MacPad.Core;

public class VideoSliceTests
{
    /// <summary>The host slices a frame and adds interleaved XOR parity; the deck loses one slice,
    /// rebuilds it from its group's parity envelope (group count, slice size, total bytes) and the
    /// reassembler gives back the exact access unit.</summary>
    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void LostSliceRebuiltFromParityReassemblesTheFrame(int lost)
    {
        // 5000 bytes, so a 1200-byte slicer gives four full slices and a fifth of 200 bytes.
        var accessUnit = Enumerable.Range(0, 4 * 1200 + 200).Select(i => (byte)(i * 7)).ToArray();
        var slicer = new VideoSlicer(1200);
        var slices = slicer.Slice(accessUnit, 90, VideoFrameType.Key, 555, VideoSliceFlags.Parity | VideoSliceFlags.RecoveryPoint);
        var parity = slicer.Parity(slices, maxGroupSize: 2);
        Assert.Equal(5, slices.Count);
        // The Parity flag passed to Slice appears only on the parity packets; data slices keep
        // just RecoveryPoint.
        Assert.All(slices, s => Assert.Equal(VideoSliceFlags.RecoveryPoint, s.Flags));
        Assert.All(parity, p => Assert.Equal(VideoSliceFlags.Parity | VideoSliceFlags.RecoveryPoint, p.Flags));

        // The parity payload is an envelope: a 16-bit group count, a 16-bit slice size, a 32-bit
        // total length, then the XOR of the group's slices.
        var envelope = new ByteReader(parity[lost % parity.Count].Payload);
        int groups = envelope.GetU16(), sliceSize = envelope.GetU16(), total = (int)envelope.GetU32();
        byte[] rebuilt = envelope.GetRemaining();
        // Slices with equal index modulo the group count share a parity packet, so XORing every
        // surviving member into it leaves the lost slice; a shorter last slice only touches its
        // own length, as if zero-padded.
        for (int i = lost % groups; i < slices.Count; i += groups)
            if (i != lost)
                for (int b = 0; b < slices[i].Payload.Length; b++) rebuilt[b] ^= slices[i].Payload[b];
        // The XOR is as long as the longest slice, so it is cut back: for lost 4, 5000 - 4*1200 =
        // 200 bytes; for lost 3 the 1400 left is capped at 1200.
        rebuilt = rebuilt[..Math.Min(sliceSize, total - lost * sliceSize)];

        var reassembler = new VideoReassembler();
        VideoReassembler.Frame? frame = null;
        // Slices go through the wire encoding and back in reverse order, so arrival order must not
        // matter; without the lost slice no frame completes.
        foreach (var slice in slices.Where(s => s.SliceIndex != lost).Reverse())
            frame ??= reassembler.Add(VideoDatagram.Decode(new ByteReader(Framing.Payload(slice))));
        Assert.Null(frame);
        frame = reassembler.Add(new VideoDatagram(90, (ushort)lost, (ushort)slices.Count, 555, VideoFrameType.Key, rebuilt));

        Assert.Equal(accessUnit, frame!.Data);
        Assert.Equal((90u, VideoFrameType.Key, 555UL), (frame.FrameId, frame.FrameType, frame.CaptureTimestampNanos));
    }

    [Fact]
    public void ReassemblerDropsDuplicatesAndStaleFramesAndAsksForAKeyframeAfterAnAbandonedOne()
    {
        // A 4-byte limit makes the five-byte frames two slices and the one-byte frames one slice.
        var slicer = new VideoSlicer(4);
        var reassembler = new VideoReassembler();
        var f1 = slicer.Slice([1, 2, 3, 4, 5], 1, VideoFrameType.Key, 0);
        var f2 = slicer.Slice([6, 7, 8, 9, 10], 2, VideoFrameType.Delta, 0);
        var f3 = slicer.Slice([11], 3, VideoFrameType.Delta, 0);
        var f4 = slicer.Slice([12], 4, VideoFrameType.Key, 0);

        Assert.Null(reassembler.Add(f1[0]));
        // A repeated slice of a frame still being built is ignored.
        Assert.Null(reassembler.Add(f1[0]));
        Assert.Equal([1, 2, 3, 4, 5], reassembler.Add(f1[1])!.Data);
        // A slice of a frame already delivered yields nothing.
        Assert.Null(reassembler.Add(f1[1]));

        Assert.Null(reassembler.Add(f2[0]));
        Assert.False(reassembler.NeedsKeyframe);
        // Frame 3 completes while frame 2 lacks a slice, so frame 2 is given up and a keyframe is
        // requested; its late slice then yields nothing.
        Assert.NotNull(reassembler.Add(f3[0]));
        Assert.True(reassembler.NeedsKeyframe);
        Assert.Null(reassembler.Add(f2[1]));
        Assert.NotNull(reassembler.Add(f4[0]));
        Assert.False(reassembler.NeedsKeyframe);

        var f5 = slicer.Slice([13, 14, 15, 16, 17], 5, VideoFrameType.Delta, 0);
        var f6 = slicer.Slice([18, 19, 20, 21, 22], 6, VideoFrameType.Key, 0);
        Assert.Null(reassembler.Add(f5[0]));
        Assert.Null(reassembler.Add(f6[0]));
        // Once keyframe 6 has started, finishing the older frame 5 delivers nothing, and frame 6
        // still comes out whole.
        Assert.Null(reassembler.Add(f5[1]));
        Assert.Equal([18, 19, 20, 21, 22], reassembler.Add(f6[1])!.Data);
    }
}
