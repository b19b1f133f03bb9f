/*
 * Plays the cage trap through the shared game fixture and checks each stage: installing it by
 * holding the left button, folding it back with E, a weak enemy caged into scrap against a
 * stronger one breaking out, the scrap's look and scan node, host and client messages, and the
 * sounds along a capture. Tests advance time with Play.Seconds or FrameDriver.Step, give input
 * through FrameDriver and destroy what they spawned. As the asserts show, Phase is 0 for a loose
 * trap, 1 once installed, 2 for a capture, 3 while a stronger enemy is held and 4 as it breaks
 * out.
 */
using System.Linq;
using AlneLin;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("game")]
public class CageTrapTests
{
    private readonly PlayerControllerB player;

    public CageTrapTests(GameFixture game)
    {
        // xUnit builds a new instance for each test, so every test begins with the fixture's
        // player moved back to the origin.
        player = game.Player;
        Play.StandAt(player, Vector3.zero);
    }

    /// <summary>Installs a trap 1.6 m ahead of the spot and lets it settle.</summary>
    private GJCageTrapController Install()
    {
        GJCageTrapController cage = Play.InstallCage(player, Vector3.zero);
        // Half a second after placing, the cage is in phase 1, which later asserts rely on before
        // enemies are spawned on it.
        Play.Seconds(0.5f);
        return cage;
    }

    [Fact]
    public void HoldingTheLeftButtonThreeSecondsInstallsTheCageWithGhostAndBar()
    {
        GrabbableObject trap = Play.PickUp(player, Play.Spawn(GJCageTrap.TrapItem.spawnPrefab, Vector3.zero));
        // Pitching the camera 45 degrees about x points the player's view down at the floor in
        // front.
        player.gameplayCamera.transform.localRotation = Quaternion.Euler(45f, 0f, 0f);
        Play.Seconds(0.5f);
        FrameDriver.SetMouseButton(0, true);
        // At 1.5 s into the three-second hold the install is still under way, so the ghost and the
        // progress label must both be showing.
        Play.Seconds(1.5f);
        Assert.NotNull(GameObject.Find("GJ_Cage_Placement_Ghost"));
        Assert.True(GuiRecord.Contains("Installing Cage Trap"));
        // Letting go early removes the ghost and leaves the trap a loose phase-0 item.
        FrameDriver.SetMouseButton(0, false);
        Play.Seconds(0.2f);
        Assert.Null(GameObject.Find("GJ_Cage_Placement_Ghost"));
        Assert.Equal(0, trap.GetComponent<GJCageTrapController>().Phase);

        FrameDriver.SetMouseButton(0, true);
        Play.Seconds(1f);
        // Moving the player 2 m along x partway through a hold must also remove the ghost.
        Play.StandAt(player, new Vector3(2f, 0f, 0f), 0f, 45f);
        Play.Seconds(0.2f);
        Assert.Null(GameObject.Find("GJ_Cage_Placement_Ghost"));
        Play.StandAt(player, Vector3.zero, 0f, 45f);
        FrameDriver.SetMouseButton(0, false);
        Play.Seconds(0.5f);
        // The button is let go and pressed again, so this hold starts from zero; 3.2 s is just
        // past the three seconds the install needs.
        FrameDriver.SetMouseButton(0, true);
        Play.Seconds(3.2f);
        FrameDriver.SetMouseButton(0, false);
        GJCageTrapController cage = trap.GetComponent<GJCageTrapController>();
        // An installed cage is no longer held or grabbable, and sits about 1.6 m ahead of the
        // origin along z.
        Assert.Equal(1, cage.Phase);
        Assert.Null(player.currentlyHeldObjectServer);
        Assert.False(trap.grabbable);
        Assert.InRange(cage.transform.position.z, 1.4f, 1.8f);
        Object.Destroy(trap.gameObject);
    }

