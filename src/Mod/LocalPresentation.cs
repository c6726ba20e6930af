using BepInEx.Configuration;
using Flinch.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using Random = UnityEngine.Random;


namespace Flinch.Mod;

/// <summary>
/// Client-local presentation: while the local player holds the monster, the item info shows
/// its display name in a warm gradient.
/// </summary>
public sealed class LocalPresentation : MonoBehaviour
{
    private PhysGrabObject localGrab;

    public void Tick(Transform head, Transform body, PhysGrabObject grab, bool alive, float dt)
    {
        localGrab = grab;
    }

    private void LateUpdate()
    {
        // Runs every LateUpdate while the local player holds it, so the name and gradient are
        // reapplied each frame.
        if (!localGrab || !Fields.Get<bool>(localGrab, "grabbedLocal") || !ItemInfoUI.instance) return;
        ItemInfoUI.instance.ItemInfoText(null, Plugin.DisplayName.Value, true);
        var label = Fields.Get<TextMeshProUGUI>(ItemInfoUI.instance, "Text");
        if (label)
        {
            var dawn = new Color(1f, 0.83f, 0.16f);
            var ember = new Color(1f, 0.37f, 0.04f);
            // Corners are top-left, top-right, bottom-left, bottom-right: yellow on top fading to
            // orange below.
            label.colorGradient = new VertexGradient(dawn, dawn, ember, ember);
        }
    }
}
