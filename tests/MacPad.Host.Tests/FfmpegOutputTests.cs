/*
 * Feeds a recorded ffmpeg AVI stream to AviStreamParser and checks the H.264 packets it yields,
 * how AnnexB splits and re-frames NAL units, and how ffmpeg stderr lines are classified and
 * throttled. Push takes any slice of the stream and appends each complete video packet to the
 * caller's list, so whole, byte-sized and damaged input must give the same packets.
 */
using System.Buffers.Binary;
using MacPad.Host.Video;

namespace MacPad.Host.Tests;

public class AviStreamTests
{
    /// <summary>Six 32x32 frames from Debian's ffmpeg with the Host's libx264 arguments (GOP 3,
    /// repeat-headers) written as <c>-f avi pipe:1</c>.</summary>
    private static readonly byte[] Avi = File.ReadAllBytes(
        Path.Combine(AppContext.BaseDirectory, "Data", "libx264-annexb.avi"));

    /// <summary>
    /// Pushes the stream in pieces of pieceBytes, the last one shorter, into one list.
    /// </summary>
    private static List<byte[]> Parse(byte[] stream, int pieceBytes, AviStreamParser parser)
    {
        var packets = new List<byte[]>();
        for (var offset = 0; offset < stream.Length; offset += pieceBytes)
            parser.Push(stream, offset, Math.Min(pieceBytes, stream.Length - offset), packets);
        return packets;
    }

    /// <summary>
    /// The low five bits of a NAL header byte are the H.264 NAL unit type: 7 SPS, 8 PPS, 6 SEI, 5
    /// IDR slice, 1 non-IDR slice.
    /// </summary>
    private static string NalTypes(byte[] packet) =>
        string.Join(",", AnnexB.SplitNals(packet).Select(nal => nal[0] & 0x1F));

    [Fact]
    public void Ffmpeg_output_yields_each_frame_with_parameter_sets_ahead_of_every_keyframe()
    {
        var parser = new AviStreamParser();
        var packets = Parse(Avi, 65536, parser);

        // With a GOP of 3, frames 0 and 3 are keyframes, each preceded by its parameter sets.
        Assert.Equal(["7,8,6,5", "1", "1", "7,8,5", "1", "1"], packets.Select(NalTypes));
        Assert.Equal((6, 0), (parser.VideoPackets, parser.ResyncSkippedBytes));
        var sps = AnnexB.SplitNals(packets[3])[0];
        // sps[1] is the profile_idc byte after the NAL header.
        Assert.Equal(66, sps[1]);

        var idr = AnnexB.SplitNals(packets[3])[2];
        var avcc = AnnexB.ToAvcc([idr]);
        // AVCC replaces the start code with a four-byte big-endian length.
        Assert.Equal(idr.Length, BinaryPrimitives.ReadInt32BigEndian(avcc));
        Assert.Equal(idr, avcc[4..]);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(7)]
    [InlineData(1000)]
    public void Frames_come_out_whole_however_the_pipe_splits_the_stream(int pieceBytes)
    {
        var whole = Parse(Avi, Avi.Length, new AviStreamParser());
        // Output must not depend on where the input is cut, so partial chunk headers and bodies
        // carry over between pushes.
        Assert.Equal(whole, Parse(Avi, pieceBytes, new AviStreamParser()));
    }

    [Fact]
    public void A_chunk_header_with_an_impossible_length_is_stepped_past()
    {
        var secondFrame = IndexOf(Avi, "00dc"u8.ToArray(), IndexOf(Avi, "00dc"u8.ToArray(), 0) + 1);
        // A video chunk header whose little-endian length field, 0xFFFFFFFF, runs far past the
        // data.
        byte[] bogus = [.. "00dc"u8, 0xFF, 0xFF, 0xFF, 0xFF];
        byte[] damaged = [.. Avi[..secondFrame], .. bogus, .. Avi[secondFrame..]];

        var parser = new AviStreamParser();
        var packets = Parse(damaged, 4096, parser);

        Assert.Equal(Parse(Avi, Avi.Length, new AviStreamParser()), packets);
        // Exactly the eight bogus header bytes are skipped; the real chunks after them parse as
        // before.
        Assert.Equal(8, parser.ResyncSkippedBytes);
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from) =>
        from + data.AsSpan(from).IndexOf(pattern);

