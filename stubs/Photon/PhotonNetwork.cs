// Stand-in for Photon PUN's PhotonNetwork (Photon.Pun): a plain replacement so the plugin runs here.
// Offline single player: one local player is the master client, every instantiation happens locally.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    static readonly Player localPlayer = new Player(1, "Host");

    // A test may make this client a non-master one.
    public static bool IsMasterClient { get; set; } = true;
    public static Player LocalPlayer => localPlayer;
    public static Player MasterClient => localPlayer;

    // The server clock in milliseconds; offline it is the game's unscaled clock.
    public static int ServerTimestamp => (int)(UnityEngine.Time.unscaledTime * 1000.0);
    public static double Time => (uint)ServerTimestamp / 1000.0;

    // Network prefabs registered by name (REPOLib fills it); names missing here load from Resources.
    public static readonly Dictionary<string, GameObject> PrefabPool = new Dictionary<string, GameObject>();

    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
    {
        GameObject prefab = PrefabPool.TryGetValue(prefabName, out GameObject pooled) ? pooled : Resources.Load<GameObject>(prefabName);
        if (!prefab)
        {
            return null;
        }
        // The copy is made inactive so every view has its id and data before any Awake runs.
        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject instance = Object.Instantiate(prefab, position, rotation);
        prefab.SetActive(wasActive);
        foreach (PhotonView view in instance.GetComponentsInChildren<PhotonView>(true))
        {
            view.ViewID = PhotonView.NextViewID();
            view.InstantiationData = data;
        }
        instance.SetActive(true);
        return instance;
    }

    public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);
}