    [Fact]
    public void HoldingEThreeSecondsFacingAnInstalledCageFoldsItBack()
    {
        GJCageTrapController cage = Install();
        player.gameplayCamera.transform.LookAt(cage.transform.position);
        // One frame after the camera faces the installed cage, the recover prompt must be
        // recorded.
        FrameDriver.Step();
        Assert.True(GuiRecord.Contains("Hold E for 3s to recover cage"));
        FrameDriver.SetKey(Key.E, true);
        Play.Seconds(1.5f);
        Assert.True(GuiRecord.Contains("Recovering Cage Trap"));
        // 1.5 s plus 1.7 s makes a 3.2 s hold of E, just over three seconds. The cage returns to
        // phase 0 and can be picked up again.
        Play.Seconds(1.7f);
        FrameDriver.SetKey(Key.E, false);
        FrameDriver.Step();
        Assert.Equal(0, cage.Phase);
        Assert.True(cage.GetComponent<GrabbableObject>().grabbable);
        Object.Destroy(cage.gameObject);
    }

    [Fact]
    public void AnEnemyWithOneHpIsCapturedIntoScrapAndAStrongerOneBreaksOut()
    {
        GJCageTrapController cage = Install();
        // The crawler spawned with the extra true argument is the weak enemy. Within 0.3 s it is
        // caged in phase 2 with its AI disabled.
        EnemyAI weak = Play.Enemy(typeof(CrawlerAI), cage.transform.position, true);
        Play.Seconds(0.3f);
        Assert.Equal(2, cage.Phase);
        Assert.False(weak.enabled);
        Assert.DoesNotContain(weak, GJCageTrap.ActiveEnemies()); // the merchant plugin drops caged enemies from the list
        // The capture runs to its end: 8.2 s later both the cage and the enemy are destroyed, and
        // one captured-cage scrap of species 5 remains, valued from GJCageTrap.Values.
        Play.Seconds(8.2f);
        // Comparing to null uses Unity's overloaded equality, which is also true for destroyed
        // objects.
        Assert.True(cage == null && weak == null);
        CapturedCageController captured = Object.FindObjectsOfType<CapturedCageController>().Single();
        Assert.Equal(5, captured.species);
        Assert.Equal(GJCageTrap.Values[5], captured.GetComponent<GrabbableObject>().scrapValue);
        Object.Destroy(captured.gameObject);

        cage = Install();
        // The hoarder bug, spawned without the flag, is the stronger enemy: it is held in phase 3
        // and is also off the active list.
        EnemyAI strong = Play.Enemy(typeof(HoarderBugAI), cage.transform.position);
        Play.Seconds(0.3f);
        Assert.Equal(3, cage.Phase);
        Assert.DoesNotContain(strong, GJCageTrap.ActiveEnemies());
        Play.Seconds(2f);
        // At 2.3 s from the spawn the containment orb is showing. At 8.5 s the cage is in phase 4
        // with an escape shard shown and the bug enabled. 1.3 s after that the cage is gone,
        // leaving no scrap and the bug back on the list.
        Assert.True(cage.transform.Find("GJ_Cage_Animated_Root/Rounded_Containment_Orb").gameObject.activeSelf);
        Play.Seconds(6.2f);
        Assert.Equal(4, cage.Phase);
        Assert.True(cage.transform.Find("GJ_Cage_Animated_Root/Escape_Shard_0").gameObject.activeSelf);
        Assert.True(strong.enabled);
        Play.Seconds(1.3f);
        Assert.True(cage == null);
        Assert.Empty(Object.FindObjectsOfType<CapturedCageController>());
        Assert.Contains(strong, GJCageTrap.ActiveEnemies());
        Object.Destroy(strong.gameObject);
    }

