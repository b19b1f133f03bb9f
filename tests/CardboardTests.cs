/*
 * Runs play-through tests of the cardboard box item against the one shared game. Each test moves
 * the local player through the Play and FrameDriver helpers (stand, look, press, click, wait for
 * game time). It then asserts on GJCardboard's static queries, scene objects, the log, saved data
 * or the network outbox. The constructor puts the player back at the origin before every test, and
 * Dispose undoes box ownership, held items, spawned boxes, death, health and crouching after it.
 * Most tests begin with Stow, which turns a box lying in the world into the player's dedicated
 * box; a later Click puts that box on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoFen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The collection shares the single GameFixture with every class in it, and xUnit runs one
/// collection's tests one at a time, so all of them act on the same player and scene in turn.
/// </summary>
[Collection("game")]
public class CardboardTests : System.IDisposable
{
    /// <summary>
    /// The same player object in every test, so anything a test changes on it must be undone in
    /// Dispose.
    /// </summary>
    private readonly PlayerControllerB player;

    public CardboardTests(GameFixture game)
    {
        player = game.Player;
        // With zero yaw the player faces +z from the origin, which later numbers assume: boxes
        // appear at z 1.2, a drop lands near z 0.65, and enemies stand at positive z.
        Play.StandAt(player, Vector3.zero);
    }

    /// <summary>Leaves no box owned, worn or lying about, and the player whole.</summary>
    public void Dispose()
    {
        // Ownership of a stowed box lives in GJCardboard's static state, not in the scene, so it
        // lasts between tests unless it is reset here.
        GJCardboard.ResetVirtualBoxesForNewRun();
        player.DropAllHeldItems();
        // Catches boxes that were dropped, loaded or left lying; the IsSpawned check skips ones
        // already despawned, and Despawn(true) also destroys them.
        foreach (GrabbableObject box in Object.FindObjectsOfType<GrabbableObject>().Where(GJCardboard.IsCardboard))
            if (box.NetworkObject.IsSpawned) box.NetworkObject.Despawn(true);
        // The damage tests leave the player dead or at 60 health, and wearing leaves him crouched.
        player.isPlayerDead = false;
        player.health = 100;
        player.Crouch(false);
        Play.Seconds(0.3f);
    }

    /// <summary>
    /// Spawns a networked copy of the box prefab and steps one frame, so the box exists in the
    /// scene when this returns.
    /// </summary>
    private static GameObject Box(Vector3 at) => Play.Spawn(GJCardboard.CardboardItem.spawnPrefab, at);

    /// <summary>Lays a box ahead, looks at it and stows it with E; waits out the action cooldown.</summary>
    private void Stow()
    {
        // A distance of 1.2 m keeps the box within reach of the E interaction.
        GameObject box = Box(player.transform.position + player.transform.forward * 1.2f);
        // Aiming 0.6 m above the pivot points the look into the box's body, not at its base.
        player.gameplayCamera.transform.LookAt(box.transform.position + Vector3.up * 0.6f);
        Play.Press(Key.E);
        Play.Seconds(0.25f);
        // Puts the pitch back to level, so later looks start where StandAt leaves them.
        player.gameplayCamera.transform.localRotation = Quaternion.identity;
    }

    private bool Selected => GJCardboard.IsBoxSelected(player);

    [Fact]
    public void TheBoxCostsTwentyFiveAndLiesInTheGroundPose()
    {
        // The shop entry must carry exactly this item at 25; buying from 100 credits then has to
        // leave 100 − 25 = 75.
        Assert.Contains(LethalLib.Modules.Items.shopItems, s => s.item == GJCardboard.CardboardItem && s.price == 25);
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        terminal.groupCredits = 100;
        terminal.Submit("buy cardboard");
        terminal.Submit("confirm");
        Assert.Equal(75, terminal.groupCredits);

        Transform visual = Box(new Vector3(3f, 0f, 3f)).transform.Find("Cardboard_Visual");
        // The visual is knocked to zero and must be back at 0.34 up within 0.1 s, so the ground
        // pose is reapplied, not just set once at spawn.
        visual.localPosition = Vector3.zero;
        Play.Seconds(0.1f);
        Assert.Equal(new Vector3(0f, 0.34f, 0f), visual.localPosition);
        // DeltaAngle turns Unity's 0–360 reading into a signed angle, so a stored 342° reads as
        // −18.
        Assert.Equal(-18f, Mathf.DeltaAngle(0f, visual.localEulerAngles.z), 3);
        Assert.Equal(0.91f, visual.localScale.x, 3);
    }

    [Fact]
    public void EStowsTheBoxInItsOwnSlotThatBackquoteTogglesDigitsAndWheelDeselectAndGDrops()
    {
        Stow();
        // Stowing makes the box owned without a box object: none remains in the scene.
        Assert.True(GJCardboard.OwnsDedicatedBox(player.actualClientId));
        Assert.Empty(Object.FindObjectsOfType<GrabbableObject>().Where(GJCardboard.IsCardboard));
        Assert.True(Selected);
        RectTransform slot = GameObject.Find("GJ_Cardboard_Separate_BOX_Slot").GetComponent<RectTransform>();
        // The dedicated slot sits 52 px right of the fourth regular slot frame (index 3).
        Assert.Equal(HUDManager.Instance.itemSlotIconFrames[3].rectTransform.anchoredPosition + new Vector2(52f, 0f), slot.anchoredPosition);

        // The 0.25 s waits separate the Backquote toggles; two presses in a row go from selected
        // to unselected and back.
        Play.Press(Key.Backquote);
        Play.Seconds(0.25f);
        Assert.False(Selected);
        Play.Press(Key.Backquote);
        Play.Seconds(0.25f);
        Assert.True(Selected);
        // Digit2 picks regular slot index 1, which deselects the box.
        Play.Press(Key.Digit2);
        Assert.False(Selected);
        Assert.Equal(1, player.currentItemSlot);
        Play.Press(Key.Backquote);
        Play.Seconds(0.25f);
        // A downward wheel step of −120 also deselects, after Backquote selected it again.
        FrameDriver.SetScroll(new Vector2(0f, -120f));
        FrameDriver.Step();
        Assert.False(Selected);
        Play.Press(Key.Backquote);
        Play.Seconds(0.25f);

        // G drops the box: exactly one box object appears, ownership ends, and it lands about 0.65
        // m ahead and 0.04 m up, network-spawned.
        Play.Press(Key.G);
        GrabbableObject dropped = Object.FindObjectsOfType<GrabbableObject>().Single(GJCardboard.IsCardboard);
        Assert.False(GJCardboard.OwnsDedicatedBox(player.actualClientId));
        Assert.Equal(0.65f, dropped.transform.position.z, 2);
        Assert.Equal(0.04f, dropped.transform.position.y, 2);
        Assert.True(dropped.NetworkObject.IsSpawned);
    }

    [Fact]
    public void AClickOnTheGroundPutsTheSelectedBoxOnCrouchedWithoutSprintDroppingWhatIsHeld()
    {
        // The doll lies 1 m ahead; picking it up fills slot 0, so the later click has something to
        // drop.
        GameObject dog = Play.Spawn(GJDogDollPlugin.DogItem.spawnPrefab, Vector3.forward);
        try
        {
            player.gameplayCamera.transform.LookAt(dog.transform.position + Vector3.up * 0.02f);
            Play.Press(Key.E);
            Assert.NotNull(player.ItemSlots[0]);
            Stow();
            // Cleared so that the hide clip found below can only come from this click.
            AudioRecord.Clear();
            // One click on the ground both drops the held doll, emptying slot 0, and starts
            // wearing the selected box.
            Play.Click();
            Assert.Null(player.ItemSlots[0]);
            Assert.False(dog.GetComponent<GrabbableObject>().isHeld);
            Play.Seconds(0.5f);
            Assert.True(GJCardboard.IsLocalHidden(player));
            Assert.True(player.isCrouching);
            Assert.Contains(AudioRecord.Plays, p => p.clipName == "GJ_Cardboard_cardboard_hide");
            // Shift while wearing must not start a sprint.
            Play.Press(Key.LeftShift);
            Assert.False(player.isSprinting);
            Play.Seconds(0.5f);
            // By one second after the click, the third-person wear animation is complete.
            Assert.Equal(1f, GJCardboard.GetThirdPersonWearProgress(player.actualClientId));
        }
        finally { Object.Destroy(dog); }
    }

    /// <summary>An enemy of the game spawned ahead of the player and facing him.</summary>
    private T Enemy<T>(float z) where T : EnemyAI
    {
        // The enemy spawns 1 m up and z metres ahead of the player.
        T enemy = (T)Play.Enemy(typeof(T), player.transform.position + new Vector3(0f, 1f, z));
        // Yaw 180 faces −z, back toward a player who stands at a smaller z.
        enemy.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        return enemy;
    }

    [Fact]
    public void AWornBoxHidesThePlayerFromEnemiesThatWereNotHostileYetMeleeInReachStillLandsExceptThroughClosedHangarDoors()
    {
        // Two giants stand on the same spot, so only their targeting differs; every enemy goes
        // into all for the clean-up.
        ForestGiantAI calm = Enemy<ForestGiantAI>(6f), hostile = Enemy<ForestGiantAI>(6f);
        GiantKiwiAI kiwi = Enemy<GiantKiwiAI>(6f);
        FlowermanAI bracken = Enemy<FlowermanAI>(6f);
        RadMechAI oldBird = Enemy<RadMechAI>(6f);
        PumaAI feiopar = Enemy<PumaAI>(6f);
        BaboonBirdAI hawk = Enemy<BaboonBirdAI>(6f);
        EnemyAI[] all = { calm, hostile, kiwi, bracken, oldBird, feiopar, hawk };
        // Null until the dog spawns late in the test, so the clean-up skips it if the test fails
        // earlier.
        MouthDogAI dog = null;
        try
        {
            // Four enemies already hunt the player before he hides; the calm giant, the kiwi and
            // the hawk don't yet.
            hostile.targetPlayer = bracken.targetPlayer = oldBird.targetPlayer = feiopar.targetPlayer = player;
            // The calm giant sees the player before the box goes on, so the nulls below come from
            // the box.
            Assert.Same(player, calm.CheckLineOfSightForPlayer());
            Stow();
            Play.Click();
            Play.Seconds(1f);

            Assert.False(calm.PlayerIsTargetable(player));
            Assert.Null(calm.CheckLineOfSightForPlayer());
            Assert.Null(calm.CheckLineOfSightForClosestPlayer());
            Assert.Null(calm.GetClosestPlayer());
            Assert.Null(calm.GetAllPlayersInLineOfSight());
            // A giant that was already hostile still finds the player, and the kiwi still sees
            // him.
            Assert.Same(player, hostile.GetClosestPlayer());
            Assert.Same(player, kiwi.CheckLineOfSightForPlayer());
            // Enemies in the shown kinds drop an existing target once the box is worn.
            Assert.Null(bracken.targetPlayer);
            Assert.Null(oldBird.targetPlayer);
            Assert.Null(feiopar.targetPlayer);
            // A target given to the hawk after hiding is cleared within 0.1 s.
            hawk.targetPlayer = player;
            Play.Seconds(0.1f);
            Assert.Null(hawk.targetPlayer);
            Assert.Equal(0f, ((IVisibleThreat)player).GetVisibility());

            Collider body = player.GetComponent<CharacterController>();
            // At 6 m the calm giant's touch finds no player; moved to z 2 it finds him, so melee
            // in reach still lands.
            Assert.Null(calm.MeetsStandardPlayerCollisionConditions(body));
            calm.transform.position = new Vector3(0f, 0f, 2f);
            Assert.Same(player, calm.MeetsStandardPlayerCollisionConditions(body));

            // In the ship, an eyeless dog's touch is kept out by the closed hangar doors and kills with them open.
            Transform button = GameObject.Find("HangarDoorButton").transform;
            // Stands 1 m to the side of and 1.2 m below the hangar door button, looks at it and
            // presses it; the test relies on this first press leaving the doors closed.
            Play.StandAt(player, button.position + new Vector3(-1f, -1.2f, 0f));
            player.gameplayCamera.transform.LookAt(button.position);
            Play.Press(Key.E);
            // The dog spawns 0.3 m ahead, close enough to touch the player.
            dog = Enemy<MouthDogAI>(0.3f);
            Play.Seconds(0.3f);
            Assert.False(player.isPlayerDead);
            Play.Press(Key.E);
            Play.Seconds(0.3f);
            Assert.True(player.isPlayerDead);
        }
        finally { foreach (EnemyAI enemy in all.Append(dog)) if (enemy != null) Object.Destroy(enemy.gameObject); }
    }

    /// <summary>
    /// Counts break pieces anywhere in the scene, active or not.
    /// </summary>
    private int Pieces => Object.FindObjectsOfType<Transform>().Count(t => t.name == "CardboardBreakPiece");

    [Fact]
    public void DamageOrDeathBreaksTheWornBoxIntoPiecesAndACrawlerHitsOnlyAPlayerInsideTheFacility()
    {
        // The crawler is tested inside the facility, where its hit must land.
        Play.GoThroughEntrance(player);
        Stow();
        Play.Click();
        Play.Seconds(1f);
        CrawlerAI crawler = Enemy<CrawlerAI>(4f);
        crawler.agent.SetDestination(player.transform.position);
        // Runs frames until the first drop in health, for at most 180 frames.
        for (int i = 0; i < 180 && player.health == 100; i++) FrameDriver.Step();
        Vector3 hit = player.transform.position;
        // Back outside but standing on the same spot, the player must take no further hit in 1.5
        // s, so health ends at 60 after a single hit of 40.
        Play.GoThroughEntrance(player);
        Play.StandAt(player, hit);
        Play.Seconds(1.5f);
        Object.Destroy(crawler.gameObject);
        Assert.Equal(60, player.health);
        // The hit breaks the worn box: ownership ends, six pieces appear, and they are gone 3.1 s
        // later.
        Assert.False(GJCardboard.OwnsDedicatedBox(player.actualClientId));
        Assert.Equal(6, Pieces);
        Play.Seconds(3.1f);
        Assert.Equal(0, Pieces);

        Stow();
        Play.Click();
        Play.Seconds(1f);
        // Lethal damage of 200 breaks a worn box the same way, into six pieces; Dispose revives
        // the player afterwards.
        player.DamagePlayer(200);
        Assert.True(player.isPlayerDead);
        Assert.False(GJCardboard.OwnsDedicatedBox(player.actualClientId));
        Assert.Equal(6, Pieces);
    }

    [Fact]
    public void ASnareFleaOnTheCeilingDropsOntoAPlayerBelowButNotOntoOneHiddenInTheBox()
    {
        Play.GoThroughEntrance(player);
        // Spawns the flea 3 m above the player; hidden stays null until the second flea spawns.
        EnemyAI seen = Play.Enemy(typeof(CentipedeAI), player.transform.position + Vector3.up * 3f), hidden = null;
        try
        {
            // Forced into state 1, the flea picks the player as its target and moves on to state 2
            // within 0.1 s.
            seen.currentBehaviourStateIndex = 1;
            Play.Seconds(0.1f);
            Assert.Same(player, seen.targetPlayer);
            Assert.Equal(2, seen.currentBehaviourStateIndex);

            Stow();
            Play.Click();
            Play.Seconds(1f);
            // A second flea over the hidden player takes no target and stays in state 1 for 0.5 s.
            hidden = Play.Enemy(typeof(CentipedeAI), player.transform.position + Vector3.up * 3f);
            hidden.currentBehaviourStateIndex = 1;
            Play.Seconds(0.5f);
            Assert.Null(hidden.targetPlayer);
            Assert.Equal(1, hidden.currentBehaviourStateIndex);
        }
        finally
        {
            // Goes back out through the exit, so the next test starts outside.
            Play.GoThroughEntrance(player);
            Object.Destroy(seen.gameObject);
            if (hidden != null) Object.Destroy(hidden.gameObject);
        }
    }

    [Fact]
    public void LeavingAsHostSavesOwnedBoxesAsShipItemsAndEndsThemTheNextLobbyLoadsThemAndANewRunClearsThem()
    {
        GameNetworkManager game = GameNetworkManager.Instance;
        // Standing at the elevator transform puts the player in the ship before the box is stowed.
        Play.StandAt(player, StartOfRound.Instance.elevatorTransform.position);
        Stow();
        game.Disconnect();
        Play.Seconds(0.1f);
        // A saved ship item is identified by its index in the game's item list.
        int box = StartOfRound.Instance.allItemsList.itemsList.IndexOf(GJCardboard.CardboardItem);
        // This form of Single requires exactly one saved id equal to the box's index; other ids
        // may be present.
        Assert.Single(ES3.Load<int[]>("shipGrabbableItemIDs", game.currentSaveFileName), box);
        Assert.Contains("box=1", Play.Log());

        // Leaving ends the lobby; hosting the next one on the same save, the round's load puts the box in the ship.
        Assert.False(GJCardboard.OwnsDedicatedBox(player.actualClientId));
        // Hosting again on the same save must load one box inside the ship's inner room bounds.
        NetworkManager.Singleton.StartHost();
        Play.Seconds(0.1f);
        GrabbableObject loaded = Object.FindObjectsOfType<GrabbableObject>().Single(GJCardboard.IsCardboard);
        Assert.True(StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(loaded.transform.position));
        // E on the loaded box stows it again, so the player owns it for the save below.
        player.gameplayCamera.transform.LookAt(loaded.transform.position);
        Play.Press(Key.E);
        // A save during play keeps the owned box without leaving one behind.
        int saved = Play.Log().Split("box=1").Length;
        game.SaveGame();
        Assert.Equal(saved + 1, Play.Log().Split("box=1").Length);
        Assert.Empty(Object.FindObjectsOfType<GrabbableObject>().Where(GJCardboard.IsCardboard));
        Assert.True(GJCardboard.OwnsDedicatedBox(player.actualClientId));
        // Resetting the saved game values, as a new run does, ends ownership.
        game.ResetSavedGameValues();
        Assert.False(GJCardboard.OwnsDedicatedBox(player.actualClientId));
    }

    /// <summary>
    /// Packs a request as one action byte followed by the 8-byte network object id, 9 bytes in all;
    /// ToArray returns the written bytes and the using block disposes the writer.
    /// </summary>
    private static byte[] Request(byte action, ulong item)
    {
        using FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(action); w.WriteValueSafe(item);
        return w.ToArray();
    }

    [Fact]
    public void AGuestsOwnClickAsksTheHostToPutTheBoxOnAndTheWornBoxIsSeenWithItsLowerRim()
    {
        NetworkManager net = NetworkManager.Singleton;
        // Adds a remote client 7, whose player is found by its client id.
        net.AddRemoteClient(7);
        PlayerControllerB guest = StartOfRound.Instance.allPlayerScripts.Single(p => p.isPlayerControlled && p.actualClientId == 7);
        try
        {
            // The box lies 1 m ahead of the guest along z.
            guest.transform.position = new Vector3(3f, 0f, 0f);
            ulong box = Box(new Vector3(3f, 0f, 1f)).GetComponent<NetworkObject>().NetworkObjectId;
            // Action 0 is delivered as if client 7 sent it.
            net.CustomMessagingManager.DeliverFromClient(7, "gj.items.cardboard.035.request", Request(0, box));

            // Client 7's side: the host's answer gives it the box, and its own click asks the host to put it on.
            byte[] owned = net.CustomMessagingManager.Outbox.Last(m => m.MessageName == "gj.items.cardboard.035.state" && m.ClientId == 7).Payload;
            // The outbox is cleared after switching roles, so the single request found below must
            // come from the guest's own click.
            net.RunAsClient(7);
            net.CustomMessagingManager.Outbox.Clear();
            net.CustomMessagingManager.DeliverFromServer("gj.items.cardboard.035.state", owned);
            Play.Seconds(0.3f);
            Play.Click();
            byte[] wear = Assert.Single(net.CustomMessagingManager.Outbox, m => m.MessageName == "gj.items.cardboard.035.request").Payload;
            // Back as host, the guest's request is delivered, and the log must show the rim made
            // for wearer 7.
            net.RunAsHost();
            net.CustomMessagingManager.DeliverFromClient(7, "gj.items.cardboard.035.request", wear);
            Play.Seconds(1f);
            Assert.Contains("[BOX APRON 036] Created lower rim for wearer=7", Play.Log());
        }
        finally
        {
            // The host role, client list and outbox are restored even if an assertion failed.
            net.RunAsHost();
            net.RemoveRemoteClient(7);
            net.CustomMessagingManager.Outbox.Clear();
        }
    }

    /// <summary>
    /// Builds a path in the BepInEx config folder; for example, "ground" gives
    /// gj.items.cardboard.ground.cfg.
    /// </summary>
    private static string Config(string name) => Path.Combine(BepInEx.Paths.ConfigPath, "gj.items.cardboard." + name + ".cfg");

    /// <summary>What a restart does: the file is read again on the next use.</summary>
    private static void Reload(System.Type type, string flag) =>
        type.GetField(flag, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);

    [Fact]
    public void F6OpensTheEditorsWhoseKeysAndTypedNumbersMoveValuesThatF8SavesForAReload()
    {
        Stow();
        // The box position before any editing; the finally block writes it back.
        Vector3 ready = GJCardboardNativeArms.ReadBoxPosition(0);
        try
        {
            Play.Press(Key.F6);
            Assert.True(GJCardboardNativeArms.IsCalibrationOpen);
            Assert.True(GuiRecord.Contains("종이박스 정밀 조절 · 1인칭"));
            // The left hand bone of the arms rig, used to see edits take effect.
            Transform hand = GameObject.Find("GJ_ORIGINAL_LethalCompany_ArmsSkinRig_BOX").GetComponentsInChildren<Transform>().First(t => t.name == "OriginalBone_hand.L");
            Play.Seconds(0.2f);
            Vector3 held = hand.position;
            Play.Press(Key.PageUp);
            // PageUp must raise the hand by more than 1 cm.
            Assert.True(hand.position.y > held.y + 0.01f);
            Play.Press(Key.Backspace);
            // Two F7 presses change the selected entry, and the GUI then names it.
            Play.Press(Key.F7);
            Play.Press(Key.F7);
            Assert.True(GuiRecord.Contains("선택: 상자 위치"));
            Play.Press(Key.RightArrow);
            // RightArrow moves the box x by a step of 0.025.
            Assert.Equal(ready.x + 0.025f, GJCardboardNativeArms.ReadBoxPosition(0).x, 4);
            // The first argument is the field's expected current text, the x value with four
            // decimals and a dot (0.1 + 0.025 shows as 0.1250); it is replaced with 0.3.
            GuiRecord.QueueTextInput((ready.x + 0.025f).ToString("F4", System.Globalization.CultureInfo.InvariantCulture), "0.3");
            Play.Seconds(0.1f);
            Assert.Equal(0.3f, GJCardboardNativeArms.ReadBoxPosition(0).x, 4);
            // After saving, the value in memory is set back and the loaded flag cleared, so
            // reading 0.3 again has to come from the file.
            Play.Press(Key.F8);
            GJCardboardNativeArms.WriteBoxPosition(0, ready);
            Reload(typeof(GJCardboardNativeArms), "calibrationLoaded");
            Assert.Equal(0.3f, GJCardboardNativeArms.ReadBoxPosition(0).x, 4);

            // F5 switches to the third-person mirror editor, whose PageUp moves the body model's
            // hand.
            Play.Press(Key.F5);
            Assert.True(GuiRecord.Contains("종이박스 정밀 조절 · 3인칭 거울"));
            Transform bodyHand = player.thisPlayerModel.bones.First(t => t.name == "hand.L");
            held = bodyHand.position;
            Play.Press(Key.PageUp);
            Assert.True(bodyHand.position.y > held.y + 0.01f);
            Play.Press(Key.Backspace);
            // F8 writes the third-person file, and F6 then closes the editors.
            Play.Press(Key.F8);
            Assert.True(File.Exists(Config("thirdperson")));
            Play.Press(Key.F6);
            Assert.False(GJCardboardNativeArms.IsCalibrationOpen);

            // Dropping the box lets F6 open the ground editor on the box lying in the world.
            Play.Press(Key.G);
            Transform visual = Object.FindObjectsOfType<GrabbableObject>().Single(GJCardboard.IsCardboard).transform.Find("Cardboard_Visual");
            Play.Press(Key.F6);
            Assert.True(GuiRecord.Contains("종이박스 정밀 조절 · 바닥"));
            Play.Press(Key.PageUp);
            Play.Seconds(0.1f);
            // PageUp raises the ground pose from 0.34 to 0.365, a step of 0.025.
            Assert.Equal(0.365f, visual.localPosition.y, 4);
            Play.Press(Key.F8);
            Play.Press(Key.Backspace);
            // Clearing the flag makes the next frame read the saved file again, and the height
            // must still be 0.365.
            Reload(typeof(GJCardboardGround), "loaded");
            Play.Seconds(0.1f);
            Assert.Equal(0.365f, visual.localPosition.y, 4);
            Play.Press(Key.Backspace);
            Play.Press(Key.F6);
        }
        finally
        {
            // Closes the editors, restores the box position and deletes all three files, so no
            // saved values carry into other tests.
            GJCardboardNativeArms.CloseCalibration();
            GJCardboardNativeArms.WriteBoxPosition(0, ready);
            foreach (string name in new[] { "nativehands", "thirdperson", "ground" }) File.Delete(Config(name));
        }
    }

    [Fact]
    public void TheArmsHoldTheBoxOthersSeeItOnTheWearerAndTheVisorShowsInside()
    {
        Camera other = new GameObject("OtherPlayerCamera").AddComponent<Camera>();
        // A separate camera 4 m ahead at 1.6 m high looks back at the player.
        other.transform.position = new Vector3(0f, 1.6f, 4f);
        bool? boxSeen = null, visorSeen = null;
        // onPreRender fires for every camera, so the check runs only for the other camera and
        // records what is shown just before it renders.
        Camera.CameraCallback look = cam =>
        {
            if (cam != other) return;
            boxSeen = !GameObject.Find("Real3PBox_Mesh").GetComponent<MeshRenderer>().forceRenderingOff;
            GameObject visor = GameObject.Find("GJ_Original_LethalCompany_Visor_InsideHandle");
            visorSeen = visor != null && visor.GetComponent<MeshRenderer>().enabled && !visor.GetComponent<MeshRenderer>().forceRenderingOff;
        };
        Camera.onPreRender += look;
        try
        {
            Stow();
            Assert.NotNull(GameObject.Find("GJ_ORIGINAL_LethalCompany_ArmsSkinRig_BOX"));
            Assert.Contains("both rim contacts active", Play.Log());
            // The other camera sees the held box while the local view hides it (forceRenderingOff
            // true), so visibility differs per camera.
            Assert.True(boxSeen);
            Assert.False(visorSeen);
            Assert.True(GameObject.Find("Real3PBox_Mesh").GetComponent<MeshRenderer>().forceRenderingOff);

            Play.Click();
            Play.Seconds(1f);
            // Once worn, the player's own model is hidden, the box stays visible to the other
            // camera, and so does the visor.
            Assert.True(player.thisPlayerModel.forceRenderingOff);
            Assert.True(boxSeen);
            Assert.True(visorSeen);
        }
        finally
        {
            // The event is static, so without this the handler would outlive the test.
            Camera.onPreRender -= look;
            Object.Destroy(other.gameObject);
        }
    }

    [Fact]
    public void ASecondBoxIsHeldAsAnItemThatAClickWearsAndAHitOnlyTakesOff()
    {
        Stow();
        // With the dedicated box already owned, the second box goes into the hand as a regular
        // item.
        GameObject second = Box(player.transform.position + player.transform.forward * 1.2f);
        player.gameplayCamera.transform.LookAt(second.transform.position + Vector3.up * 0.6f);
        Play.Press(Key.E);
        Assert.Same(second.GetComponent<GrabbableObject>(), player.currentlyHeldObjectServer);
        Play.Press(Key.Backquote);
        Play.Seconds(0.25f);
        // After Backquote, the click wears the held second box, as IsRegularBoxHidden shows.
        Play.Click();
        Play.Seconds(0.5f);
        Assert.True(GJCardboard.IsRegularBoxHidden(player));
        Assert.True(player.isCrouching);
        // A 10-point hit only takes the regular box off: it stays held, and the dedicated box
        // stays owned.
        player.DamagePlayer(10);
        Assert.False(GJCardboard.IsRegularBoxHidden(player));
        Assert.Same(second.GetComponent<GrabbableObject>(), player.currentlyHeldObjectServer);
        Assert.True(GJCardboard.OwnsDedicatedBox(player.actualClientId));
    }

    [Fact]
    public void TheBoxIsNotPutOnInTheAir()
    {
        Stow();
        // Space held during the click makes the player jump, and in the air the click must neither
        // conceal nor crouch him.
        FrameDriver.SetKey(Key.Space, true);
        Play.Click();
        FrameDriver.SetKey(Key.Space, false);
        Play.Seconds(0.5f);
        Assert.False(GJCardboard.IsLocalConcealing(player));
        Assert.False(player.isCrouching);
    }
}
