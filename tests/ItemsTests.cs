/*
 * Tests the dog doll item and the wood plank against a live game scene that every test in the
 * "game" collection shares, so each test puts the scene back in its finally block. xUnit builds a
 * new instance for every test, and the constructor stands the player at the origin each time.
 * Tests drive input through Play and FrameDriver: Dog spawns a doll with a set battery charge, and
 * Hold aims at an item and presses E. Buy measures the credits a terminal order spends. AtDoor,
 * Board and Reset place the player at a door, barricade it and then clear it again.
 */
using System.IO;
using System.Linq;
using AlnoFen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>Hears the noises the round manager plays.</summary>
public sealed class Ears : MonoBehaviour, INoiseListener
{
    /// <summary>
    /// Counts DetectNoise calls; a test sets it back to zero right before the span it measures.
    /// </summary>
    public int heard;
    /// <summary>
    /// Every call counts once, whatever the position, loudness or ID.
    /// </summary>
    public void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => heard++;
}

/// <summary>
/// xUnit never runs two classes of one collection at the same time, so these tests and the merchant
/// tests take turns on one shared scene and fixture.
/// </summary>
[Collection("game")]
public class ItemsTests
{
    private readonly PlayerControllerB player;
    /// <summary>
    /// Looked up once per test instance, and so once per test.
    /// </summary>
    private readonly Terminal terminal = Object.FindObjectOfType<Terminal>();

    public ItemsTests(GameFixture game)
    {
        player = game.Player;
        // Every test begins with the player at the world origin, which later offsets such as the
        // shovel and dog spawn points depend on.
        Play.StandAt(player, Vector3.zero);
    }

    /// <summary>
    /// Spawns a dog doll at (2, 0, 2) with its battery charge set as a fraction of full.
    /// </summary>
    private static GameObject Dog(float charge)
    {
        GameObject dog = Object.Instantiate(GJDogDollPlugin.DogItem.spawnPrefab, new Vector3(2f, 0f, 2f), Quaternion.identity);
        // The battery is set before Spawn, and one frame is stepped afterwards, so the doll is
        // live when it is returned.
        dog.GetComponent<GrabbableObject>().insertedBattery = new Battery(false, charge);
        dog.GetComponent<NetworkObject>().Spawn();
        FrameDriver.Step();
        return dog;
    }

    /// <summary>Lays the item at the player's feet, looks at it and picks it up with E.</summary>
    private GrabbableObject Hold(GameObject item)
    {
        // Puts the item one unit in front of the player and aims 0.02 above its origin. Pressing E
        // must then grab exactly this item, or the Assert.Same check fails the test.
        item.transform.position = player.transform.position + player.transform.forward;
        player.gameplayCamera.transform.LookAt(item.transform.position + Vector3.up * 0.02f);
        Play.Press(Key.E);
        Assert.Same(item.GetComponent<GrabbableObject>(), player.currentlyHeldObjectServer);
        return player.currentlyHeldObjectServer;
    }

    /// <summary>
    /// Skips nulls. Unity's overloaded == also treats a destroyed object as null, so an item
    /// already used up is ignored.
    /// </summary>
    private static void Despawn(Component item) { if (item != null) item.GetComponent<NetworkObject>().Despawn(true); }

    private int Buy(string noun)
    {
        // Credits are reset to 100 first, so the return value is the price paid. For example, 100
        // left at 70 returns 30.
        terminal.groupCredits = 100;
        terminal.Submit("buy " + noun);
        terminal.Submit("confirm");
        return 100 - terminal.groupCredits;
    }

    /// <summary>Stands before the level's single door (or a leaf of its double door), 1.5 m away, looking at it.</summary>
    private DoorLock AtDoor(bool paired = false, float distance = 1.5f)
    {
        // With paired false this picks a single door; with true it picks one leaf of a double
        // door. First throws if the level has no door of that kind.
        DoorLock door = Object.FindObjectsOfType<DoorLock>().First(d => (d.twinDoor != null) == paired);
        // Backs the player off along the door's forward axis. The default of 1.5 m is within
        // reach, while the out-of-reach test passes 2.8 m.
        Play.StandAt(player, door.transform.position - door.transform.forward * distance);
        return door;
    }

