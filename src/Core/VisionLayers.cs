namespace Flinch.Core;

public static class VisionLayers
{
    /// <summary>
    /// The game's vision-blocking layers without the player layers, leaving environment geometry.
    /// </summary>
    public static int Environment(int visionObstruct, int playerMask) => visionObstruct & ~playerMask;
}
