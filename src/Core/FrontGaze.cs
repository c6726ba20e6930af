namespace Flinch.Core;

// Whether the body's horizontal forward direction points toward the viewer.
public static class FrontGaze
{
    /// <summary>
    /// Only the sign of the dot product matters, so lengths are irrelevant. Exactly perpendicular
    /// counts as not facing.
    /// </summary>
    public static bool FacesViewer(float forwardX, float forwardZ, float viewerX, float viewerZ)
        => forwardX * viewerX + forwardZ * viewerZ > 0;
}