    /// <summary>
    /// A trailing zero byte is dropped, the extra zero of a four-byte start code is not kept on the
    /// previous NAL, an empty NAL between start codes is skipped, and bytes without a start code
    /// give nothing.
    /// </summary>
    [Theory]
    [InlineData("00000001 67AA 000001 68BB 00", "67AA,68BB")]
    [InlineData("000001 41 00000001 4102", "41,4102")]
    [InlineData("000001 000001 65", "65")]
    [InlineData("6501 02", "")]
    public void Annex_b_splits_on_three_and_four_byte_start_codes(string stream, string nals)
    {
        var split = AnnexB.SplitNals(Convert.FromHexString(stream.Replace(" ", "")));
        Assert.Equal(nals, string.Join(",", split.Select(Convert.ToHexString)));
    }
}

public class FfmpegStderrTests
{
    /// <summary>
    /// Signatures are flags, so the filter-graph input assertion reads as both Assertion and
    /// FilterGraphInputAssertion; encoder-open errors and h264_nvenc and hevc_qsv errors are
    /// EncoderFailure, other messages None.
    /// </summary>
    [Theory]
    [InlineData("Assertion best_input >= 0 failed at libavfilter/avfiltergraph.c:1381", "Assertion, FilterGraphInputAssertion")]
    [InlineData("Assertion p->size failed at libavcodec/encode.c:99", "Assertion")]
    [InlineData("Error while opening encoder for output stream #0:0", "EncoderFailure")]
    [InlineData("[h264_nvenc @ 000001F2A3B4C5D0] OpenEncodeSessionEx failed: out of memory", "EncoderFailure")]
    [InlineData("[enc:hevc_qsv @ 0x55d0] Invalid FrameType:0", "EncoderFailure")]
    [InlineData("[libx264 @ 0x55d0] invalid profile", "None")]
    [InlineData("[Parsed_blackframe_1 @ 0x55d0] frame:30 pblack:99", "None")]
    public void Stderr_lines_are_classified_as_assertions_or_encoder_failures(string line, string signature)
        => Assert.Equal(signature, FfmpegStderrClassifier.Classify(line).ToString());

    [Fact]
    public void Repeated_lines_are_logged_three_times_then_summarised_each_minute_and_at_the_end()
    {
        // Numbers become N and the address after @ becomes P, so all frame-dropped lines share one
        // key.
        var throttle = new FfmpegStderrThrottle();
        var verbatim = new List<bool>();
        var summaries = new List<string>();
        void Observe(string line, long nowMs)
        {
            verbatim.Add(throttle.Observe(line, nowMs, out var summary));
            if (summary is not null) summaries.Add(summary);
        }

        Observe("[h264_amf @ 0x1f] frame 10 dropped", 0);
        Observe("[h264_amf @ 000001F2A3B4C5D0] frame 11 dropped", 0);
        Observe("[h264_amf @ 0x2e] frame 12 dropped", 0);
        // Lines past the third are suppressed; the summary comes with the line at 61000 ms, not
        // 60999, counting the three suppressed lines at 1000, 60999 and 61000.
        Observe("[h264_amf @ 0x3d] frame 13 dropped", 1_000);
        Observe("[h264_amf @ 0x3d] frame 14 dropped", 60_999);
        Observe("[h264_amf @ 0x3d] frame 15 dropped", 61_000);
        Observe("[h264_amf @ 0x3d] frame 16 dropped", 62_000);
        Observe("capture stopped", 62_000);

        Assert.Equal([true, true, true, false, false, false, false, true], verbatim);
        Assert.Equal(["ffmpeg stderr: 3 similar lines suppressed in the last 60s: [hN_amf @ P] frame N dropped"], summaries);
        // Finish reports the one line suppressed since the summary with the total of four, then
        // has nothing left to report.
        Assert.Equal(
            ["ffmpeg pid=42 stderr ended: 1 more similar lines suppressed (4 in total): [hN_amf @ P] frame N dropped"],
            throttle.Finish(42));
        Assert.Empty(throttle.Finish(42));
    }
}
