namespace MacPad.Core.Tests;

using System.Text;
using MacPad.Core;

public class MessageCodecTests
{
    public delegate byte[] Reencode(ByteReader body);

    static object[] Case<M>(M message, Func<ByteReader, M> decode) where M : IWireMessage =>
        [typeof(M).Name, Framing.EncodeReliable(message), M.Channel, M.MessageType,
            (Reencode)(body => Framing.EncodeReliable(decode(body)))];

    /// <summary>Representative messages of each family, with their optional trailing fields set so a
    /// decoder that dropped one would re-encode to different bytes.</summary>
    public static IEnumerable<object[]> Messages()
    {
        // control
        yield return Case(new Hello("iPad14,5", "客厅 iPad", ClientCapabilities.VideoParityFEC | ClientCapabilities.HighFrameRate), Hello.Decode);
        yield return Case(new HelloAck(2, CodecSet.Hevc | CodecSet.H264, 1920, 1080, 60, 40000, 15, "PC", HostCapabilities.PointerMotion), HelloAck.Decode);
        yield return Case(new DisplayGeometry(2560, 1600, 1.5f, true, new VideoViewport(0.05f, 0, 0.9f, 1), 3, 4, 77, true), DisplayGeometry.Decode);
        yield return Case(new VideoFormat(VideoCodec.Hevc, 5, [1, 2], [3], [4, 5, 6], 9), VideoFormat.Decode);
        yield return Case(new VideoStreamControl(true, externalDisplay1080p: true), VideoStreamControl.Decode);
        yield return Case(new WindowFocusMode(true, 1194, 834, WindowFocusClientOrientation.Landscape), WindowFocusMode.Decode);
        yield return Case(new RunningApps([new RunningAppInfo(12, "记事本", "notepad.exe", true, [0x89, 0x50], 0xABCD),
            new RunningAppInfo(13, "Edge", "msedge.exe", false)]), RunningApps.Decode);
        yield return Case(new SessionBusy("Alice's iPad", allowTakeover: false), SessionBusy.Decode);
        yield return Case(new TextInput("héllo 你好 👍"), TextInput.Decode);
        // input
        yield return Case(new KeyEvent(KeyId.VolumeUp, true, KeyModifiers.CommandLeft | KeyModifiers.Fn, 1001), KeyEvent.Decode);
        yield return Case(new MouseButtonEvent(MouseButton.Right, false, 1002), MouseButtonEvent.Decode);
        yield return Case(new ScrollPhaseEvent(ScrollPhaseKind.Ended, 1003, momentum: true), ScrollPhaseEvent.Decode);
        yield return Case(new GestureSwipe(3, -1, 1, GesturePhaseKind.Changed, 1004), GestureSwipe.Decode);
        // pointer / datagram / video
        yield return Case(new PointerMotion(9, -513, 70000), PointerMotion.Decode);
        yield return Case(new CursorPosition(10, 100.5f, -3f, true, 1004), CursorPosition.Decode);
        yield return Case(new VideoDatagram(77, 2, 5, 123456789012, VideoFrameType.Key, [9, 8, 7], VideoSliceFlags.RecoveryPoint), VideoDatagram.Decode);
        yield return Case(new AudioFrame(2, 40, 99, [1, 2, 3, 4]), AudioFrame.Decode);
        // clipboard
        yield return Case(new Clipboard(ClipboardPolicy.TextMime, Encoding.UTF8.GetBytes("剪贴板"), 33), Clipboard.Decode);
        yield return Case(new ClipboardCommand(ClipboardCommandAction.Read, 34), ClipboardCommand.Decode);
        yield return Case(new ClipboardResult(34, false, "too big"), ClipboardResult.Decode);
        // display list
        yield return Case(new DisplayList([new HostDisplayInfo(1, "DELL U2720Q", 2560, 1440, 1.5f, true, false),
            new HostDisplayInfo(2, "MacPad", 1194, 834, 2f, false, true)]), DisplayList.Decode);
        // host notice
        yield return Case(new HostNotice(HostNoticeSeverity.Blocking, HostNoticeCode.CapturingRdpSession, "远程桌面", 5, HostNoticeAction.MoveToConsole), HostNotice.Decode);
        yield return Case(new DeckAction(HostNoticeAction.OpenHostSettings, 5), DeckAction.Decode);
        // app icons, cursor, audio and microphone
        yield return Case(new RequestAppIcons(["chrome.exe", "记事本"]), RequestAppIcons.Decode);
        yield return Case(new AppIcons([new AppIconEntry("chrome.exe", AppIconHash.Of([1, 2, 3]), [1, 2, 3])]), AppIcons.Decode);
        yield return Case(new CursorShape(3, 1, 2, 32, 32, 16, 16, [0x89, 0x50, 0x4E]), CursorShape.Decode);
        yield return Case(new AudioFormat(AudioCodec.AacLc, 48000, 2, 1024, [0x11, 0x90], 4), AudioFormat.Decode);
        yield return Case(new MicControl(8, MicControlAction.Start, MicPurpose.Dictation, MicControlFlags.SwitchDefaultInput, KeyId.OptionRight, MicHotkeyMode.Toggle, 12), MicControl.Decode);
        yield return Case(new MicStatus(8, MicStatusState.Active, MicStatusReason.Ok, MicStatusFlags.ComputerDictationReady, "就绪"), MicStatus.Decode);
    }

