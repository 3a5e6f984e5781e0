/*
 * Tests the host's video-path policies: the gate that retires the datagram lane, the relay lane's
 * health timing, whole-frame dropping on a backed-up reliable lane, the 60 fps choice and its
 * sustain monitor, the output bitrate meter, black-frame counting, focus-crop geometry, and what
 * the deck is sent about app icons and cursor samples. Each test drives a helper with literal
 * times, sizes and flags and checks its outputs, or the call names it causes on a recording
 * transport.
 */
using MacPad.Core;
using MacPad.Host.Session;
using MacPad.Host.Video;

namespace MacPad.Host.Tests;

public class VideoLaneTests
{
    /// <summary>
    /// Always claims datagram support, so the false SupportsDatagrams at the end must come from the
    /// gate.
    /// </summary>
    private sealed class RecordingTransport : ITransport
    {
        public readonly List<string> Calls = [];
        public Action<byte[]>? OnReliableBytes { get; set; }
        public Action<byte[]>? OnDatagramBytes { get; set; }
        public Action<TransportState>? OnState { get; set; }
        public bool SupportsDatagrams => true;
        public void Start() { }
        public void Stop() { }
        public void SendReliable(byte[] data) => Calls.Add("reliable");
        public void SendDatagram(byte[] data) => Calls.Add("datagram");
        public void DetachDatagramLane() => Calls.Add("detach");
    }

    [Fact]
    public void A_retired_datagram_lane_sends_nothing_while_reliable_traffic_passes()
    {
        var inner = new RecordingTransport();
        var gate = new DatagramLaneGate(inner);
        // The datagram sent before the detach passes; the one after it is swallowed. Detach and
        // reliable sends still reach the transport.
        gate.SendDatagram([1]);
        gate.DetachDatagramLane();
        gate.SendDatagram([2]);
        gate.SendReliable([3]);
        Assert.Equal(["datagram", "detach", "reliable"], inner.Calls);
        Assert.False(gate.SupportsDatagrams);
    }

    [Fact]
    public void The_relay_lane_is_usable_while_acknowledged_within_6_seconds_or_direct()
    {
        // The lane starts at time 0. An unconfirmed note first reports true at 3 000 and not at 2
        // 999, then false again at 4 000, so the report fires once. Ready at 5 000 holds until 11
        // 000 and is lost at 11 001, 6 s later. A direct path brings it back and sets
        // becameDirect, and then 30 000 does not time out. A non-direct path note changes nothing,
        // and NoteLost still reports Lost.
        var lane = new RelayDatagramLaneHealth(0);
        Assert.False(lane.NoteUnconfirmed(2_999));
        Assert.True(lane.NoteUnconfirmed(3_000));
        Assert.False(lane.NoteUnconfirmed(4_000));

        var transitions = new[]
        {
            lane.NoteReady(5_000),
            lane.Poll(11_000),
            lane.Poll(11_001),
            lane.NotePath(direct: true, 12_000, out var becameDirect),
            lane.Poll(30_000),
            lane.NotePath(direct: false, 31_000, out _),
            lane.NoteLost(32_000),
        }.Select(transition => transition.ToString());

        Assert.Equal(["Ready", "None", "Lost", "Ready", "None", "None", "Lost"], transitions);
        Assert.True(becameDirect);
    }

    [Fact]
    public void Over_a_backed_up_reliable_lane_frames_are_dropped_whole_until_a_keyframe()
    {
        var policy = new ReliableVideoFallbackPolicy();
        // A backlog equal to MaximumBacklogBytes already counts as backed up.
        const long full = ReliableVideoFallbackPolicy.MaximumBacklogBytes;
        // Frame 11 meets a full backlog and is refused, and stays refused when retried with an
        // empty backlog, as does frame 12, until keyframe 13. Frame 14 passes despite a full
        // backlog because datagrams are available. A different first argument starts fresh. The
        // four refusals count as three drops, because frame 11 counts once.
        var decisions = new[]
        {
            policy.ShouldSend(1, frameId: 10, keyframe: false, supportsDatagrams: false, 0),
            policy.ShouldSend(1, frameId: 11, keyframe: false, supportsDatagrams: false, full),
            policy.ShouldSend(1, frameId: 11, keyframe: false, supportsDatagrams: false, 0),
            policy.ShouldSend(1, frameId: 12, keyframe: false, supportsDatagrams: false, 0),
            policy.ShouldSend(1, frameId: 13, keyframe: true, supportsDatagrams: false, 0),
            policy.ShouldSend(1, frameId: 14, keyframe: false, supportsDatagrams: true, full),
            policy.ShouldSend(1, frameId: 15, keyframe: false, supportsDatagrams: false, full),
            policy.ShouldSend(2, frameId: 1, keyframe: false, supportsDatagrams: false, 0),
        };
        Assert.Equal([true, false, false, false, true, true, false, true], decisions);
        Assert.Equal(3, policy.DroppedFrames);
    }
}

