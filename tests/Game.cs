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
public static class Play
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
}
