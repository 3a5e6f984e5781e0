/*
 * Exercises the host session's decision helpers with literal inputs. They cover which messages are
 * taken before the cipher is up, how requests deferred until pairing are kept and replayed, when
 * the console move, display recovery, power state and keyframe decisions fire, how a display wake
 * is retried, and how host notices are deduplicated, cleared and trimmed. Many results are
 * compared through ToString, so enum member names are part of what is checked. PreAuthRequestTests
 * keeps its deferred store and replay log in fields, and xUnit builds a fresh instance for each
 * test, so no state crosses tests.
 */
using MacPad.Core;
using MacPad.Host.Session;

namespace MacPad.Host.Tests;

public class PreAuthRequestTests
{
    /// <summary>
    /// The store under test, holding requests between arrival and replay; each test starts with an
    /// empty one.
    /// </summary>
    private readonly DeferredSessionRequests _deferred = new();
    /// <summary>
    /// Gets one tagged line per replay callback, in the order Replay invokes them; the assertions
    /// compare against this list.
    /// </summary>
    private readonly List<string> _replayed = [];

    /// <summary>
    /// Mimics arrival: encode the payload, classify the type, and store it only on Defer. Every
    /// other disposition falls through, so dropped kinds leave no trace in the store or the replay
    /// log.
    /// </summary>
    private void Arrive<T>(T message) where T : IWireMessage
    {
        // T.MessageType is read through the type parameter, so the type comes from the concrete
        // message type's static member rather than from the instance.
        var writer = new ByteWriter();
        message.EncodePayload(writer);
        if (PreAuthMessagePolicy.Classify(T.MessageType) == PreAuthMessagePolicy.Disposition.Defer)
            _deferred.Remember(T.MessageType, new ByteReader(writer.ToArray()));
    }

    /// <summary>
    /// Replay takes one callback per deferrable kind: bitrate, display, focus mode, streaming
    /// switch, keyframe and external-display control. Each callback appends a tagged line showing
    /// which kind ran and with what values.
    /// </summary>
    private void Replay() => _deferred.Replay(
        kbps => _replayed.Add($"kbps {kbps}"),
        display => _replayed.Add($"display {display}"),
        mode => _replayed.Add($"focus {mode.Enabled} {mode.TargetWidth}x{mode.TargetHeight}"),
        enabled => _replayed.Add($"streaming {enabled}"),
        () => _replayed.Add("keyframe"),
        control => _replayed.Add($"external {control.Enabled}"));

    [Fact]
    public void Requests_sent_before_pairing_are_replayed_once_with_the_latest_of_each_kind()
    {
        // Two bitrate hints arrive, and only the later 6000 appears in the expected list, so a
        // newer request of a kind replaces the older one.
        Arrive(new BitrateHint(8000));
        Arrive(new SelectDisplay(2));
        Arrive(new WindowFocusMode(true, 800, 600));
        Arrive(new BitrateHint(6000));
        Arrive(new VideoStreamControl(true));
        Arrive(new RequestKeyframe());
        // TextInput classifies as Drop in the theory below, so it is never remembered and adds no
        // line.
        Arrive(new TextInput("typed before pairing"));

        Replay();
        // The second Replay must add nothing: each kind appears once in the expected list, so the
        // first replay empties the store, as IsEmpty confirms.
        Replay();

        Assert.Equal(["kbps 6000", "display 2", "focus True 800x600", "streaming True", "keyframe"], _replayed);
        Assert.True(_deferred.IsEmpty);
    }

    /// <summary>
    /// Each row pins one message type to a disposition by enum name. Input such as Key and
    /// TextInput is dropped, while the pairing, heartbeat and recovery types each get their own
    /// handling.
    /// </summary>
    [Theory]
    [InlineData(MessageType.KxConfirm, "Pairing")]
    [InlineData(MessageType.Heartbeat, "Handle")]
    [InlineData(MessageType.RequestVideoRecovery, "Defer")]
    [InlineData(MessageType.Key, "Drop")]
    [InlineData(MessageType.TextInput, "Drop")]
    public void Before_the_cipher_only_pairing_hello_and_session_requests_are_taken(MessageType type, string disposition)
        => Assert.Equal(disposition, PreAuthMessagePolicy.Classify(type).ToString());