public class FrameRateTests
{
    /// <summary>
    /// Only the first two rows reach 60: a wired LAN link, hardware encode, GPU capture, a 60 Hz
    /// display, and 16 000 kb/s, or a bitrate that meets the given ceiling (12 000 of 12 000). 15
    /// 999 kb/s, 50 Hz, no GPU capture or a relay link fall back to the profile's 30.
    /// </summary>
    [Theory]
    [InlineData(VideoLinkKind.LanWired, true, true, 60, 16_000, 0, 60)]
    [InlineData(VideoLinkKind.LanWired, true, true, 60, 12_000, 12_000, 60)]
    [InlineData(VideoLinkKind.LanWired, true, true, 60, 15_999, 0, 30)]
    [InlineData(VideoLinkKind.LanWired, true, true, 50, 20_000, 0, 30)]
    [InlineData(VideoLinkKind.LanWired, true, false, 60, 20_000, 0, 30)]
    [InlineData(VideoLinkKind.RelayUdp, true, true, 60, 20_000, 0, 30)]
    public void Sixty_fps_needs_a_lan_link_hardware_capture_and_encode_a_fast_display_and_the_bitrate(
        VideoLinkKind link, bool hardwareEncoder, bool gpuCapture, int refreshHz, int kbps, int ceilingKbps, int fps)
        => Assert.Equal(fps, HighFrameRatePolicy.TargetFrameRate(link,
            new WindowsEncodeCapabilities(hardwareEncoder, gpuCapture, false), refreshHz, negotiated: true,
            kbps, ceilingKbps, profileFps: 30, current: 0));

    [Fact]
    public void A_bitrate_bound_shortfall_at_60_fps_demotes_with_a_hold_that_doubles()
    {
        var monitor = new HighFrameRateSustainMonitor();
        var now = 0L;
        // Advances the shared clock by 1000/fps ms per frame (16 at 60 fps, 33 at 30), adding each
        // frame's share of 9 000 kb/s (18 750 or 37 500 bytes) over 2 s, and then reviews against
        // 10 000 kb/s applied.
        bool ReviewAfterTwoSecondsAt(int fps)
        {
            // 10 000 kb/s applied; every frame carries its share of 9 000 kb/s.
            for (var i = 0; i < 2 * fps; i++)
                monitor.NoteFrame(9_000 * 1000 / 8 / fps, now += 1000 / fps);
            return monitor.Review(now, appliedFps: 60, appliedKbps: 10_000);
        }

        Assert.Equal([false, false, false], new[] { 60, 60, 60 }.Select(ReviewAfterTwoSecondsAt));
        // At 60 fps the shortfall never demotes. At 30 fps the third review demotes and starts a
        // hold of InitialHoldMs.
        Assert.Equal([false, false, true], new[] { 30, 30, 30 }.Select(ReviewAfterTwoSecondsAt));
        Assert.Equal(HighFrameRateSustainMonitor.InitialHoldMs, monitor.HoldRemainingMs(now));
        // A review inside the hold does not demote.
        Assert.False(ReviewAfterTwoSecondsAt(30));

        now += HighFrameRateSustainMonitor.InitialHoldMs;
        // Once the first hold has passed, three more 30 fps reviews demote again, and this time
        // the hold is twice as long.
        Assert.Equal([false, false, true], new[] { 30, 30, 30 }.Select(ReviewAfterTwoSecondsAt));
        Assert.Equal(2 * HighFrameRateSustainMonitor.InitialHoldMs, monitor.HoldRemainingMs(now));
    }

    [Fact]
    public void Output_bitrate_counts_only_the_window_asked_for()
    {
        var meter = new OutputRateMeter();
        meter.Add(1_000, 0);
        meter.Add(2_000, 600);
        // Samples of 1 000 bytes at 0 and 2 000 at 600. At time 1 000 a 1 000 ms window holds
        // both: 3 000 × 8 / 1 000 = 24 kb/s. At 1 500 only the sample at 600 remains: 16 kb/s. A
        // 10 000 ms window at 5 000 is expected to give 0.
        Assert.Equal((24, 16), (meter.KbpsOver(1_000, 1_000), meter.KbpsOver(1_000, 1_500)));
        Assert.Equal(0, meter.KbpsOver(10_000, 5_000));
    }

    [Fact]
    public void Black_frames_count_only_while_their_numbers_run_on()
    {
        var tracker = new BlackFrameTracker();
        // Observe returns the length of the current run of consecutive frame numbers. A restart
        // starts a new run at frame 3 while BlackSinceFirstFrame stays true; the jump to 15 starts
        // another run and clears it.
        Assert.Equal([1, 2, 3], new[] { 0, 1, 2 }.Select(tracker.Observe));
        tracker.RestartWindow();
        Assert.Equal(1, tracker.Observe(3));
        Assert.True(tracker.BlackSinceFirstFrame);
        Assert.Equal([1, 2], new[] { 15, 16 }.Select(tracker.Observe));
        Assert.False(tracker.BlackSinceFirstFrame);
    }
}

