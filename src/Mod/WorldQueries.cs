/*
 * Shared sight, body and geometry queries used for placement and movement. Self filters out the
 * actor's own colliders, and PlayerOwner filters out anything owned by a player. Because of this,
 * Raycast, Clear and ClearTube respond only to world geometry. Watched combines Eye, Forward and
 * Clear to decide whether a player can see two sample points.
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
    public static class WorldQueries
    {
        // The game's own vision-blocking layers, reduced to environment geometry.
        public static int Mask => Flinch.Core.VisionLayers.Environment(
            SemiFunc.LayerMaskGetVisionObstruct(), LayerMask.GetMask("Player"));

        /// <summary>
        /// Includes the Player layer for overlap tests such as SpawnPlacement.Clear, where player
        /// bodies must block placement.
        /// </summary>
        public static int SolidMask => Mask | LayerMask.GetMask("Player");

        /// <summary>
        /// A player counts as living only when active in the hierarchy and neither disabled nor
        /// dead.
        /// </summary>
        public static bool Living(PlayerAvatar p) =>
            p && p.gameObject.activeInHierarchy && !Fields.Get<bool>(p, "isDisabled") && !Fields.Get<bool>(p, "deadSet");

        public static Vector3 Eye(PlayerAvatar p)
        {
            // The local player's view comes from its camera. Other players use the networked
            // camera position when it is marked valid, and otherwise a point .7 above the avatar's
            // origin.
            if (p == PlayerAvatar.instance && p.localCamera)
                return p.localCamera.GetOverrideTransform().position;
            return Fields.Get<bool>(p, "clientCameraStateValid")
                ? Fields.Get<Vector3>(p, "clientCameraPosition")
                : p.transform.position + Vector3.up * .7f;
        }

        public static Vector3 Forward(PlayerAvatar p)
        {
            if (p == PlayerAvatar.instance && p.localCamera)
                return p.localCamera.GetOverrideTransform().forward;
            return Fields.Get<bool>(p, "clientCameraStateValid")
                ? Fields.Get<Quaternion>(p, "clientCameraRotation") * Vector3.forward : p.transform.forward;
        }

        public static bool Self(Collider c) => c && c.GetComponentInParent<FlinchIdentity>();

        public static PlayerAvatar PlayerOwner(Collider c)
        {
            if (!c) return null;
            // Lookup order: an avatar among the parents, then a tumble's avatar, then the local
            // controller or its collider, both of which map to the local player.
            PlayerAvatar avatar = c.GetComponentInParent<PlayerAvatar>();
            if (avatar) return avatar;
            PlayerTumble tumble = c.GetComponentInParent<PlayerTumble>();
            if (tumble) return Fields.Get<PlayerAvatar>(tumble, "playerAvatar");
            return c.GetComponentInParent<PlayerController>() ||
                (PlayerController.instance && c == PlayerController.instance.col)
                    ? PlayerAvatar.instance : null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
        {
            hit = default;
            float nearest = float.PositiveInfinity;
            bool found = false;
            // Nearest external geometry, not result-array order.
            foreach (RaycastHit candidate in Physics.RaycastAll(origin, direction, distance, Mask,
                         QueryTriggerInteraction.Ignore))
            {
                // Skipped hits do not end the scan, because a later entry can still be nearer.
                if (Self(candidate.collider) || PlayerOwner(candidate.collider) ||
                    candidate.distance >= nearest) continue;
                hit = candidate;
                nearest = candidate.distance;
                found = true;
            }
            return found;
        }

        public static bool Clear(Vector3 a, Vector3 b)
        {
            // Clear means no environment geometry lies between the points; the actor and players
            // are ignored.
            return !Raycast(a, (b - a).normalized, Vector3.Distance(a, b), out _);
        }

        // A point fits only when the full subject volume reaches it along an unblocked path.
        public static bool ClearTube(Vector3 a, Vector3 b, float radius, Transform ignore = null)
        {
            Vector3 delta = b - a;
            // A near-zero move returns true without testing for overlap at the start point.
            if (delta.sqrMagnitude < .00001f) return true;
            // Colliders inside ignore's hierarchy are excluded from both the start overlap and the
            // sweep.
            if (Physics.OverlapSphere(a, radius, Mask, QueryTriggerInteraction.Ignore).Any(c =>
                    !Self(c) && !PlayerOwner(c) && (!ignore || !c.transform.IsChildOf(ignore))))
                return false;
            return !Physics.SphereCastAll(a, radius, delta.normalized, delta.magnitude, Mask,
                QueryTriggerInteraction.Ignore).Any(h => !Self(h.collider) &&
                !PlayerOwner(h.collider) && (!ignore || !h.collider.transform.IsChildOf(ignore)));
        }

        // Head and chest sample points: either one seen in view with a clear line counts.
        public static bool Watched(PlayerAvatar p, Vector3 head, Vector3 chest)
        {
            Vector3 eye = Eye(p);
            Camera cam = p == PlayerAvatar.instance ? SemiFunc.MainCamera() : null;
            foreach (Vector3 point in new[] { head, chest })
            {
                Vector3 toward = point - eye;
                // An eye within .1 of a sample point counts as seeing it.
                if (toward.sqrMagnitude < .01f) return true;
                // Remote players have no camera, so a view cone approximates the viewport test.
                bool inView = cam
                    ? cam.WorldToViewportPoint(point) is var viewport && viewport.z > cam.nearClipPlane &&
                        viewport.z < cam.farClipPlane && viewport.x >= 0 && viewport.x <= 1 &&
                        viewport.y >= 0 && viewport.y <= 1
                    : Vector3.Dot(Forward(p), toward.normalized) > .6f;
                // For the local camera, viewport z is depth in world units and is checked against
                // the clip planes. For remote viewers, a dot above .6 means a cone of about 53
                // degrees on either side of forward. The sight line is cast only once a point is
                // in view.
                if (inView && Clear(eye, point)) return true;
            }
            return false;
        }

        // The same gaze test as Watched, with the viewer rejected when it stands on the
        // actor's far side.
        public static bool WatchedFromFront(PlayerAvatar p, Vector3 head, Vector3 chest, Transform body)
        {
            Vector3 toward = Eye(p) - body.position, ahead = body.forward;
            // The planar facing test runs first, so Watched's raycasts are skipped for viewers
            // behind the body.
            return Flinch.Core.FrontGaze.FacesViewer(ahead.x, ahead.z, toward.x, toward.z) &&
                Watched(p, head, chest);
        }
    }
}
