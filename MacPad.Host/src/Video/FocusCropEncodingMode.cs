namespace MacPad.Host.Video;

/// <summary>When the focused window is encoded as a crop; stored as "off", "relay" or "always".</summary>
public enum FocusCropEncodingMode
{
    Off,
    RelayOnly,
    Always,
}
