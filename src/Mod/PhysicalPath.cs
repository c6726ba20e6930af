/*
 * Pushes interior path corners outward so the body turns less tightly. Each moved corner must sit
 * on the nav mesh and on floor, with room for every pose of the turn, and the segments to its
 * neighbours must pass a floor route check or the move is undone.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Flinch.Mod
{
    public static class PhysicalPath
    {
        /// <summary>
        /// Checks the route between two points over at most 4 m, keeping the end nearest the moved
        /// corner. Example: a 10 m incoming segment checks only its last 4 m.
        /// </summary>
        private static bool ClearLocal(Vector3 a, Vector3 b, bool incoming)
        {
            var delta = b - a;

            if (delta.magnitude > 4f)
            {
                if (incoming) a = b - delta.normalized * 4f;
                else b = a + delta.normalized * 4f;
            }

            return FloorBridge.Route(a, b, Quaternion.LookRotation(Vector3.ProjectOnPlane(b - a, Vector3.up)), out _, out _);
        }

        /// <summary>
        /// Paths with fewer than three points come back as the same array.
        /// </summary>
        public static Vector3[] Widen(Vector3[] path)
        {
            if (path.Length < 3) return path;
            var widened = (Vector3[])path.Clone();

            for (int i = 1; i < path.Length - 1; i++)
            {
                var incoming = Vector3.ProjectOnPlane(path[i] - path[i - 1], Vector3.up).normalized;
                var outgoing = Vector3.ProjectOnPlane(path[i + 1] - path[i], Vector3.up).normalized;
                // Skips corners with degenerate segments or turns under about 20°.
                if (incoming.sqrMagnitude < .5f || outgoing.sqrMagnitude < .5f || Vector3.Dot(incoming, outgoing) > .94f) continue;

                // incoming − outgoing points away from the inside of the turn. The first offset
                // that passes every test is kept.
                var outward = (incoming - outgoing).normalized;

                foreach (float distance in new[] { .3f, .45f, .6f, .75f })
                {
                    var candidate = path[i] + outward * distance;
                    if (!NavMesh.SamplePosition(candidate, out var mesh, .12f, NavMesh.AllAreas) || Mathf.Abs(mesh.position.y - candidate.y) > .2f) continue;

                    candidate = mesh.position;
                    if (!GroundSupport.Floor(candidate, .22f, .3f, out var support)) continue;

                    candidate = support.Position;
                    bool clear = true;

                    for (int step = 0; step <= 4; step++)
                    {
                        // Tests five headings that blend from the incoming to the outgoing
                        // direction.
                        var orientation = Quaternion.Slerp(Quaternion.LookRotation(incoming), Quaternion.LookRotation(outgoing), step * .25f);

                        if (!WallSafety.ClearStepPose(candidate, orientation, 0f))
                        {
                            clear = false;
                            break;
                        }
                    }

                    if (!clear) continue;

                    widened[i] = candidate;
                    break;
                }
            }

            // Putting one corner back changes its neighbours' segments, so passes repeat until
            // none changes, at most one per path point.
            for (int pass = 0; pass < path.Length; pass++)
            {
                bool changed = false;

                for (int i = 1; i < path.Length - 1; i++)
                {
                    if (Vector3.Distance(widened[i], path[i]) < .01f) continue;
                    if (ClearLocal(widened[i - 1], widened[i], true) && ClearLocal(widened[i], widened[i + 1], false)) continue;
                    widened[i] = path[i];
                    changed = true;
                }

                if (!changed) break;
            }

            return widened;
        }
    }
}
