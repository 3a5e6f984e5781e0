namespace MacPad.Core;

/// <summary>
/// Sequence authority for a focus interval. Relative motion after an absolute position advances the interval, so a
/// delayed older absolute is stale. HasPositionSequence lets the first absolute be accepted; older or duplicate
/// absolutes are rejected.
/// </summary>
public sealed class PointerPositionSequenceGate
{
    uint _lastPositionSequence;

    public bool HasPositionSequence { get; private set; }

    public void NoteRelative(uint sequence)
    {
        if (!HasPositionSequence || unchecked((int)(sequence - _lastPositionSequence)) > 0)
        {
            _lastPositionSequence = sequence;
            HasPositionSequence = true;
        }
    }

    public bool AcceptAbsolute(uint sequence)
    {
        if (HasPositionSequence && unchecked((int)(sequence - _lastPositionSequence)) <= 0)
            return false;
        _lastPositionSequence = sequence;
        HasPositionSequence = true;
        return true;
    }

    public void Reset() { _lastPositionSequence = 0; HasPositionSequence = false; }
}
