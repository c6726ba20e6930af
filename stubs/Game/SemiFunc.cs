// Stand-in for the host game's own assembly (global namespace): SemiFunc, GameManager and InputKey.
// A plain replacement, not the game's code, so the plugin runs here.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public enum InputKey
{
    Push2Talk,
}

public static class GameManager
{
    public static bool Multiplayer() => SemiFunc.Multiplayer;
}

public static class SemiFunc
{
    // Single player unless a test switches multiplayer on.
    public static bool Multiplayer;

    // Every on-screen notice shown by UIFocusText, oldest first.
    public static readonly List<string> Notices = new List<string>();

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.Area.Level;

    public static bool RunIsTutorial() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.Area.Tutorial;

    // The stand-in level has no chat or text fields, so no text input is ever active.
    public static bool NoTextInputsActive() => true;

    public static bool InputHold(InputKey key) => key == InputKey.Push2Talk && Input.GetKey(KeyCode.V);

    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f)
    {
        Notices.Add(message);
        System.Console.WriteLine("[Focus] " + message);
    }

    // Sight is blocked by the level's geometry, objects and players.
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "Player");

    public static Camera MainCamera()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        return player && player.localCamera ? player.localCamera.GetComponent<Camera>() : null;
    }

    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetList().FirstOrDefault(player => player.photonView && player.photonView.ViewID == id);

    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).ToList();

    // A random level point whose distance from the position lies within [minDistance, maxDistance].
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        List<LevelPoint> points = LevelPointsGetAll().Where(point =>
        {
            float distance = Vector3.Distance(point.transform.position, position);
            return distance >= minDistance && distance <= maxDistance;
        }).ToList();
        return points.Count == 0 ? null : points[Random.Range(0, points.Count)];
    }

    public static int EnemyGetIndex(Enemy enemy) =>
        EnemyDirector.instance && enemy ? EnemyDirector.instance.enemiesSpawned.FindIndex(parent => parent && parent.Enemy == enemy) : -1;

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance && EnemyDirector.instance.spawnIdlePauseTimer > 0f;

    // Places a spawning enemy: at its first spawn point while that is unused, otherwise at a
    // random level point at least 15 m from every living player (else the farthest one). Without
    // any level point the enemy despawns again and false is returned.
    public static bool EnemySpawn(Enemy enemy)
    {
        EnemyParent parent = enemy.EnemyParent;
        LevelPoint point = parent && !parent.firstSpawnPointUsed && parent.firstSpawnPoint ? parent.firstSpawnPoint : null;
        if (!point)
        {
            List<LevelPoint> points = LevelPointsGetAll().Where(p => !p.Truck).OrderBy(_ => Random.value).ToList();
            point = points.FirstOrDefault(p => PlayerDistance(p.transform.position) >= 15f)
                ?? points.OrderByDescending(p => PlayerDistance(p.transform.position)).FirstOrDefault();
        }
        if (!point)
        {
            if (parent) parent.Despawn();
            return false;
        }
        if (parent) parent.firstSpawnPointUsed = true;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }

    public static bool EnemyForceLeave(Enemy enemy) => enemy.EnemyParent && enemy.EnemyParent.forceLeave;

    // The level point farthest from the nearest living player.
    public static bool EnemyLeavePoint(Enemy enemy, out Vector3 position)
    {
        LevelPoint point = LevelPointsGetAll().Where(p => !p.Truck)
            .OrderByDescending(p => PlayerDistance(p.transform.position)).FirstOrDefault();
        position = point ? point.transform.position : Vector3.zero;
        return point;
    }

    public static void EnemyLeaveStart(Enemy enemy)
    {
        if (enemy.EnemyParent) enemy.EnemyParent.forceLeave = false;
        enemy.CurrentState = EnemyState.Leave;
    }

    static float PlayerDistance(Vector3 position)
    {
        float nearest = float.PositiveInfinity;
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (player.Alive) nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, position));
        }
        return nearest;
    }
}
