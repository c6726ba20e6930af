/*
 * Returns how high the body should be lifted onto a step in the move direction, or 0. It probes
 * .23, .38 and .55 ahead and takes the first walkable, solid, non-player, non-enemy surface rising
 * .025 to .34. That landing must then sit near the navmesh and be reachable by a complete path no
 * longer than 1.3.
 */
using UnityEngine;
using UnityEngine.AI;
namespace Flinch.Mod;

public static class StairAssist
{
    public static float Rise(Vector3 body, Quaternion rotation, Vector3 direction, float duck = 0)
    {
        if (direction.sqrMagnitude < .01f) return 0;
        RaycastHit landing = default;
        float height = 0;
        foreach (float distance in new[] { .23f, .38f, .55f })
        {
            var point = body + direction.normalized * distance;
            if (!WorldQueries.Raycast(point + Vector3.up * .6f, Vector3.down, .72f, out var hit) || hit.normal.y < .65f) continue;
            float rise = hit.point.y - body.y;
            if (rise < .025f || rise > .34f || !WallSafety.BlocksMovement(hit.collider) || hit.collider.GetComponentInParent<PlayerTumble>() ||
                hit.collider.GetComponentInParent<EnemyRigidbody>()) continue;
            landing = hit; height = rise; break;
        }
        if (height <= 0) return 0;
        if (!NavMesh.SamplePosition(landing.point, out var step, .55f, NavMesh.AllAreas) || Mathf.Abs(step.position.y - landing.point.y) > .38f) return 0;
        if (!NavMesh.SamplePosition(body, out var origin, .6f, NavMesh.AllAreas)) return 0;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(origin.position, step.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) return 0;
        float pathLength = 0;
        for (int i = 1; i < path.corners.Length; i++) pathLength += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        if (pathLength > 1.3f) return 0;
        // The pose must fit, .025 above the step, both in place and .22 further along; otherwise
        // no rise is returned.
        var raised = body + Vector3.up * (height + .025f);
        return WallSafety.ClearPose(raised, rotation, duck) && WallSafety.ClearPose(raised + direction.normalized * .22f, rotation, duck) ? height : 0;
    }
}