    [Fact]
    public void CapturedScrapShowsTheEnemysLookInItsOrbAndReachesTheScanner()
    {
        GJCageTrapController cage = Install();
        Play.Enemy(typeof(CrawlerAI), cage.transform.position, true);
        Play.Seconds(8.6f);
        CapturedCageController captured = Object.FindObjectsOfType<CapturedCageController>().Single();
        // The thumper's look must be built inside the scrap's orb under this child path; the scan
        // node carries the Korean caged name and the value text.
        Assert.NotNull(captured.transform.Find("Full_Size_Captured_Cage/ROUND_Cyan_Orb/OriginalVanilla_thumper/Baked_Enemy_Actual_Meshes/Vanilla_Render_Part"));
        ScanNodeProperties node = captured.GetComponentInChildren<ScanNodeProperties>();
        Assert.Equal("케이지에 갇힌 덩치", node.headerText);
        Assert.Equal("Value: $120", node.subText);

        // The scrap is put 4 m ahead and the camera aimed at its node before the HUD assigns
        // nodes, so that node must be counted as on screen.
        captured.transform.position = new Vector3(0f, 0f, 4f);
        player.gameplayCamera.transform.LookAt(node.transform.position);
        HUDManager.Instance.AssignNewNodes(player);
        // nodesOnScreen is private, so it is read by reflection. If that field is renamed,
        // GetField returns null and this line throws.
        var onScreen = (System.Collections.Generic.List<ScanNodeProperties>)typeof(HUDManager).GetField("nodesOnScreen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(HUDManager.Instance);
        Assert.Contains(node, onScreen);

        Object.Destroy(captured.gameObject);
    }

    [Fact]
    public void HostSendsStateToClientsAnswersSyncAndRejectsAPlaceFromANonPlayerAndAClientAppliesTheState()
    {
        NetworkManager network = NetworkManager.Singleton;
        var outbox = network.CustomMessagingManager.Outbox;
        // Client 7 is a remote client with no player. Whatever fails, the finally block returns
        // the network to the host role and removes it.
        network.AddRemoteClient(7);
        GameObject copy = null;
        try
        {
            GJCageTrapController cage = Install();
            // A state message starts with the cage's 8-byte network object id, read back below,
            // and byte 8 holds the phase, here 1 for installed.
            Assert.Contains(outbox, m => m.MessageName == GJCageTrap.StateMsg && m.ClientId == 7 && m.Payload[8] == 1);
            outbox.Clear();
            // An empty SyncMsg from the client must be answered with exactly one state message.
            network.CustomMessagingManager.DeliverFromClient(7, GJCageTrap.SyncMsg, new byte[0]);
            CustomMessagingManager.OutboxMessage state = Assert.Single(outbox, m => m.MessageName == GJCageTrap.StateMsg);
            Assert.Equal(cage.GetComponent<NetworkObject>().NetworkObjectId, System.BitConverter.ToUInt64(state.Payload, 0));

            GameObject loose = Play.Spawn(GJCageTrap.TrapItem.spawnPrefab, new Vector3(3f, 0f, 0f));
            // A place request is 24 bytes: the loose trap's 8-byte id first, then the float 3 at
            // offset 8, with the rest left zero.
            byte[] place = new byte[24];
            System.BitConverter.GetBytes(loose.GetComponent<NetworkObject>().NetworkObjectId).CopyTo(place, 0);
            System.BitConverter.GetBytes(3f).CopyTo(place, 8);
            network.CustomMessagingManager.DeliverFromClient(7, GJCageTrap.PlaceMsg, place);
            CustomMessagingManager.OutboxMessage ack = Assert.Single(outbox, m => m.MessageName == GJCageTrap.AckMsg);
            // The request comes from a client without a player, so the ack's byte 8 is 0 and the
            // trap stays loose in phase 0.
            Assert.Equal(0, ack.Payload[8]);
            Assert.Equal(0, loose.GetComponent<GJCageTrapController>().Phase);
            Object.Destroy(loose);

            // Client 7's side: its copy of the cage spawns, the host's state places it, and it asks the host for a sync.
            ulong id = cage.GetComponent<NetworkObject>().NetworkObjectId;
            Vector3 placed = cage.transform.position;
            // Destroying the host's cage first leaves only the client's copy, spawned under the
            // same id at (5, 0, 5), to receive the state.
            Object.Destroy(cage.gameObject);
            network.RunAsClient(7);
            copy = Object.Instantiate(GJCageTrap.TrapItem.spawnPrefab, new Vector3(5f, 0f, 5f), Quaternion.identity);
            copy.GetComponent<NetworkObject>().SpawnFromServer(id);
            outbox.Clear();
            // The recorded state payload must place the copy at the host's position in phase 1. On
            // the next frame the client asks the server for a sync.
            Assert.True(network.CustomMessagingManager.DeliverFromServer(GJCageTrap.StateMsg, state.Payload));
            Assert.Equal(1, copy.GetComponent<GJCageTrapController>().Phase);
            Assert.Equal(placed, copy.transform.position);
            FrameDriver.Step();
            Assert.Contains(outbox, m => m.MessageName == GJCageTrap.SyncMsg && m.ClientId == NetworkManager.ServerClientId);
        }
        finally
        {
            network.RunAsHost();
            Object.Destroy(copy);
            network.RemoveRemoteClient(7);
            outbox.Clear();
        }
    }

    [Fact]
    public void AClientRejoiningAfterTheHostHostsAgainInstallsItsCageAndLetsGoOnTheHostsAnswer()
    {
        NetworkManager network = NetworkManager.Singleton;
        network.AddRemoteClient(7);
        // The host leaves and starts again, and client 7 is added once more, as a client rejoining
        // the new session.
        GameNetworkManager.Instance.Disconnect();
        FrameDriver.Step();
        network.StartHost();
        network.AddRemoteClient(7);
        var outbox = network.CustomMessagingManager.Outbox;
        GameObject trap = Play.Spawn(GJCageTrap.TrapItem.spawnPrefab, Vector3.zero);
        try
        {
            // Client 7's side: its own player installs the trap, which asks the host; the host's answer lets it go.
            network.RunAsClient(7);
            PlayerControllerB guest = GameNetworkManager.Instance.localPlayerController;
            // On client 7 the guest player installs the trap 4 m along x. Exactly one PlaceMsg
            // must be queued, and its payload is then replayed on the host as if sent by client 7.
            Play.InstallCage(guest, new Vector3(4f, 0f, 0f), trap);
            byte[] place = Assert.Single(outbox, m => m.MessageName == GJCageTrap.PlaceMsg).Payload;
            network.RunAsHost();
            network.CustomMessagingManager.DeliverFromClient(7, GJCageTrap.PlaceMsg, place);
            Assert.Equal(1, trap.GetComponent<GJCageTrapController>().Phase);
            network.RunAsClient(7);
            // Delivering the host's last ack on the client side makes the guest let go of the
            // trap.
            network.CustomMessagingManager.DeliverFromServer(GJCageTrap.AckMsg, outbox.Last(m => m.MessageName == GJCageTrap.AckMsg).Payload);
            Assert.Null(guest.currentlyHeldObjectServer);
        }
        finally
        {
            network.RunAsHost();
            Object.Destroy(trap);
            network.RemoveRemoteClient(7);
            outbox.Clear();
        }
    }

    [Fact]
    public void CageAudioPlaysProgressLockedAndBreakAlongTheCaptureTimeline()
    {
        GJCageTrapController cage = Install();
        // The merchant plugin clicks the Locked clip as placing starts; the capture's own timeline follows.
        AudioRecord.Clear();
        EnemyAI weak = Play.Enemy(typeof(CentipedeAI), cage.transform.position, true);
        // With the record cleared after installing, only the capture's sounds count. By 6.5 s the
        // progress clip has played but the locked clip has not; it plays within the next second.
        Play.Seconds(6.5f);
        Assert.Contains(AudioRecord.Plays, p => p.clip.name == "CageCaptureProgress_059");
        Assert.DoesNotContain(AudioRecord.Plays, p => p.clip.name == "CageCaptureLocked_059");
        Play.Seconds(1f);
        Assert.Contains(AudioRecord.Plays, p => p.clip.name == "CageCaptureLocked_059");
        Play.Seconds(1f);
        // Every captured cage is destroyed, so the second half starts with none.
        foreach (CapturedCageController captured in Object.FindObjectsOfType<CapturedCageController>()) Object.Destroy(captured.gameObject);

        cage = Install();
        // The baboon hawk, spawned without the flag, breaks out. The loud break clip is checked at
        // 8.5 s, and the test waits 1.3 s more before destroying the enemy.
        EnemyAI strong = Play.Enemy(typeof(BaboonBirdAI), cage.transform.position);
        Play.Seconds(8.5f);
        Assert.Contains(AudioRecord.Plays, p => p.clip.name == "GJ_CageBreak_Loud"); // the merchant plugin's louder break
        Play.Seconds(1.3f);
        Object.Destroy(strong.gameObject);
    }
}
