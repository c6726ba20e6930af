/*
 * Finds spots where an actor body can stand; every candidate must pass Clear, an oriented box test
 * against solid geometry and player bodies. Recovery moves a blocked actor to the level point
 * farthest from living players that some player can reach by navmesh. NearPlayer searches rings
 * around one player, and Natural picks a random unwatched level point away from everyone. Sample
 * snaps NearPlayer and Natural candidates onto the navmesh and the floor beneath it.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Flinch.Mod
{
    public static class SpawnPlacement
    {
        /// <summary>
        /// The box is centred 1.18 above the feet with a half-height of 1.14, so it spans from .04
        /// to 2.32 above the point. The actor's own colliders are ignored so they never block its
        /// own placement.
        /// </summary>
        public static bool Clear(Vector3 p, Quaternion q) => !Physics.OverlapBox(
            p + Vector3.up * 1.18f, new Vector3(.9f, 1.14f, .72f), q,
            WorldQueries.SolidMask, QueryTriggerInteraction.Ignore).Any(c => !WorldQueries.Self(c));

        public static bool Recovery(Vector3 blockedOrigin, Quaternion facing, out Vector3 point)
        {
            point = default;
            if (!LevelGenerator.Instance) return false;
            PlayerAvatar[] players = SemiFunc.PlayerGetList().Where(WorldQueries.Living).ToArray();
            // A player's anchor is their position projected onto the navmesh. Failing that, their
            // last navmesh position is used if it lies under 3 away and projects; players with
            // neither are dropped.
            Vector3[] navAnchors = players.Select(player => GroundSupport.NavProjection(player.transform.position, out Vector3 nav)
                ? (true, nav)
                : (Vector3.Distance(Fields.Get<Vector3>(player, "LastNavmeshPosition"), player.transform.position) <
                   3f && GroundSupport.NavProjection(
                       Fields.Get<Vector3>(player, "LastNavmeshPosition"), out nav), nav))
                .Where(anchor => anchor.Item1).Select(anchor => anchor.Item2).ToArray();
            // An empty anchor list also covers having no living players, which keeps players.Min
            // below from running on an empty array.
            if (navAnchors.Length == 0) return false;
            // Candidates are ordered farthest first, each level point ranked by its distance to
            // the nearest living player.
            IOrderedEnumerable<Vector3> candidates = SemiFunc.LevelPointsGetAll()
                .Where(marker => marker && !marker.Truck && (!marker.Room || !marker.Room.Truck))
                .Select(marker => marker.transform.position)
                .OrderByDescending(candidate => players.Min(player =>
                    Vector3.Distance(candidate, player.transform.position)));
            NavMeshPath path = new NavMeshPath();
            foreach (Vector3 marker in candidates)
            {
                // The marker must lie within .65 of the navmesh, be no more than .35 off
                // vertically, and have real floor under it.
                if (!NavMesh.SamplePosition(marker, out NavMeshHit navigable, .65f, NavMesh.AllAreas) ||
                    Mathf.Abs(navigable.position.y - marker.y) > .35f ||
                    !GroundSupport.Floor(navigable.position, .15f, .25f, out GroundPoint grounded)) continue;
                Vector3 candidate = grounded.Position;
                if (Vector3.Distance(candidate, blockedOrigin) < 2f || !Clear(candidate, facing)) continue;
                // Head and chest samples sit 2 and 1 above the feet here.
                if (players.Any(player => Vector3.Distance(player.transform.position, candidate) < 3.5f ||
                    WorldQueries.Watched(player, candidate + Vector3.up * 2f, candidate + Vector3.up))) continue;
                // One path object is reused for every query; the point is accepted as soon as any
                // anchor reaches it with a complete path.
                if (!navAnchors.Any(anchor => NavMesh.CalculatePath(anchor, navigable.position,
                        NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)) continue;
                point = candidate;
                return true;
            }
            return false;
        }

        private static bool Sample(Vector3 candidate, out Vector3 result)
        {
            result = default;
            // The navmesh point may be up to 1 off vertically. The downward ray then spans from .4
            // above it to .7 below, and the result sits .01 above the floor it hits.
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1f, NavMesh.AllAreas) ||
                Mathf.Abs(hit.position.y - candidate.y) > 1f) return false;
            if (!WorldQueries.Raycast(hit.position + Vector3.up * .4f, Vector3.down, 1.1f, out RaycastHit floor))
                return false;
            result = new Vector3(hit.position.x, floor.point.y + .01f, hit.position.z);
            return true;
        }

        public static bool NearPlayer(PlayerAvatar player, out Vector3 point, out Quaternion facing)
        {
            point = default; facing = Quaternion.identity;
            Vector3 position = player.transform.position;
            Vector3 forward = WorldQueries.Forward(player);
            forward.y = 0f;
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            forward.Normalize();
            // Twenty-eight candidates are tried, nearest ring first. Within each ring the order is
            // straight ahead, then 35 and 70 degrees to either side, then 140 degrees toward the
            // back.
            foreach (float distance in new[] { 3f, 4f, 5f, 6f })
            foreach (float angle in new[] { 0f, -35f, 35f, -70f, 70f, 140f, -140f })
            {
                Vector3 candidate = position + Quaternion.AngleAxis(angle, Vector3.up) * forward * distance;
                if (!Sample(candidate, out Vector3 navigable)) continue;
                Vector3 toward = position - navigable; toward.y = 0f;
                // Each candidate is turned to face the player horizontally.
                Quaternion direction = toward.sqrMagnitude > .01f
                    ? Quaternion.LookRotation(toward) : Quaternion.identity;
                if (!Clear(navigable, direction)) continue;
                // The path check runs only when the player stands within 2 of the navmesh;
                // otherwise a clear, floored candidate is accepted without it.
                if (NavMesh.SamplePosition(position, out NavMeshHit start, 2f, NavMesh.AllAreas))
                {
                    NavMeshPath path = new NavMeshPath();
                    if (!NavMesh.CalculatePath(start.position, navigable, NavMesh.AllAreas, path) ||
                        path.status != NavMeshPathStatus.PathComplete)
                        continue;
                }
                point = navigable; facing = direction;
                return true;
            }
            return false;
        }

        public static bool Natural(out Vector3 point, out Quaternion facing)
        {
            point = default; facing = Quaternion.identity;
            // A random sort key for each point shuffles the search order.
            var levelPoints = SemiFunc.LevelPointsGetAll()
                .Where(p => p && !p.Truck)
                .OrderBy(_ => UnityEngine.Random.value);
            var players = SemiFunc.PlayerGetList().Where(WorldQueries.Living).ToArray();
            foreach (LevelPoint lp in levelPoints)
            {
                if (players.Any(h => Vector3.Distance(h.transform.position, lp.transform.position) < 12f)) continue;
                if (!Sample(lp.transform.position, out Vector3 p)) continue;
                // Random.Range with integer bounds gives a whole-degree yaw from 0 to 359.
                Quaternion f = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                if (!Clear(p, f)) continue;
                if (players.Any(player => WorldQueries.Watched(player, p + Vector3.up * 2f, p + Vector3.up * 1.3f)))
                    continue;
                point = p; facing = f;
                return true;
            }
            return false;
        }
    }
}
