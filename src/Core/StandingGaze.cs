namespace Flinch.Core;

public static class StandingGaze
{
    /// <summary>
    /// Only a player on their feet holds the body with a look; crouching, crawling or tumbling do
    /// not.
    /// </summary>
    public static bool Eligible(bool crouching, bool crawling, bool tumbling) => !crouching && !crawling && !tumbling;
}
