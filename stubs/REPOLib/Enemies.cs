// Stand-in for REPOLib's enemy registration (REPOLib.Modules): a plain replacement so the plugin runs here.
// Each spawn object becomes the network prefab "Enemies/<name>", the setup spawns those prefabs, and the
// setup joins the director's list for its difficulty: at once when a director exists, and otherwise from
// RegisteredEnemies when the game's EnemyDirector wakes.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Modules;

public static class Enemies
{
    public static readonly List<EnemySetup> RegisteredEnemies = new List<EnemySetup>();

    public static void RegisterEnemy(EnemyContent enemyContent)
    {
        EnemySetup setup = enemyContent.Setup;
        setup.spawnObjects = new List<PrefabRef>();
        foreach (GameObject spawnObject in enemyContent.SpawnObjects)
        {
            string prefabId = "Enemies/" + spawnObject.name;
            NetworkPrefabs.RegisterNetworkPrefab(prefabId, spawnObject);
            setup.spawnObjects.Add(NetworkPrefabs.GetNetworkPrefabRef(prefabId));
        }
        // Setups left over from a world the host has since reset are gone and dropped here.
        RegisteredEnemies.RemoveAll(e => !e);
        RegisteredEnemies.Add(setup);
        if (EnemyDirector.instance)
        {
            AddToDirector(EnemyDirector.instance, setup);
        }
    }

    // Adds the setup to the director's list of its first spawn object's difficulty, once.
    public static void AddToDirector(EnemyDirector director, EnemySetup setup)
    {
        List<EnemySetup> list = setup.spawnObjects[0].Prefab.GetComponent<EnemyParent>().difficulty switch
        {
            EnemyParent.Difficulty.Difficulty1 => director.enemiesDifficulty1,
            EnemyParent.Difficulty.Difficulty2 => director.enemiesDifficulty2,
            _ => director.enemiesDifficulty3
        };
        if (!list.Contains(setup))
        {
            list.Add(setup);
        }
    }
}
