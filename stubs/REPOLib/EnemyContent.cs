// Stand-in for REPOLib's EnemyContent (REPOLib.Objects.Sdk): a plain replacement so the plugin runs here.
// The plugin fills the private fields by name.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk;

public class EnemyContent : ScriptableObject
{
    [SerializeField]
    private EnemySetup _setup;
    [SerializeField]
    private List<GameObject> _spawnObjects = new List<GameObject>();

    public EnemySetup Setup => _setup;
    public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
}
