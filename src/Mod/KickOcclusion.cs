using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Flinch.Mod;

/// <summary>
/// Decides whether a tube through the world is clear enough for a strike: at most two thin,
/// small obstacles with a combined thickness of about 0.3 m may lie in it.
/// </summary>
public static class KickOcclusion
{
    /// Own colliders, player colliders and anything under <paramref name="ignore"/> never block.
    private static bool Blocks(Collider collider, Transform ignore)
        => !WorldQueries.Self(collider) && !WorldQueries.PlayerOwner(collider) &&
            (!ignore || !collider.transform.IsChildOf(ignore));

    /// <summary>
    /// Casts from both sides, starting outside the bounds. Thickness is total length minus both
    /// approach distances: outside 2, entry 1.8, exit 1.9 gives 0.3.
    /// </summary>
    private static bool Chord(Collider collider, Vector3 point, Vector3 direction,
        out float thickness)
    {
        var outside = collider.bounds.size.magnitude + 0.5f;
        thickness = 0;
        if (!collider.Raycast(new Ray(point - direction * outside, direction), out var entry,
                outside * 2) ||
            !collider.Raycast(new Ray(point + direction * outside, -direction), out var exit,
                outside * 2))
            return false;
        thickness = Mathf.Max(0, outside * 2 - entry.distance - exit.distance);
        return true;
    }

    /// Only small obstacles pass: their chord along the strike must be thin, and larger ones
    /// must leave both sides of the strike line open.
    private static bool Narrow(Collider collider, Vector3 point, Vector3 direction,
        out float thickness)
    {
        thickness = 0;
        var size = collider.bounds.size;
        // Anything taller than 1.65 m or wider than 2 m always blocks.
        if (size.y > 1.65f ||
            Mathf.Max(size.x, size.z) > 2f)
            return false;
        var prop = size.x <= 0.22f && size.z <= 0.22f;
        var hit = Chord(collider, point, direction, out thickness);
        // A chord thicker than about 0.2 m blocks.
        if (hit && thickness > 0.201f)
            return false;
        if (!hit)
        {
            // Without a chord, a small prop counts with its bounds width.
            if (!prop)
                return false;
            thickness = Mathf.Max(size.x, size.z);
        }
        if (prop)
            return true;
        // A larger obstacle must not be met by probes held to the left or right of the strike line.
        var lateral = Vector3.Cross(Vector3.up, direction).normalized;
        if (lateral.sqrMagnitude < 0.1f)
            return false;
        foreach (var side in new[] { -1f, 1f })
            if (Chord(collider, point + lateral * (side * 0.14f),
                    direction, out _))
                return false;
        return hit;
    }

    public static bool ClearTube(Vector3 a, Vector3 b, float radius, Transform ignore = null)
    {
        var segment = b - a;
        var length = segment.magnitude;
        // A zero-length segment skips the sweep and uses forward only as the chord direction.
        var direction = length > 0.0001f ? segment / length : Vector3.forward;
        // Each collider is counted once. The overlap contact at the start wins over a later sweep
        // hit.
        var seen = new Dictionary<Collider, Vector3>();
        foreach (var collider in Physics.OverlapSphere(a, radius, WorldQueries.Mask,
                     QueryTriggerInteraction.Ignore))
            if (Blocks(collider, ignore))
                seen[collider] = collider.ClosestPoint(a);
        if (length > 0.0001f)
            foreach (var hit in Physics.SphereCastAll(a, radius, direction, length,
                         WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                if (Blocks(hit.collider, ignore) && !seen.ContainsKey(hit.collider))
                    seen[hit.collider] = hit.point;

        float thickness = 0;
        var covered = 0;
        foreach (var pair in seen)
        {
            if (!Narrow(pair.Key, pair.Value, direction, out var width))
                return false;
            thickness += width;
            // More than two obstacles, or more than about 0.3 m in total, blocks. So does any
            // obstacle that is not narrow.
            if (++covered > 2 || thickness > 0.301f)
                return false;
        }
        return true;
    }
}
