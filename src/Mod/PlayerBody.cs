/*
 * Static helpers that decide whether and where the monster can strike a player. Collider picks the
 * player's physical body; TryAttackColliderFrom tests a candidate pose for facing, wall clearance
 * and floor under both the current and a backward-swung plant, then looks for a reachable point on
 * that collider's surface from the striking shoulder, first in a straight line, then at three
 * sampled heights, then along an upward arc. AttackPoint, InReach and CanAttackFrom apply this to
 * the current pose or to either arm, and Aim gives a fallback target.
 */
using UnityEngine;
using Core=Flinch.Core;

namespace Flinch.Mod;

public static class PlayerBody
{
    /// <summary>
    /// A low target is a living player who is crouching or crawling and is not hidden according to
    /// CoverReach.
    /// </summary>
    public static bool OpenLowTarget(PlayerAvatar p) => WorldQueries.Living(p) &&
        (Fields.Get<bool>(p,"isCrouching") || Fields.Get<bool>(p,"isCrawling")) && !CoverReach.Hidden(p);
    public static Vector3 AttackPoint(PlayerAvatar p, FlinchMotion motion)
    {
        var root=motion.Visual.parent;
        // When no valid strike exists, falls back to the collider point nearest the midpoint
        // between the shoulders, or to Aim when the player has no collider.
        if (TryAttackFrom(root.position,root.rotation,motion,p,motion.AttackVariant,out var strike)) return strike;
        Vector3 shoulders=(motion.Map["upper_arm.L"].position+motion.Map["upper_arm.R"].position)*.5f;
        var collider=Collider(p);
        return collider ? ContactPoint(collider,shoulders) : Aim(p);
    }
    /// <summary>
    /// Takes the closest surface point and pulls it 4 cm toward the bounds centre, so the target
    /// lies just inside the body.
    /// </summary>
    private static Vector3 ContactPoint(Collider collider,Vector3 from)=>Vector3.MoveTowards(collider.ClosestPoint(from),collider.bounds.center,.04f);

