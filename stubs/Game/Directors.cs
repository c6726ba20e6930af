// Stand-in for the host game's own assembly (global namespace): EnemyDirector, EnemySetup, PrefabRef,
// LevelGenerator, GameDirector, RunManager, StatsManager, DataDirector, AudioManager, AssetManager
// and MenuPageEsc. A plain replacement, not the game's code, so the plugin runs here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

// A reference to a spawnable prefab and the resource path the network instantiates it by.
public class PrefabRef
{
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
    public GameObject Prefab { get; set; }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    // With the condition on, the setup is only picked while levelsCompleted lies in [min, max].
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax = int.MaxValue;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    // The setups picked for the current level's enemy slots.
    public List<EnemySetup> enemyList = new List<EnemySetup>();

    internal List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    internal float spawnIdlePauseTimer;
    private bool debugNoSpawnedPause;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        spawnIdlePauseTimer = Mathf.Max(0f, spawnIdlePauseTimer - Time.deltaTime);
    }

    // The level's enemy slots, hardest first: one more difficulty-3 slot every five completed
    // levels, one more difficulty-2 slot every three, and one difficulty-1 slot. Each slot takes
    // the setup GetEnemy picks.
    public void AmountSetup()
    {
        enemyList.Clear();
        int completed = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        Fill(enemiesDifficulty3, 1 + completed / 5);
        Fill(enemiesDifficulty2, 1 + completed / 3);
        Fill(enemiesDifficulty1, 1);
    }

    private void Fill(List<EnemySetup> enemies, int amount)
    {
        for (int i = 0; i < amount; i++)
        {
            EnemySetup setup = GetEnemy(enemies);
            if (setup) enemyList.Add(setup);
        }
    }

    // A random setup of the list whose level condition the run meets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private EnemySetup GetEnemy(List<EnemySetup> _enemiesList)
    {
        int completed = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        List<EnemySetup> options = _enemiesList.Where(setup => setup && (!setup.levelsCompletedCondition ||
            completed >= setup.levelsCompletedMin && completed <= setup.levelsCompletedMax)).ToList();
        return options.Count == 0 ? null : options[Random.Range(0, options.Count)];
    }

    // A noise: every spawned enemy within the radius turns to investigate it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (EnemyParent parent in enemiesSpawned)
        {
            if (parent && parent.Spawned && parent.Enemy && !pathfindOnly &&
                Vector3.Distance(parent.Enemy.transform.position, position) <= radius)
                parent.Enemy.CurrentState = EnemyState.Investigate;
        }
    }

    // Gives the enemy the level point farthest from the players that no other enemy starts at.
    public void FirstSpawnPointAdd(EnemyParent _enemyParent)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetList().Where(player => player.Alive).ToList();
        _enemyParent.firstSpawnPoint = SemiFunc.LevelPointsGetAll()
            .Where(point => !point.Truck && !enemiesSpawned.Any(other => other && other != _enemyParent && other.firstSpawnPoint == point))
            .OrderByDescending(point => players.Count == 0 ? 0f : players.Min(player => Vector3.Distance(player.transform.position, point.transform.position)))
            .FirstOrDefault();
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    // The level's container for its enemies.
    public GameObject EnemyParent;

    internal int EnemiesSpawned;
    private int EnemiesSpawnTarget;
    private bool enemiesReady;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        if (!EnemyParent)
        {
            EnemyParent = new GameObject("Enemies");
            EnemyParent.transform.SetParent(transform, false);
        }
    }

    // Generation: the director fills the enemy slots, each slot's enemies are spawned at random
    // level points, and the level counts as generated once every spawned enemy reported ready.
    private IEnumerator Start()
    {
        yield return null;
        EnemyDirector director = EnemyDirector.instance;
        director.AmountSetup();
        List<LevelPoint> points = SemiFunc.LevelPointsGetAll().Where(point => !point.Truck).ToList();
        EnemiesSpawnTarget = director.enemyList.Sum(setup => setup.spawnObjects.Count);
        if (EnemiesSpawnTarget == 0) enemiesReady = true;
        foreach (EnemySetup setup in director.enemyList.ToList())
        {
            foreach (PrefabRef prefab in setup.spawnObjects)
            {
                Vector3 position = points.Count > 0 ? points[Random.Range(0, points.Count)].transform.position : Vector3.zero;
                GameObject enemy = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, Quaternion.identity)
                    : Instantiate(prefab.Prefab, position, Quaternion.identity);
                if (enemy && !enemy.activeSelf) enemy.SetActive(true);
            }
        }
        while (!enemiesReady) yield return null;
        Generated = true;
    }

    // An enemy reported itself spawned (after raising EnemiesSpawned).
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void EnemySpawnReady()
    {
        if (EnemiesSpawned >= EnemiesSpawnTarget) enemiesReady = true;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Start,
        Main,
        Outro,
        End,
    }

    public static GameDirector instance;
    public gameState currentState;
    internal List<PlayerDeathSpot> PlayerDeathSpots = new List<PlayerDeathSpot>();

    private void Awake()
    {
        instance = this;
    }
}

public class RunManager : MonoBehaviour
{
    public enum Area
    {
        Lobby,
        Shop,
        Level,
        Tutorial,
    }

    public static RunManager instance;
    public int levelsCompleted;
    public Area levelCurrent;

    private void Awake()
    {
        instance = this;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    // Strength upgrades bought, by player steamID.
    private Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();

    private void Awake()
    {
        instance = this;
    }
}

public class DataDirector : MonoBehaviour
{
    public enum Setting
    {
        VoiceChatMode,
    }

    public static DataDirector instance;
    private bool toggleMute;
    // Settings the player changed; the rest keep their default 0.
    private Dictionary<Setting, int> settings = new Dictionary<Setting, int>();

    private void Awake()
    {
        instance = this;
    }

    public int SettingValueFetch(Setting setting) => settings.TryGetValue(setting, out int value) ? value : 0;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableBig;

    private void Awake()
    {
        instance = this;
    }
}

public class MenuPageEsc : MonoBehaviour
{
    public static MenuPageEsc instance;

    private void Awake()
    {
        instance = this;
    }
}