    /// <summary>Takes the boards away and leaves the door unlocked and closed, as the next test finds it.</summary>
    private void Reset(DoorLock door)
    {
        // Boards are cleared before the unlock, and the door is toggled only when it is open, so
        // it ends closed whatever state the test left it in.
        WoodPlankSystem.ClearBoards();
        door.UnlockDoor();
        if (Opened(door)) door.OpenOrCloseDoor(player);
    }

    /// <summary>Picks up a new plank and clicks it onto the door ahead.</summary>
    private GrabbableObject Board()
    {
        GrabbableObject plank = Hold(Play.Spawn(WoodPlankSystem.PlankItem.spawnPrefab, Vector3.zero));
        // Levels the camera, so the player looks straight ahead at the door AtDoor faced them to.
        player.gameplayCamera.transform.localRotation = Quaternion.identity;
        // A 0.4 s pause comes before each plank click in these tests.
        Play.Seconds(0.4f);
        Play.Click();
        return plank;
    }

    /// <summary>
    /// isDoorOpened is not public, so it is read through Harmony's reflection helper.
    /// </summary>
    private static bool Opened(DoorLock door) => (bool)HarmonyLib.AccessTools.Field(typeof(DoorLock), "isDoorOpened").GetValue(door);

    /// <summary>
    /// A barricade is a child of the door named after the door's network id; this returns null when
    /// there is none.
    /// </summary>
    private static GameObject Barricade(DoorLock door) => door.transform.Find("GJItems_Barricade_" + door.NetworkObjectId)?.gameObject;