    /// <summary>
    /// The raw payload bypasses encoding. A single byte of 1 or 0 replays as the streaming switch
    /// with that value, and bytes 1,1 go to the external-display callback instead. An empty payload
    /// replays nothing and throws nothing.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1 }, "streaming True")]
    [InlineData(new byte[] { 0 }, "streaming False")]
    [InlineData(new byte[] { 1, 1 }, "external True")]
    [InlineData(new byte[0], null)]
    public void A_deferred_stream_control_takes_the_external_display_path_only_when_it_asks_for_it(
        byte[] payload, string? expected)
    {
        _deferred.Remember(MessageType.VideoStreamControl, new ByteReader(payload));
        Replay();
        // An empty expectation means the replay log stays empty.
        Assert.Equal(expected is null ? [] : [expected], _replayed);
    }
}

public class HostPolicyTests
{
    /// <summary>
    /// DeferralReason returns null only when all three inputs are true. Each failing row turns off
    /// exactly one input, so these rows fix one message per cause but not which message wins when
    /// several fail.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, null)]
    [InlineData(true, false, true, "automatic console move is turned off")]
    [InlineData(true, true, false, "automatic console move is not allowed on this computer")]
    [InlineData(false, true, true, "no authenticated deck is streaming")]
    public void The_automatic_console_move_waits_for_a_streaming_deck_and_both_permissions(
        bool streaming, bool enabled, bool allowed, string? reason)
        => Assert.Equal(reason, AutomaticConsoleMovePolicy.DeferralReason(streaming, enabled, allowed));

    /// <summary>
    /// The reason string can list several events. Only reasons made entirely of network items give
    /// false; a power or session item gives true even when listed after a network one.
    /// </summary>
    [Theory]
    [InlineData("network address changed", false)]
    [InlineData("network address changed, network available", false)]
    [InlineData("power resume", true)]
    [InlineData("network available, session SessionUnlock", true)]
    public void Only_a_non_network_system_event_recovers_the_display(string reason, bool recover)
        => Assert.Equal(recover, SystemRecoveryPolicy.NeedsDisplayRecovery(reason));

    /// <summary>
    /// The expected flags are parsed from comma-separated names into PowerExecutionState. onAcPower
    /// is false in every row, so only the capture flag and the sleep mode vary.
    /// </summary>
    [Theory]
    [InlineData("SystemDefault", false, "Continuous")]
    [InlineData("SystemDefault", true, "Continuous, SystemRequired, DisplayRequired")]
    [InlineData("PreventSleep", false, "Continuous, SystemRequired")]
    [InlineData("PreventLock", false, "Continuous, SystemRequired, DisplayRequired")]
    public void Capture_and_the_sleep_choice_set_the_execution_state(string mode, bool capturing, string expected)
    {
        var requested = CapturePowerPolicy.RequestedState(
            onAcPower: false, capturing, Enum.Parse<SleepPreventionMode>(mode));
        Assert.Equal(Enum.Parse<PowerExecutionState>(expected), requested);
        // DropsAssertion compares against a previous Continuous|SystemRequired state. Only
        // SystemDefault without capture requests bare Continuous, which removes SystemRequired,
        // and that is the one case expected to give true.
        Assert.Equal(mode == "SystemDefault" && !capturing, CapturePowerPolicy.DropsAssertion(
            PowerExecutionState.Continuous | PowerExecutionState.SystemRequired, requested));
    }

