/*
 * Registers a custom enemy through BepInEx and REPOLib. Awake binds the config entries, applies
 * every Harmony patch in the assembly and starts a coroutine. That coroutine waits for shaders,
 * loads the mesh, motion, gaze and sound assets from the plugin folder, and builds an inactive
 * prefab. Update lets the host spawn a test copy with a key. The Harmony patches do four things:
 * they replace native EnemyParent setup and ticking for objects that carry the marker component,
 * they reset a per-level flag, and they may swap one native GetEnemy pick per level for this
 * enemy's setup. PursuitApproach searches navmesh points around a player from which the current
 * attack can reach.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Flinch.Core;

namespace Flinch.Mod {
    [BepInPlugin("flinch.nelyudim", "Flinch / Nelyudim", "0.1.21")]
    [BepInDependency("REPOLib", "4.3.0")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Set first thing in Awake; Notice dereferences it, so Notice cannot run before Awake.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Inactive holder kept across scene loads; the prefab root lives under it, so its
        /// components stay inactive in the hierarchy and do not start.
        /// </summary>
        public static GameObject Cache;
        public static EnemySetup Setup;
        /// <summary>
        /// Stays null until BuildPrefab reaches its last step; Update checks it before any test
        /// spawn.
        /// </summary>
        public static PrefabRef Prefab;
        /// <summary>
        /// One natural roll per generated level: set before the random draw, so a failed roll also
        /// uses it up, and cleared by the LevelGenerator.Awake postfix.
        /// </summary>
        public static bool NaturalRollUsed;
        /// <summary>
        /// Filled lazily on the first IsNativeEnemyPrefab call and never rebuilt, so it holds only
        /// what Resources.LoadAll returned at that moment.
        /// </summary>
        static System.Collections.Generic.HashSet<GameObject> nativeEnemyPrefabs;
        public static ConfigEntry<bool> TestSpawn;
        public static ConfigEntry<bool> NaturalSpawn;
        public static ConfigEntry<bool> DebugOverlay;
        public static ConfigEntry<bool> TestPistol;
        public static ConfigEntry<bool> AmbientSound;
        public static ConfigEntry<KeyCode> SpawnKey;
        public static ConfigEntry<KeyCode> PistolKey;
        public static ConfigEntry<int> Health, CalmDamage, RageDamage, MinimumLiftStrength;
        public static ConfigEntry<float> PanicTime, NeglectTime, DetectRange, RageTime, Exhaustion, Rearm, CalmResistance;
        public static ConfigEntry<float> RageSpeed, ChanceFirst, ChanceEarly, ChanceMiddle, ChanceLate, SoloNeglectTime, SoloRageSpeed;
        public static ConfigEntry<string> DisplayName;
        public static ConfigEntry<float> SoundVolume;
        public static ConfigEntry<float> AttackSpeed;
        /// <summary>
        /// Unscaled time of the last accepted spawn key press, used for a one-second debounce.
        /// </summary>
        static float lastKey;
        public static bool IsNativeEnemyPrefab(GameObject prefab) {
            if (!prefab) return false;
            // Only prefabs under Resources "Enemies" that have an EnemyParent count as native; a
            // null or destroyed prefab returns false before the set is built.
            if (nativeEnemyPrefabs == null) nativeEnemyPrefabs = new System.Collections.Generic.HashSet<GameObject>(Resources.LoadAll<GameObject>("Enemies").Where(p => p && p.GetComponent<EnemyParent>()));
            return nativeEnemyPrefabs.Contains(prefab);
        }
        public void LoggerMessage(string text) { Logger.LogWarning(text); }
        /// <summary>
        /// Emits only while ShowDebugState is on.
        /// </summary>
        public void CombatLog(string text) { if (DebugOverlay.Value) Logger.LogInfo(text); }
        /// <summary>
        /// Builds a new Settings on each call, so config values and the multiplayer check are read
        /// at call time. The attack timings divide by AttackSpeed: with the default 1.75,
        /// AttackSeconds = 1.1/1.75 ≈ 0.63 s, ImpactSeconds ≈ 0.26 s and AttackCooldown ≈ 1.14 s.
        /// The range 1..2.5 keeps the divisor non-zero. The Low* timings are fixed.
        /// </summary>
        public static Settings BrainSettings() => new Settings { StatueRules = true, SingleplayerRules = !SemiFunc.IsMultiplayer(), SingleNeglectSeconds = SoloNeglectTime.Value, SingleRageMultiplier = SoloRageSpeed.Value, RageSeconds = RageTime.Value, ExhaustedSeconds = Exhaustion.Value, RearmSeconds = Rearm.Value, CalmDamage = CalmDamage.Value, RageDamage = RageDamage.Value, AttackSeconds = 1.1f / AttackSpeed.Value, ImpactSeconds = 0.46f / AttackSpeed.Value, AttackCooldown = 2.0f / AttackSpeed.Value, LowWindupSeconds = 0.20f, LowAttackSeconds = 1.25f, LowImpactSeconds = 0.28f };
        void Awake() {
            Instance = this;
            // Bind returns the value already stored in the config file when one exists; the
            // defaults here apply only to entries that are missing.
            TestSpawn = Config.Bind("Testing", "EnableTestSpawn", true, "Enable the host-only test spawn key. Disable for normal play.");
            SpawnKey = Config.Bind("Testing", "TestSpawnKey", KeyCode.U, "Spawn one Flinch in a clear navigable place during a level.");
            TestPistol = Config.Bind("Testing", "EnableTestPistol", true, "Enable host-only native pistol spawn for damage testing.");
            PistolKey = Config.Bind("Testing", "TestPistolKey", KeyCode.T, "Spawn one native pistol in front of the host. Disable EnableTestPistol for normal play.");
            DebugOverlay = Config.Bind("Testing", "ShowDebugState", false, "Show state, alarms and health while testing.");
            NaturalSpawn = Config.Bind("Spawning", "EnableNaturalSpawn", true, "Replace at most one existing enemy slot. Levels1-2 can use an early slot; later levels use tier-three slots. No extra slot is created.");
            Health = Config.Bind("Balance", "Health", 400, new ConfigDescription("Maximum health", new AcceptableValueRange<int>(1, 10000)));
            CalmDamage = Config.Bind("Balance", "CalmDamage", 15, new ConfigDescription("Defensive hit damage", new AcceptableValueRange<int>(1, 1000)));
            RageDamage = Config.Bind("Balance", "RageDamage", 35, new ConfigDescription("Rage hit damage", new AcceptableValueRange<int>(1, 1000)));
            AttackSpeed = Config.Bind("Balance", "AttackPlaybackSpeed", 1.75f, new ConfigDescription("Attack playback, hit timing and recovery speed multiplier.", new AcceptableValueRange<float>(1.0f, 2.5f)));
            // Float binds into the "Balance" section with an inclusive min..max range.
            CalmResistance = Float("CalmResistance", 0.5f, 0, 0.95f, "Damage resistance outside rage"); DetectRange = Float("DetectionRange", 18, 3, 60, "Vision range in game metres");
            RageTime = Float("MaximumRageSeconds", 10, 1, 60, "Maximum uninterrupted rage"); Exhaustion = Float("ExhaustionSeconds", 3.5f, 1, 30, "Recovery after rage"); Rearm = Float("RageRearmSeconds", 10, 1, 60, "Protection from immediate repeated rage");
            // These two are bound directly into "Behaviour" rather than through Float, which would
            // place them in "Balance".
            SoloNeglectTime = Config.Bind("Behaviour", "SecondsWithoutAttention", 4.0f, new ConfigDescription("Solo and coop: seconds without a real gaze before running. Any player's gaze freezes ordinary pursuit.", new AcceptableValueRange<float>(1, 120)));
            SoloRageSpeed = Config.Bind("Behaviour", "RageRunMultiplier", 2.4f, new ConfigDescription("Solo and coop: sprint multiplier. Actual damage makes rage ignore gaze; ordinary rage is gaze-frozen.", new AcceptableValueRange<float>(0.5f, 3.0f)));
            MinimumLiftStrength = Config.Bind("Balance", "MinimumLiftStrengthLevel", 4, new ConfigDescription("At least one grabber needs this many real Strength upgrades to lift Flinch. Weaker grab attempts still provoke rage.", new AcceptableValueRange<int>(0, 30)));
            DisplayName = Config.Bind("Presentation", "MonsterName", "Нелюдим", "Name shown by the native enemy grab interface.");
            SoundVolume = Config.Bind("Presentation", "SoundVolume", 0.85f, new ConfigDescription("Volume of all supplied monster sounds: voice, hurt, footsteps and impacts. Set zero to mute.", new AcceptableValueRange<float>(0, 1)));
            AmbientSound = Config.Bind("Presentation", "EnableAmbientSound", true, "Occasional supplied SCP3000 atmosphere while Flinch is alive and distant.");
            // Chance binds into "Spawning", clamped to 0..1.
            ChanceFirst = Chance("Levels1To2Chance", 0.10f); ChanceEarly = Chance("Levels3To5Chance", 0.10f); ChanceMiddle = Chance("Levels6To9Chance", 0.20f); ChanceLate = Chance("Levels10PlusChance", 0.25f);
            // Patches go live before the prefab exists, which is why NaturalSpawnSelection first
            // checks that Plugin.Setup is set.
            new Harmony("flinch.nelyudim").PatchAll();
            StartCoroutine(Initialize());
        }
        ConfigEntry<float> Float(string name, float value, float min, float max, string text) => Config.Bind("Balance", name, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        ConfigEntry<float> Chance(string name, float value) => Config.Bind("Spawning", name, value, new ConfigDescription("Chance when an eligible enemy slot is selected, 0..1", new AcceptableValueRange<float>(0, 1)));
        IEnumerator Initialize() {
            // Waits up to 240 frames for more than two shaders to be loaded. Errors during the
            // check are ignored, and loading proceeds after 240 frames even if the condition was
            // never met.
            for (int i = 0; i < 240; i++) {
                bool ready = false;
                try { ready = Resources.FindObjectsOfTypeAll<Shader>().Length > 2; }
                catch {}
                if (ready) break;
                yield return null;
            }
            // Any failure here is only logged; if BuildPrefab does not finish, Prefab stays null
            // and the test key reports that the enemy is not loaded.
            try {
                RuntimeAssets.Directory = Path.GetDirectoryName(Info.Location);
                using (FileStream stream = File.OpenRead(Path.Combine(RuntimeAssets.Directory, "flinch.mesh"))) RuntimeAssets.Model = AssetData.ReadMesh(stream);
                // The motion reader gets the mesh bone count, so the mesh must load first.
                // ToDictionary throws on duplicate clip names, and that lands in the catch below.
                using (FileStream stream = File.OpenRead(Path.Combine(RuntimeAssets.Directory, "flinch.motion"))) RuntimeAssets.Clips = AssetData.ReadMotion(stream, RuntimeAssets.Model.Bones.Length).ToDictionary(c => c.Name);
                RuntimeAssets.LoadGazeCalibration();
                SoundBank.Load(RuntimeAssets.Directory);
                BuildPrefab();
                Logger.LogInfo("FLINCH_READY BUILD 0.1.21: five-second tracking; continuous stair support; lateral cart clearance; attack speed=" + AttackSpeed.Value + "; rage=" + SoloRageSpeed.Value + "x; U=" + TestSpawn.Value + ", T=" + TestPistol.Value);
            } catch (Exception e) { Logger.LogError("Flinch initialization failed: " + e); }
        }
        /// <summary>
        /// Order matters: the cache is deactivated before the root is parented to it, so no
        /// component added below gets Awake until an instance is spawned.
        /// </summary>
        static void BuildPrefab() {
            Cache = new GameObject("Flinch prefab cache"); Cache.SetActive(false); DontDestroyOnLoad(Cache);
            GameObject root = new GameObject("Flinch_Nelyudim"); root.transform.SetParent(Cache.transform, false); root.AddComponent<FlinchIdentity>();
            EnemyParent parent = root.AddComponent<EnemyParent>(); parent.enemyName = DisplayName.Value; parent.difficulty = EnemyParent.Difficulty.Difficulty3;
            // Spawn and despawn time ranges are copied from the native "Enemy - Robe" prefab; if
            // that prefab fails to load, the exception ends initialization.
            EnemyParent template = Resources.Load<GameObject>("Enemies/Enemy - Robe").GetComponent<EnemyParent>(); parent.SpawnedTimeMin = template.SpawnedTimeMin; parent.SpawnedTimeMax = template.SpawnedTimeMax; parent.DespawnedTimeMin = template.DespawnedTimeMin; parent.DespawnedTimeMax = template.DespawnedTimeMax;
            GameObject actor = new GameObject("Flinch Actor"); actor.transform.SetParent(root.transform, false); actor.layer = LayerMask.NameToLayer("Enemy"); parent.EnableObject = actor;
            // The spawn and despawn states are disabled and given empty UnityEvents rather than
            // null ones, so invoking them cannot throw a NullReferenceException.
            Enemy enemy = actor.AddComponent<Enemy>(); enemy.Type = EnemyType.Tier3; EnemyStateSpawn spawn = actor.AddComponent<EnemyStateSpawn>(); spawn.OnSpawn = new UnityEngine.Events.UnityEvent(); spawn.enabled = false;
            // Health is read from config once, here; changing it later does not affect the already
            // built prefab.
            EnemyStateDespawn despawn = actor.AddComponent<EnemyStateDespawn>(); despawn.OnDespawn = new UnityEngine.Events.UnityEvent(); despawn.ChaseDespawn = despawn.StuckDespawn = false; despawn.enabled = false; EnemyHealth health = actor.AddComponent<EnemyHealth>(); health.health = Health.Value; health.spawnValuable = false; health.onHurt = new UnityEngine.Events.UnityEvent(); health.onDeathStart = new UnityEngine.Events.UnityEvent(); health.onDeath = new UnityEngine.Events.UnityEvent(); health.onObjectHurt = new UnityEngine.Events.UnityEvent();
            EnemyStateStunned stunned = actor.AddComponent<EnemyStateStunned>(); stunned.onStunnedStart = new UnityEngine.Events.UnityEvent(); stunned.onStunnedEnd = new UnityEngine.Events.UnityEvent();
            // Center sits 1.2 m up and 0.25 m back, and serves as both the centre point and the
            // kill look-at target.
            Transform center = new GameObject("Center").transform; center.SetParent(actor.transform, false); center.localPosition = new Vector3(0, 1.2f, -0.25f); enemy.CenterTransform = center; enemy.KillLookAtTransform = center;
            // Physics is a sibling of the actor under the root, and Visual is its child, so the
            // rendered bones follow the physics body rather than the actor transform.
            GameObject physics = new GameObject("Flinch Physics"); physics.transform.SetParent(root.transform, false); physics.layer = LayerMask.NameToLayer("PhysGrabObject");
            Transform visual = new GameObject("Visual").transform; visual.SetParent(physics.transform, false); Transform[] bones = RuntimeAssets.Build(visual); health.meshParent = visual;
            FlinchMotion motion = actor.AddComponent<FlinchMotion>(); motion.Bones = bones; motion.Visual = visual;
            // The agent starts disabled, and with updatePosition and updateRotation off it never
            // moves the transform itself; it only supplies navigation data.
            UnityEngine.AI.NavMeshAgent agent = actor.AddComponent<UnityEngine.AI.NavMeshAgent>(); agent.enabled = false; agent.radius = 0.48f; agent.height = 2.30f; agent.baseOffset = 0; agent.updatePosition = false; agent.updateRotation = false; agent.stoppingDistance = 1.05f; agent.autoTraverseOffMeshLink = false; agent.obstacleAvoidanceType = UnityEngine.AI.ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            EnemyNavMeshAgent nativeAgent = actor.AddComponent<EnemyNavMeshAgent>(); nativeAgent.updateRotation = false; nativeAgent.enabled = false;
            // The physics object is deactivated only after NativePhysics.Build has finished wiring
            // it.
            NativePhysics.Build(physics, enemy, actor.transform, bones); physics.SetActive(false);
            FlinchActor actorComponent = actor.AddComponent<FlinchActor>(); NativePresenceCycle presence = root.AddComponent<NativePresenceCycle>();
            // Each PhotonView observes exactly one component with unreliable synchronization: the
            // root view observes the presence cycle and the actor view observes FlinchActor.
            PhotonView rootView = root.GetComponent<PhotonView>(); rootView.ObservedComponents = new System.Collections.Generic.List<Component>{presence}; rootView.Synchronization = ViewSynchronization.Unreliable;
            PhotonView actorView = actor.GetComponent<PhotonView>(); actorView.ObservedComponents = new System.Collections.Generic.List<Component>{actorComponent}; actorView.Synchronization = ViewSynchronization.Unreliable;
            // The level-count condition uses an unreachable minimum of int.MaxValue completed
            // levels, so any check of it against completed levels fails.
            Setup = ScriptableObject.CreateInstance<EnemySetup>(); Setup.name = "Flinch_Nelyudim_Setup"; Setup.levelsCompletedCondition = true; Setup.levelsCompletedMin = int.MaxValue;
            // EnemyContent's backing fields are private, so they are written by reflection through
            // Fields.Set.
            global::REPOLib.Objects.Sdk.EnemyContent content = ScriptableObject.CreateInstance<global::REPOLib.Objects.Sdk.EnemyContent>(); content.name = "Flinch_Nelyudim_Content"; Fields.Set(content, "_setup", Setup); Fields.Set(content, "_spawnObjects", new System.Collections.Generic.List<GameObject>{root});
            global::REPOLib.Modules.Enemies.RegisterEnemy(content);
            // Registration is treated as failed if REPOLib cannot resolve the prefab path; the
            // throw ends up in Initialize's catch.
            Prefab = global::REPOLib.Modules.NetworkPrefabs.GetNetworkPrefabRef("Enemies/Flinch_Nelyudim"); if (Prefab == null) throw new InvalidOperationException("Flinch network prefab registration failed");
        }
        void Update() {
            DebugItems.Tick();
            // Requires the test spawn to be enabled and the key pressed, and accepts at most one
            // press per unscaled second; an ignored press does not refresh lastKey.
            if (!(TestSpawn.Value && Input.GetKeyDown(SpawnKey.Value)) || Time.unscaledTime - lastKey < 1) return; lastKey = Time.unscaledTime;
            if (Prefab == null) { Notice("Нелюдим ещё не загружен"); return; }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Notice("Призыв доступен хосту"); return; }
            // Returns silently outside a generated level or tutorial in the main game state, while
            // a text input is active, or while the escape menu is open.
            if (!ActiveLevel() || !SemiFunc.NoTextInputsActive() || (MenuPageEsc.instance && MenuPageEsc.instance.gameObject.activeInHierarchy)) return;
            // Only one successfully initialized instance may be live at a time.
            if (FlinchActor.Live && FlinchActor.Live.InitializationSucceeded) { Notice("Нелюдим уже находится на уровне"); return; }
            PlayerAvatar player = PlayerAvatar.instance; if (!player) return; Vector3 spawnPosition; Quaternion spawnRotation;
            if (!SpawnPlacement.NearPlayer(player, out spawnPosition, out spawnRotation)) { Notice("Рядом нет свободного места для Нелюдима"); return; }
            GameObject instance = global::REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(Prefab, spawnPosition, spawnRotation, 0, new object[]{true});
            if (!instance) { Notice("Не удалось создать Нелюдима — подробности в журнале"); return; }
            // TestSummon is set on the actor before the instance is activated.
            FlinchActor actor = instance.GetComponentInChildren<FlinchActor>(true); if (actor) actor.TestSummon = true; instance.SetActive(true);
            // A failed setup is destroyed through PhotonNetwork in multiplayer and with
            // Object.Destroy otherwise, so the key can be pressed again.
            if (!actor || !actor.InitializationSucceeded) { Notice("Ошибка подготовки Нелюдима — подробности в журнале; призыв можно повторить"); if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(instance); else UnityEngine.Object.Destroy(instance); return; }
        }
        public static bool ActiveLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated && (SemiFunc.RunIsLevel() || SemiFunc.RunIsTutorial()) && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
        /// <summary>
        /// Always logs; the on-screen text for 2.5 s is shown only when a GameDirector exists.
        /// </summary>
        public static void Notice(string text) { Instance.Logger.LogInfo(text); if (GameDirector.instance) SemiFunc.UIFocusText(text, new Color(.7f, .85f, .25f), Color.white, 2.5f); }
    }
    /// <summary>
    /// Marker on the prefab root that the EnemyParent patches test for.
    /// </summary>
    public sealed class FlinchIdentity : MonoBehaviour {}
    public static class Fields {
        // Field objects are cached without changing AccessTools failure semantics on first miss.
        static System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> cache = new System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo>();
        /// <summary>
        /// Keys combine the runtime type's full name and the field name. A null lookup is cached
        /// too, so a missing field throws MissingFieldException on every call without a second
        /// reflection search.
        /// </summary>
        static System.Reflection.FieldInfo Field(object obj, string name) { string key = obj.GetType().FullName + "." + name; System.Reflection.FieldInfo field; if (!cache.TryGetValue(key, out field)) { field = AccessTools.Field(obj.GetType(), name); cache[key] = field; } if (field == null) throw new MissingFieldException(key); return field; }
        /// <summary>
        /// A stored value that is not a T throws InvalidCastException.
        /// </summary>
        public static T Get<T>(object obj, string name) => (T)Field(obj, name).GetValue(obj);
        public static void Set(object obj, string name, object value) => Field(obj, name).SetValue(obj, value);
    }
    [HarmonyPatch(typeof(EnemyParent), "Awake")] static class ParentInitialization {
        /// <summary>
        /// For marked parents the native Awake is skipped entirely: Enemy is set to the first Enemy
        /// found in the children, inactive ones included, and SetupDone is forced true. Returning
        /// true leaves every other EnemyParent untouched.
        /// </summary>
        static bool Prefix(EnemyParent __instance) { if (!__instance.GetComponent<FlinchIdentity>()) return true; Enemy actor = __instance.GetComponentInChildren<Enemy>(true); Fields.Set(__instance, "Enemy", actor); Fields.Set(__instance, "SetupDone", true); return false; }
    }
    [HarmonyPatch(typeof(EnemyParent), "Update")] static class ParentTick {
        /// <summary>
        /// Marked parents never run the native Update.
        /// </summary>
        static bool Prefix(EnemyParent __instance) => !__instance.GetComponent<FlinchIdentity>();
    }
    [HarmonyPatch(typeof(Enemy), "Update")] static class NativeEnemyTick {
        /// <summary>
        /// The native Enemy.Update is skipped only when the same GameObject has a FlinchActor.
        /// </summary>
        static bool Prefix(Enemy __instance) => !__instance.GetComponent<FlinchActor>();
    }
    [HarmonyPatch(typeof(LevelGenerator), "Awake")] static class LevelReset {
        /// <summary>
        /// Runs on each LevelGenerator Awake, giving every generated level a fresh natural roll.
        /// </summary>
        static void Postfix() => Plugin.NaturalRollUsed = false;
    }
    [HarmonyPatch(typeof(EnemyDirector), "GetEnemy")] static class NaturalSpawnSelection {
        static void Postfix(ref EnemySetup __result) {
            // Skips the roll when there is no setup, natural spawning is off, the roll is used up,
            // the caller is not the host, or the picked setup is null or has no spawn objects.
            if (!Plugin.Setup || !Plugin.NaturalSpawn.Value || Plugin.NaturalRollUsed || !SemiFunc.IsMasterClientOrSingleplayer() || !__result || __result.spawnObjects.Count == 0) return;
            // Only the first spawn object is checked, and it must be a native enemy prefab, so
            // this enemy never replaces a non-native pick.
            GameObject prefab = __result.spawnObjects[0].Prefab; if (!Plugin.IsNativeEnemyPrefab(prefab)) return;
            EnemyParent enemy = prefab ? prefab.GetComponent<EnemyParent>() : null; int level = RunManager.instance.levelsCompleted + 1;
            // Level is completed levels plus one. For example, two completed levels gives level 3,
            // which needs a Difficulty3 slot; levels 1 and 2 accept any difficulty.
            if (!enemy || (level >= 3 && enemy.difficulty != EnemyParent.Difficulty.Difficulty3)) return;
            // Random.value is never below zero, so a chance of 0 never swaps the pick.
            Plugin.NaturalRollUsed = true; float chance = Flinch.Core.NativeBehaviour.SpawnChance(level, Plugin.ChanceFirst.Value, Plugin.ChanceEarly.Value, Plugin.ChanceMiddle.Value, Plugin.ChanceLate.Value); if (UnityEngine.Random.value < chance) __result = Plugin.Setup;
        }
    }
    public static class PursuitApproach {
        /// <summary>
        /// Uses the attack variant that the motion component currently holds.
        /// </summary>
        public static bool TryFind(Vector3 body, Quaternion rotation, FlinchMotion motion, PlayerAvatar player, out Vector3 result) => TryFindForVariant(body, rotation, motion, player, motion.AttackVariant, out result);
        /// <summary>
        /// result defaults to the current body position; a dead player or one with no collider
        /// yields false.
        /// </summary>
        public static bool TryFindForVariant(Vector3 body, Quaternion rotation, FlinchMotion motion, PlayerAvatar player, int variant, out Vector3 result) { result = body; if (!WorldQueries.Living(player)) return false; Collider target = PlayerBody.Collider(player); if (!target) return false;
            float[] radii = {.65f, .85f, 1.1f, 1.35f, 1.6f, 1.85f}; float[] angles = {0, -30, 30, -60,60,-90,90,180};
            // If the attack can already reach from where the body stands, the search ends at once
            // with result unchanged.
            if (PlayerBody.TryFaceColliderFrom(body, rotation, motion, target, variant, out _)) return true;
            // Paths start from the body projected onto the navmesh; without that projection no
            // candidate can be checked.
            Vector3 start; if (!GroundSupport.NavProjection(body, out start)) return false;
            // radial points from the player toward the body in the horizontal plane; if the two
            // nearly coincide, the rotation's back direction is used instead. The player's floor
            // height is also tried when it differs from the body height by 0.45 m or more.
            Vector3 center = target.bounds.center; Vector3 radial = Vector3.ProjectOnPlane(body-center, Vector3.up).normalized; if (radial.sqrMagnitude<.01f) radial = rotation*Vector3.back; Vector3 floor = new Vector3(center.x,target.bounds.min.y,center.z); GroundPoint support; if (GroundSupport.Floor(floor,.2f,.5f,out support)) floor = support.Position; float[] heights = Mathf.Abs(body.y-floor.y)<.45f ? new[]{body.y} : new[]{body.y, floor.y};
            UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath(); float best = float.PositiveInfinity;
            // Up to 2 heights × 6 radii × 8 angles, 96 candidates in all, each of which may cost a
            // path calculation.
            foreach (float height in heights) foreach (float radius in radii) foreach (float angle in angles) {
                Vector3 candidate = center + Quaternion.AngleAxis(angle, Vector3.up)*radial*radius; candidate.y = height;
                UnityEngine.AI.NavMeshHit hit;
                // Rejects candidates with no navmesh within 0.55 m or whose sampled point is more
                // than 0.45 m off the tried height.
                if (!UnityEngine.AI.NavMesh.SamplePosition(candidate, out hit, .55f, UnityEngine.AI.NavMesh.AllAreas) || Mathf.Abs(hit.position.y-height)>.45f) continue;
                GroundPoint stand; if (!GroundSupport.Floor(hit.position,.3f,.35f,out stand)) continue;
                if (!PlayerBody.TryFaceColliderFrom(stand.Position, rotation, motion, target, variant, out _)) continue;
                // Only a complete path from the projected start counts; partial paths are skipped.
                if (!UnityEngine.AI.NavMesh.CalculatePath(start, hit.position, UnityEngine.AI.NavMesh.AllAreas, path) || path.status!=UnityEngine.AI.NavMeshPathStatus.PathComplete) continue;
                // The score is path length plus a small angle penalty plus a larger penalty for
                // distance from 1.1 m. For example, a 5 m path at 60° and radius 1.6 scores 5 +
                // 0.12 + 1.0 = 6.12, which loses to a 5.5 m path at 0° and 1.1 m. result takes the
                // floor point, not the navmesh hit.
                Vector3[] corners = path.corners; float length=0; for(int i=1;i<corners.Length;i++) length += Vector3.Distance(corners[i-1],corners[i]); float score=length + Mathf.Abs(angle)*.002f + Mathf.Abs(radius-1.1f)*2; if (score<best) { best=score; result=stand.Position; } }
            // True only if at least one candidate passed every check.
            return best < float.PositiveInfinity; }
    }
}
