namespace MacPad.Core;

/// <summary>
/// What the microphone is for. On-wire values — never reorder or reuse.
/// </summary>
public enum MicPurpose : byte
{
    Meeting = 1,
    Dictation = 2,
    Forward = 3,
}

/// <summary>
/// How the phone's Stop control steers Typeless push-to-talk. On-wire values.
/// </summary>
public enum MicHotkeyMode : byte
{
    Hold = 0,
    Toggle = 1,
}

/// <summary>Microphone PCM codec on the wire. On-wire values.</summary>
public enum MicCodec : byte
{
    AacEld = 1,
    PcmS16Le = 2,
}

/// <summary>
/// What the host can do with microphone audio right now. Windows → Android
/// only; on-wire values, never reorder or reuse.
/// </summary>
[Flags]
public enum MicStatusFlags : byte
{
    None = 0,
    VirtualMicInstalled = 1 << 0,
    TypelessInstalled = 1 << 1,
    TypelessRunning = 1 << 2,

    /// <summary>Virtual mic present AND Typeless installed (running or not).</summary>
    ComputerDictationReady = VirtualMicInstalled | TypelessInstalled,
}

/// <summary>
/// Microphone session control. On-wire values — never reorder or reuse.
/// </summary>
public enum MicControlAction : byte
{
    Start = 1,
    Stop = 2,
    Cancel = 3,
}

/// <summary>Bitmask in a MicControl message. On-wire values.</summary>
[Flags]
public enum MicControlFlags : byte
{
    None = 0,

    /// <summary>
    /// Dictation: make the chosen virtual mic the *default* recording device
    /// for the duration, so consumers that ignore COMMUNICATIONS endpoints
    /// (notably Typeless on Windows) hear it. Restored automatically when the
    /// session ends — Stop, Cancel, disconnect, or host crash.
    /// </summary>
    SwitchDefaultInput = 1 << 0,
}