    /// <summary>
    /// Renewal needs PreventLock, no secure desktop, no remote session and at least 20 000 ms idle.
    /// 20 000 renews while 19 999 does not, so the bound is inclusive.
    /// </summary>
    [Theory]
    [InlineData("PreventLock", false, false, 20_000, true)]
    [InlineData("PreventLock", false, false, 19_999, false)]
    [InlineData("PreventLock", true, false, 60_000, false)]
    [InlineData("PreventLock", false, true, 60_000, false)]
    [InlineData("PreventSleep", false, false, 60_000, false)]
    public void User_activity_is_renewed_only_for_prevent_lock_on_an_idle_local_desktop(
        string mode, bool secureDesktop, bool remote, long idleMs, bool renew)
        => Assert.Equal(renew, CapturePowerPolicy.ShouldRenewUserActivity(
            Enum.Parse<SleepPreventionMode>(mode), secureDesktop, remote, idleMs));

    /// <summary>
    /// 0 and 8 both mean a battery. 128 and 136 (128 + 8) both mean none, so the 128 bit overrides
    /// the 8 bit. 255 gives null, meaning the answer is unknown.
    /// </summary>
    [Theory]
    [InlineData(0, true)]
    [InlineData(8, true)]
    [InlineData(128, false)]
    [InlineData(136, false)]
    [InlineData(255, null)]
    public void The_battery_flag_tells_whether_the_computer_has_a_battery(byte flag, bool? battery)
        => Assert.Equal(battery, CapturePowerPolicy.HasSystemBattery(flag));

    [Fact]
    public void A_display_wake_retries_at_3_and_9_seconds_then_gives_up_at_18()
    {
        var wake = new DisplayWakeRecovery();
        wake.Begin(1_000);
        // Select is lazy, so each Poll runs only when Assert.Equal enumerates the sequence, in
        // order, before IsExhausted is read. Started at 1 000, the first retry comes at 4 000 (3
        // s) and not at 3 999. The 9 s retry due at 10 000 is held off by a false second argument
        // and fires at 10 001. Exhaustion comes at 19 000 (18 s), and after that polls return
        // None.
        var polls = new[] { (3_999L, true), (4_000, true), (5_000, true), (10_000, false), (10_001, true),
            (18_999, true), (19_000, true), (20_000, true) }
            .Select(poll => wake.Poll(poll.Item1, poll.Item2).ToString());
        Assert.Equal(["None", "Retry", "None", "None", "Retry", "None", "Exhausted", "None"], polls);
        Assert.True(wake.IsExhausted);

        // EnsureStarted does not restart an exhausted wake: a poll 10 s later still gives None.
        // After Complete it starts afresh, so a poll 3 s after 50 000 retries.
        wake.EnsureStarted(30_000);
        Assert.Equal(DisplayWakeRecovery.Action.None, wake.Poll(40_000, true));
        wake.Complete();
        wake.EnsureStarted(50_000);
        Assert.Equal(DisplayWakeRecovery.Action.Retry, wake.Poll(53_000, true));
    }

    /// <summary>
    /// now is fixed at 10 000 and minimumFrames at 15. With a 3 s GOP, the rows accept a last
    /// keyframe from 6 500 to 8 000 ms (a due time of 9 500 to 11 000) and refuse 6 499 and 8 001.
    /// An access unit from 9 749 already fails, as do 14 frames since the key or a GOP of 0.
    /// </summary>
    [Theory]
    [InlineData(9_900, 8_000, 3, 30, true)]
    [InlineData(9_900, 8_001, 3, 30, false)]
    [InlineData(9_900, 6_500, 3, 30, true)]
    [InlineData(9_900, 6_499, 3, 30, false)]
    [InlineData(9_749, 8_000, 3, 30, false)]
    [InlineData(9_900, 8_000, 3, 14, false)]
    [InlineData(9_900, 8_000, 0, 30, false)]
    public void A_periodic_keyframe_counts_as_imminent_only_within_its_window_while_frames_flow(
        long lastAccessUnitMs, long lastKeyFrameMs, int gopSeconds, int framesSinceKey, bool imminent)
        => Assert.Equal(imminent, KeyframeRequestPolicy.PeriodicKeyFrameIsImminent(
            10_000, lastAccessUnitMs, lastKeyFrameMs, gopSeconds, framesSinceKey, minimumFrames: 15));
}

