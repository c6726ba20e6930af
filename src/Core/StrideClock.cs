namespace Flinch.Core;

// The gait phase of a travelling clip: one cycle per clip Travel of ground covered.
public sealed class StrideClock
{
    public float Phase { get; private set; }

    public void Advance(float distance, float clipTravel)
    {
        Phase = (Phase + distance / clipTravel) % 1f;
        if (Phase < 0) { Phase += 1f; }
    }
}
