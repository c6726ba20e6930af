/*
 * Checks the debug overlay from start to finish. With the DebugOverlay setting off, no GUI text is
 * drawn. With it on, a single box shows the actor's state and health, and a hit both changes the
 * shown health and adds a combat log line. The setting is shared, so its earlier value is put back
 * in finally.
 */
using System.Linq;
using BepInEx.Logging;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class OverlayTests
{
    [Fact]
    public void ShowsStateAndHealthAndLogsCombatWhenTheDebugOverlayIsOn()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        StandIn.Run(1);
        bool shown = Plugin.DebugOverlay.Value;
        try
        {
            Plugin.DebugOverlay.Value = false;
            StandIn.Frame();
            Assert.Empty(GUI.Texts);
            Plugin.DebugOverlay.Value = true;
            StandIn.Frame();
            string box = Assert.Single(GUI.Texts);
            Assert.Contains("Observe", box);
            Assert.Contains("HP 400", box);
            // Only log lines written after this count are searched, so earlier output cannot
            // satisfy the last check.
            int lines = Logger.Lines.Count;
            actor.GetComponent<EnemyHealth>().Hurt(40, Vector3.forward);
            StandIn.Frame();
            // The box is drawn again after the hit and now shows the lowered health.
            Assert.Contains("HP 380", Assert.Single(GUI.Texts));
            Assert.Contains(Logger.Lines.Skip(lines), line => line.Contains("FLINCH_AGGRESSION"));
        }
        finally { Plugin.DebugOverlay.Value = shown; }
    }
}