    public static bool TryFaceAttackFrom(Vector3 position,Quaternion rotation,
        FlinchMotion motion,PlayerAvatar p,int variant,out Vector3 target)
    {
        target=default;
        if (!WorldQueries.Living(p)) return false;
        var collider=Collider(p);
        return collider && TryFaceColliderFrom(position,rotation,motion,collider,variant,out target);
    }
    internal static bool TryFaceColliderFrom(Vector3 position,Quaternion rotation,
        FlinchMotion motion,Collider collider,int variant,out Vector3 target)
    {
        // Turns the pose to face the target on the horizontal plane; if the target is almost
        // straight above or below, the given rotation is kept.
        var towardTarget=Vector3.ProjectOnPlane(collider.bounds.center-position,Vector3.up);
        if (towardTarget.sqrMagnitude>.0001f) rotation=Quaternion.LookRotation(towardTarget);
        return TryAttackColliderFrom(position,rotation,motion,collider,variant,out target);
    }
    public static bool TryAttackFrom(Vector3 position,Quaternion rotation,
        FlinchMotion motion,PlayerAvatar p,int variant,out Vector3 target)
    {
        target=default;
        if (!WorldQueries.Living(p)) return false;
        var collider=Collider(p);
        return collider && TryAttackColliderFrom(position,rotation,motion,collider,variant,out target);
    }
    private static readonly float[] UpperBodySamples={.68f,.84f,.96f};
    private static bool TryAttackColliderFrom(Vector3 position,Quaternion rotation,
        FlinchMotion motion,Collider collider,int variant,out Vector3 target)
    {
        target=default;
        var bounds=collider.bounds;
        var toTarget=Vector3.ProjectOnPlane(bounds.center-position,Vector3.up);
        // A dot product below 0.88 means the target is more than about 28° off the pose's forward
        // direction.
        if (toTarget.sqrMagnitude>.0001f && Vector3.Dot(rotation*Vector3.forward,toTarget.normalized)<.88f) return false;
        if (!WallSafety.ClearStepPose(position,rotation,0f)) return false;
        // The committed swing may cross a step edge; it must not cross empty space.
        if (!GroundSupport.Floor(position,.12f,.24f,out var firstPlant)) return false;
        // The swing is tested as a plant 0.9 m behind the pose.
        var swing=rotation*Vector3.back*.9f;
        // Places the future plant on the first plant's ground plane: on flat ground it keeps the
        // same height, on a slope it follows the slope.
        float land=firstPlant.Position.y-Vector3.Dot(firstPlant.Normal,swing)/firstPlant.Normal.y;
        var futurePlant=position+swing; futurePlant.y=land;
        if (!GroundSupport.Floor(futurePlant,.09f,.09f,out _)) return false;
        var visual=motion.Visual.parent;
        var upperArm=motion.Map[variant==0?"upper_arm.R":"upper_arm.L"];
        // Re-expresses the upper arm's position relative to the visual root at the candidate
        // position and rotation, so a pose can be tested without moving the monster.
        var shoulder=position+rotation*visual.InverseTransformPoint(upperArm.position);
        var strike=ContactPoint(collider,shoulder);
        if (ClearReach(shoulder,strike,collider.transform,false)) { target=strike; return true; }
        // The live collider surface is authoritative at several attainable heights.
        foreach (float height in UpperBodySamples)
        {
            var sample=shoulder;
            // Samples 68%, 84% and 96% of the collider's height, in that order.
            sample.y=Mathf.Lerp(bounds.min.y,bounds.max.y,height);
            var candidate=ContactPoint(collider,sample);
            if (!ClearReach(shoulder,candidate,collider.transform,false)) continue;
            target=candidate; return true;
        }
        // As a last resort, the original contact point is tried along an upward arc.
        if (!ClearReach(shoulder,strike,collider.transform,true)) return false;
        target=strike;
        return true;
    }
    // Probe the arm's path before it may make contact.
    private static bool ClearReach(Vector3 shoulder,Vector3 target,Transform ignore,bool upwardArc)
    {
        var offset=target-shoulder;
        var flat=Vector3.ProjectOnPlane(offset,Vector3.up);
        // The reach envelope is checked on horizontal distance and height difference before any
        // physics probe.
        if (!Core.ReachEnvelope.Allows(flat.magnitude,offset.y)) return false;
        if (!upwardArc) return WorldQueries.ClearTube(shoulder,target,.065f,ignore);
        // The arc is only allowed for targets more than 0.1 m above the shoulder.
        if (offset.y<=.1f) return false;
        // E.g. with 1 m of horizontal offset, the lift point is 0.25 m out from the shoulder and
        // 0.2 m above the target; the two legs together must not exceed 1.95 m.
        var lift=shoulder+flat.normalized*Mathf.Min(.35f,flat.magnitude*.25f);
        lift.y=target.y+.2f;
        return Vector3.Distance(shoulder,lift)+Vector3.Distance(lift,target)<=1.95f &&
            WorldQueries.ClearTube(shoulder,lift,.07f,ignore) &&
            WorldQueries.ClearTube(lift,target,.07f,ignore);
    }
    public static bool CanAttackFrom(Vector3 position,Quaternion rotation,
        FlinchMotion motion,PlayerAvatar p)
    {
        // Either generated arm is a legitimate striking limb for the round trip.
        return TryAttackFrom(position,rotation,motion,p,0,out _) ||
            TryAttackFrom(position,rotation,motion,p,1,out _);
    }
    public static bool InReach(PlayerAvatar p,FlinchMotion motion)
    {
        if (!WorldQueries.Living(p)) return false;
        return CanAttackFrom(motion.Visual.parent.position,motion.Visual.parent.rotation,motion,p);
    }
    public static Collider Collider(PlayerAvatar p)
    {
        // Tumble volume while tumbling, else the CharacterController.
        var tumble=Fields.Get<PlayerTumble>(p,"tumble");
        // While tumbling, the first enabled non-trigger collider under the tumble object is used.
        if (tumble && Fields.Get<bool>(tumble,"isTumbling"))
            foreach (var c in tumble.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger) return c;
        // Local-only fields are safe: this is only reached for p == instance.
        if (p==PlayerAvatar.instance && PlayerController.instance &&
            PlayerController.instance.col && PlayerController.instance.col.enabled)
            return PlayerController.instance.col;
        // No local controller (never joined a level, or not local): ANY enabled,
        // non-trigger Player-layer collider on the avatar is the body.
        foreach (var c in p.GetComponentsInChildren<Collider>())
            if (c.enabled && !c.isTrigger && c.gameObject.layer==LayerMask.NameToLayer("Player")) return c;
        // Returns null when no usable collider exists; callers then fall back to other points.
        return null;
    }
    // A live collider wins, then the eye.
    public static Vector3 Aim(PlayerAvatar p)
    {
        var collider=Collider(p);
        // Without a collider, the aim point is 0.25 m below the player's eye.
        return collider ? collider.bounds.center : WorldQueries.Eye(p)-Vector3.up*.25f;
    }
}
