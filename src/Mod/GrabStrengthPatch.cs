using HarmonyLib;
using UnityEngine;

namespace Flinch.Mod;

/// <summary>
/// While players grab the monster's physics root and it cannot be lifted right now, the grab
/// displacement is zeroed and the original manipulation is skipped.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
internal static class GrabStrengthPatch
{
    /// <summary>
    /// Returning false skips the original method. It runs normally for other objects, for the
    /// monster's non-root parts, when nobody grabs, or when lifting is allowed.
    /// </summary>
    private static bool Prefix(PhysGrabObject __instance)
    {
        var rigidbody = __instance.GetComponent<EnemyRigidbody>();
        var actor = rigidbody && rigidbody.enemy ?
            rigidbody.enemy.GetComponent<FlinchActor>() : null;
        if (!actor || __instance.transform != actor.PhysicsRoot ||
            __instance.playerGrabbing.Count == 0 || actor.CanLiftNow())
            return true;

        // The game field is set by name, so renaming it breaks this.
        Fields.Set(__instance, "grabDisplacementCurrent", Vector3.zero);
        return false;
    }
}