public class FocusCropTests
{
    /// <summary>
    /// With setting "relay", a crop applies only on a relay link with bit 32. "always" needs bit 32
    /// even off a relay, so bit 1 alone gives false. "off" never applies.
    /// </summary>
    [Theory]
    [InlineData("relay", true, 32u, true)]
    [InlineData("relay", false, 32u, false)]
    [InlineData("always", false, 32u | 1u, true)]
    [InlineData("always", true, 1u, false)]
    [InlineData("off", true, 32u, false)]
    public void A_focus_crop_is_encoded_when_the_deck_supports_it_and_the_setting_allows_it_on_this_link(
        string setting, bool relay, uint clientCapabilities, bool applies)
        => Assert.Equal(applies, FocusCropEncoding.Applies(FocusCropEncoding.ParseMode(setting), relay, clientCapabilities));

    /// <summary>
    /// The rows fit a monitor at 1920,1080 of size 1920×1080. 1923,1083 becomes offset 2,2, rounded
    /// down to even, with sizes truncated to 800×600. A window from 1800,1000 is clipped at the
    /// left and top to 280×320. One at 3000,1000 gives x 1080 and is clipped on the right to 840. A
    /// 300×100 window yields no crop.
    /// </summary>
    [Theory]
    [InlineData(1923, 1083, 800.9, 600.9, "(2, 2, 800, 600)")]
    [InlineData(1800, 1000, 400, 400, "(0, 0, 280, 320)")]
    [InlineData(3000, 1000, 1000, 1000, "(1080, 0, 840, 920)")]
    [InlineData(2000, 1100, 300, 100, null)]
    public void A_window_maps_to_an_even_crop_clamped_to_its_monitor(
        double x, double y, double width, double height, string? crop)
    {
        var rect = FocusCropEncoding.Crop(x, y, width, height, 1920, 1080, 1920, 1080);
        Assert.Equal(crop, rect is { } r ? $"({r.X}, {r.Y}, {r.Width}, {r.Height})" : null);
    }

    [Fact]
    public void A_crop_is_cut_unscaled_on_the_cpu_or_prescaled_on_the_gpu_to_the_encode_size()
    {
        // CpuCrop keeps the crop's size and moves it to fit the frame. In 1280×720, 960+960
        // overruns, so x becomes 1280−960 = 320 and y 720−540 = 180. GpuPrescale doubles the
        // source to 3840×2160 so that the 960×540 crop becomes the 1920×1080 encode size at
        // 1920,1080.
        var crop = new FocusCropEncoding.CropRect(960, 540, 960, 540);
        Assert.Equal(new FocusCropEncoding.CropPlan(1920, 1080, 960, 540, 960, 540),
            FocusCropEncoding.CpuCrop(1920, 1080, crop));
        Assert.Equal(new FocusCropEncoding.CropPlan(1280, 720, 320, 180, 960, 540),
            FocusCropEncoding.CpuCrop(1280, 720, crop));
        Assert.Equal(new FocusCropEncoding.CropPlan(3840, 2160, 1920, 1080, 1920, 1080),
            FocusCropEncoding.GpuPrescale(1920, 1080, crop, 1920, 1080));
    }
}

public class DeckPublicationTests
{
    [Fact]
    public void On_demand_icons_are_announced_by_hash_and_sent_once_each_only_for_listed_apps()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47];
        // With icons on demand, an app with an icon carries only the hash of its PNG, not the
        // bytes, and an app without one carries hash 0.
        var apps = AppIconPublication.Prepare(
            [new RunningAppInfo(1, "Mail", "mail", true, png), new RunningAppInfo(2, "Shell", "shell", false)],
            AppIconPublication.IconsOnDemand(64u, 64u | 1u));
        Assert.Equal([(AppIconHash.Of(png), (byte[]?)null), (0u, null)], apps.Select(app => (app.IconHash, (byte[]?)app.IconPng)));

        // Of the requests, mail is asked twice but answered once, shell has no icon bytes, and
        // notes is not listed, so a single batch holds the single mail entry.
        var batches = AppIconPublication.Answer(["mail", "mail", "shell", "notes"],
            id => id != "notes", id => id == "mail" ? png : []);
        var entry = Assert.Single(Assert.Single(batches).Icons);
        Assert.Equal(("mail", AppIconHash.Of(png)), (entry.AppId, entry.Hash));
    }

    [Fact]
    public void A_cursor_sample_from_a_stopped_or_replaced_capture_is_not_published()
    {
        // Each Start makes earlier tokens stale. Numbering continues from 41, and a rejected stale
        // request does not use up a number, so the second capture gets 43. After Stop no token
        // publishes.
        var state = new CursorPublicationState(initialSequence: 41);
        var first = state.Start();
        var sample = new CursorSample(10, 20, true, 7);
        Assert.Equal(42u, state.CreatePosition(first, sample)!.Seq);
        var second = state.Start();
        Assert.Null(state.CreatePosition(first, sample));
        Assert.Equal(43u, state.CreatePosition(second, sample)!.Seq);
        state.Stop();
        Assert.Null(state.CreatePosition(second, sample));
    }
}