    [Fact]
    public void PoppyIsAThirtyCreditShopItemWithItsBatteryAndMigratedConfig()
    {
        Assert.Contains(LethalLib.Modules.Items.shopItems, i => i.item == GJDogDollPlugin.DogItem && i.price == 30);
        // Ordering by the English noun and by the Korean alias must each cost 30 credits.
        Assert.Equal(30, Buy("poppy"));
        // The last ordered index points into buyableItemsList, which shows what the order actually
        // bought.
        Assert.Equal(GJDogDollPlugin.DogItem, terminal.buyableItemsList[terminal.orderedItemsFromTerminal.Last()]);
        Assert.Equal(30, Buy("뽀삐"));
        Assert.True(GJDogDollPlugin.DogItem.requiresBattery);
        Assert.Equal(300f, GJDogDollPlugin.DogItem.batteryUsage);
        // The written config must show the capacity migration flag and a 300 s duration.
        string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "gj.noisydog.cfg"));
        Assert.Contains("CapacityUpgraded_v039 = true", config);
        Assert.Contains("DurationSeconds = 300", config);
        Assert.Equal(25f, GJDogDollPlugin.ThrowSpeed.Value);
        GameObject dog = Play.Spawn(GJDogDollPlugin.DogItem.spawnPrefab, new Vector3(3f, 0f, 0f));
        // A freshly spawned doll reports its full 300 s, matching batteryUsage.
        Assert.Equal(300f, dog.GetComponent<DogDollController>().SecondsLeft);
        Despawn(dog.transform);
    }

    [Fact]
    public void HoldingPoppyEOnAShovelPicksItUpIntoAFreeSlot()
    {
        // The doll (full charge) and a shovel both spawn at (2, 0, 2), and Hold moves each one in
        // front of the player in turn.
        GrabbableObject poppy = Dog(1f).GetComponent<GrabbableObject>(), other = Play.Spawn(Play.GameItem("Shovel").spawnPrefab, new Vector3(2f, 0f, 2f)).GetComponent<GrabbableObject>();
        Hold(poppy.gameObject);
        Hold(other.gameObject);
        // The doll stays in slot 0, the shovel lands in slot 1, and slot 1 becomes current.
        // Pressing E while holding the doll therefore filled a free slot rather than swapping.
        Assert.Equal((poppy, other, 1), (player.ItemSlots[0], player.ItemSlots[1], player.currentItemSlot));
        Assert.True(poppy.isHeld && poppy.isPocketed);
        // Switches back to slot 0 before dropping everything.
        Play.Press(Key.Digit1);
        player.DropAllHeldItems();
        Despawn(poppy);
        Despawn(other);
    }

    [Fact]
    public void RTogglesTheSongThatMakesNoiseAndDrainsTheBatteryUntilItStops()
    {
        Ears ears = new GameObject("Ears").AddComponent<Ears>();
        ears.gameObject.AddComponent<BoxCollider>();
        // The listener sits 6 m from the origin on the side away from the doll's spawn point.
        ears.transform.position = new Vector3(-6f, 0.5f, 0f);
        // With batteryUsage 300, a full charge lasts 300 s, so 0.02 lasts about 6 s of playing.
        GameObject dog = Dog(0.02f);
        DogDollController doll = dog.GetComponent<DogDollController>();
        AudioSource song = dog.transform.Find("DogVisual").GetComponent<AudioSource>();
        Hold(dog);
        Play.Press(Key.R);
        Assert.True(doll.Playing);
        // The first play of 0.3 s and a second press check that R toggles off as well as on.
        Play.Seconds(0.3f);
        Play.Press(Key.R);
        Assert.False(doll.Playing);
        Play.Seconds(0.3f);
        // Only noises from the next play are counted.
        ears.heard = 0;
        Play.Press(Key.R);
        Play.Seconds(2f);
        Assert.True(song.isPlaying && song.clip == GJDogDollPlugin.DogSong);
        // Two noises reach the listener in the first 2 s of playing.
        Assert.Equal(2, ears.heard);
        // Total play is about 2.3 s, so the charge is about 0.02 - 2.3/300 ≈ 0.012, inside the
        // range.
        Assert.InRange(dog.GetComponent<GrabbableObject>().insertedBattery.charge, 0.005f, 0.015f);
        // Four more seconds bring the total past the roughly 6 s the charge lasts, so the song
        // must have stopped by itself, after five noises in all.
        Play.Seconds(4f);
        Assert.False(doll.Playing || song.isPlaying);
        Assert.Equal(5, ears.heard);
        Assert.True(dog.GetComponent<GrabbableObject>().insertedBattery.empty);
        // R on an empty battery does not start the song.
        Play.Press(Key.R);
        Assert.False(doll.Playing);
        player.DiscardHeldObject();
        Despawn(dog.transform);
        Object.Destroy(ears.gameObject);
    }

    [Fact]
    public void LeftClickThrowsPoppyAlongAnArcItLandsForEveryoneAndAChargerRefillsIt()
    {
        NetworkManager network = NetworkManager.Singleton;
        // Remote client 7 exists so messages sent to other players can be checked in the outbox.
        network.AddRemoteClient(7);
        GameObject dog = Dog(0.02f);
        try
        {
            Hold(dog);
            player.gameplayCamera.transform.localRotation = Quaternion.identity;
            // Cleared just before the throw, so the checks below only see messages the throw
            // caused.
            network.CustomMessagingManager.Outbox.Clear();
            Play.Click();
            Play.Seconds(1.8f);
            // The merchant plugin throws Poppy the vanilla way: dropped at the aimed spot, 10 m
            // ahead here, with no flight of the doll's own.
            Assert.False(dog.GetComponent<DogDollController>().IsCustomFlightActive);
            // With the player at the origin looking straight ahead, the doll rests at x 0, z 10.
            Assert.Equal(new Vector2(0f, 10f), new Vector2(dog.transform.position.x, dog.transform.position.z));
            Assert.DoesNotContain(network.CustomMessagingManager.Outbox, m => m.MessageName == "gj.dogdoll.v034.flightstart");

            Hold(dog);
            Transform charger = Object.FindObjectOfType<ItemCharger>().transform;
            // Stands 1.5 m to the -x side of the charger and 1.2 m lower, turned 90° to face it.
            Play.StandAt(player, charger.position + new Vector3(-1.5f, -1.2f, 0f), 90f);
            player.gameplayCamera.transform.LookAt(charger.position);
            Play.Press(Key.E);
            // Charging refills the doll to its full 300 s and sends the new state to client 7.
            Assert.Equal(300f, dog.GetComponent<DogDollController>().SecondsLeft);
            Assert.Contains(network.CustomMessagingManager.Outbox, m => m.MessageName == "gj.dogdoll.v030.state" && m.ClientId == 7);
        }
        finally
        {
            // Cleanup runs even when an assert fails: the doll is dropped and despawned, and the
            // remote client is removed.
            player.DiscardHeldObject();
            Despawn(dog.transform);
            network.RemoveRemoteClient(7);
        }
    }

    [Fact]
    public void APlankClickedAtAClosedDoorBoardsItUpAndAnOpenDoorShowsATip()
    {
        // The plank must be registered at 20 credits and cost 20 to order.
        Assert.Contains(LethalLib.Modules.Items.shopItems, i => i.item == WoodPlankSystem.PlankItem && i.price == 20);
        Assert.Equal(20, Buy("woodplank"));
        DoorLock door = AtDoor();
        try
        {
            GrabbableObject plank = Hold(Play.Spawn(WoodPlankSystem.PlankItem.spawnPrefab, Vector3.zero));
            player.gameplayCamera.transform.localRotation = Quaternion.identity;
            // With the plank held and the door closed in front, E opens the door, so the next
            // click targets an open door.
            Play.Press(Key.E);
            Assert.True(Opened(door));
            Play.Seconds(0.4f);
            Play.Click();
            // Clicking at an open door shows this tip and keeps the plank in hand.
            Assert.Equal("닫힌 문에만 판자를 설치할 수 있습니다.", HUDManager.Instance.tipsPanelBody.text);
            Assert.Same(plank, player.currentlyHeldObjectServer);
            // E closes the door again before the real placement.
            Play.Press(Key.E);
            Play.Seconds(0.4f);
            // Cleared so that only this placement's hammer sounds are counted.
            AudioRecord.Clear();
            Play.Click();
            // A placement locks the door, marks it boarded and adds the barricade child, and it
            // also creates the head-strikes object.
            Assert.True(door.isLocked && WoodPlankSystem.IsBoarded(door) && Barricade(door) != null);
            Assert.NotNull(GameObject.Find("WoodPlank_ActualHeadStrikes"));
            Play.Seconds(2f);
            // Unity's == reports the plank as null once it has been used up and destroyed within
            // the 2 s.
            Assert.True(plank == null);
            Assert.Null(GameObject.Find("WoodPlank_ActualHeadStrikes"));
            // The placement plays the hammer clip four times.
            Assert.Equal(4, AudioRecord.Plays.Count(p => p.clipName == "woodhammer"));
        }
        finally { Reset(door); }
    }

    [Fact]
    public void ABoardedDoorBlocksPlayersAndEnemiesUntilThreeShovelHitsBreakIt()
    {
        DoorLock door = AtDoor();
        // Spawned 20 m below the floor, out of the way until Hold brings it up.
        GameObject shovel = Play.Spawn(Play.GameItem("Shovel").spawnPrefab, Vector3.down * 20f);
        try
        {
            Board();
            // Unlocks the lock itself, so only the board is left to block the door.
            door.UnlockDoor();
            Play.Press(Key.E);
            // E on the boarded door shows this blocked tip.
            Assert.Equal("무언가로 인해 막혀 있습니다", HUDManager.Instance.tipsPanelBody.text);
            // An enemy's attempt to open it fails too.
            door.OpenDoorAsEnemy();
            Assert.False(Opened(door));

            Hold(shovel);
            player.gameplayCamera.transform.localRotation = Quaternion.identity;
            // The first swing lands here. After 0.5 s the record is cleared, and the second swing
            // leaves the door boarded with one hammer sound.
            Play.Click();
            Play.Seconds(0.5f);
            AudioRecord.Clear();
            Play.Click();
            Assert.True(WoodPlankSystem.IsBoarded(door));
            Assert.Equal(1, AudioRecord.Plays.Count(p => p.clipName == "woodhammer"));
            Play.Seconds(0.5f);
            // The third swing breaks the board: the door is unboarded and unlocked, and it opens
            // both by its flag and by its animation trigger.
            Play.Click();
            Assert.False(WoodPlankSystem.IsBoarded(door) || door.isLocked);
            Assert.True(Opened(door) && door.GetComponent<AnimatedObjectTrigger>().boolValue);
            // Breaking leaves two broken halves in the scene.
            Assert.Equal(2, Object.FindObjectsOfType<Transform>().Count(t => t.name == "WoodPlank_BrokenHalf"));
            Play.Seconds(0.1f);
            // The barricade object is gone by 0.1 s after the break.
            Assert.Null(Barricade(door));

            string poses = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "gj.items.woodplank.cfg"));
            // The pose config is at mapping version 2 with a rotation of -35° about z.
            Assert.Contains("PoseMappingVersion = 2", poses);
            Assert.Contains("Rotation = 0.000,0.000,-35.000", poses);
        }
        finally
        {
            player.DiscardHeldObject();
            Despawn(shovel.transform);
            Reset(door);
        }
    }

    [Fact]
    public void MonsterHitsAndANutcrackerShotBreakTheBoardAndBoardsClearBetweenRounds()
    {
        DoorLock door = AtDoor();
        EnemyAI crawler = null, nutcracker = null;
        try
        {
            Board();
            Play.Seconds(1f);
            Assert.True(WoodPlankSystem.IsBoarded(door));
            // Ending the round, stepping a frame and landing again must clear the board, and its
            // barricade object disappears 0.1 s later.
            GameScene.EndRound();
            FrameDriver.Step();
            GameScene.LandShip();
            Assert.False(WoodPlankSystem.IsBoarded(door));
            Play.Seconds(0.1f);
            Assert.Null(Barricade(door));

            // Unlocks again, because Reset has not run yet and the earlier board locked the door.
            door.UnlockDoor();
            Board();
            Vector3 at = player.transform.position;
            // The nutcracker stands 30 m straight ahead of the player.
            nutcracker = Play.Enemy(typeof(NutcrackerEnemyAI), at + new Vector3(0f, 0f, 30f));
            FrameDriver.Step();
            ((NutcrackerEnemyAI)nutcracker).gun.ShootGun(at + new Vector3(0f, 1f, 3f), Vector3.back);
            // One gun hit is logged as 1 of 7 hits on this door's barricade.
            Assert.Contains("Nutcracker attacked barricade=" + door.NetworkObjectId + " 1/7", Play.Log());
            // The crawler is 2.5 m ahead, turned 180° to face back toward the player and the door.
            crawler = Play.Enemy(typeof(CrawlerAI), at + new Vector3(0f, 0f, 2.5f));
            crawler.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Play.Seconds(6f);
            // After 6 s of crawler hits the board still holds; by 9 s it has broken and the door
            // is unlocked and open.
            Assert.True(WoodPlankSystem.IsBoarded(door));
            Play.Seconds(3f);
            Assert.False(WoodPlankSystem.IsBoarded(door) || door.isLocked);
            Assert.True(Opened(door));
        }
        finally
        {
            Reset(door);
            if (crawler != null) Object.Destroy(crawler.gameObject);
            if (nutcracker != null) Object.Destroy(nutcracker.gameObject);
        }
    }

    [Fact]
    public void TheMerchantsSettingsSetPoppysHearingRangeAndThePlankDurability()
    {
        // Both values are saved here and written back in the finally block, so later tests see the
        // usual settings.
        VeltaTec.Settings.Data settings = VeltaTec.Settings.Active;
        (float range, int durability) = (settings.HearRange, settings.PlankDurability);
        // The eyeless dog hunts by ear: one that hears the song heads for it.
        EnemyAI hound = Play.Enemy(typeof(MouthDogAI), new Vector3(-6f, 0f, 0f));
        // A full charge keeps the song playing through the whole check.
        GameObject dog = Dog(1f);
        EnemyAI nutcracker = null;
        DoorLock door = null;
        try
        {
            // The hound is 6 m from the origin, where the player holds the doll. At a range of 5
            // the song is out of earshot, so the hound's destination stays at its own position.
            settings.HearRange = 5f;
            Hold(dog);
            Play.Press(Key.R);
            Play.Seconds(2f);
            Assert.Equal(hound.transform.position, hound.agent.destination);
            // At a range of 7 the hound hears it, and within 1.1 s its destination is under 0.5 m
            // from the doll.
            settings.HearRange = 7f;
            Play.Seconds(1.1f);
            Assert.True(Vector3.Distance(dog.transform.position, hound.agent.destination) < 0.5f);
            Play.Press(Key.R);
            player.DiscardHeldObject();
            Despawn(dog.transform);

            // With durability 1, a single nutcracker shot breaks the board.
            settings.PlankDurability = 1;
            door = AtDoor();
            Board();
            Assert.True(WoodPlankSystem.IsBoarded(door));
            Vector3 at = player.transform.position;
            nutcracker = Play.Enemy(typeof(NutcrackerEnemyAI), at + new Vector3(0f, 0f, 30f));
            FrameDriver.Step();
            ((NutcrackerEnemyAI)nutcracker).gun.ShootGun(at + new Vector3(0f, 1f, 3f), Vector3.back);
            Assert.False(WoodPlankSystem.IsBoarded(door));
        }
        finally
        {
            (settings.HearRange, settings.PlankDurability) = (range, durability);
            player.DiscardHeldObject();
            Despawn(dog.transform);
            if (door != null) Reset(door);
            if (nutcracker != null) Object.Destroy(nutcracker.gameObject);
            Object.Destroy(hound.gameObject);
        }
    }

    [Fact]
    public void TooltipsAliasesOrderTextsAndStoreRowsFollowTheLanguage()
    {
        // Bind returns the plugin's existing entry for this section and key, so changing it
        // switches the live language.
        BepInEx.Configuration.ConfigEntry<string> language = GJDogDollPlugin.Instance.Config.Bind("General", "Language", "Korean");
        // Stands 1.5 m to the +x side of the terminal, 1.2 m lower, turned -90° to face it, then
        // presses E to use it.
        Play.StandAt(player, terminal.transform.position + new Vector3(1.5f, -1.2f, 0f), -90f);
        player.gameplayCamera.transform.LookAt(terminal.transform.position);
        Play.Press(Key.E);
        try
        {
            Play.Seconds(1.2f);
            Assert.Equal("좌클릭: 던지기", GJDogDollPlugin.DogItem.toolTips[0]);
            TerminalNode poppy = terminal.Submit("buy poppy");
            Assert.StartsWith("뽀삐 주문을 요청했습니다. 수량: 1.\n아이템 총 가격: $30.", terminal.currentText);
            // A Korean alias on its own resolves to the same buy node as "buy poppy".
            Assert.Same(poppy, terminal.Submit("뽀삐"));
            TerminalNode plank = terminal.Submit("buy woodplank");
            Assert.Same(plank, terminal.Submit("buy 나무판자"));
            Assert.Same(plank, terminal.Submit("나무"));
            TerminalNode box = terminal.Submit("buy cardboard");
            // Each of the three cardboard aliases resolves to the same node.
            Assert.True(new[] { "종이박스", "종이", "박스" }.All(alias => terminal.Submit(alias) == box));
            terminal.Submit("info 뽀삐");
            Assert.StartsWith("뽀삐: 음악을 재생하고", terminal.currentText);
            terminal.Submit("store");
            Play.Seconds(0.3f);
            // Store rows are listed in this order: doll at 30, plank at 20, cardboard at 25.
            Assert.Contains("* 뽀삐 // 가격: $30\n* 나무판자 // 가격: $20\n* 종이박스 // 가격: $25\n", terminal.screenText.text);

            language.Value = "English";
            Play.English(true);
            Play.Seconds(1.2f);
            Assert.Equal("LMB: Barricade a key-lockable door", WoodPlankSystem.PlankItem.toolTips[0]);
            Assert.Contains("* Poppy // Price: $30\n* Wood Plank // Price: $20\n* Cardboard // Price: $25\n", terminal.screenText.text);
            // In English the Korean plank alias still orders the plank, with English text.
            terminal.Submit("buy 나무판자");
            Assert.StartsWith("\n\n\nYou have requested to order Wood Plank. Amount: 1.\nTotal cost of items: $20.", terminal.currentText);
            terminal.Submit("info woodplank");
            Assert.Equal("Wood Plank: A plank used to barricade lockable indoor doors.\n\n", terminal.currentText);
        }
        finally
        {
            // Escape leaves the terminal before Korean is restored, so the next test starts
            // outside it.
            Play.Press(Key.Escape);
            language.Value = "Korean";
            Play.English(false);
            Play.Seconds(1.2f);
        }
    }

    [Fact]
    public void OnlyTheHolderTogglesPoppyAnEmptyOneStaysSilentAndAClientFollowsTheHost()
    {
        // A doll with zero charge is used to check that an empty one stays silent.
        GameObject dog = Dog(0f);
        NetworkManager network = NetworkManager.Singleton;
        var outbox = network.CustomMessagingManager.Outbox;
        network.AddRemoteClient(7);
        try
        {
            DogDollController doll = dog.GetComponent<DogDollController>();
            Hold(dog);
            Play.Press(Key.R);
            Assert.False(doll.Playing);
            // After a recharge, a toggle from client 7, who does not hold the doll, is accepted
            // for delivery but does not start it.
            doll.Recharge();
            // The toggle payload is the doll's network object id as bytes.
            byte[] id = System.BitConverter.GetBytes(dog.GetComponent<NetworkObject>().NetworkObjectId);
            Assert.True(NetworkManager.Singleton.CustomMessagingManager.DeliverFromClient(7, "gj.dogdoll.v030.toggle", id));
            Assert.False(doll.Playing);
            player.DiscardHeldObject();
            // Once dropped, R from the former holder does nothing.
            Play.Press(Key.R);
            Assert.False(doll.Playing);
            Hold(dog);
            // Picked up again and given a 0.3 s pause, the holder's R starts the song.
            Play.Seconds(0.3f);
            Play.Press(Key.R);
            Assert.True(doll.Playing);

            // Client 7's side: its player picks the Poppy up, the host's "playing" state starts it, and its own R is a request to the host.
            byte[] playing = outbox.Last(m => m.MessageName == "gj.dogdoll.v030.state" && m.ClientId == 7).Payload;
            // The "playing" state sent to client 7 has just been captured; R now stops the song on
            // the host, so the state can later be replayed on the client side.
            Play.Seconds(0.3f);
            Play.Press(Key.R);
            Assert.False(doll.Playing);
            player.DiscardHeldObject();
            // From here on the process acts as client 7, and its local player is the guest.
            network.RunAsClient(7);
            PlayerControllerB guest = GameNetworkManager.Instance.localPlayerController;
            Play.StandAt(guest, new Vector3(0f, 0f, 4f));
            Play.PickUp(guest, dog);
            outbox.Clear();
            // The host's captured "playing" state starts the song on the client.
            Assert.True(network.CustomMessagingManager.DeliverFromServer("gj.dogdoll.v030.state", playing));
            Assert.True(doll.Playing);
            Play.Seconds(0.3f);
            // The client's own R leaves the song playing locally and sends a toggle to the server.
            Play.Press(Key.R);
            Assert.True(doll.Playing);
            Assert.Contains(outbox, m => m.MessageName == "gj.dogdoll.v030.toggle" && m.ClientId == NetworkManager.ServerClientId);
        }
        finally
        {
            // Switches back to host before cleanup, so every player slot's held item is dropped
            // from the host's side.
            network.RunAsHost();
            foreach (PlayerControllerB slot in StartOfRound.Instance.allPlayerScripts) slot.DiscardHeldObject();
            Despawn(dog.transform);
            network.RemoveRemoteClient(7);
            outbox.Clear();
        }
    }

    [Fact]
    public void APlankIsNotPlacedOnADoorOutOfReachOrAPairedDoor()
    {
        // At 2.8 m the single door is out of reach, so clicking the plank does not board it.
        DoorLock far = AtDoor(false, 2.8f);
        GrabbableObject plank = null;
        try
        {
            plank = Board();
            Assert.False(WoodPlankSystem.IsBoarded(far));
            // A leaf of a double door is also refused: it is not boarded or locked, and the plank
            // stays in hand.
            DoorLock paired = AtDoor(true);
            Play.Seconds(0.4f);
            Play.Click();
            Assert.False(WoodPlankSystem.IsBoarded(paired) || paired.isLocked);
            Assert.Same(plank, player.currentlyHeldObjectServer);
        }
        finally
        {
            player.DiscardHeldObject();
            // Despawn skips the plank if it is null.
            Despawn(plank);
            WoodPlankSystem.ClearBoards();
        }
    }
}
