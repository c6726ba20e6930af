/*
 * Moves an agent past physical obstacles in its way. Tick sphere-casts along the intended move,
 * keeps the nearest relevant collider as the blocker, and passes its identity and the caller's
 * progress to an ObstructionClock. The clock can raise Warning, or on Break try to destroy a hinge
 * or breakable and then raise Reroute. Push applies a capped force to a loose blocker found by the
 * last Tick. ClearCart and its helpers move carts aside or ahead with impulses. They track the
 * assisted cart, axis and expected velocity across calls, so the assist is dropped when something
 * else moves the cart.
 */
using System;
using System.Linq;
using Flinch.Core;
using UnityEngine;

namespace Flinch.Mod
{
    public sealed class ObstacleInteractor
    {
        private readonly Transform body;
        /// <summary>
        /// Dynamic rigidbody of the current blocker. Tick clears it and sets it again, and Push
        /// reads it.
        /// </summary>
        private Rigidbody pushing;
        private Vector3 direction;
        private Vector3 contact;
        private Collider blocker;
        /// <summary>
        /// State for one cart-clearing episode: the cart, the flat heading fixed when clearing
        /// began, the chosen sideways axis (zero until a side is picked), and the agent's lateral
        /// coordinate along that axis at the start.
        /// </summary>
        private Rigidbody clearCart;
        private Vector3 clearForward;
        private Vector3 clearSide;
        private float clearLine;
        /// <summary>
        /// Cart receiving impulses, the axis they act along, the flat velocity expected after the
        /// last impulse, and the net speed this code has added along that axis.
        /// </summary>
        private Rigidbody assistedCart;
        private Vector3 assistedSide;
        private Vector3 expectedAssistVelocity;
        private float assistedSpeed;
        /// <summary>
        /// Time.time up to which noise counts as this agent's own. It is set one second ahead
        /// whenever the clock orders a break.
        /// </summary>
        public float OwnNoiseUntil;
        public event Action<Vector3> Warning;
        public event Action Reroute;
        public bool Clearing => blocker && clock.Pending;
        public string Description => blocker ? blocker.name + (blocker.attachedRigidbody ? "/rigidbody" : "/static") : "none";
        private readonly ObstructionClock clock = new ObstructionClock();

        public ObstacleInteractor(Transform body)
        {
            this.body = body;
        }

        private static Vector3 Flat(Vector3 value)
        {
            return Vector3.ProjectOnPlane(value, Vector3.up);
        }

        /// <summary>
        /// Joins the world bounds of the enabled, non-trigger colliders whose attached rigidbody is
        /// rb itself, so child bodies are left out. Returns false with default bounds if there are
        /// none.
        /// </summary>
        private static bool CartBounds(Rigidbody rb, out Bounds bounds)
        {
            bounds = default;
            bool found = false;

            foreach (var collider in rb.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != rb) continue;

                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else bounds.Encapsulate(collider.bounds);
            }

            return found;
        }

