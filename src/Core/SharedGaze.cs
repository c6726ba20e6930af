using System.Collections.Generic;

namespace Flinch.Core;

// Every player's latest gaze report by view id. Only a standing player who is nearby or watching
// holds the body still.
public sealed class SharedGaze
{
    /// <summary>
    /// A report older than this no longer counts, so a player who stopped reporting (left or
    /// removed) cannot hold the body forever.
    /// </summary>
    private const float FreshSeconds = 0.3f;
    private readonly Dictionary<int, (bool watching, float at)> reports = new();

    // Each report replaces the player's previous one, so a player who looks away clears at once.
    public void Report(int viewId, bool nearby, bool standing, float now) => reports[viewId] = (nearby && standing, now);

    public bool Watched(float now)
    {
        foreach (var report in reports.Values)
        {
            if (report.watching && now - report.at < FreshSeconds) { return true; }
        }
        return false;
    }

    public void Clear() => reports.Clear();
}
