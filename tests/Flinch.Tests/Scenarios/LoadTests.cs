/*
 * Starts a copy of the host program with a key press and reads its output to check loading: the
 * ready line, the config file written with defaults, a rebound spawn key taking effect on the next
 * run, and the failure messages when a data file is broken. The last test checks that the prefab
 * and the tier-three setup are registered in a staged level.
 */
using System.IO;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class LoadTests
{
    [Fact]
    public void LoadsSavesItsSettingsAndReadsAnEditedValueOnTheNextLoad()
    {
        string host = Stage.HostCopy();
        // On the first run K is not the spawn key, so pressing it prints no summon line.
        string first = Stage.RunHost(host, "K");
        Assert.Contains("FLINCH_READY BUILD 0.1.21", first);
        Assert.DoesNotContain("Нелюдим призван", first);
        string config = Path.Combine(host, "config", "flinch.nelyudim.cfg");
        string text = File.ReadAllText(config);
        foreach (string key in new[] { "TestSpawnKey = U", "Health = 400", "SecondsWithoutAttention = 4", "MonsterName = Нелюдим", "Levels10PlusChance = 0.25" })
            Assert.Contains(key, text);
        // Rebinding the key in the saved config makes K summon on the next run.
        File.WriteAllText(config, text.Replace("TestSpawnKey = U", "TestSpawnKey = K"));
        Assert.Contains("Нелюдим призван", Stage.RunHost(host, "K"));
    }

    [Fact]
    public void ABrokenDataFileFailsTheLoadAndTheSpawnKeySaysSo()
    {
        string host = Stage.HostCopy();
        // A three-byte motion file fails initialization, so the ready line is missing and pressing
        // U prints the not-loaded message.
        File.WriteAllBytes(Path.Combine(host, "flinch.motion"), new byte[] { 1, 2, 3 });
        string output = Stage.RunHost(host, "U");
        Assert.Contains("Flinch initialization failed", output);
        Assert.DoesNotContain("FLINCH_READY", output);
        Assert.Contains("Нелюдим ещё не загружен", output);
    }

    [Fact]
    public void RegistersTheEnemyPrefab()
    {
        Stage.Level();
        // Flinch is registered under this network prefab path and added to the tier-three enemy
        // list.
        Assert.NotNull(REPOLib.Modules.NetworkPrefabs.GetNetworkPrefabRef("Enemies/Flinch_Nelyudim"));
        Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty3);
    }
}
