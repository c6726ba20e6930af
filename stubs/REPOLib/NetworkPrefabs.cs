// Stand-in for REPOLib's network prefabs (REPOLib.Modules): a plain replacement so the plugin runs here.
// Registered prefabs live in Photon's prefab pool under their id, so Photon instantiates them by name.
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules;

public static class NetworkPrefabs
{
    public static void RegisterNetworkPrefab(string prefabId, GameObject prefab) => PhotonNetwork.PrefabPool[prefabId] = prefab;

    // Null when nothing is registered under that id.
    public static PrefabRef GetNetworkPrefabRef(string prefabId) =>
        PhotonNetwork.PrefabPool.TryGetValue(prefabId, out GameObject prefab) ? new PrefabRef { PrefabName = prefab.name, ResourcePath = prefabId, Prefab = prefab } : null;

    public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
        PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, rotation, group, data);
}
