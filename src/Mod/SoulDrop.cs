/*
 * Spawns the game's big enemy valuable as a reward whose price is forced to value, only on the
 * master client or in singleplayer. In multiplayer the instance is tagged with a marker and the
 * owner's view ID. A spawn for the same owner is skipped and reported as success, so repeated
 * calls yield one reward. False means no prefab, a failed spawn, or no ValuableObject to price.
 */
using Photon.Pun;
using UnityEngine;
namespace Flinch.Mod;

public static class SoulDrop
{
    public static bool Spawn(Vector3 position, int value, int ownerView)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !AssetManager.instance || !AssetManager.instance.enemyValuableBig) return false;
        if (SemiFunc.IsMultiplayer())
            foreach (var existing in Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None))
            {
                var view = existing.GetComponent<PhotonView>();
                var data = view ? view.InstantiationData as object[] : null;
                // An existing reward for this owner counts as success, so callers need not retry.
                if (data is { Length: 2 } && data[0] as string == "FlinchSoul" && data[1] is int owner && owner == ownerView) return true;
            }
        var prefab = AssetManager.instance.enemyValuableBig;
        var spawned = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, position, Quaternion.identity, 0, new object[] { "FlinchSoul", ownerView })
            : Object.Instantiate(prefab, position, Quaternion.identity);
        if (!spawned) return false;
        var valuable = spawned.GetComponent<ValuableObject>();
        if (!valuable) { Plugin.Instance.LoggerMessage("Native soul has no ValuableObject; reward could not be priced."); return false; }
        Fields.Set(valuable, "dollarValueOverride", value);
        return true;
    }
}
