/*
 * Turns the monster's swinging hand into damage through the game's own HurtCollider path. The
 * constructor builds an inactive trigger box carrying a HurtCollider whose built-in logic is
 * switched off, binds its private PlayerHurt as a delegate, and forwards player impacts to
 * Contact. Tick runs each frame of an attack: when the sequence number changes it resets per-swing
 * state, it opens and sizes the box over the hand and fingertip of this frame and the last while
 * MeleeWindow is active, and for each local living player it calls PlayerHurt directly once
 * CanContact agrees. CanContact sweeps a capsule between the old and new wrist and fingertip
 * positions and requires clear paths, so the arm cannot hit through geometry.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Core=Flinch.Core;

namespace Flinch.Mod;

// PlayerHurt() is the game's own damage path.
public sealed class NativeMelee
{
    /// <summary>
    /// Also the distance threshold in ClearContact.
    /// </summary>
    private const float ContactRadius=.18f;
    /// <summary>
    /// Variant 0 is the right arm and any other value the left; both arm segments must have a clear
    /// path, 0.075 and 0.065 m wide.
    /// </summary>
    public static bool LimbClear(FlinchMotion motion,int variant)
    {
        string s=variant==0?"R":"L";
        return WorldQueries.ClearTube(motion.Map["upper_arm."+s].position,
                motion.Map["forearm."+s].position,.075f) &&
            WorldQueries.ClearTube(motion.Map["forearm."+s].position,
                motion.Map["hand."+s].position,.065f);
    }
    // The impact is resolved between the old and current wrist/fist-tip states,
    // so a fast body cannot step over the collider between contact checks.
    public static bool CanContact(FlinchMotion motion,int variant,Vector3 previousHand,
        Vector3 previousTip,Collider target)
    {
        if(!target || !target.enabled || !target.gameObject.activeInHierarchy) return false;
        string s=variant==0?"R":"L";
        var hand=motion.Map["hand."+s].position;
        var tip=motion.Map["finger_2.03."+s].position;
        var sweep=new Bounds(hand,Vector3.zero);
        sweep.Encapsulate(tip); sweep.Encapsulate(previousHand); sweep.Encapsulate(previousTip);
        // Expand grows the size by 0.36, which is 0.18 on each side, the same as ContactRadius.
        sweep.Expand(.36f);
        var bounds=target.bounds;
        // The cheap bounds test and the limb check run before any physics overlap queries.
        if (!sweep.Intersects(bounds) || !LimbClear(motion,variant)) return false;
        float distance=Mathf.Max(Vector3.Distance(previousHand,hand),
            Vector3.Distance(previousTip,tip));
        // E.g. a hand that moved 0.3 m gives ceil(3.75) = 4 steps, sampled at t = 1, 0.75, 0.5,
        // 0.25 and 0; the cap of 16 bounds the query count for very fast swings.
        int steps=Mathf.Clamp(Mathf.CeilToInt(distance/.08f),1,16);
        // Walks from the current pose (t = 1) back to the previous one, so the most recent pose is
        // tried first.
        for(int i=steps;i>=0;i--)
        {
            float t=i/(float)steps;
            var wrist=Vector3.Lerp(previousHand,hand,t);
            var finger=Vector3.Lerp(previousTip,tip,t);
            foreach(var candidate in Physics.OverlapCapsule(wrist,finger,ContactRadius,
                1<<target.gameObject.layer,QueryTriggerInteraction.Ignore))
            {
                if (candidate!=target) continue;
                var line=finger-wrist;
                // The sampled wrist must be reachable from the current hand position without
                // passing through geometry.
                if (!WorldQueries.ClearTube(hand,wrist,.055f)) continue;
                // Projects the target's bounds centre onto the wrist-to-finger segment, clamped to
                // its ends; the clamp to at least 0.00001 guards a zero-length segment.
                var contact=wrist+line*Mathf.Clamp01(Vector3.Dot(bounds.center-wrist,line)/
                    Mathf.Max(.00001f,line.sqrMagnitude));
                // Require a measured impact point too; overlap alone is not enough.
                if (ClearContact(target,wrist,contact) ||
                    ClearContact(target,wrist,finger) ||
                    ClearContact(target,wrist,wrist)) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Passes when the collider's closest surface point lies within ContactRadius of the given
    /// point and the path from the wrist to that point is clear.
    /// </summary>
    private static bool ClearContact(Collider target,Vector3 wrist,Vector3 finger)
    {
        var point=target.ClosestPoint(finger);
        return (point-finger).sqrMagnitude<=ContactRadius*ContactRadius &&
            WorldQueries.ClearTube(wrist,point,.045f);
    }
    private readonly GameObject volume;
    private readonly BoxCollider box;
    private readonly HurtCollider hurt;
    private readonly System.Action<PlayerAvatar> hurtPlayer;
    private Vector3 previousHand, previousTip;
    private float previousPhase;
    /// <summary>
    /// Starting at −1 makes the first Tick treat its sequence as new and reset the swing state.
    /// </summary>
    private int sequence=-1;
    public event System.Action<PlayerAvatar> Contact;
    public NativeMelee(Transform body,Enemy host)
    {
        // Layer 2 is Unity's built-in Ignore Raycast layer; the object starts inactive until a
        // strike window opens.
        volume=new GameObject("Flinch native strike"); volume.SetActive(false);
        volume.transform.SetParent(body,false); volume.layer=2;
        box=volume.AddComponent<BoxCollider>(); box.isTrigger=true; box.size=Vector3.one*.4f;
        hurt=volume.AddComponent<HurtCollider>();
        // Turns off the HurtCollider's own player, physics and enemy handling; player damage is
        // applied only through hurtPlayer in Tick.
        hurt.enemyHost=host; hurt.playerLogic=false; hurt.playerKill=false; hurt.physLogic=false; hurt.enemyLogic=false;
        // PlayerHurt is the game's private but damage-complete player path.
        var method=typeof(HurtCollider).GetMethod("PlayerHurt",
            BindingFlags.Instance|BindingFlags.NonPublic);
        hurtPlayer=(System.Action<PlayerAvatar>)method.CreateDelegate(typeof(System.Action<PlayerAvatar>),hurt);
        hurt.playerDamage=35; hurt.playerDamageCooldown=2; hurt.playerHitForce=12;
        hurt.playerTumbleTime=.6f; hurt.playerTumbleForce=10; hurt.playerRayCast=false;
        hurt.hasTimer=false;
        // Fresh UnityEvents give the collider empty impact events; the player listener is attached
        // below.
        hurt.onImpactAny=new UnityEngine.Events.UnityEvent();
        hurt.onImpactPlayer=new UnityEngine.Events.UnityEvent();
        hurt.onImpactPhysObject=new UnityEngine.Events.UnityEvent();
        hurt.onImpactEnemy=new UnityEngine.Events.UnityEvent();
        // Re-enabling this reusable collector would otherwise stop a second hit on
        // the same player; the monster's 2 s player cooldown governs repetition.
        Fields.Set(hurt,"keepHitCooldownsOnDisable",true);
        // The hit player is read from the collider's private onImpactPlayerAvatar field and passed
        // to Contact.
        hurt.onImpactPlayer.AddListener(()=>{
            Plugin.Instance?.CombatLog("FLINCH_STRIKE_CONTACT: native melee contact");
            Contact?.Invoke(Fields.Get<PlayerAvatar>(hurt,"onImpactPlayerAvatar"));
        });
    }
    public void Stop()=>volume.SetActive(false);
    public void Tick(Core.State state,float phase,int nextSequence,
        int variant,FlinchMotion motion,int damage)
    {
        string side=variant==0?"R":"L";
        var hand=motion.Map["hand."+side].position;
        var tip=motion.Map["finger_2.03."+side].position;
        // On a new swing, previous positions are set to the current ones so the first sweep has
        // zero length, and the collider's hits list is cleared so a player struck in an earlier
        // swing can be hit again.
        if (sequence!=nextSequence)
        {
            sequence=nextSequence; previousPhase=0;
            previousHand=hand; previousTip=tip;
            Fields.Get<List<HurtCollider.Hit>>(hurt,"hits").Clear();
        }
        // Whether the strike is live depends on the state and on the phase step from previousPhase
        // to phase.
        bool strike=Core.MeleeWindow.Active(state,previousPhase,phase);
        if (strike)
        {
            var min=Vector3.Min(Vector3.Min(hand,tip),Vector3.Min(previousHand,previousTip));
            var max=Vector3.Max(Vector3.Max(hand,tip),Vector3.Max(previousHand,previousTip));
            volume.transform.SetPositionAndRotation((min+max)*.5f,Quaternion.identity);
            // The box covers both frames' hand and tip positions, padded by 0.36 m in each
            // dimension.
            box.size=(max-min)+Vector3.one*.36f;
        }
        if (strike && !volume.activeSelf)
            Plugin.Instance?.CombatLog($"FLINCH_STRIKE_OPEN: hand={side}, damage={damage}");
        // SetActive is called only when the state actually changes.
        if (volume.activeSelf!=strike) volume.SetActive(strike);
        if (strike)
        {
            // The damage value is copied into the collider each frame before PlayerHurt is called.
            hurt.playerDamage=damage;
            bool multiplayer=GameManager.Multiplayer();
            foreach (var player in SemiFunc.PlayerGetList())
            {
                // In multiplayer only players whose PhotonView IsMine is true are checked, so each
                // client damages only its own player; a missing view is skipped.
                if (!WorldQueries.Living(player) || (multiplayer &&
                    Fields.Get<Photon.Pun.PhotonView>(player,"photonView")?.IsMine!=true))
                    continue;
                if (CanContact(motion,variant,previousHand,previousTip,PlayerBody.Collider(player)))
                    hurtPlayer(player);
            }
        }
        // Stored after the checks so the next frame sweeps from this frame's positions.
        previousHand=hand; previousTip=tip; previousPhase=phase;
    }
}
