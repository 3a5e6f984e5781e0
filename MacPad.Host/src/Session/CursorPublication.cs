/*
 * Issues cursor positions only for the current publication generation, numbering each one with a
 * sequence that keeps increasing across Start and Stop cycles.
 */
namespace MacPad.Host.Session;

internal record struct CursorSample(
    float X, float Y, bool Visible, uint LastAppliedInputSeq);

// Pure identity and ordering rules for the cursor side channel. It has no
// capture, socket, or state access.
internal sealed class CursorPublicationState
{
    private ulong _generation;
    private uint _sequence;
    private bool _active;

    internal CursorPublicationState(uint initialSequence = 0) =>
        _sequence = initialSequence;

    internal ulong Start()
    {
        _active = true;
        // Each Start bumps the generation, so a position requested under an older generation
        // returns null.
        return ++_generation;
    }

    internal void Stop() => _active = false;

    internal bool IsCurrent(ulong generation) => _active && generation == _generation;

    internal MacPad.Core.CursorPosition? CreatePosition(
        ulong generation, CursorSample sample)
    {
        if (!IsCurrent(generation)) return null;
        // The first position after construction gets initialSequence plus one.
        return new MacPad.Core.CursorPosition(
            ++_sequence, sample.X, sample.Y, sample.Visible, sample.LastAppliedInputSeq);
    }
}
