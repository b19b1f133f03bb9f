using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One program for all tests, started as the example starts it, with the ship landed.</summary>
public sealed class GameFixture
{
    public PlayerControllerB Player { get; }

    public GameFixture()
    {
        string work = Path.Combine(Path.GetTempPath(), "soltedor-tests-" + System.Guid.NewGuid().ToString("N"));
        // The player picks Korean in the merchant's settings, which every plugin follows (see Play.English).
        Directory.CreateDirectory(Path.Combine(work, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(work, "BepInEx", "config", "BelbeZa.SolteDor.cfg"), "[General]\nLanguage = Korean\n");
        Player = Start.Run(work);
        GameScene.LandShip();
        FrameDriver.Steps(5);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>What the tests do as a player would: stand, look, press and hold.</summary>
internal static class Play
{
    public static void Seconds(float seconds) => FrameDriver.RunFor(seconds);

    public static void StandAt(PlayerControllerB player, Vector3 position, float yaw = 0f, float pitch = 0f)
    {
        player.transform.position = position;
        player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        player.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    public static void Press(Key key)
    {
        FrameDriver.SetKey(key, true);
        FrameDriver.Step();
        FrameDriver.SetKey(key, false);
        FrameDriver.Step();
    }

    /// <summary>
    /// Goes through the facility's entrance: stands 1.5 m before its door on the player's side (outside, or the exit
    /// inside the facility), looking at it, and presses E.
    /// </summary>
    public static void GoThroughEntrance(PlayerControllerB player)
    {
        Transform door = GameObject.Find(player.isInsideFactory ? "FacilityExit" : "FacilityEntrance").transform;
        StandAt(player, door.position - door.forward * 1.5f, door.eulerAngles.y);
        Press(Key.E);
    }

    /// <summary>The item of the game's item list with the name.</summary>
    public static Item GameItem(string name) => StartOfRound.Instance.allItemsList.itemsList.Single(i => i.itemName == name);

    public static GameObject Spawn(GameObject prefab, Vector3 position)
    {
        GameObject copy = Object.Instantiate(prefab, position, Quaternion.identity);
        copy.GetComponent<NetworkObject>().Spawn();
        FrameDriver.Step();
        return copy;
    }

    /// <summary>Lays the item in front of the player and picks it up with E.</summary>
    public static GrabbableObject PickUp(PlayerControllerB player, GameObject item)
    {
        Vector3 at = player.transform.position + player.transform.forward * 1.2f;
        item.transform.position = at;
        player.gameplayCamera.transform.LookAt(item.GetComponentInChildren<Collider>().bounds.center);
        Press(Key.E);
        Assert.Same(item.GetComponent<GrabbableObject>(), player.currentlyHeldObjectServer);
        return player.currentlyHeldObjectServer;
    }

    /// <summary>
    /// Switches the merchant's language, which every plugin follows, as changing its setting and
    /// restarting would (the flag, then the merchant's own scooter texts).
    /// </summary>
    public static void English(bool english)
    {
        typeof(VeltaTec.Lang).GetProperty("En").SetValue(null, english);
        VeltaTec.Lang.FixScooter();
    }

    public static string Log() => string.Join("\n", BepInEx.Logging.Logger.Lines);

    /// <summary>A left click: the button down for one frame, then up for one.</summary>
    public static void Click()
    {
        FrameDriver.SetMouseButton(0, true);
        FrameDriver.Step();
        FrameDriver.SetMouseButton(0, false);
        FrameDriver.Step();
    }

    /// <summary>Lands at the company, runs the body, then leaves, runs the clean-up, and puts the player back.</summary>
    public static void AtCompany(PlayerControllerB player, System.Action body, System.Action cleanUp = null)
    {
        Vector3 home = player.transform.position;
        Quaternion look = player.gameplayCamera.transform.localRotation;
        GameObject company = GameScene.BuildCompany();
        try
        {
            Seconds(0.2f);
            body();
        }
        finally
        {
            FrameDriver.SetActiveSceneName("SampleScene");
            FrameDriver.Step();
            cleanUp?.Invoke();
            Object.Destroy(company);
            StandAt(player, home);
            player.gameplayCamera.transform.localRotation = look;
            Seconds(0.4f);
        }
    }

    /// <summary>Stands at the spot, picks up the cage trap (a new one by default) and, past the input pause, holds the left button until it stands 1.6 m ahead.</summary>
    public static AlneLin.GJCageTrapController InstallCage(PlayerControllerB player, Vector3 at, GameObject cage = null)
    {
        StandAt(player, at);
        GrabbableObject trap = PickUp(player, cage ?? Spawn(AlneLin.GJCageTrap.TrapItem.spawnPrefab, at));
        player.gameplayCamera.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
        Seconds(0.5f);
        FrameDriver.SetMouseButton(0, true);
        Seconds(3.2f);
        FrameDriver.SetMouseButton(0, false);
        FrameDriver.Step();
        return trap.GetComponent<AlneLin.GJCageTrapController>();
    }

    /// <summary>
    /// An enemy of the kind, spawned as the game's round spawns one from the game's loaded enemy type; weakened,
    /// hit down to its last hit point as blows would.
    /// </summary>
    public static EnemyAI Enemy(System.Type kind, Vector3 at, bool weakened = false)
    {
        EnemyType type = Resources.FindObjectsOfTypeAll<EnemyType>().First(t => t.enemyPrefab != null && t.enemyPrefab.GetComponent<EnemyAI>()?.GetType() == kind);
        EnemyAI enemy = ((NetworkObject)RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type)).GetComponent<EnemyAI>();
        if (weakened) enemy.HitEnemy(enemy.enemyHP - 1);
        return enemy;
    }
}
