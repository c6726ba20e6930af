// Stand-in for the host game's level (built from the game's own assembly stand-ins, global
// namespace): a small stand-in level, not the game's, that the start and the tests build so the
// plugin runs here.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public static class StandInLevel
{
    // The host player, at the origin.
    public static PlayerAvatar Player;

    // The game's content, loaded once like the game's assets and kept across StandIn.Reset.
    static GameObject content;
    static EnemySetup[][] nativeEnemies;
    static GameObject soul;

    // After StandIn.Reset: the floor, level points, directors in the Main state, the host player
    // and (the first time) the game's Resources content.
    public static void Build()
    {
        SemiFunc.Notices.Clear();

        GameObject floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -.5f, 0f);
        BoxCollider ground = floor.AddComponent<BoxCollider>();
        ground.size = new Vector3(60f, 1f, 60f);
        NavMesh.AddWalkable(ground);

        Vector3[] points =
        {
            new Vector3(12f, 0f, 12f), new Vector3(-12f, 0f, 12f), new Vector3(12f, 0f, -12f), new Vector3(-12f, 0f, -12f),
            new Vector3(0f, 0f, 22f), new Vector3(0f, 0f, -22f), new Vector3(22f, 0f, 0f), new Vector3(-22f, 0f, 0f),
        };
        for (int i = 0; i < points.Length; i++)
        {
            GameObject point = new GameObject("Level Point " + (i + 1));
            point.transform.position = points[i];
            point.AddComponent<LevelPoint>();
        }

        GameObject directors = new GameObject("Directors");
        directors.SetActive(false);
        directors.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        directors.AddComponent<RunManager>().levelCurrent = RunManager.Area.Level;
        EnemyDirector enemyDirector = directors.AddComponent<EnemyDirector>();
        directors.AddComponent<StatsManager>();
        directors.AddComponent<DataDirector>();
        AssetManager assets = directors.AddComponent<AssetManager>();
        directors.SetActive(true);

        GameObject itemInfo = new GameObject("Item Info UI");
        itemInfo.SetActive(false);
        itemInfo.AddComponent<TMPro.TextMeshProUGUI>();
        itemInfo.AddComponent<ItemInfoUI>();
        itemInfo.SetActive(true);

        Player = BuildPlayer();

        // The game's content: dormant prefabs under an inactive holder.
        if (!content)
        {
            content = new GameObject("Game Resources");
            content.SetActive(false);
            Object.DontDestroyOnLoad(content);
            nativeEnemies = new[]
            {
                new[] { NativeEnemy(content, "Enemy - Pest", EnemyParent.Difficulty.Difficulty1, 0), NativeEnemy(content, "Enemy - Gnawer", EnemyParent.Difficulty.Difficulty1, 0) },
                new[] { NativeEnemy(content, "Enemy - Prowler", EnemyParent.Difficulty.Difficulty2, 0), NativeEnemy(content, "Enemy - Howler", EnemyParent.Difficulty.Difficulty2, 0) },
                // Brute joins the pool only from the fourth level on.
                new[] { NativeEnemy(content, "Enemy - Robe", EnemyParent.Difficulty.Difficulty3, 0), NativeEnemy(content, "Enemy - Brute", EnemyParent.Difficulty.Difficulty3, 3) },
            };
            Handgun(content);
            soul = SoulValuable(content);
        }
        enemyDirector.enemiesDifficulty1.AddRange(nativeEnemies[0]);
        enemyDirector.enemiesDifficulty2.AddRange(nativeEnemies[1]);
        enemyDirector.enemiesDifficulty3.AddRange(nativeEnemies[2]);
        // Enemies registered through REPOLib join each new director's lists.
        foreach (EnemySetup registered in REPOLib.Modules.Enemies.RegisteredEnemies) REPOLib.Modules.Enemies.AddToDirector(enemyDirector, registered);
        assets.enemyValuableBig = soul;
    }

    // Runs the generation of the level after levelsCompleted finished levels: a fresh generator
    // (its Awake is the level's start) fills the enemy slots through EnemyDirector.GetEnemy and
    // spawns them. Frames run until the level is generated (at most 10 s of game time).
    public static void Generate(int levelsCompleted)
    {
        RunManager.instance.levelsCompleted = levelsCompleted;
        if (LevelGenerator.Instance) Object.Destroy(LevelGenerator.Instance.gameObject);
        EnemyDirector.instance.enemiesSpawned.Clear();
        EnemyDirector.instance.enemyList.Clear();
        LevelGenerator generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        float end = Time.time + 10f;
        while (!generator.Generated && Time.time < end) StandIn.Frame();
    }

    public static GameObject AddWall(Vector3 center, Vector3 size)
    {
        GameObject wall = new GameObject("Wall");
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
        return wall;
    }

    // A low table centred on the floor point: a 1.8 x 1.2 m top from 0.75 to 0.85 m high, room for a
    // crawling player beneath.
    public static GameObject AddTable(Vector3 center)
    {
        GameObject table = new GameObject("Table");
        table.transform.position = center;
        BoxCollider top = table.AddComponent<BoxCollider>();
        top.center = new Vector3(0f, .8f, 0f);
        top.size = new Vector3(1.8f, .1f, 1.2f);
        return table;
    }

    // Turns the player's body and view toward the point.
    public static void Face(Vector3 point)
    {
        Transform view = Player.localCamera.GetOverrideTransform();
        Vector3 toward = point - view.position;
        Vector3 flat = new Vector3(toward.x, 0f, toward.z);
        if (flat.sqrMagnitude > 1e-6f) Player.transform.rotation = Quaternion.LookRotation(flat);
        if (toward.sqrMagnitude > 1e-6f) view.rotation = Quaternion.LookRotation(toward);
    }

    // Turns the player's body and a level view away from the point.
    public static void FaceAway(Vector3 point)
    {
        Transform view = Player.localCamera.GetOverrideTransform();
        Vector3 away = view.position - point;
        away.y = 0f;
        if (away.sqrMagnitude < 1e-6f) return;
        Player.transform.rotation = Quaternion.LookRotation(away);
        view.rotation = Quaternion.LookRotation(away);
    }

    static PlayerAvatar BuildPlayer()
    {
        int playerLayer = LayerMask.NameToLayer("Player");
        GameObject player = new GameObject("Player");
        player.SetActive(false);
        player.layer = playerLayer;
        player.AddComponent<Photon.Pun.PhotonView>();
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.radius = .3f;
        body.height = 1.8f;
        body.center = new Vector3(0f, .9f, 0f);
        player.AddComponent<PlayerHealth>();
        player.AddComponent<PlayerVoiceChat>();
        player.AddComponent<PlayerController>().col = body;
        player.AddComponent<PhysGrabber>();

        GameObject eye = new GameObject("Camera");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eye.AddComponent<Camera>();
        eye.AddComponent<PlayerLocalCamera>();

        GameObject tumble = new GameObject("Tumble");
        tumble.transform.SetParent(player.transform, false);
        tumble.layer = playerLayer;
        BoxCollider tumbleBody = tumble.AddComponent<BoxCollider>();
        tumbleBody.center = new Vector3(0f, .35f, 0f);
        tumbleBody.size = new Vector3(.6f, .7f, .6f);
        tumble.AddComponent<PhysGrabObject>();
        tumble.AddComponent<PlayerTumble>();

        PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
        avatar.steamID = "76561190000000001";
        player.SetActive(true);
        return avatar;
    }

    // A native enemy prefab registered as "Enemies/<name>", and the setup that spawns it.
    static EnemySetup NativeEnemy(GameObject content, string name, EnemyParent.Difficulty difficulty, int levelsCompletedMin)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(content.transform, false);
        root.AddComponent<Photon.Pun.PhotonView>();
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name.Substring("Enemy - ".Length);
        parent.difficulty = difficulty;
        parent.SpawnedTimeMin = 120f;
        parent.SpawnedTimeMax = 300f;
        parent.DespawnedTimeMin = 60f;
        parent.DespawnedTimeMax = 180f;
        GameObject enable = new GameObject("Enable");
        enable.transform.SetParent(root.transform, false);
        enable.layer = LayerMask.NameToLayer("Enemy");
        parent.EnableObject = enable;
        Enemy enemy = enable.AddComponent<Enemy>();
        enemy.Type = (EnemyType)difficulty;
        enemy.CenterTransform = enemy.KillLookAtTransform = enable.transform;
        enable.AddComponent<EnemyStateSpawn>();
        enable.AddComponent<EnemyStateDespawn>();
        enable.AddComponent<EnemyStateStunned>();
        enable.AddComponent<EnemyHealth>();
        string path = "Enemies/" + name;
        Resources.Add(path, root);

        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy Setup - " + parent.enemyName;
        setup.spawnObjects = new List<PrefabRef> { new PrefabRef { PrefabName = name, ResourcePath = path, Prefab = root } };
        setup.levelsCompletedCondition = levelsCompletedMin > 0;
        setup.levelsCompletedMin = levelsCompletedMin;
        return setup;
    }

    static void Handgun(GameObject content)
    {
        const string path = "Items/Item Gun Handgun";
        GameObject gun = new GameObject("Item Gun Handgun");
        gun.transform.SetParent(content.transform, false);
        gun.layer = LayerMask.NameToLayer("PhysGrabObject");
        gun.AddComponent<BoxCollider>().size = new Vector3(.06f, .15f, .25f);
        gun.AddComponent<Rigidbody>().mass = .5f;
        gun.AddComponent<Photon.Pun.PhotonView>();
        gun.AddComponent<PhysGrabObject>();
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item Gun Handgun";
        item.itemName = "Handgun";
        item.prefab = new PrefabRef { PrefabName = gun.name, ResourcePath = path, Prefab = gun };
        gun.AddComponent<ItemAttributes>().item = item;
        gun.AddComponent<ItemGun>();
        Resources.Add(path, gun);
        Resources.Add("Items/Data/Item Gun Handgun", item);
    }

    // The soul an enemy drops, registered as "Valuables/<name>" for network instantiation.
    static GameObject SoulValuable(GameObject content)
    {
        GameObject soul = new GameObject("Enemy Valuable Big");
        soul.transform.SetParent(content.transform, false);
        soul.layer = LayerMask.NameToLayer("PhysGrabObject");
        soul.AddComponent<BoxCollider>().size = Vector3.one * .35f;
        soul.AddComponent<Rigidbody>().mass = 1f;
        soul.AddComponent<Photon.Pun.PhotonView>();
        soul.AddComponent<PhysGrabObject>();
        soul.AddComponent<ValuableObject>().dollarValueCurrent = 2000f;
        soul.AddComponent<EnemyValuable>();
        Resources.Add("Valuables/" + soul.name, soul);
        return soul;
    }
}
