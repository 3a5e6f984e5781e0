namespace MacPad.Core;

/// <summary>
/// Orders a move against the most recent applied absolute position by sequence. The consumer resets at
/// focus/session transitions.
/// </summary>
public sealed class PointerAbsoluteSequenceBarrier
{
    uint _lastAbsoluteSequence;

    public bool HasAbsoluteSequence { get; private set; }

    public void NoteAbsolute(uint sequence)
    {
        _lastAbsoluteSequence = sequence;
        HasAbsoluteSequence = true;
    }

    /// <summary>True when a click with this positional sequence may use its carried absolute location.</summary>
    public bool AcceptsMove(uint sequence) =>
        !HasAbsoluteSequence || unchecked((int)(sequence - _lastAbsoluteSequence)) > 0;

    public void Reset() { _lastAbsoluteSequence = 0; HasAbsoluteSequence = false; }
}