    [Theory]
    [MemberData(nameof(Messages))]
    public void MessageSurvivesFramingAndDecodeUnchanged(string name, byte[] frame, ChannelId channel, MessageType type, Reencode reencode)
    {
        var parser = new FrameParser();
        parser.Append(frame);
        var (header, body) = parser.NextFrame()!.Value;

        Assert.Equal((channel, type), (header.Channel, header.Type));
        Assert.True(frame.AsSpan().SequenceEqual(reencode(body)), name);
    }

    static byte[] Bytes(Action<ByteWriter> write)
    {
        var w = new ByteWriter();
        write(w);
        return w.ToArray();
    }

    /// <summary>Decoders reject what a hostile or broken peer could send, before allocating for it.</summary>
    public static IEnumerable<object[]> Rejected()
    {
        object[] Row(string name, byte[] payload, Func<ByteReader, object> decode, WireException.Kind kind) => [name, payload, decode, kind];
        yield return Row("clipboard mime", Bytes(w => { w.PutU32(1); w.PutString16("text/html"); w.PutVarData32([1]); }), Clipboard.Decode, WireException.Kind.InvalidValue);
        yield return Row("clipboard size", Bytes(w => { w.PutU32(1); w.PutString16(ClipboardPolicy.PngMime); w.PutU32(ClipboardPolicy.MaximumImageBytes + 1); }), Clipboard.Decode, WireException.Kind.InvalidValue);
        yield return Row("notice text", Bytes(w => { w.PutU8(0); w.PutU16(0); w.PutU16(HostNotice.MaximumTextBytes + 1); }), HostNotice.Decode, WireException.Kind.InvalidValue);
        yield return Row("key id", Bytes(w => { w.PutU16(0x7FFF); w.PutBool(true); w.PutU16(0); w.PutU32(1); }), KeyEvent.Decode, WireException.Kind.InvalidValue);
        yield return Row("icon count", Bytes(w => w.PutU16(RequestAppIcons.MaximumCount + 1)), RequestAppIcons.Decode, WireException.Kind.InvalidValue);
        yield return Row("icon size", Bytes(w => { w.PutU16(1); w.PutString16("a"); w.PutU32(1); w.PutU32(AppIcons.MaximumIconBytes + 1); }), AppIcons.Decode, WireException.Kind.InvalidValue);
        yield return Row("audio rate", Framing.Payload(new AudioFormat(AudioCodec.AacLc, 4000, 2, 1024, [], 1)), AudioFormat.Decode, WireException.Kind.InvalidValue);
        yield return Row("cursor png", Framing.Payload(new CursorShape(1, 0, 0, 1, 1, 1, 1, new byte[CursorShape.MaximumPngBytes + 1])), CursorShape.Decode, WireException.Kind.InvalidValue);
        yield return Row("truncated", Framing.Payload(new Heartbeat(1, 2))[..11], Heartbeat.Decode, WireException.Kind.Truncated);
    }

    [Theory]
    [MemberData(nameof(Rejected))]
    public void MalformedPayloadIsRejected(string name, byte[] payload, Func<ByteReader, object> decode, WireException.Kind kind)
    {
        var ex = Assert.Throws<WireException>(() => decode(new ByteReader(payload)));
        Assert.True(kind == ex.Reason, name);
    }

    [Fact]
    public void AppIconBatchesStayUnderTheDecodeLimitAndSkipOversizedIcons()
    {
        var icons = Enumerable.Range(0, 5).Select(i => new AppIconEntry($"app{i}", (uint)i + 1, new byte[90 * 1024]))
            .Append(new AppIconEntry("huge", 9, new byte[AppIcons.MaximumIconBytes + 1]));

        var batches = AppIcons.Batches(icons);

        Assert.Equal(3, batches.Count);
        var decoded = batches.SelectMany(b => AppIcons.Decode(new ByteReader(Framing.Payload(b))).Icons).ToList();
        Assert.Equal(["app0", "app1", "app2", "app3", "app4"], decoded.Select(i => i.AppId));
    }
}