public class HostNoticeTests
{
    [Fact]
    public void A_notice_repeats_only_when_changed_or_after_30_seconds_and_keeps_its_id()
    {
        var center = new HostNoticeCenter();
        // The first Prepare returns a notice. The identical one at 30 999 (29 999 ms later) is
        // suppressed, and at 31 000 (30 000 ms later) it goes out again.
        var first = center.Prepare(HostNoticeSeverity.Warning, HostNoticeCode.DisplayLocked, "locked",
            HostNoticeAction.None, 1_000);
        Assert.NotNull(first);
        Assert.Null(center.Prepare(HostNoticeSeverity.Warning, HostNoticeCode.DisplayLocked, "locked",
            HostNoticeAction.None, 30_999));
        var repeated = center.Prepare(HostNoticeSeverity.Warning, HostNoticeCode.DisplayLocked, "locked",
            HostNoticeAction.None, 31_000);
        // Changed text and action go out at once, only 1 ms after the repeat, and keep the same
        // id. A different code gets a new id.
        var revised = center.Prepare(HostNoticeSeverity.Warning, HostNoticeCode.DisplayLocked, "still locked",
            HostNoticeAction.MoveToConsole, 31_001);
        var other = center.Prepare(HostNoticeSeverity.Error, HostNoticeCode.VideoUnavailable, "no video",
            HostNoticeAction.None, 31_002);

        Assert.Equal(first!.NoticeId, repeated!.NoticeId);
        Assert.Equal(first.NoticeId, revised!.NoticeId);
        Assert.NotEqual(first.NoticeId, other!.NoticeId);
        Assert.True(center.IsCurrent(HostNoticeCode.DisplayLocked, first.NoticeId));

        // Clearing returns a notice with the same id and empty text. After that the id is no
        // longer current, and a second clear has nothing to return.
        var cleared = center.PrepareClear(HostNoticeCode.DisplayLocked);
        Assert.Equal((first.NoticeId, ""), (cleared!.NoticeId, cleared.Text));
        Assert.False(center.IsCurrent(HostNoticeCode.DisplayLocked, first.NoticeId));
        Assert.Null(center.PrepareClear(HostNoticeCode.DisplayLocked));
    }

    [Fact]
    public void The_first_frames_no_connection_clear_takes_back_the_no_picture_notice()
    {
        var center = new HostNoticeCenter();
        var shown = center.Prepare(HostNoticeSeverity.Warning, HostNoticeCode.VideoUnavailable, "Windows 已锁定",
            HostNoticeAction.None, 1_000);

        // Clearing the NoConnection code is expected to withdraw the VideoUnavailable notice as
        // well, returning that notice's id.
        var cleared = center.PrepareClear(HostNoticeCode.NoConnection);

        Assert.Equal(shown!.NoticeId, cleared?.NoticeId);
        Assert.False(center.IsCurrent(HostNoticeCode.VideoUnavailable, shown.NoticeId));
    }

    /// <summary>
    /// Fit keeps at most 4096 UTF-8 bytes without splitting a character; keptChars counts UTF-16
    /// chars. 4095 'a' plus '!' is exactly 4096 bytes, so all of it is kept. 2049 two-byte 'é' make
    /// 4098 bytes, so 2048 chars (4096 bytes) are kept. 'a' plus 1023 four-byte emoji is 4093
    /// bytes, and one more would reach 4097, so 2047 chars are kept and no surrogate pair is split.
    /// </summary>
    [Theory]
    [InlineData("", "a", 4095, 4096)]
    [InlineData("", "\u00e9", 2049, 2048)]
    [InlineData("a", "\U0001F600", 1024, 2047)]
    public void Long_notice_text_is_cut_to_4096_utf8_bytes_on_a_character_boundary(
        string prefix, string unit, int count, int keptChars)
    {
        var text = prefix + string.Concat(Enumerable.Repeat(unit, count)) + "!";
        Assert.Equal(text[..keptChars], HostNoticeCenter.Fit(text));
    }
}
