/*
 * Tests the scooter item end to end against a shared game scene: buying it at the terminal,
 * mounting and dismounting with E, driving, the host's custom messages for colour, state and mount
 * requests, the rider's pose and its editor, and how riding blocks or hides held items. Every test
 * drives the one player from the "game" fixture, spawns scooters at fixed spots, advances time and
 * input through Play and FrameDriver, then checks player fields, ScooterPlugin state or the
 * message outbox. Tests that add remote clients or spawn objects undo that in finally blocks, so
 * the next test does not inherit them.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using VelriTra;
using Xunit;

/// <summary>
/// xUnit gives every class in this collection the same GameFixture and does not run them in
/// parallel, which matters because all of them move the same player in the same scene.
/// </summary>
[Collection("game")]
public class ScooterTests : System.IDisposable
{
    /// <summary>
    /// The fixture's player is shared between tests, so health, inside-factory state and held items
    /// changed here carry over unless a test restores them itself.
    /// </summary>
    private readonly PlayerControllerB player;

    /// <summary>
    /// xUnit builds a new instance for each Fact, so this setup runs before every test: player at
    /// the origin, Play.English(true), undone by Dispose.
    /// </summary>
    public ScooterTests(GameFixture game)
    {
        player = game.Player;
        Play.StandAt(player, Vector3.zero);
        Play.English(true);
    }

    public void Dispose() => Play.English(false);

    /// <summary>
    /// Single throws when no bone, or more than one, has the name, so a renamed or duplicated bone
    /// fails here instead of at a later assertion.
    /// </summary>
    private Transform BodyBone(string name) => player.thisPlayerModel.bones.Single(b => b.name == name);

    private static ScooterItem Spawn(Vector3 at) => Play.Spawn(ScooterPlugin.Prefab, at).GetComponent<ScooterItem>();

    /// <summary>
    /// Despawns through the NetworkObject, then lets 0.3 s pass before the test goes on.
    /// </summary>
    private static void Remove(ScooterItem scooter)
    {
        scooter.NetworkObject.Despawn();
        Play.Seconds(0.3f);
    }

    /// <summary>Stands 2.2 m behind the scooter, looks at one of its parts and presses E.</summary>
    private void Ride(ScooterItem scooter, string part = "Deck")
    {
        // For a scooter at (0, 0, 2.5) with identity rotation this puts the player at (0, 0, 0.3),
        // facing the same yaw as the scooter.
        Play.StandAt(player, scooter.transform.position - scooter.transform.forward * 2.2f, scooter.transform.eulerAngles.y);
        // The part must match a child named ScooterRideInteraction_ plus the part; the tests use
        // Deck, SteeringPole and Handlebar, and any other name makes Find return null.
        player.gameplayCamera.transform.LookAt(scooter.transform.Find("ScooterRideInteraction_" + part).position);
        Play.Seconds(0.3f);
        Play.Press(Key.E);
    }

    /// <summary>
    /// Presses the key, lets the time pass and releases it, so no key is still down for the next
    /// step.
    /// </summary>
    private static void Hold(Key key, float seconds)
    {
        FrameDriver.SetKey(key, true);
        Play.Seconds(seconds);
        FrameDriver.SetKey(key, false);
    }

    /// <summary>
    /// Checks the price from config, that the short Korean word selects the same order node as the
    /// full name, the localized info text, and the scan node read from the prefab, including
    /// inactive children.
    /// </summary>
    [Fact]
    public void ScooterIsSoldAtItsPriceWithScanNodeInfoAndTheKoreanShortWord()
    {
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        Play.Seconds(2.1f);
        TerminalNode order = terminal.Submit("buy " + ScooterPlugin.Definition.itemName);
        Assert.Equal(ScooterPlugin.Price.Value, order.itemCost);
        Assert.Same(order, terminal.Submit("buy 전동"));
        Assert.StartsWith(ScooterPlugin.Localized("전동킥보드\n파란색 / 핑크색", "Electric Scooter\nRandom Blue / Pink"), terminal.Submit("info 전동").displayText);
        ScanNodeProperties scan = ScooterPlugin.Prefab.GetComponentInChildren<ScanNodeProperties>(true);
        Assert.Equal(ScooterPlugin.Localized("전동킥보드", "Electric Scooter"), scan.headerText);
        Assert.Equal(13, scan.maxRange);
    }

    /// <summary>
    /// Each of the three ride parts must mount; mounting sets RiderId to 0, the host's client id,
    /// and dismounting sets it to ulong.MaxValue, which these tests treat as no rider.
    /// </summary>
    [Fact]
    public void EMountsFromEveryPartAndEDeathOrTheFacilityDismountsAndParks()
    {
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
        foreach (string part in new[] { "Deck", "SteeringPole", "Handlebar" })
        {
            Ride(scooter, part);
            Assert.Same(player, ScooterPlugin.LocalRider);
            Assert.Equal(0UL, scooter.RiderId);
            Play.Seconds(0.3f);
            Play.Press(Key.E);
            Assert.Null(ScooterPlugin.LocalRider);
            Assert.Equal(ulong.MaxValue, scooter.RiderId);
        }

        Ride(scooter);
        // Damage of 100 kills the rider; 0.2 s later the scooter must have no rider.
        player.DamagePlayer(100);
        Play.Seconds(0.2f);
        Assert.Null(ScooterPlugin.LocalRider);
        Assert.Equal(ulong.MaxValue, scooter.RiderId);
        // The player is shared, so health and the dead flag are put back by hand before the next
        // case.
        player.health = 100;
        player.isPlayerDead = false;
        Remove(scooter);

        // Ridden along the facility's front, the entrance on the left: E on it takes the rider in, off the scooter parked outside.
        Transform entrance = GameObject.Find("FacilityEntrance").transform;
        // 2.5 m behind the entrance along its forward; the 90° yaw turns the scooter to face +x,
        // along the facility's front.
        scooter = Spawn(entrance.position - entrance.forward * 2.5f);
        scooter.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Ride(scooter);
        // Recorded right after mounting, so the later check can prove the scooter was left parked
        // within 0.3 m of this spot on the ground plane.
        Vector3 outside = player.transform.position;
        Play.Seconds(0.3f);
        player.gameplayCamera.transform.LookAt(entrance.position + Vector3.up);
        Play.Press(Key.E);
        // The move inside is checked straight after the key press, before any time passes.
        Assert.True(player.isInsideFactory);
        Play.Seconds(0.2f);
        Assert.Null(ScooterPlugin.LocalRider);
        Assert.True(Vector2.Distance(new Vector2(outside.x, outside.z), new Vector2(scooter.transform.position.x, scooter.transform.position.z)) < 0.3f);
        // Vector3 equality here is exact, so any sideways step after entering would make this
        // fail.
        Assert.Equal(GameObject.Find("FacilityExit").transform.position + Vector3.forward * 1.5f, player.transform.position); // not stepped aside inside
        // Goes back out so later tests start outside the facility.
        Play.GoThroughEntrance(player);
        Assert.False(player.isInsideFactory);
        Remove(scooter);

        Transform ship = StartOfRound.Instance.elevatorTransform;
        // 1 m along z from the ship's elevator transform, so dismounting there counts as parked in
        // the ship.
        scooter = Spawn(ship.position + new Vector3(0f, 0f, 1f));
        Ride(scooter);
        Play.Seconds(0.3f);
        Play.Press(Key.E);
        Assert.True(ScooterPlugin.ParkedInShip[scooter.NetworkObjectId]);
        Vector3 before = scooter.transform.position;
        // The ship moves 3 m on x for 0.1 s and is moved back with no time passing, so the scooter
        // should show the first move only: its x must be before.x + 3 to 2 decimals.
        ship.position += new Vector3(3f, 0f, 0f);
        Play.Seconds(0.1f);
        ship.position -= new Vector3(3f, 0f, 0f);
        Assert.Equal(before.x + 3f, scooter.transform.position.x, 2);
        Remove(scooter);
    }

    /// <summary>
    /// Covers driving limits: no turning from a standstill, forward and reverse speeds, turning
    /// while moving, the speed cap, and keys that do nothing while riding.
    /// </summary>
    [Fact]
    public void WAndSDriveReverseSlowerAndSteeringNeedsSpeedWithoutSprintCrouchJumpStepsGrabOrLadder()
    {
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
        Ride(scooter);
        Play.Seconds(1f);
        float yaw = player.transform.eulerAngles.y;
        // A held for 0.5 s while standing still must leave the yaw unchanged to 1 decimal, since
        // steering needs speed.
        Hold(Key.A, 0.5f);
        Assert.Equal(yaw, player.transform.eulerAngles.y, 1);

        // Cleared here so the later jump and footstep checks see only sounds played in this test.
        AudioRecord.Clear();
        Vector3 start = player.transform.position;
        // 2.5 s of W comes before the measurement, then the distance covered in the next 1 s is
        // the speed in m/s.
        Hold(Key.W, 2.5f);
        Vector3 forward = player.transform.position;
        Hold(Key.W, 1f);
        float forwardSpeed = (player.transform.position - forward).magnitude;
        // 1.5 s without input between forward and reverse.
        Play.Seconds(1.5f);
        Hold(Key.S, 2.5f);
        Vector3 back = player.transform.position;
        Hold(Key.S, 1f);
        float reverseSpeed = (player.transform.position - back).magnitude;
        Assert.Equal(ScooterPlugin.Speed.Value, forwardSpeed, 0);
        // Precision 0 compares after rounding, so reverse must be 0.48 times the configured speed
        // only to the nearest whole metre per second.
        Assert.Equal(ScooterPlugin.Speed.Value * 0.48f, reverseSpeed, 0);
        // A negative dot product with the player's forward means the last second of S moved the
        // player backwards.
        Assert.True(Vector3.Dot(player.transform.position - back, player.transform.forward) < 0f);

        Play.Seconds(1f);
        FrameDriver.SetKey(Key.W, true);
        FrameDriver.SetKey(Key.D, true);
        Play.Seconds(1.5f);
        FrameDriver.SetKey(Key.W, false);
        FrameDriver.SetKey(Key.D, false);
        Assert.True(Mathf.DeltaAngle(yaw, player.transform.eulerAngles.y) > 45f);

        float speed = ScooterPlugin.Speed.Value;
        // A configured 60 must show as a movementSpeed of 40; the setting is put back right after
        // so the other tests keep their speed.
        ScooterPlugin.Speed.Value = 60f;
        Play.Seconds(0.1f);
        Assert.Equal(40f, player.movementSpeed);
        ScooterPlugin.Speed.Value = speed;

        // Sprint, crouch and jump are pressed while riding and must have no effect and play no
        // jump or footstep sound.
        Play.Press(Key.LeftShift);
        Play.Press(Key.LeftCtrl);
        Play.Press(Key.Space);
        Assert.False(player.isSprinting);
        Assert.False(player.isCrouching);
        Assert.DoesNotContain(AudioRecord.Plays, p => p.clipName == "PlayerJump" || p.clipName == "Footstep");

        Transform ladder = Object.FindObjectsOfType<InteractTrigger>().Single(t => t.isLadder).transform;
        Vector3 standing = ladder.position;
        // Moves the ladder 1.5 m in front of the camera so E is aimed at it while mounted.
        ladder.position = player.gameplayCamera.transform.position + player.gameplayCamera.transform.forward * 1.5f;
        Play.Press(Key.E);
        // Put back before the assertions, so the ladder returns to its spot even if one of them
        // fails.
        ladder.position = standing;
        Assert.False(player.isClimbingLadder);
        // E at the ladder while riding only dismounts: no climbing, no rider.
        Assert.Null(ScooterPlugin.LocalRider);

        // Once off the scooter, Space jumps again.
        Play.Press(Key.Space);
        Assert.Contains(AudioRecord.Plays, p => p.clipName == "PlayerJump");
        Remove(scooter);
    }

    /// <summary>
    /// The inverse case: standing on foot, with the ladder between the player and the scooter, E
    /// must climb and not mount.
    /// </summary>
    [Fact]
    public void EAtALadderWithAScooterBehindItClimbsInsteadOfMountingAndEAgainLetsGo()
    {
        InteractTrigger ladder = Object.FindObjectsOfType<InteractTrigger>().Single(t => t.isLadder);
        // The ladder's position dropped to ground height; the scooter sits 1.2 m along +z from it
        // and the player 1 m along -z, looking across the ladder at the deck.
        Vector3 foot = new Vector3(ladder.transform.position.x, 0f, ladder.transform.position.z);
        ScooterItem scooter = Spawn(foot + Vector3.forward * 1.2f);
        try
        {
            Play.StandAt(player, foot - Vector3.forward);
            player.gameplayCamera.transform.LookAt(scooter.transform.Find("ScooterRideInteraction_Deck").position);
            Play.Seconds(0.3f);
            Play.Press(Key.E);
            Assert.True(player.isClimbingLadder && player.inSpecialInteractAnimation);
            Assert.Null(ScooterPlugin.LocalRider);
            // A second E lets go of the ladder and still mounts nothing.
            Play.Press(Key.E);
            Assert.False(player.isClimbingLadder || player.inSpecialInteractAnimation);
            Assert.Null(ScooterPlugin.LocalRider);
        }
        finally { Remove(scooter); }
    }

    /// <summary>
    /// Writes the item's network id (8 bytes) then one byte, 9 bytes in a 16-byte buffer; ToArray
    /// returns only the written bytes, and the using disposes the Temp allocation.
    /// </summary>
    private static byte[] Payload(ulong item, byte value)
    {
        using FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp);
        w.WriteValueSafe(item); w.WriteValueSafe(value);
        return w.ToArray();
    }

    /// <summary>
    /// Runs as host with remote client 8, then switches to that client's side to check how a state
    /// that arrives early is kept until the scooter spawns.
    /// </summary>
    [Fact]
    public void HostPicksAColourAndAnswersSnapshotsTheModelComesFromTheMeshFilePinkIsAPropertyBlockPitchFollowsSpeedAndAClientReplaysAnEarlyState()
    {
        NetworkManager net = NetworkManager.Singleton;
        net.AddRemoteClient(8);
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f)), copy = null;
        try
        {
            // The host picks variant 0 or 1 on spawn and sends it to client 8.
            Assert.InRange(scooter.Variant, (byte)0, (byte)1);
            Assert.Contains(net.CustomMessagingManager.Outbox, m => m.MessageName == ScooterPlugin.VariantName && m.ClientId == 8);
            net.CustomMessagingManager.Outbox.Clear();
            // A snapshot request from client 8 must be answered with a state message and a variant
            // message, in that order once duplicates are removed.
            net.CustomMessagingManager.DeliverFromClient(8, ScooterPlugin.SnapshotName, new byte[] { 1 });
            Assert.Equal(new[] { ScooterPlugin.StateName, ScooterPlugin.VariantName }, net.CustomMessagingManager.Outbox.Select(m => m.MessageName).Distinct());

            Transform mesh = scooter.transform.Find("ScooterMesh");
            MeshRenderer deck = mesh.Find("Deck").GetComponent<MeshRenderer>();
            Assert.NotNull(mesh.Find("Steering/FrontWheel/FrontWheel").GetComponent<MeshFilter>().sharedMesh);
            // Variant 1 delivered from client 0 turns the deck pink through a property block; the
            // shared material keeps its name.
            net.CustomMessagingManager.DeliverFromClient(0, ScooterPlugin.VariantName, Payload(scooter.NetworkObjectId, 1));
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            deck.GetPropertyBlock(block);
            // Uses _BaseColor when the material has it, otherwise _Color.
            Assert.Equal((Color)new Color32(236, 87, 161, 255), block.GetColor(deck.sharedMaterial.HasProperty("_BaseColor") ? "_BaseColor" : "_Color"));
            Assert.Equal("GJ_Scooter_20_91_207_255", deck.sharedMaterial.name);
            // Variant 0 must remove the property block again, not set a second colour.
            net.CustomMessagingManager.DeliverFromClient(0, ScooterPlugin.VariantName, Payload(scooter.NetworkObjectId, 0));
            Assert.False(deck.HasPropertyBlock());

            Ride(scooter);
            // The last state sent to client 8 after mounting says the host rides; it is kept to be
            // replayed on the client side below.
            byte[] ridden = net.CustomMessagingManager.Outbox.Last(m => m.MessageName == ScooterPlugin.StateName && m.ClientId == 8).Payload;
            Play.Seconds(1f);
            AudioSource motor = GameObject.Find("GJ_Scooter_Riding_Visual_Only").GetComponent<AudioSource>();
            // The pitch after 0.4 s of W must be lower than after 2 more seconds, and end above
            // 1.05, so the motor pitch rises with speed.
            Hold(Key.W, 0.4f);
            float slow = motor.pitch;
            Hold(Key.W, 2f);
            Assert.True(motor.isPlaying);
            Assert.True(slow < motor.pitch && motor.pitch > 1.05f);
            Play.Press(Key.E);

            // Client 8's side: the host's "ridden by 0" state comes before the scooter's spawn and is replayed when it spawns.
            ulong id = scooter.NetworkObjectId;
            Remove(scooter);
            net.RunAsClient(8);
            net.CustomMessagingManager.Outbox.Clear();
            // The state arrives before any object with that id exists; delivery must still report
            // success.
            Assert.True(net.CustomMessagingManager.DeliverFromServer(ScooterPlugin.StateName, ridden));
            copy = Object.Instantiate(ScooterPlugin.Prefab).GetComponent<ScooterItem>();
            // On spawn the early state is applied, so the copy shows rider 0, and the copy asks
            // the server for a snapshot.
            copy.NetworkObject.SpawnFromServer(id);
            Assert.Equal(0UL, copy.RiderId);
            Assert.Contains(net.CustomMessagingManager.Outbox, m => m.MessageName == ScooterPlugin.SnapshotName && m.ClientId == NetworkManager.ServerClientId);
        }
        finally
        {
            // Back to host first, so the cleanup below runs as host; the scooter was already
            // removed mid-test unless a failure came first, hence the IsSpawned check.
            net.RunAsHost();
            if (copy != null) Object.Destroy(copy.gameObject);
            net.RemoveRemoteClient(8);
            net.CustomMessagingManager.Outbox.Clear();
            if (scooter.IsSpawned) Remove(scooter);
        }
    }

    /// <summary>
    /// Checks the third-person stance, its blend in and out, the pose editor's keys and slider, and
    /// that saved values survive a restart of the program.
    /// </summary>
    [Fact]
    public void RiderTakesTheConfiguredStanceWithBlendsFeetOnDeckHandsOnGripsAndThePoseEditorsSlidersAndSaveOutliveARestart()
    {
        Transform spine = BodyBone("spine"), shoulder = BodyBone("shoulder.R"), foot = BodyBone("foot.L");
        // Bind returns the entry already bound under this section and key, so writing saved.Value
        // changes what the editor reads.
        BepInEx.Configuration.ConfigEntry<string> saved = ScooterPlugin.Instance.Config.Bind("Pose.ThirdPerson", "spine", "");
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
        Play.Seconds(0.6f);
        // Set before mounting, so the later shoulder check shows the pose replaces this rotation.
        shoulder.localRotation = Quaternion.Euler(0f, 0f, 50f);
        Ride(scooter);
        Play.Press(Key.F6);
        Assert.True(GuiRecord.Contains(ScooterPlugin.Localized("F7 다음 뼈", "F7 next bone")));
        // Revert unsaved reloads the editor from config, so the spine goes to the 30° just written
        // there.
        saved.Value = "30,0,0";
        FrameDriver.ClickButton(ScooterPlugin.Localized("저장된 값 복원", "Revert unsaved"));
        FrameDriver.Step();
        Play.Press(Key.F6);
        Play.Seconds(0.3f);
        // 0.3 s in, the spine must be between 1° and 29°, and 30° after 1 s, so the pose blends in
        // rather than snapping.
        float halfway = Quaternion.Angle(Quaternion.identity, spine.localRotation);
        Play.Seconds(0.7f);
        Assert.InRange(halfway, 1f, 29f);
        Assert.Equal(30f, Quaternion.Angle(Quaternion.identity, spine.localRotation), 0);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(-4f, -4f, 8f), shoulder.localRotation), 0);
        // A point in the ride view's local space; the left foot must be within 0.3 m of it.
        Vector3 deck = scooter.RideView.transform.TransformPoint(new Vector3(-0.12f, 0.385f, -0.16f));
        Assert.True(Vector3.Distance(foot.position, deck) < 0.3f);
        // The hand on the grip is the merchant plugin's own arm IK now (TheMerchantPutsTheFirstPersonHandsOnTheGrips).

        Play.Press(Key.F6);
        // A drag along the spine's X slider, from a quarter to three quarters of its width (-65..65).
        Rect slider = GuiRecord.LastFrame.First(g => g.kind == "Slider").rect;
        // GUI rects count y from the top and mouse positions from the bottom, hence Screen.height
        // minus the rect's middle.
        FrameDriver.SetMousePosition(new Vector2(slider.x + slider.width * 0.25f, Screen.height - slider.y - slider.height / 2f));
        FrameDriver.SetMouseButton(0, true);
        FrameDriver.Step();
        FrameDriver.SetMousePosition(new Vector2(slider.x + slider.width * 0.75f, Screen.height - slider.y - slider.height / 2f));
        FrameDriver.Step();
        FrameDriver.SetMouseButton(0, false);
        // Across -65..65, three quarters of the width is -65 + 0.75 × 130 = 32.5.
        Assert.Equal(new Vector3(32.5f, 0f, 0f), ScooterPoseEditor.GetAngle("spine", false));
        Play.Press(Key.F8);

        // A restart on the same work folder (the program run again, past the merchant's 2 s of slack) keeps
        // the saved pose and a plank setting the player changed in its file; the first-run copy is left out.
        string pose = ScooterPlugin.Instance.Config.ConfigFilePath, plank = Path.Combine(BepInEx.Paths.ConfigPath, "gj.items.woodplank.cfg");
        // Edits the plank config on disk before the restart, so the check after it proves the
        // player's change was not overwritten.
        File.WriteAllText(plank, File.ReadAllText(plank).Replace("Scale = 0.82", "Scale = 0.9"));
        // Waits 2.1 s, past the 2 s of slack, before starting the program again.
        System.Threading.Thread.Sleep(2100);
        // Two levels above the config folder is the work folder passed to the restarted program.
        string work = Path.GetDirectoryName(Path.GetDirectoryName(BepInEx.Paths.ConfigPath));
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", "Example.dll \"" + work + "\" 5") { WorkingDirectory = System.AppContext.BaseDirectory, RedirectStandardOutput = true };
        using (var restart = System.Diagnostics.Process.Start(start))
        {
            string log = restart.StandardOutput.ReadToEnd();
            restart.WaitForExit();
            Assert.Contains("Plugins loaded", log);
            Assert.DoesNotContain("first run", log);
        }
        Assert.Contains("spine = 32.5,0,0", File.ReadAllText(pose));
        Assert.Contains("Scale = 0.9", File.ReadAllText(plank));
        // Puts the plank scale back to 0.82 for later tests.
        File.WriteAllText(plank, File.ReadAllText(plank).Replace("Scale = 0.9", "Scale = 0.82"));

        // After F9 the spine's X is 2; F7 moves to the next bone and F8 still saves the spine as
        // "2,0,0" to the entry and the file.
        Play.Press(Key.F9);
        Assert.Equal(new Vector3(2f, 0f, 0f), ScooterPoseEditor.GetAngle("spine", false));
        Play.Press(Key.F7);
        Play.Press(Key.F8);
        Assert.Equal("2,0,0", saved.Value);
        Assert.Contains("spine = 2,0,0", File.ReadAllText(pose));
        Play.Press(Key.F6);
        // F6 closes the editor.
        Assert.False(ScooterPoseEditor.IsEditing);

        Play.Seconds(0.3f);
        Play.Press(Key.E);
        Play.Seconds(0.2f);
        // 0.2 s after dismounting the pose component is still there, blending out; by 0.8 s it is
        // gone and the spine is back to identity.
        Assert.NotNull(player.GetComponent<ScooterPose>());
        Play.Seconds(0.6f);
        Assert.Null(player.GetComponent<ScooterPose>());
        Assert.True(Quaternion.Angle(Quaternion.identity, spine.localRotation) < 0.01f);
        Remove(scooter);
    }

    [Fact]
    public void TheMerchantPutsTheFirstPersonHandsOnTheGrips()
    {
        // First-person arm bones, not the body model used by the other pose test.
        Transform left = player.thisPlayerModelArms.bones.Single(b => b.name == "hand.L"), right = player.thisPlayerModelArms.bones.Single(b => b.name == "hand.R");
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
        try
        {
            Ride(scooter);
            Play.Seconds(1f);
            ScooterPose pose = player.GetComponent<ScooterPose>();
            // After 1 s of riding each hand must be within 4 cm of its grip.
            Assert.True(Vector3.Distance(left.position, pose.LeftGrip.position) < 0.04f);
            Assert.True(Vector3.Distance(right.position, pose.RightGrip.position) < 0.04f);
            Play.Seconds(0.3f);
            Play.Press(Key.E);
            Play.Seconds(1f);
            // After dismounting the hand's grandparent must have no rotation left.
            Assert.Equal(Quaternion.identity, left.parent.parent.localRotation);
        }
        finally { Remove(scooter); }
    }

    /// <summary>Picks up a new one of the game's items, lying ahead.</summary>
    private GrabbableObject HoldGameItem(string itemName) => Play.PickUp(player, Play.Spawn(Play.GameItem(itemName).spawnPrefab, new Vector3(0f, 0f, 1.2f)));

    [Fact]
    public void Tune058PricesTheCagedMonsters()
    {
        // The caged monster at index 9 is priced at 300.
        Assert.Equal(300, AlneLin.GJCageTrap.Captured[9].maxValue);
    }

    [Fact]
    public void Tune058NamesTheItemsInTheChosenLanguage()
    {
        BepInEx.Configuration.ConfigEntry<string> language = AlnoFen.GJDogDollPlugin.Instance.Config.Bind("General", "Language", "Korean");
        // English names appear 0.8 s after the language setting changes; the setting goes back to
        // Korean and Play.English(false) brings the Korean name back.
        language.Value = "English";
        Play.Seconds(0.8f);
        Assert.Equal(new[] { "Poppy", "Wood Plank", "Cardboard" }, new[] { AlnoFen.GJDogDollPlugin.DogItem.itemName, AlnoFen.WoodPlankSystem.PlankItem.itemName, AlnoFen.GJCardboard.CardboardItem.itemName });
        language.Value = "Korean";
        Play.English(false);
        Play.Seconds(0.8f);
        Assert.Equal("뽀삐", AlnoFen.GJDogDollPlugin.DogItem.itemName);
    }

    [Fact]
    public void Tune058SparesTheFox()
    {
        EnemyAI wolf = Play.Enemy(typeof(BushWolfEnemy), new Vector3(0f, 0f, -40f));
        // A bush wolf is not a cage species: TrySpecies fails and leaves kind at -1.
        Assert.False(AlneLin.GJCageTrap.TrySpecies(wolf, out int kind));
        Assert.Equal(-1, kind);
        Object.Destroy(wolf.gameObject);
    }

    [Fact]
    public void Tune058BlocksAndHidesTheHeldItemWhileRiding()
    {
        // Riding, the left mouse button must not start a shovel swing and the shovel is hidden two
        // ways; after dismounting both come back.
        Shovel shovel = (Shovel)HoldGameItem("Shovel");
        MeshRenderer look = shovel.GetComponent<MeshRenderer>();
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
        Ride(scooter);
        FrameDriver.SetMouseButton(0, true);
        FrameDriver.Step();
        Assert.False(shovel.reelingUp);
        Assert.False(look.enabled);
        Assert.True(look.forceRenderingOff);
        FrameDriver.SetMouseButton(0, false);
        Play.Seconds(0.3f);
        Play.Press(Key.E);
        FrameDriver.SetMouseButton(0, true);
        FrameDriver.Step();
        Assert.True(shovel.reelingUp);
        Assert.True(look.enabled);
        Assert.False(look.forceRenderingOff);
        FrameDriver.SetMouseButton(0, false);
        Play.Seconds(0.4f);
        Play.Press(Key.G);
        shovel.NetworkObject.Despawn();

        // Q on the shotgun sets its safety: refused riding, reached on foot.
        ShotgunItem gun = (ShotgunItem)HoldGameItem("Shotgun");
        // Q must leave the safety unchanged while riding and toggle it on foot.
        bool safety = gun.safetyOn;
        Ride(scooter);
        Play.Press(Key.Q);
        Assert.Equal(safety, gun.safetyOn);
        Play.Seconds(0.3f);
        Play.Press(Key.E);
        Play.Press(Key.Q);
        Assert.NotEqual(safety, gun.safetyOn);
        Play.Press(Key.G);
        gun.NetworkObject.Despawn();
        Remove(scooter);
    }

    /// <summary>
    /// Holds a shovel, then looks at a cardboard box 0.2 m above its position and presses E; after
    /// 0.5 s the box must be selected. Returns the shovel.
    /// </summary>
    private GrabbableObject HoldShovelAndStowBox()
    {
        GrabbableObject tool = HoldGameItem("Shovel");
        GameObject box = Play.Spawn(AlnoFen.GJCardboard.CardboardItem.spawnPrefab, new Vector3(0f, 0f, 1.2f));
        player.gameplayCamera.transform.LookAt(box.transform.position + Vector3.up * 0.2f);
        Play.Press(Key.E);
        Play.Seconds(0.5f);
        Assert.True(AlnoFen.GJCardboard.IsBoxSelected(player));
        return tool;
    }

    /// <summary>
    /// Stands up and despawns every shovel and cardboard item in the scene, so the next test starts
    /// with none.
    /// </summary>
    private void ClearItems()
    {
        player.Crouch(false);
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
            if (item is Shovel || AlnoFen.GJCardboard.IsCardboard(item)) item.NetworkObject.Despawn();
        Play.Seconds(0.2f);
    }

    [Fact]
    public void Quality059GDropsOnlyTheSelectedBoxAndHidesTheWornBoxWhileRiding()
    {
        GrabbableObject tool = HoldShovelAndStowBox();
        // Renderers of the worn box; their flags are recorded first so the test can prove riding
        // sets each one and dismounting restores each exactly.
        Renderer[] worn = GameObject.Find("GJ_3P_RealCompanySupplyBox_0").GetComponentsInChildren<Renderer>(true);
        bool[] before = worn.Select(r => r.forceRenderingOff).ToArray();
        ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
        Ride(scooter);
        Play.Seconds(0.2f);
        Assert.NotEmpty(worn);
        Assert.All(worn, r => Assert.True(r.forceRenderingOff));
        Play.Seconds(0.3f);
        Play.Press(Key.E);
        Remove(scooter);
        Assert.Equal(before, worn.Select(r => r.forceRenderingOff));

        // G drops only the selected box: the box is no longer owned and the shovel stays held in
        // slot 0.
        Play.Press(Key.G);
        Play.Seconds(0.3f);
        Assert.False(AlnoFen.GJCardboard.OwnsDedicatedBox(0));
        Assert.Same(tool, player.ItemSlots[0]);
        Assert.True(tool.isHeld);
        Play.Press(Key.G);
        ClearItems();
    }

    [Fact]
    public void ItemsHeldWhenTheBoxGoesOnDropToTheFloorForEveryoneAndAnItemDroppedAboardRidesWithTheShipAndIsSent()
    {
        // Remote client 9 is there to receive the drop and ship-floor messages.
        NetworkManager net = NetworkManager.Singleton;
        net.AddRemoteClient(9);
        try
        {
            GrabbableObject tool = HoldShovelAndStowBox();
            ScooterItem scooter = Spawn(new Vector3(0f, 0f, 2.5f));
            Ride(scooter);
            Play.Seconds(0.3f);
            // A click while riding keeps the shovel held and does not conceal the player.
            Play.Click();
            Play.Seconds(0.5f);
            Assert.True(tool.isHeld);
            Assert.False(AlnoFen.GJCardboard.IsLocalConcealing(player));
            Play.Press(Key.E);
            Remove(scooter);
            // On foot the click drops the shovel to the floor: not held, not in a slot, its
            // collider bottom between 0.03 and 0.04, and client 9 told.
            Play.Click();
            Play.Seconds(1f);
            Assert.False(tool.isHeld);
            Assert.Null(tool.playerHeldBy);
            Assert.DoesNotContain(tool, player.ItemSlots);
            Assert.InRange(tool.GetComponent<Collider>().bounds.min.y, 0.03f, 0.04f);
            Assert.Contains(net.CustomMessagingManager.Outbox, m => m.MessageName == "soltedor.cardboard.drop.v036.state" && m.ClientId == 9);
            Play.Click();
            Play.Seconds(1f);
            Play.Press(Key.G);

            Transform ship = StartOfRound.Instance.elevatorTransform;
            Play.StandAt(player, ship.position);
            Play.PickUp(player, tool.gameObject);
            Play.Press(Key.G);
            Play.Seconds(0.3f);
            Vector3 dropped = tool.transform.position;
            net.CustomMessagingManager.Outbox.Clear();
            GameScene.EndRound();
            // Five steps of 0.05 raise the ship by 0.25, and the dropped shovel must rise by the
            // same 0.25 to 3 decimals.
            for (int i = 0; i < 5; i++) { ship.position += Vector3.up * 0.05f; FrameDriver.Step(); }
            Assert.Equal(dropped.y + 0.25f, tool.transform.position.y, 3);
            ship.position -= Vector3.up * 0.25f;
            GameScene.LandShip();
            // Landing sends the ship-floor message to client 9.
            Assert.Contains(net.CustomMessagingManager.Outbox, m => m.MessageName == "soltedor.ship.floor.v036" && m.ClientId == 9);
        }
        finally
        {
            net.RemoveRemoteClient(9);
            net.CustomMessagingManager.Outbox.Clear();
            ClearItems();
        }
    }

    /// <summary>
    /// Item id, mount flag and a float 0: 8 + 1 + 4 = 13 bytes in a 24-byte buffer.
    /// </summary>
    private static byte[] MountRequest(ulong item, bool mount)
    {
        using FastBufferWriter w = new FastBufferWriter(24, Allocator.Temp);
        w.WriteValueSafe(item); w.WriteValueSafe(mount); w.WriteValueSafe(0f);
        return w.ToArray();
    }

    [Fact]
    public void HostRefusesMountsOutOfAreaOutOfReachOnATakenScooterOrASecondScooter()
    {
        NetworkManager net = NetworkManager.Singleton;
        net.AddRemoteClient(7);
        PlayerControllerB guest = StartOfRound.Instance.allPlayerScripts.Single(p => p.isPlayerControlled && p.actualClientId == 7);
        ScooterItem a = Spawn(new Vector3(0f, 0f, 2.5f)), b = Spawn(new Vector3(3f, 0f, 2.5f));
        try
        {
            void Ask(ScooterItem s, bool mount) => net.CustomMessagingManager.DeliverFromClient(7, ScooterPlugin.RequestName, MountRequest(s.NetworkObjectId, mount));
            // On his side the guest goes through the facility's entrance, and asks from inside.
            void Through() { net.RunAsClient(7); Play.GoThroughEntrance(guest); net.RunAsHost(); }
            // The guest is inside after the first Through, so the request near scooter a is
            // refused.
            Through();
            guest.transform.position = new Vector3(1.5f, 0f, 0f);
            Ask(a, true);
            Assert.Equal(ulong.MaxValue, a.RiderId);
            Through();
            // Back outside but about 12.6 m from a (1.5 on x, 12.5 on z), so it is refused again.
            guest.transform.position = new Vector3(1.5f, 0f, -10f);
            Ask(a, true);
            Assert.Equal(ulong.MaxValue, a.RiderId);

            guest.transform.position = new Vector3(1.5f, 0f, 0f);
            Ride(a);
            // a is taken by the host and stays 0; b is free and near, so the guest gets it.
            Ask(a, true);
            Assert.Equal(0UL, a.RiderId);
            Ask(b, true);
            Assert.Equal(7UL, b.RiderId);
            // The guest's dismount request for a, which the host rides, changes nothing.
            Ask(a, false);
            Assert.Equal(0UL, a.RiderId);
            Play.Seconds(0.3f);
            Play.Press(Key.E);
            // With a free again, the guest still riding b is refused a second scooter, then
            // dismounts b.
            Ask(a, true);
            Assert.Equal(ulong.MaxValue, a.RiderId);
            Ask(b, false);
            Assert.Equal(ulong.MaxValue, b.RiderId);
        }
        finally
        {
            net.RemoveRemoteClient(7);
            net.CustomMessagingManager.Outbox.Clear();
            Remove(a);
            Remove(b);
        }
    }
}
