namespace MacPad.Core;

/// <summary>
/// Sequence-aware cumulative-motion coordinator. PointerMotion totals are in 24.8 fixed point. Duplicate and older
/// records contribute nothing; after a reset the next record is measured from zero.
/// </summary>
public sealed class PointerMotionTracker
{
    uint _lastSeq;
    int _lastX;
    int _lastY;
    bool _receivedAny;

    public void Reset() { _lastSeq = 0; _lastX = 0; _lastY = 0; _receivedAny = false; }

    public bool TryConsume(PointerMotion motion, bool apply, out double dx, out double dy)
    {
        dx = 0;
        dy = 0;
        if (_receivedAny && unchecked((int)(motion.Seq - _lastSeq)) <= 0)
            return false;

        double horizontal = (motion.TotalX - _lastX) / PointerMotion.UnitsPerPoint;
        double vertical = (motion.TotalY - _lastY) / PointerMotion.UnitsPerPoint;
        _receivedAny = true;
        _lastSeq = motion.Seq;
        _lastX = motion.TotalX;
        _lastY = motion.TotalY;
        if (!apply || (horizontal == 0 && vertical == 0))
            return false;
        dx = horizontal;
        dy = vertical;
        return true;
    }
}
