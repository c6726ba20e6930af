using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Flinch.Mod;

/// <summary>
/// Low kick hit test: the target must lie in a box in front of the body and be reachable
/// through a clear approach tube. Each target is hit at most once per swing, and only while
/// crouched inside the strike window.
/// </summary>
public sealed class LowStrikeVolume
{
    private readonly HashSet<int> victims = new();
    /// <summary>
    /// Starts at -1 so the first sequence clears the set.
    /// </summary>
    private int sequence = -1;

    public static bool CanHit(Transform body, Collider target)
    {
        if (!target || !target.enabled || !target.gameObject.activeInHierarchy)
            return false;
        // The box spans about 0.1–1.8 m ahead, 0.07–0.61 m up and ±0.62 m sideways.
        var center = body.TransformPoint(new Vector3(0f, 0.34f, 0.95f));
        if (!Physics.OverlapBox(center, new Vector3(0.62f, 0.27f, 0.85f), body.rotation,
                Physics.AllLayers, QueryTriggerInteraction.Ignore).Contains(target))
            return false;
        // Contact is measured from the same low origin the approach tubes use.
        var contact = target.ClosestPoint(body.TransformPoint(new Vector3(0f, 0.2f, 0.16f)));
        return ClearApproach(body.position, body.rotation, contact, target.transform);
    }

    /// True when a tube from the centre or either side of the body reaches the target.
    public static bool ClearApproach(Vector3 position, Quaternion rotation, Vector3 target,
        Transform ignore = null)
    {
        foreach (var lateral in new[] { 0f, -0.24f, 0.24f })
        {
            var origin = position + rotation * new Vector3(lateral, 0.2f, 0.16f);
            if (KickOcclusion.ClearTube(origin, target, 0.075f, ignore))
                return true;
        }
        return false;
    }

    public bool TryHit(Transform body, Collider target, float phase, int nextSequence, bool crouched)
    {
        if (sequence != nextSequence)
        {
            sequence = nextSequence;
            victims.Clear();
        }
        // Phase window is 0.22–0.65 inclusive. Add comes last, so a target is recorded only when
        // every other check passes.
        return crouched && phase >= 0.22f && phase <= 0.65f && CanHit(body, target) &&
            victims.Add(target.GetInstanceID());
    }
}
