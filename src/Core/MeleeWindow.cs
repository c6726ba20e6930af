namespace Flinch.Core;

public static class MeleeWindow
{
    /// <summary>
    /// The strike hurts from phase 0.36, when the fist lands, to 0.56, around the brain's impact
    /// at 0.46. The window is open when the phase span since the last tick touches it, so a frame
    /// that steps over it still strikes. Only the Attack state strikes with the arm.
    /// </summary>
    public static bool Active(State state, float previousPhase, float phase)
        => state == State.Attack && previousPhase <= 0.56f && phase >= 0.36f;
}