        private static bool CartSupported(Rigidbody rb, Bounds bounds)
        {
            // Rejects carts tilted more than about 32° from upright, moving more than .25 m/s
            // vertically, or spinning faster than .5 rad/s.
            if (Vector3.Dot(rb.rotation * Vector3.up, Vector3.up) < .85f || Mathf.Abs(rb.linearVelocity.y) > .25f || rb.angularVelocity.sqrMagnitude > .25f) return false;
            var point = new Vector3(bounds.center.x, bounds.min.y + .12f, bounds.center.z);

            // Casts .3 m down from 12 cm above the bottom centre. The first hit that is walkable
            // (normal.y ≥ .65) and static or kinematic counts as support. Dynamic surfaces are
            // passed over.
            foreach (var hit in Physics.RaycastAll(point, Vector3.down, .3f, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
            {
                var collider = hit.collider;
                if (collider.attachedRigidbody == rb || WorldQueries.Self(collider) ||
                    WorldQueries.PlayerOwner(collider) || hit.normal.y < .65f) continue;

                if (!collider.attachedRigidbody || collider.attachedRigidbody.isKinematic) return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the footprint centre and four corners, inset 6 cm but at least 4 cm from the
        /// centre, after shifting by offset. It fails if any one of them finds no floor.
        /// </summary>
        private static bool SideSupported(Bounds bounds, Vector3 offset)
        {
            var center = bounds.center + offset;
            center.y = bounds.min.y;
            float rx = Mathf.Max(.04f, bounds.extents.x - .06f), rz = Mathf.Max(.04f, bounds.extents.z - .06f);
            var points = new[] { center, center + new Vector3(rx, 0, rz), center + new Vector3(-rx, 0, rz), center + new Vector3(rx, 0, -rz), center + new Vector3(-rx, 0, -rz) };

            foreach (var point in points)
                if (!GroundSupport.Floor(point, .08f, .12f, out _)) return false;

            return true;
        }

        /// <summary>
        /// How far the cart can slide along side, up to 1.7 m, before hitting something or losing
        /// floor. Returns 0 if it is already overlapping an obstruction or is unsupported where it
        /// stands.
        /// </summary>
        private static float SideRoom(Rigidbody rb, Bounds bounds, Vector3 side, PhysGrabObject[] cargo)
        {
            // The box is 4 cm wider on each horizontal axis and 6 cm shorter so the floor itself
            // does not register. Colliders whose top is within 4 cm of the cart bottom are ignored
            // as well.
            var halfExtents = bounds.extents + new Vector3(.04f, -.06f, .04f);
            halfExtents.y = Mathf.Max(.05f, halfExtents.y);
            bool Obstructs(Collider collider)
            {
                if (!collider || collider.attachedRigidbody == rb || WorldQueries.Self(collider) || collider.bounds.max.y <= bounds.min.y + .04f) return false;
                var grab = collider.GetComponentInParent<PhysGrabObject>();
                // Loose cargo of this cart blocks only if it sticks out of the cart bounds grown
                // by 8 cm. Held items always block.
                if (grab && grab.playerGrabbing.Count <= 0 && cargo.Contains(grab))
                {
                    var grown = bounds;
                    grown.Expand(.08f);
                    if (grown.Contains(collider.bounds.min)) return !grown.Contains(collider.bounds.max);
                }

                return true;
            }

            foreach (var collider in Physics.OverlapBox(bounds.center, halfExtents, Quaternion.identity, WorldQueries.SolidMask, QueryTriggerInteraction.Ignore))
                if (Obstructs(collider)) return 0f;

            float limit = 1.7f;

            foreach (var hit in Physics.BoxCastAll(bounds.center, halfExtents, side, Quaternion.identity, limit, WorldQueries.SolidMask, QueryTriggerInteraction.Ignore))
                if (Obstructs(hit.collider)) limit = Mathf.Min(limit, Mathf.Max(0, hit.distance - .06f));

            if (!SideSupported(bounds, Vector3.zero)) return 0f;
            float probed = 0f;

            // Walks the floor check out in .2 m steps and returns the last supported distance.
            // Example: limit .5 checks .2, .4, .5; a failure at .4 returns .2.
            while (probed < limit)
            {
                float next = Mathf.Min(limit, probed + .2f);
                if (!SideSupported(bounds, side * next)) return probed;
                probed = next;
            }

            return limit;
        }

        private void ForgetCartAssist()
        {
            assistedCart = null;
            assistedSpeed = 0;
        }

        /// <summary>
        /// Returns whether the current assist can go on. The assist is dropped when the cart is
        /// held, pulled, tipped or unsupported, or when the agent is off the floor.
        /// </summary>
        private bool ReconcileCartAssist()
        {
            if (!assistedCart) return false;
            var manager = assistedCart.GetComponentInParent<PhysGrabCart>();
            var tracked = assistedCart.GetComponentInParent<PhysGrabObject>();

            if (!manager || assistedCart.isKinematic || (tracked && tracked.playerGrabbing.Count > 0) ||
                Fields.Get<bool>(manager, "cartBeingPulled") || !CartBounds(assistedCart, out var bounds) || !CartSupported(assistedCart, bounds) ||
                !GroundSupport.BodyFloor(body.position, body.rotation, out _))
            {
                ForgetCartAssist();
                return false;
            }

            var velocity = Flat(assistedCart.linearVelocity);
            var delta = velocity - expectedAssistVelocity;

            // Flat speed above 1.45 m/s, more than .25 m/s of extra push along the axis, or more
            // than .35 m/s of drift across it means another force moved the cart.
            if (velocity.sqrMagnitude > 2.1025f || Vector3.Dot(delta, assistedSide) > .25f ||
                Vector3.ProjectOnPlane(delta, assistedSide).sqrMagnitude > .1225f)
            {
                ForgetCartAssist();
                return false;
            }

            // Takes off the speed lost along the axis since the last impulse and caps the result
            // at the current speed along the axis. Example: expected 1.0, actual .8, tracked .9
            // gives min(.7, .8) = .7.
            float stopped = Mathf.Max(0, Vector3.Dot(expectedAssistVelocity - velocity, assistedSide));
            assistedSpeed = Mathf.Min(Mathf.Max(0, assistedSpeed - stopped), Mathf.Max(0, Vector3.Dot(velocity, assistedSide)));
            expectedAssistVelocity = velocity;

            if (assistedSpeed <= .005f)
            {
                ForgetCartAssist();
                return false;
            }

            return true;
        }

        private void ApplyCartAssist(Rigidbody rb, Vector3 side, float delta, float dt, float maxForce = 90f)
        {
            // A different cart, or an axis more than about 8° off, starts a fresh assist. Only a
            // positive delta may start one.
            if (assistedCart != rb || Vector3.Dot(assistedSide, side) < .99f)
            {
                if (delta <= 0) return;
                assistedCart = rb;
                assistedSide = side;
                assistedSpeed = 0;
            }

            // Braking never takes back more speed than the assist added, so the cart is not pushed
            // in reverse.
            delta = Mathf.Max(-assistedSpeed, delta);
            // Impulse = mass × delta, capped at maxForce × dt. Example: mass 40, delta .3, dt .05
            // and cap 90 give 4.5 instead of 12, adding .1125 m/s.
            float force = Mathf.Clamp(rb.mass * delta, -maxForce * dt, maxForce * dt);
            assistedSpeed = Mathf.Max(0, assistedSpeed + force / rb.mass);
            expectedAssistVelocity = Flat(rb.linearVelocity) + side * (force / rb.mass);
            rb.AddForce(side * force, ForceMode.Impulse);
            if (assistedSpeed <= .005f) ForgetCartAssist();
        }

        /// <summary>
        /// Brakes the assisted cart at up to 6 m/s² over a step of at most .05 s. Example: tracked
        /// .5 and dt .02 apply −.12 m/s.
        /// </summary>
        public void StopCartAssist(float dt)
        {
            if (dt <= 0 || !ReconcileCartAssist()) return;
            float duration = Mathf.Min(dt, .05f);
            ApplyCartAssist(assistedCart, assistedSide, -Mathf.Min(assistedSpeed, 6 * duration), duration);
        }

        /// <summary>
        /// Returns the agent's move direction while a cart is in the way. Zero means wait, and the
        /// flat desired direction means walk on toward the cart.
        /// </summary>
        public Vector3 ClearCart(Vector3 desired, float dt)
        {
            desired = Flat(desired);
            if (dt <= 0) return Vector3.zero;

            if (desired.sqrMagnitude < .01f)
            {
                StopCartAssist(dt);
                return Vector3.zero;
            }

            // Nearest cart hit within 7 m along the move, cast at chest height with radius .45 m.
            var hit = Physics.SphereCastAll(body.position + Vector3.up * .65f, .45f, desired.normalized, 7f, WorldQueries.Mask, QueryTriggerInteraction.Ignore)
                .Where(h => !WorldQueries.Self(h.collider) && h.collider.GetComponentInParent<PhysGrabCart>()).OrderBy(h => h.distance).FirstOrDefault();

            if (!hit.collider)
            {
                StopCartAssist(dt);
                clearCart = null;
                return Vector3.zero;
            }

            var rb = hit.collider.attachedRigidbody;
            var grab = hit.collider.GetComponentInParent<PhysGrabObject>();
            var manager = hit.collider.GetComponentInParent<PhysGrabCart>();

            if (!rb || rb.isKinematic || (grab && grab.playerGrabbing.Count > 0) || Fields.Get<bool>(manager, "cartBeingPulled") ||
                !CartBounds(rb, out var bounds) || !CartSupported(rb, bounds) || !GroundSupport.BodyFloor(body.position, body.rotation, out _))
            {
                StopCartAssist(dt);
                return Vector3.zero;
            }

            // 2.1025 is 1.45²; a cart already moving that fast is left alone.
            if (Flat(rb.linearVelocity).sqrMagnitude > 2.1025f)
            {
                if (assistedCart == rb) ForgetCartAssist();
                return Vector3.zero;
            }

            // Brakes a different assisted cart first. This cart is handled only once that assist
            // has ended.
            if (assistedCart && assistedCart != rb)
            {
                StopCartAssist(dt);
                if (assistedCart) return Vector3.zero;
            }

            if (assistedCart == rb) ReconcileCartAssist();

            var cargo = Fields.Get<System.Collections.Generic.List<PhysGrabObject>>(manager, "itemsInCart").Where(item => item).ToArray();
            float clearSurface = Flat(hit.collider.ClosestPoint(body.position + Vector3.up * .65f) - body.position).magnitude;
            bool alreadyAssisting = assistedCart == rb && Vector3.Dot(assistedSide, clearForward) > .99f;

            // Keeps walking until the agent is within .9 m of the cart surface. The range is 1.2 m
            // while already pushing along the heading, so an ongoing roll is not cut off.
            if (clearSurface > (alreadyAssisting ? 1.2f : .9f))
            {
                StopCartAssist(dt);
                return desired.normalized;
            }

            // Clearing restarts for a new cart or when the heading turns more than about 45°. It
            // never restarts in the middle of an assist.
            if (clearCart != rb || Vector3.Dot(clearForward, desired.normalized) < .7f)
            {
                if (assistedCart == rb)
                {
                    StopCartAssist(dt);
                    return Vector3.zero;
                }

                clearCart = rb;
                clearForward = desired.normalized;
                clearSide = Vector3.zero;
                clearLine = Vector3.Dot(body.position, Vector3.Cross(Vector3.up, clearForward));
            }

            var sideAxis = Vector3.Cross(Vector3.up, clearForward);
            var extents = bounds.extents;
            // clearHalf is the cart's half-width across the heading. targetLeft is the travel
            // along +sideAxis, and targetRight the travel along −sideAxis, that puts the cart's
            // near edge .5 m past the agent's line. Example: half .4 and offset .2 give .7 and
            // 1.1.
            float clearHalf = Mathf.Abs(sideAxis.x) * extents.x + Mathf.Abs(sideAxis.z) * extents.z;
            float offset = Vector3.Dot(bounds.center, sideAxis) - clearLine;
            float targetRight = clearHalf + .5f + offset, targetLeft = clearHalf + .5f - offset;
            float left = SideRoom(rb, bounds, -sideAxis, cargo), right = SideRoom(rb, bounds, sideAxis, cargo);
            bool leftUsable = left >= Mathf.Max(.05f, targetRight), rightUsable = right >= Mathf.Max(.05f, targetLeft);
            bool currentSideUnusable = Vector3.Dot(clearSide, sideAxis) > 0 && !rightUsable || Vector3.Dot(clearSide, sideAxis) < 0 && !leftUsable;

            if (currentSideUnusable && assistedCart == rb)
            {
                StopCartAssist(dt);
                return Vector3.zero;
            }

            if (clearSide.sqrMagnitude < .5f || currentSideUnusable)
            {
                if (!leftUsable && !rightUsable) return RollCartAhead(rb, grab, bounds, cargo, dt);
                // Picks the usable side with more spare room. A tie goes to +sideAxis.
                clearSide = rightUsable && (!leftUsable || right - targetLeft >= left - targetRight) ? sideAxis : -sideAxis;
            }

            float clearance = Vector3.Dot(clearSide, sideAxis) > 0 ? targetLeft : targetRight;
            if (assistedCart == rb && Vector3.Dot(assistedSide, clearSide) < .99f)
            {
                StopCartAssist(dt);
                return Vector3.zero;
            }

            if (clearance > .02f)
            {
                grab?.EnemyInteractTimeSet();
                var velocity = Flat(rb.linearVelocity);
                float sideSpeed = Vector3.Dot(velocity, clearSide);
                float forwardSpeed = Vector3.Dot(velocity, clearForward);
                // Side speed is kept so the total flat speed stays within 1.15 m/s. It is also
                // kept low enough to brake at 6 m/s² and stop 8 cm before the remaining clearance.
                // Example: clearance .5 gives 1.59, capped at 1.15.
                float target = Mathf.Min(1.15f, Mathf.Sqrt(Mathf.Max(0f, 1.15f * 1.15f - forwardSpeed * forwardSpeed)));
                target = Mathf.Min(target, Mathf.Sqrt(6f * Mathf.Max(0f, clearance - .08f)));
                float duration = Mathf.Min(dt, .05f);
                float delta = Mathf.Clamp(target - sideSpeed, -6 * duration, 6 * duration);
                ApplyCartAssist(rb, clearSide, delta, duration);
            }
            else StopCartAssist(dt);

            return Vector3.zero;
        }

        /// <summary>
        /// When neither side fits, the cart is rolled forward along the heading instead. The roll
        /// is skipped while a sideways assist is active, while a player-owned collider is near the
        /// cart, or with .16 m or less of room ahead.
        /// </summary>
        private Vector3 RollCartAhead(Rigidbody cart, PhysGrabObject grab, Bounds bounds, PhysGrabObject[] cargo, float dt)
        {
            if (assistedCart == cart && Vector3.Dot(assistedSide, clearForward) < .99f)
            {
                StopCartAssist(dt);
                return Vector3.zero;
            }

            foreach (var collider in Physics.OverlapBox(bounds.center, bounds.extents + new Vector3(.4f, 0, .25f), Quaternion.identity, WorldQueries.SolidMask, QueryTriggerInteraction.Ignore))
            {
                if (!WorldQueries.PlayerOwner(collider)) continue;
                StopCartAssist(dt);
                return Vector3.zero;
            }

            float ahead = SideRoom(cart, bounds, clearForward, cargo);
            if (ahead <= .16f)
            {
                StopCartAssist(dt);
                return Vector3.zero;
            }

            grab?.EnemyInteractTimeSet();
            float speed = Vector3.Dot(cart.linearVelocity, clearForward);
            // Speed target sqrt(5 × (room − .16)), capped at 1.05 m/s. Speed-up is at most 13 m/s²
            // and braking 6 m/s², with an impulse cap of 260.
            float target = Mathf.Min(1.05f, Mathf.Sqrt(5f * (ahead - .16f)));

            float roll = Mathf.Min(dt, .05f);
            ApplyCartAssist(cart, clearForward, Mathf.Clamp(target - speed, -6 * roll, 13 * roll), roll, 260f);
            // The agent follows the cart at its forward speed, held between .24 and .78 m/s.
            return clearForward * Mathf.Clamp(speed, .24f, .78f);
        }

        /// <summary>
        /// Caps approach speed so the agent can slow at 25 m/s² to .65 m/s by .55 m from any cart.
        /// The probe runs v²/60 + .9 m, between .9 and 4. Example: a hit at 1.55 m allows
        /// sqrt(.4225 + 50) ≈ 7.1.
        /// </summary>
        public Vector3 LimitCartApproach(Vector3 velocity, float actualSpeed)
        {
            if (velocity.sqrMagnitude < .01f) return velocity;

            float allowed = velocity.magnitude;
            float probeDistance = Mathf.Clamp(actualSpeed * actualSpeed / 60f + .9f, .9f, 4f);

            foreach (float height in new[] { .5f, 1f })
            {
                foreach (var hit in Physics.SphereCastAll(body.position + Vector3.up * height, .3f, velocity.normalized,
                    probeDistance, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                {
                    if (WorldQueries.Self(hit.collider) || !hit.collider.GetComponentInParent<PhysGrabCart>()) continue;
                    float room = Mathf.Max(0f, hit.distance - .55f);
                    allowed = Mathf.Min(allowed, Mathf.Sqrt(.65f * .65f + 2f * 25f * room));
                }
            }

            return Vector3.ClampMagnitude(velocity, allowed);
        }

        /// <summary>
        /// Blocker and pushing are reset on every call. Casting only happens when allowed and
        /// intent is longer than .2.
        /// </summary>
        public void Tick(Vector3 intent, float progress, float dt, bool allowed)
        {
            pushing = null;
            blocker = null;
            direction = intent.normalized;

            if (allowed && intent.sqrMagnitude > .04f)
            {
                float nearest = float.PositiveInfinity;

                foreach (float height in new[] { .35f, .85f, 1.45f })
                    foreach (var hit in Physics.SphereCastAll(body.position + Vector3.up * height, .22f,
                        direction, .9f, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                    {
                        var collider = hit.collider;
                        // Skips the agent itself, player-owned colliders and enemy bodies. Across
                        // the three heights the closest hit wins.
                        if (WorldQueries.Self(collider) || WorldQueries.PlayerOwner(collider) || collider.GetComponentInParent<EnemyRigidbody>()) continue;
                        if (hit.distance >= nearest) continue;
                        nearest = hit.distance;
                        blocker = collider;
                        contact = hit.point;
                    }
            }

            if (blocker && blocker.attachedRigidbody && !blocker.attachedRigidbody.isKinematic) pushing = blocker.attachedRigidbody;
            // Uses the rigidbody's id so that colliders of one body count as the same obstacle. 0
            // means nothing is blocking.
            int obstacle = blocker ? (pushing ? pushing.GetInstanceID() : blocker.GetInstanceID()) : 0;

            var action = clock.Tick(obstacle, allowed && blocker, progress, dt);
            if (action == ObstructionAction.Warn) Warning?.Invoke(contact);
            if (action != ObstructionAction.Break) return;

            bool broke = false;
            OwnNoiseUntil = Time.time + 1f;

            // Truck doors, carts and items are never broken. Reroute still fires after every
            // Break.
            if (blocker && !blocker.GetComponentInParent<TruckDoor>() && !blocker.GetComponentInParent<PhysGrabCart>() && !blocker.GetComponentInParent<ItemAttributes>())
            {
                var hinge = blocker.GetComponentInParent<PhysGrabHinge>();
                var breakable = blocker.GetComponentInParent<PhysGrabObjectImpactDetector>();

                if (hinge)
                {
                    hinge.DestroyHinge();
                    broke = true;
                }
                else if (breakable && !breakable.destroyDisable && !Fields.Get<bool>(breakable, "isIndestructible"))
                {
                    breakable.BreakHeavy(contact, true, 0);
                    breakable.DestroyObject(true, false);
                    broke = true;
                }
            }

            if (broke)
            {
                OwnNoiseUntil = Time.time + 1f;
                Plugin.Instance.CombatLog("FLINCH_OBSTRUCTION: native break applied");
            }

            Reroute?.Invoke();
        }

        /// <summary>
        /// Force = mass × PushAcceleration with the fixed step, capped at 120. Carts are left to
        /// the cart assist.
        /// </summary>
        public void Push()
        {
            if (!pushing || pushing.isKinematic) return;
            if (pushing.GetComponentInParent<PhysGrabCart>()) return;
            float acceleration = NativeBehaviour.PushAcceleration(false, Vector3.Dot(pushing.linearVelocity, direction), pushing.mass, Time.fixedDeltaTime);
            pushing.AddForce(direction * Mathf.Min(120f, pushing.mass * acceleration), ForceMode.Force);
        }
    }
}
