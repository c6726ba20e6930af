using HarmonyLib;
using UnityEngine;

namespace Flinch.Mod;

/// <summary>
/// Debug-overlay-only player HP observer: records health before (prefix)
/// and after (postfix) Hurt() when the damage comes from one of our actors
/// and writes FLINCH_PLAYER_DAMAGE to the combat log.
/// </summary>
[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
internal static class CombatDiagnostics
{
    /// <summary>
    /// False when the overlay is off or unset, or the index is negative, so nothing is logged.
    /// </summary>
    private static bool Ours(int index)
    {
        if (index < 0 || Plugin.DebugOverlay == null
            || !Plugin.DebugOverlay.Value) return false;
        foreach (var actor in FlinchActor.Actors)
            if (actor && index == SemiFunc.EnemyGetIndex(
                actor.GetComponent<Enemy>()))
                return true;
        return false;
    }

    /// <summary>
    /// A null state tells Postfix to skip logging.
    /// </summary>
    private static void Prefix(PlayerHealth __instance, int enemyIndex, out int? __state)
        => __state = Ours(enemyIndex)
            ? Fields.Get<int>(__instance, "health") : null;

    private static void Postfix(PlayerHealth __instance, int damage,
        int enemyIndex, int? __state)
    {
        if (!__state.HasValue) return;
        var after = Fields.Get<int>(__instance, "health");
        Plugin.Instance.CombatLog($"FLINCH_PLAYER_DAMAGE: requested={damage}, hp={__state} -> {after}");
    }
}
