/*
 * Hooks enemy damage for enemies that carry a FlinchActor. The prefix saves current health into
 * Harmony's per-call state, and the postfix compares it afterward, so the actor is told only about
 * hits that actually cost health.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Flinch.Mod
{
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class DamageReception
    {
        internal struct DamageState { public FlinchActor Actor; public int Before; }

        [HarmonyPrefix]
        private static void Prefix(EnemyHealth __instance, bool __runOriginal, out DamageState __state)
        {
            __state = default;
            FlinchActor actor = __instance.GetComponent<FlinchActor>();
            if (!actor) return;
            __state = new DamageState { Actor = actor, Before = Fields.Get<int>(__instance, "healthCurrent") };
            // Resistance is applied only when Hurt itself will run.
            if (__runOriginal) actor.ApplyDamageResistance();
        }

        [HarmonyPostfix]
        private static void Postfix(EnemyHealth __instance, DamageState __state)
        {
            // A default state has no actor, so enemies without one skip this; blocked or
            // zero-damage hits leave health unchanged and are not reported.
            if (__state.Actor && Fields.Get<int>(__instance, "healthCurrent") < __state.Before)
                __state.Actor.DamageReceived();
        }
    }
}
