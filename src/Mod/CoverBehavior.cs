/*
 * Poses an enemy to crouch and kick at players hiding low under cover, and decides whether such a
 * player can be seen, reached and approached. CoverReach's static queries test players, ceilings,
 * kick lines and NavMesh stances, and its instance forwards pose and hit calls to a CoverKickPose.
 * Each frame CoverKickPose layers pelvis, spine, head, arm and leg IK on top of the animated rig.
 * It also writes LowCoverWeight and UnplantedFoot into the shared FlinchMotion. CoverLegClearance
 * reads that LowCoverWeight, so it sees the current frame's value only when it is called after
 * Apply, and it backs the legs off toward the last pose that did not overlap geometry.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Photon.Realtime;
using Photon.Pun;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using Flinch.Core;
namespace Flinch.Mod
{
    public sealed class CoverKickPose
    {
        private readonly FlinchMotion motion; private readonly Transform body;
        /// <summary>
        /// The eye's viewing frame relative to the head bone, taken from the rig's pose at
        /// construction, so the head can be turned until the eye rather than the head's own forward
        /// axis faces the target.
        /// </summary>
        private readonly Quaternion opticalFrame;
        /// <summary>
        /// Foot rotations relative to the body at construction: index 0 is the right foot and 1 the
        /// left, matching side 0 and side 1 in Apply.
        /// </summary>
        private readonly Quaternion[] neutralFoot = new Quaternion[2];
        /// <summary>
        /// weight eases toward 1 in a cover state and toward 0 otherwise; weightVelocity is the
        /// SmoothDamp state that carries between frames.
        /// </summary>
        private float weight, weightVelocity;
        /// <summary>
        /// restFoot is captured on the first kicking frame, which wasKicking detects, and stays
        /// fixed as the return point for the whole kick.
        /// </summary>
        private Vector3 restFoot; private bool wasKicking;
        private readonly LowStrikeVolume strike = new LowStrikeVolume();
        /// <summary>
        /// Cleared at the start of each Apply and set only at the end of a kicking frame, so it is
        /// false whenever the weight is near zero or no kick runs.
        /// </summary>
        public bool ClearContact { get; private set; }
        /// <summary>
        /// Requires the map to contain eye.L, head, foot.R and foot.L; when no axis is recorded for
        /// eye.L, the bone's local forward is used as the viewing direction.
        /// </summary>
        public CoverKickPose(FlinchMotion motion,Transform body){this.motion=motion;this.body=body;var eyeAxis=RuntimeAssets.EyeAxes.TryGetValue("eye.L",out var a)?a:Vector3.forward;var visual=motion.Map["eye.L"].TransformDirection(eyeAxis);opticalFrame=Quaternion.Inverse(motion.Map["head"].rotation)*Quaternion.LookRotation(visual,body.up);neutralFoot[0]=Quaternion.Inverse(body.rotation)*motion.Map["foot.R"].rotation;neutralFoot[1]=Quaternion.Inverse(body.rotation)*motion.Map["foot.L"].rotation;}
        /// <summary>
        /// Smoothstep that is 0 up to a and 1 from b on; for example Ease(.28,.52,.4) gives
        /// InverseLerp .5 and therefore .5.
        /// </summary>
        private static float Ease(float a,float b,float t)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(a,b,t));
        /// <summary>
        /// Any nonzero side becomes 1, which kicks with the left leg and sets lat to -1. Phase is
        /// scaled by 1.6, so an input of .5 becomes .8. Only UnderAttack kicks, while InspectUnder
        /// and LookUnder only crouch. The kicking foot is reported as unplanted until scaled phase
        /// 1.45, when the return begins, and this is left alone in the Attack state.
        /// </summary>
        public void Apply(State state,float phase,Vector3 target,float dt,int side=1){side=side==0?0:1;phase*=1.6f;bool cover=state==State.UnderAttack||state==State.InspectUnder||state==State.LookUnder,kick=state==State.UnderAttack;weight=Mathf.SmoothDamp(weight,cover?1:0,ref weightVelocity,0.18f,6,dt);string kickSide=side==1?"L":"R";float lat=side==1?-1:1;if(state!=State.Attack)motion.UnplantedFoot=kick&&phase<1.45f?kickSide:null;
            // The pose is skipped below a weight of .005. An opening counts as low when the
            // ceiling found toward the target is under .66m. e is weight squared, so the torso
            // offsets lag the weight. k is the kick extension: at input phase .5 (scaled .8) both
            // ease terms give 1, so k is 1.
            ClearContact=false;if(weight<0.005f){motion.LowCoverWeight=0;return;}bool lowOpening=CoverReach.OpeningHeight(body.position,target)<0.66f;motion.LowCoverWeight=lowOpening?weight:0;float e=weight*weight,k=kick?Ease(.28f,.52f,phase)*(1-Ease(.92f,1.38f,phase)):0;
            var pelvis=motion.Map["pelvis"];var spine=motion.Map["spine_01"];var chest=motion.Map["chest"];var head=motion.Map["head"];
            // A low opening drops the pelvis a fixed .58m; otherwise the drop goes from .24m to
            // .08m as k rises, moving forward .48k and sideways away from the kicking leg.
            pelvis.position+=body.TransformDirection(new Vector3(-lat*.13f*k,lowOpening?-.58f:-Mathf.Lerp(.24f,.08f,k),lowOpening?0:.48f*k))*e;
            // The spine pitches forward 60° at rest and 25° at full kick, and the chest goes from
            // 5° to -14°, all scaled by e.
            spine.rotation=Quaternion.AngleAxis(Mathf.Lerp(60,25,k)*e,body.right)*spine.rotation;
            chest.rotation=Quaternion.AngleAxis((5-k*19)*e,body.right)*chest.rotation;motion.Map["neck"].rotation=Quaternion.AngleAxis(-20*e,body.right)*motion.Map["neck"].rotation;
            // hy blends from a nominal .9m toward the real local head height as k rises. The
            // allowed forward head offset grows with hy between 1.25 and 1.55 and with k.
            var localHead=body.InverseTransformPoint(head.position);float hy=Mathf.Lerp(.9f,localHead.y,k);float requiredPelvis=.3f+.5f*Ease(1.25f,1.55f,hy)+.25f*k;
            // The vertical term pulls the head toward .9m (clamped to -.15..+.1) and fades out
            // during the kick. The forward term is never positive, so it only pulls the pelvis
            // back when the head is further forward than requiredPelvis.
            pelvis.position+=body.TransformDirection(new Vector3(0,Mathf.Clamp(.9f-localHead.y,-.15f,.1f)*(1-k),Mathf.Min(0,requiredPelvis-localHead.z)))*e;
            // Floors applied after all offsets: the pelvis stays at least .52m (low opening) or
            // .6m high and no more than .4m behind the body origin.
            var localPelvis=body.InverseTransformPoint(pelvis.position);localPelvis.y=Mathf.Max(lowOpening?.52f:.6f,localPelvis.y);localPelvis.z=Mathf.Max(-.4f,localPelvis.z);pelvis.position=body.TransformPoint(localPelvis);
            chest.rotation=Quaternion.AngleAxis(lat*22*k*weight,body.up)*chest.rotation;
            // Skipped when the target is within .1m of the head, where LookRotation would be
            // ill-defined.
            var gaze=target-head.position;if(gaze.sqrMagnitude>.01f)head.rotation=Quaternion.Slerp(head.rotation,Quaternion.LookRotation(gaze,body.up)*Quaternion.Inverse(opticalFrame),weight);
            // Each hand is solved to a point beside the body that rises and pulls back as k grows,
            // with reach min(1, weight*2.5) reaching full IK at weight .4. The hand turns until
            // its middle fingertip points along body forward. The result is then filtered against
            // the previous frame with s = 1-exp(-dt/.055), about .26 at dt 1/60.
            for(int arm=0;arm<2;arm++){string armSide=arm==0?"L":"R";float latArm=armSide=="L"?-1:1;Transform upper=motion.Map["upper_arm."+armSide],fore=motion.Map["forearm."+armSide],hand=motion.Map["hand."+armSide];float coverHeight=lowOpening?.55f:.44f;var coverHand=body.TransformPoint(new Vector3(latArm*.42f,Mathf.Lerp(coverHeight,lowOpening?.7f:1.12f,k),Mathf.Lerp(.12f,-.12f,k)));var upperRotation=upper.rotation;var foreRotation=fore.rotation;var handRotation=hand.rotation;WallSafety.Solve(upper,fore,hand,coverHand,upper.position+body.TransformDirection(new Vector3(latArm*.6f,.15f,-.25f)));var ikUpper=upper.rotation;var ikFore=fore.rotation;float reach=Mathf.Min(1,weight*2.5f);upper.rotation=Quaternion.Slerp(upperRotation,ikUpper,reach);fore.rotation=Quaternion.Slerp(foreRotation,ikFore,reach);var tip=motion.Map["finger_2.03."+armSide];var fingerDirection=tip.position-hand.position;if(fingerDirection.sqrMagnitude>.001f)hand.rotation=Quaternion.Slerp(handRotation,Quaternion.FromToRotation(fingerDirection,body.forward)*hand.rotation,reach);float s=1-Mathf.Exp(-dt/.055f);upper.localRotation=Quaternion.Slerp(motion.PreviousRotation(upper),upper.localRotation,s);fore.localRotation=Quaternion.Slerp(motion.PreviousRotation(fore),fore.localRotation,s);hand.localRotation=Quaternion.Slerp(motion.PreviousRotation(hand),hand.localRotation,s);}
            // On the first kicking frame restFoot is taken from the previous frame's foot
            // position, before this frame's IK can move it.
            if(!kick){wasKicking=kick;return;}var thigh=motion.Map["thigh."+kickSide];var shin=motion.Map["shin."+kickSide];var boot=motion.Map["foot."+kickSide];if(!wasKicking)restFoot=motion.PreviousPosition(boot);
            if(lowOpening)restFoot.y=Mathf.Max(restFoot.y,body.position.y+.23f);
            // The foot moves from rest to a chamber point over scaled phase 0..0.28, then toward
            // the strike point by k, then back to rest between 1.45 and 1.85. The strike point is
            // clamped to 1.05–1.55m ahead, ±.32m to the side and at least .19m up; a low opening
            // fixes it at lat*.1 to the side and .205m high.
            var coverFoot=body.TransformPoint(new Vector3(lat*.25f,lowOpening?.23f:.36f,-.06f));var local=body.InverseTransformPoint(target);float clampedLat=lowOpening?lat*.1f:Mathf.Clamp(local.x,-.32f,.32f);var strikePoint=body.TransformPoint(new Vector3(clampedLat,Mathf.Max(.19f,local.y),Mathf.Clamp(local.z,1.05f,1.55f)));if(lowOpening)strikePoint.y=body.position.y+.205f;var desired=Vector3.Lerp(Vector3.Lerp(restFoot,coverFoot,Ease(0,.28f,phase)),strikePoint,k);desired=Vector3.Lerp(desired,restFoot,Ease(1.45f,1.85f,phase));
            var thighRotation=thigh.rotation;var shinRotation=shin.rotation;var footRotation=boot.rotation;
            // The second point sent to the solver lies below and behind the thigh for a low
            // opening and ahead of it otherwise.
            WallSafety.Solve(thigh,shin,boot,desired,thigh.position+body.TransformDirection(new Vector3(lat*.55f,lowOpening?-.35f:.1f,lowOpening?-.65f:.6f)));var ikThigh=thigh.rotation;var ikShin=shin.rotation;
            thigh.rotation=Quaternion.Slerp(thighRotation,ikThigh,weight);shin.rotation=Quaternion.Slerp(shinRotation,ikShin,weight);
            // The boot turns back to its construction-time orientation relative to the body. c2
            // filters the leg with a .045s time constant, a little faster than the arms.
            boot.rotation=Quaternion.Slerp(footRotation,body.rotation*neutralFoot[side],weight);float c2=1-Mathf.Exp(-dt/.045f);
            thigh.localRotation=Quaternion.Slerp(motion.PreviousRotation(thigh),thigh.localRotation,c2);
            shin.localRotation=Quaternion.Slerp(motion.PreviousRotation(shin),shin.localRotation,c2);
            boot.localRotation=Quaternion.Slerp(motion.PreviousRotation(boot),boot.localRotation,c2);
            // Set true only when the thigh–shin tube (radius .07) and the shin–foot tube (radius
            // .065) are both unobstructed.
            ClearContact=KickOcclusion.ClearTube(thigh.position,shin.position,.07f)&&KickOcclusion.ClearTube(shin.position,boot.position,.065f);
            wasKicking=kick;
        }
        /// <summary>
        /// A hit is allowed only if the last Apply was a kicking frame with a weight of at least
        /// .7.
        /// </summary>
        public bool TryHit(Collider target,float phase,int sequence)=>strike.TryHit(body,target,phase,sequence,wasKicking&&weight>=.7f);
    }
    public sealed class CoverLegClearance
    {
        private readonly FlinchMotion motion;private readonly Transform pelvis;private readonly Transform[] joints;
        /// <summary>
        /// safe holds the last accepted local joint rotations and safePelvis the pelvis in parent
        /// space; cached says whether they were seeded for the current low-cover stretch.
        /// </summary>
        private readonly Quaternion[] safe;private readonly Quaternion[] desired;private Vector3 safePelvis;private bool cached;
        public CoverLegClearance(FlinchMotion motion){this.motion=motion;pelvis=motion.Map["pelvis"];joints=new[]{"thigh.L","shin.L","foot.L","thigh.R","shin.R","foot.R"}.Select(n=>motion.Map[n]).ToArray();safe=new Quaternion[joints.Length];desired=new Quaternion[joints.Length];}
        /// <summary>
        /// A segment counts as clear when the capsule overlap, which ignores triggers, finds
        /// nothing except the enemy's own colliders and player-owned ones.
        /// </summary>
        private bool ClearSegment(Vector3 a,Vector3 b,float r)=>!Physics.OverlapCapsule(a,b,r,WorldQueries.Mask,QueryTriggerInteraction.Ignore).Any(c=>!WorldQueries.Self(c)&&!WorldQueries.PlayerOwner(c));
        private bool Clear()=>ClearSegment(joints[0].position,joints[1].position,.08f)&&ClearSegment(joints[1].position,joints[2].position,.07f)&&ClearSegment(joints[3].position,joints[4].position,.08f)&&ClearSegment(joints[4].position,joints[5].position,.07f);
        public void Apply(float dt)
        {
            // Leaving low cover drops the cache, so the next entry reseeds from the previous frame
            // instead of an old pose.
            if(motion.LowCoverWeight<.005f){cached=false;return;}
            var bodyPelvis=pelvis.localPosition;
            for(int i=0;i<joints.Length;i++)desired[i]=joints[i].localRotation;
            // The previous frame's pelvis is converted into the parent's space so it can be
            // compared and blended with localPosition.
            if(!cached){safePelvis=pelvis.parent.InverseTransformPoint(motion.PreviousPosition(pelvis));for(int i=0;i<joints.Length;i++)safe[i]=motion.PreviousRotation(joints[i]);cached=true;}
            // Joints may rotate at most 1500°/s away from the safe pose, and never less than 2°
            // per frame. At dt .02, allowed is 30°, so a joint needing 60° cuts requested to .5.
            float requested=1,allowed=Mathf.Max(2,dt*1500);
            for(int i=0;i<joints.Length;i++){float need=Quaternion.Angle(safe[i],desired[i]);if(need>allowed)requested=Mathf.Min(requested,allowed/need);}
            bool ok=false;
            for(int step=0;step<12;step++)
            {
                // The blend shrinks by .68 each try (1, .68, .46, …), and the twelfth try is
                // forced to 0, which is exactly the safe pose.
                float blend=step==11?0:requested*Mathf.Pow(.68f,step);
                pelvis.localPosition=Vector3.Lerp(safePelvis,bodyPelvis,blend);
                for(int i=0;i<joints.Length;i++)joints[i].localRotation=Quaternion.Slerp(safe[i],desired[i],blend);
                if(Clear()){ok=true;break;}
            }
            // A clear blend becomes the new safe pose. If no try was clear, the safe pose is
            // restored even though it was not clear either.
            if(ok){safePelvis=pelvis.localPosition;for(int i=0;i<joints.Length;i++)safe[i]=joints[i].localRotation;}
            else{pelvis.localPosition=safePelvis;for(int i=0;i<joints.Length;i++)joints[i].localRotation=safe[i];}
        }
    }
    public sealed class CoverReach
    {
        private readonly Transform body;
        private readonly CoverKickPose pose;
        public bool ClearContact=>pose.ClearContact;
        public CoverReach(FlinchMotion motion,Transform body) { this.body=body; pose=new CoverKickPose(motion,body); }
        public static Vector3 Point(PlayerAvatar p){
            var tumble=Fields.Get<PlayerTumble>(p,"tumble");
            // A tumbling player is located by the physics object's center; anyone else by a point
            // .22m above the transform.
            return tumble && Fields.Get<bool>(tumble,"isTumbling") ? Fields.Get<PhysGrabObject>(tumble,"physGrabObject").centerPoint : p.transform.position+Vector3.up*.22f;
        }
        public static bool Hidden(PlayerAvatar player)
        {
            // Only a living player who is crawling or crouching can count as hidden.
            if(!WorldQueries.Living(player)||(!Fields.Get<bool>(player,"isCrawling")&&!Fields.Get<bool>(player,"isCrouching")))return false;
            var p=Point(player);
            // Hidden needs some collider within 1.1m overhead that is not the enemy, not under the
            // player's transform, and not part of any tumble object.
            return Physics.RaycastAll(p,Vector3.up,1.1f,WorldQueries.Mask,QueryTriggerInteraction.Ignore).Any(hit=>!WorldQueries.Self(hit.collider)&&!hit.collider.transform.IsChildOf(player.transform)&&!hit.collider.GetComponentInParent<PlayerTumble>());
        }
        public static bool Detect(Transform body,PlayerAvatar player,out Vector3 point)
        {
            point=default;if(!WorldQueries.Living(player)||(!Fields.Get<bool>(player,"isCrawling")&&!Fields.Get<bool>(player,"isCrouching")))return false;
            // The player must be within .85m vertically and 3m horizontally, and no more than .25m
            // behind the body.
            point=Point(player);var local=body.InverseTransformPoint(point);if(Mathf.Abs(local.y)>.85f||new Vector2(local.x,local.z).magnitude>3f||local.z<-.25f)return false;
            // Nine lines of sight from a 3×3 grid of points .3m ahead (heights .14–.36, offsets
            // ±.28); one clear line is enough.
            foreach(float originHeight in new[]{.14f,.24f,.36f})
            foreach(float xOffset in new[]{-.28f,0,.28f})
            if(WorldQueries.ClearTube(body.TransformPoint(new Vector3(xOffset,originHeight,.3f)),point,.045f))return true;
            return false;
        }
        public static bool KickClear(Vector3 position,Quaternion facing,Vector3 target,int side)
        {
            // Side 1 starts on the left (-.25). The line ends just short of the target, at 40% of
            // that side offset.
            float lat=side==1?-.25f:.25f;var origin=position+facing*new Vector3(lat,.2f,.16f);var destination=target+facing*new Vector3(lat*.4f,0,-.06f);
            return KickOcclusion.ClearTube(origin,destination,.075f);
        }
        public static int PreferredFoot(Transform body,Vector3 target,int failure)
        {
            // An even failure count tries side 1 first and an odd count tries side 0 first, so
            // repeated failures alternate legs. Returns -1 when neither line is clear.
            int first=failure%2==0?1:0;if(KickClear(body.position,body.rotation,target,first))return first;
            return KickClear(body.position,body.rotation,target,1-first)?1-first:-1;
        }
        public static bool CanReach(Transform body,PlayerAvatar player,out Vector3 point)
        {
            if(!Detect(body,player,out point))return false;
            var local=body.InverseTransformPoint(point);
            // Tighter than Detect: within 1.65m horizontally, more than .25m ahead, under .85m to
            // the side, and inside the strike volume's reach of the player's collider.
            return new Vector2(local.x,local.z).magnitude<=1.65f&&local.z>.25f&&Mathf.Abs(local.x)<.85f&&LowStrikeVolume.CanHit(body,PlayerBody.Collider(player));
        }
        public static bool AtEntry(Vector3 from,Vector3 stance,Vector3 target)=>
            Vector3.ProjectOnPlane(from-stance,Vector3.up).magnitude<=.28f&&Vector3.ProjectOnPlane(from-target,Vector3.up).magnitude<=1.65f;
        /// <summary>
        /// Samples at 65%, 85% and 100% of the way toward the target, .08m above the body, and
        /// casts 1.2m up. Only downward-facing hits (normal y &lt; -.5) count. Returns 2 when no
        /// ceiling is found; a ceiling underside .6m above the body gives .6, which Apply treats as
        /// low.
        /// </summary>
        public static float OpeningHeight(Vector3 body,Vector3 target)
        {
            float height=2;
            foreach(float amount in new[]{.65f,.85f,1})
            {
                var point=Vector3.Lerp(body,target,amount);point.y=body.y+.08f;
                foreach(var hit in Physics.RaycastAll(point,Vector3.up,1.2f,WorldQueries.Mask,QueryTriggerInteraction.Ignore))
                    if(!WorldQueries.Self(hit.collider)&&!WorldQueries.PlayerOwner(hit.collider)&&hit.normal.y<-.5f)height=Mathf.Min(height,hit.point.y-body.y);
            }
            return height;
        }
        public static bool ApproachUsable(Vector3 from,Vector3 stance,Vector3 target,bool inspection)
        {
            var facing=Vector3.ProjectOnPlane(target-stance,Vector3.up);
            // Inspection stances may stand 4.5m from the target, attack stances only 1.65m; a
            // stance on top of the target (under .1m) is rejected because it has no facing.
            if(facing.magnitude>(inspection?4.5f:1.65f)||facing.sqrMagnitude<.01f||!WallSafety.ClearPose(stance+Vector3.up*.02f,Quaternion.LookRotation(facing),0))return false;
            if(!inspection&&!LowStrikeVolume.ClearApproach(stance,Quaternion.LookRotation(facing),target))return false;
            if(!NavMesh.SamplePosition(from,out var start,.8f,NavMesh.AllAreas))return false;
            var path=new NavMeshPath();return NavMesh.CalculatePath(start.position,stance,NavMesh.AllAreas,path)&&path.status==NavMeshPathStatus.PathComplete;
        }
        public static bool TryInspectionEntry(Vector3 from,Vector3 target,Vector3 rememberedEntry,out Vector3 result)
        {
            result=default;
            if(!NavMesh.SamplePosition(from,out var start,.8f,NavMesh.AllAreas))return false;
            // The remembered entry is tried first with a .6m search, then the target itself with
            // 4m. The first anchor that passes is returned, with no scoring.
            foreach(var source in new[]{(rememberedEntry,.6f),(target,4f)})
            {
                if(!NavMesh.SamplePosition(source.Item1,out var anchor,source.Item2,NavMesh.AllAreas)||Mathf.Abs(anchor.position.y-from.y)>.5f)continue;
                var facing=Vector3.ProjectOnPlane(target-anchor.position,Vector3.up);
                if(facing.magnitude>4.5f||facing.sqrMagnitude<.01f||!WallSafety.ClearPose(anchor.position+Vector3.up*.02f,Quaternion.LookRotation(facing),0))continue;
                var path=new NavMeshPath();
                if(!NavMesh.CalculatePath(start.position,anchor.position,NavMesh.AllAreas,path)||path.status!=NavMeshPathStatus.PathComplete)continue;
                result=anchor.position;return true;
            }
            return false;
        }
        public static bool TryApproach(Vector3 from,Vector3 target,int failure,out Vector3 result)=>TryApproach(from,target,failure,null,out result);
        public static bool TryApproach(Vector3 from,Vector3 target,int failure,Vector3? previous,out Vector3 result)
        {
            // away points from the target toward the caller on the horizontal plane. When the
            // caller is straight above the target it is zero, so Vector3.back is used.
            result=default;float best=float.PositiveInfinity;var away=Vector3.ProjectOnPlane(from-target,Vector3.up).normalized;if(away.sqrMagnitude<.1f)away=Vector3.back;
            if(!NavMesh.SamplePosition(from,out var start,.8f,NavMesh.AllAreas))return false;
            // Three radii by eight angles make 24 candidates. A nonzero failure count turns the
            // whole ring by 25°, alternating sign with parity.
            foreach(float radius in new[]{1.05f,1.25f,1.5f})foreach(float angle in new[]{0,-30,30,-60,60,-90,90,180})
            {
                var candidate=target+Quaternion.AngleAxis(angle+(failure==0?0:failure%2==0?25:-25),Vector3.up)*away*radius;candidate.y=from.y;
                if(!NavMesh.SamplePosition(candidate,out var anchor,.3f,NavMesh.AllAreas)||Mathf.Abs(anchor.position.y-from.y)>.45f)continue;
                // With a previous stance, candidates within .42m of it and paths longer than 2.5m
                // are rejected, giving a nearby but different spot.
                if(previous.HasValue&&Vector3.ProjectOnPlane(anchor.position-previous.Value,Vector3.up).magnitude<.42f)continue;
                var facing=Vector3.ProjectOnPlane(target-anchor.position,Vector3.up);
                // Together with the next check, the stance must be about .32–1.5m from the target
                // horizontally.
                if(facing.sqrMagnitude<.1f)continue;
                if(facing.magnitude>1.5f)continue;
                var rotation=Quaternion.LookRotation(facing);
                if(!WallSafety.ClearPose(anchor.position+Vector3.up*.02f,rotation,0)||!LowStrikeVolume.ClearApproach(anchor.position,rotation,target))continue;
                var path=new NavMeshPath();
                if(!NavMesh.CalculatePath(start.position,anchor.position,NavMesh.AllAreas,path)||path.status!=NavMeshPathStatus.PathComplete)continue;
                float length=0;for(int i=1;i<path.corners.Length;i++)length+=Vector3.Distance(path.corners[i-1],path.corners[i]);
                if(previous.HasValue&&length>2.5f)continue;
                // Lower is better. For example, a path of 2m at radius 1.25 and angle 60 scores 2
                // + .4 + .18 = 2.58.
                float score=length+Mathf.Abs(radius-1.05f)*2+Mathf.Abs(angle)*.003f;
                if(score<best){best=score;result=anchor.position;}
            }
            return best<float.PositiveInfinity;
        }
        /// <summary>
        /// Returns the nearest player that Detect accepts, or null when there is none.
        /// </summary>
        public PlayerAvatar Sense()=>SemiFunc.PlayerGetList().Where(p=>Detect(body,p,out _)).OrderBy(p=>(p.transform.position-body.position).sqrMagnitude).FirstOrDefault();
        public void Pose(State state,float phase,Vector3 target,float dt,int side=1)=>pose.Apply(state,phase,target,dt,side);
        public bool TryKickHit(Collider target,float phase,int sequence)=>pose.TryHit(target,phase,sequence);
    }
}
