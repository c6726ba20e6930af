/*
 * Spawns a test handgun in front of the local player when the configured key is pressed. It only
 * acts on the host or in singleplayer, in an active level, with no text input or escape menu open.
 * It picks the best loaded gun item and falls back to a fixed resource path. The spawn spot must
 * be clear, and a tracked pistol blocks new spawns until it is destroyed.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Flinch.Mod;

public static class DebugItems
{
    /// <summary>
    /// Unscaled time before which key presses are ignored, so pausing or slow motion does not
    /// stretch the cooldown.
    /// </summary>
    static float nextSpawn;

    public static void Tick()
    {
        if (!Plugin.TestPistol.Value || !Input.GetKeyDown(Plugin.PistolKey.Value) ||
            Time.unscaledTime < nextSpawn) return;
        if (!Plugin.ActiveLevel() || !SemiFunc.NoTextInputsActive() || MenuPageEsc.instance && MenuPageEsc.instance.gameObject.activeInHierarchy) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { Plugin.Notice("Тестовый пистолет призывает хост"); return; }
        // The cooldown starts before the remaining checks, so even a refused attempt waits 3 s: a
        // press at t=10 allows the next at t=13.
        nextSpawn = Time.unscaledTime + 3f;
        // Unity's null check turns false once the object is destroyed, which lets a new pistol be
        // spawned.
        if (lastPistol) { Plugin.Notice("Тестовый пистолет уже призван — подними его"); return; }
        var local = PlayerAvatar.instance; if (!WorldQueries.Living(local)) return;

        // Includes assets that are loaded but not placed in the scene.
        var all = Resources.FindObjectsOfTypeAll<global::Item>();
        var item = all.Where(i => !i.disabled && i.prefab != null).Where(i =>
        { var s = (i.name + " " + i.itemName + " " + i.prefab?.ResourcePath).ToLowerInvariant();
          return (s.Contains("handgun") || s.Contains("pistol") || s.Contains("revolver")) &&
                 i.prefab.Prefab && i.prefab.Prefab.GetComponent<ItemGun>(); })
            .OrderBy(i => (i.name + " " + i.itemName).ToLowerInvariant().Contains("handgun") ? 0 : 1)
            .FirstOrDefault();
        // The same path feeds Photon instantiation, so in multiplayer it must name a prefab Photon
        // can load.
        string path = item ? item.prefab.ResourcePath : "Items/Item Gun Handgun";
        var pistol = item ? item.prefab.Prefab : Resources.Load<GameObject>(path);
        if (!pistol || !pistol.GetComponent<ItemGun>()) { Plugin.Notice("Штатный пистолет не загружен: предмет не создан"); return; }

        var rot = item ? item.spawnRotationOffset : Quaternion.identity;
        // Flattening the view direction keeps the spot 1.1 ahead and 0.6 up whatever the camera
        // pitch.
        var forward = Vector3.ProjectOnPlane(WorldQueries.Forward(local), Vector3.up).normalized;
        var pos = local.transform.position + forward * 1.1f + Vector3.up * 0.6f;
        // Needs a clear 0.15 tube from the eye and a 0.25 sphere touching only player-owned
        // colliders.
        if (!WorldQueries.ClearTube(WorldQueries.Eye(local), pos, 0.15f, null) ||
            Physics.OverlapSphere(pos, 0.25f, WorldQueries.Mask, QueryTriggerInteraction.Ignore)
                  .Any(c => !WorldQueries.PlayerOwner(c))) { Plugin.Notice("Перед игроком нет места для пистолета"); return; }
        try
        {
            lastPistol = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(path, pos, rot)
                : UnityEngine.Object.Instantiate(pistol, pos, rot);
            Plugin.Notice(lastPistol ? "Тестовый пистолет призван (T)" : "Не удалось призвать пистолет");
        }
        catch (Exception ex) { Plugin.Instance.LoggerMessage("Flinch test pistol: " + ex); Plugin.Notice("Пистолет не создан — ошибка записана в журнал"); }
    }
    static GameObject lastPistol;
}
