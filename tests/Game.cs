using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One program for all tests, started as the example starts it.</summary>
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
        player.gameplayCamera.transform.LookAt(at + Vector3.up * 0.6f);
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

    /// <summary>Stands at the spot, picks up a new cage trap and, past the input pause, holds the left button until it stands 1.6 m ahead.</summary>
    public static AlneLin.GJCageTrapController InstallCage(PlayerControllerB player, Vector3 at)
    {
        StandAt(player, at);
        GrabbableObject trap = PickUp(player, Spawn(AlneLin.GJCageTrap.TrapItem.spawnPrefab, at));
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

    public static Transform Bone(Transform parent, string name, Vector3 local)
    {
        Transform bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = local;
        return bone;
    }

    /// <summary>
    /// A player model as the game's is rigged, with the game's bone names: spine, spine.004 (the head), arm.L_upper,
    /// arm.L_lower, hand.L with finger1.L..finger5.L and their .001 tips, the same for R.
    /// </summary>
    public static SkinnedMeshRenderer Rig(Transform parent, string name, Vector3 at)
    {
        GameObject model = new GameObject(name) { layer = parent.gameObject.layer };
        model.transform.SetParent(parent, false);
        model.transform.localPosition = at;
        Transform spine = Bone(model.transform, "spine", new Vector3(0f, 1.1f, 0f));
        List<Transform> bones = new List<Transform> { spine, Bone(spine, "spine.004", new Vector3(0f, 0.45f, 0f)) };
        foreach (string side in new[] { "L", "R" })
        {
            Transform upper = Bone(spine, "arm." + side + "_upper", new Vector3(side == "L" ? -0.2f : 0.2f, 0.3f, 0f));
            Transform lower = Bone(upper, "arm." + side + "_lower", new Vector3(0f, -0.28f, 0f));
            Transform hand = Bone(lower, "hand." + side, new Vector3(0f, -0.25f, 0f));
            bones.AddRange(new[] { upper, lower, hand });
            for (int f = 1; f <= 5; f++)
            {
                Transform finger = Bone(hand, "finger" + f + "." + side, new Vector3(0.02f * (f - 3), -0.06f, 0f));
                bones.Add(finger);
                bones.Add(Bone(finger, finger.name + ".001", new Vector3(0f, -0.03f, 0f)));
            }
        }
        SkinnedMeshRenderer skin = model.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = name, vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
        skin.bones = bones.ToArray();
        skin.rootBone = spine;
        return skin;
    }
}
