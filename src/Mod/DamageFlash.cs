/*
 * Tints an enemy's renderers red for about .4s whenever its health reports hurt or death start,
 * following the health's hurtCurve when present and a linear fade otherwise. One Harmony patch
 * brackets each damaging enemy hit with BeginIncomingHit and EndIncomingHit on the FlinchActor.
 * Another skips the stunned state's Set while the actor suppresses damage stun.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Flinch.Mod
{
    public sealed class DamageFlash : MonoBehaviour
    {
        private Renderer[] renderers;
        private Color[] colors;
        private MaterialPropertyBlock[] blocks;
        private bool[] overlay;
        private AnimationCurve curve;
        private float phase=1;
        private bool active;

        /// <summary>
        /// Materials with overlay properties get the overlay color and amount; all others have
        /// their _Color lerped toward red from the cached base color, with white used when there is
        /// none.
        /// </summary>
        public void Initialize(Transform visual,EnemyHealth health)
        {
            renderers=visual.GetComponentsInChildren<Renderer>(true);
            colors=new Color[renderers.Length];blocks=new MaterialPropertyBlock[renderers.Length];overlay=new bool[renderers.Length];
            curve=Fields.Get<AnimationCurve>(health,"hurtCurve");
            for(int i=0;i<renderers.Length;i++)
            {
                var material=renderers[i].sharedMaterial;
                colors[i]=material&&material.HasProperty("_Color")?material.GetColor("_Color"):Color.white;
                blocks[i]=new MaterialPropertyBlock();renderers[i].GetPropertyBlock(blocks[i]);
                overlay[i]=material&&material.HasProperty("_ColorOverlayAmount")&&material.HasProperty("_ColorOverlay");
            }
            health.onHurt.AddListener(Pulse);health.onDeathStart.AddListener(Pulse);
        }
        private void Pulse()
        {
            phase=0;active=true;
            Plugin.Instance.CombatLog("FLINCH_HURT_FLASH: renderers="+renderers.Length+", nativeCurve="+(curve!=null));
        }
        private void Update()
        {
            if(!active||renderers==null)return;
            phase=Mathf.Min(1,phase+2.5f*Time.deltaTime);
            // Phase advances 2.5 per second, so the flash lasts .4s. The final frame writes 0,
            // which clears the tint before active turns off.
            float amount=phase>=1?0:curve!=null?Mathf.Clamp01(curve.Evaluate(phase)):1-phase;
            for(int i=0;i<renderers.Length;i++)
            {
                if(!renderers[i])continue;
                if(overlay[i]){blocks[i].SetColor("_ColorOverlay",Color.red);blocks[i].SetFloat("_ColorOverlayAmount",amount);}
                else blocks[i].SetColor("_Color",Color.Lerp(colors[i],Color.red,amount));
                renderers[i].SetPropertyBlock(blocks[i]);
            }
            if(phase>=1)active=false;
        }
    }

    [HarmonyPatch(typeof(HurtCollider),"EnemyHurt")]
    static class DamagingHitContext
    {
        /// <summary>
        /// __state is kept only for positive enemy damage that is not a death pit, so
        /// EndIncomingHit pairs with exactly those BeginIncomingHit calls.
        /// </summary>
        static void Prefix(HurtCollider __instance,Enemy _enemy,bool __runOriginal,out FlinchActor __state)
        {
            __state=__runOriginal&&_enemy?_enemy.GetComponent<FlinchActor>():null;
            if(__state&&__instance.enemyDamage>0&&!__instance.deathPit)__state.BeginIncomingHit(Fields.Get<PlayerAvatar>(__instance,"playerCausingHurt"));
            else __state=null;
        }
        /// <summary>
        /// Harmony runs the finalizer even when the original throws, and returning __exception
        /// rethrows it unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception,FlinchActor __state){if(__state)__state.EndIncomingHit();return __exception;}
    }

    [HarmonyPatch(typeof(EnemyStateStunned),"Set")]
    static class DamageKnockdown
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Set, so the stun never starts.
        /// </summary>
        static bool Prefix(EnemyStateStunned __instance)
        {
            var actor=__instance.GetComponent<FlinchActor>();
            return !actor||!actor.SuppressDamageStun;
        }
    }
}
