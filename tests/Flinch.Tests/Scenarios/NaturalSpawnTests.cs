/*
 * Generates levels with natural spawning on and the plugin's chance settings raised or zeroed,
 * then checks which director slot Flinch takes and when and where it appears. Chance values are
 * saved and restored in finally blocks, so other tests keep the defaults.
 */
using System.Linq;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class NaturalSpawnTests
{
    [Fact]
    public void TakesTheFirstSlotOnceAndAppearsAtItsSpawnPointLater()
    {
        // This first call binds the plugin's settings, so they can be read and saved before
        // anything is changed.
        Stage.Level(); // the plugin loaded, its settings bound
        float chance = Plugin.ChanceFirst.Value;
        Plugin.ChanceFirst.Value = 1;
        try
        {
            // Level index 0 is level 1.
            Stage.Level(0, naturalSpawn: true);
            // Every slot of level 1 is eligible; the one roll goes to the first.
            Assert.Same(Plugin.Setup, EnemyDirector.instance.enemyList[0]);
            Assert.Single(EnemyDirector.instance.enemyList, s => s == Plugin.Setup);
            FlinchActor actor = FlinchActor.Live;
            Assert.True(actor);
            float start = Time.time;
            StandIn.Frame();
            // One frame after generation, its body is still inactive.
            Assert.False(actor.PhysicsRoot.gameObject.activeInHierarchy); // starts despawned
            Assert.True(Stage.RunUntil(() => actor.PhysicsRoot.gameObject.activeInHierarchy, 6));
            // It appears 2 to 5.1 s after the level starts.
            Assert.InRange(Time.time - start, 2f, 5.1f);
            // Its first spawn point: the level point farthest from the player.
            Assert.True(Vector3.Distance(actor.PhysicsRoot.position, new Vector3(0, 0, 22)) < .5f, actor.PhysicsRoot.position.ToString());
        }
        finally { Plugin.ChanceFirst.Value = chance; }
    }

    [Fact]
    public void FromLevelThreeOnlyTierThreeSlotsAndNoneAtChanceZero()
    {
        Stage.Level();
        float first = Plugin.ChanceFirst.Value, early = Plugin.ChanceEarly.Value;
        Plugin.ChanceFirst.Value = Plugin.ChanceEarly.Value = 1;
        try
        {
            Stage.Level(1, naturalSpawn: true);
            EnemySetup[] tierThree = EnemyDirector.instance.enemiesDifficulty3.ToArray();
            // Emptying the tier-three list leaves no slot for it on level 3.
            EnemyDirector.instance.enemiesDifficulty3.Clear();
            StandInLevel.Generate(1); // level 2: a tier-two slot will do
            Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemyList);
            // Index 2 is level 3.
            StandInLevel.Generate(2); // level 3: no tier-three slot, no swap
            Assert.DoesNotContain(Plugin.Setup, EnemyDirector.instance.enemyList);
            EnemyDirector.instance.enemiesDifficulty3.AddRange(tierThree);
            Plugin.ChanceEarly.Value = 0;
            // Tier three is back, but ChanceEarly at 0 fails the roll, so no swap happens.
            StandInLevel.Generate(2);
            Assert.DoesNotContain(Plugin.Setup, EnemyDirector.instance.enemyList);
            // The level still has its native enemies.
            Assert.NotEmpty(EnemyDirector.instance.enemyList);
        }
        finally { Plugin.ChanceFirst.Value = first; Plugin.ChanceEarly.Value = early; }
    }
}
