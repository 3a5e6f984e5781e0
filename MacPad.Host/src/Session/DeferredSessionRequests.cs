using MacPad.Core;

namespace MacPad.Host.Session;

/// <summary>
/// The session requests a deck sent before pairing completed, decoded on arrival. Only the latest
/// request of each kind is kept; they are applied once the session is authenticated.
/// </summary>
internal sealed class DeferredSessionRequests
{
    private uint? _targetKbps;
    private uint? _displayId;
    private WindowFocusMode? _focusMode;
    private VideoStreamControl? _streamControl;
    private bool _keyframe;

    public bool IsEmpty =>
        _targetKbps is null && _displayId is null && _focusMode is null && _streamControl is null && !_keyframe;

    /// <summary>Keeps a request classified <see cref="PreAuthMessagePolicy.Disposition.Defer"/>; one that
    /// does not decode is ignored.</summary>
    public void Remember(MessageType type, ByteReader reader)
    {
        try
        {
            switch (type)
            {
                case MessageType.BitrateHint:
                    _targetKbps = BitrateHint.Decode(reader).TargetKbps;
                    break;
                case MessageType.SelectDisplay:
                    _displayId = SelectDisplay.Decode(reader).DisplayID;
                    break;
                case MessageType.WindowFocusMode:
                    _focusMode = WindowFocusMode.Decode(reader);
                    break;
                case MessageType.VideoStreamControl:
                    _streamControl = VideoStreamControl.Decode(reader);
                    break;
                case MessageType.RequestKeyframe:
                case MessageType.RequestVideoRecovery:
                    _keyframe = true;
                    break;
            }
        }
        catch (WireException)
        {
        }
    }

    /// <summary>Applies the kept requests and forgets them. A stream control that
    /// carries only the on/off flag goes to <paramref name="setVideoStreaming"/>; one that also asks for
    /// the external-display output goes to <paramref name="videoStreamControl"/>.</summary>
    public void Replay(Action<int> setVideoPerformanceTarget, Action<uint> selectDisplay,
        Action<WindowFocusMode> windowFocusMode, Action<bool> setVideoStreaming, Action requestKeyframe,
        Action<VideoStreamControl> videoStreamControl)
    {
        uint? targetKbps = _targetKbps;
        uint? displayId = _displayId;
        WindowFocusMode? focusMode = _focusMode;
        VideoStreamControl? streamControl = _streamControl;
        bool keyframe = _keyframe;
        Reset();
        if (targetKbps is { } kbps) setVideoPerformanceTarget((int)kbps);
        if (displayId is { } display) selectDisplay(display);
        if (focusMode is not null) windowFocusMode(focusMode);
        if (streamControl is { ExternalDisplay1080p: true }) videoStreamControl(streamControl);
        else if (streamControl is not null) setVideoStreaming(streamControl.Enabled);
        if (keyframe) requestKeyframe();
    }

    public void Reset()
    {
        _targetKbps = null;
        _displayId = null;
        _focusMode = null;
        _streamControl = null;
        _keyframe = false;
    }
}
