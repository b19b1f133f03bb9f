/*
 * These xUnit tests drive the company showroom plugin through the shared player from the game
 * fixture. They use the Play and FrameDriver helpers to move, aim, press keys and advance time,
 * then check scene objects, prompts recorded by GuiRecord, and log lines. Most checks run inside
 * AtCompany, where the plugin singleton has built its showroom. Tests that create shovels, a crate
 * or the company scene undo them in finally blocks and step one frame, so later tests in the
 * collection start clean.
 */
using System.Linq;
using System.Reflection;
using CyviVik;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Every test in the "game" collection shares one fixture, and xUnit does not run tests of one
/// collection in parallel, so they never race for the player.
/// </summary>
[Collection("game")]
public class ShowroomTests
{
    private readonly PlayerControllerB player;
    public ShowroomTests(GameFixture game) { player = game.Player; }

    private static CompanyShowroomPlugin Plugin => CompanyShowroomPlugin._instance;
    /// <summary>
    /// Room is read fresh from the plugin on each access and is null once the company is left, so
    /// it is only valid while at the company.
    /// </summary>
    private static Transform Room => Plugin._showroom.transform;

    private void AtCompany(System.Action body) => Play.AtCompany(player, body);

    /// <summary>
    /// The point is given in room-local space and the yaw is relative to the room, so offsets
    /// follow the showroom's orientation wherever it was built.
    /// </summary>
    private void StandInRoom(Vector3 local, float yaw = 0f) => Play.StandAt(player, Room.TransformPoint(local), Room.eulerAngles.y + yaw);

    /// <summary>
    /// Reads a non-public instance field by reflection, here the pose player's _clock.
    /// </summary>
    private static T Private<T>(object target, string field) => (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    [Fact]
    public void LandingBuildsTheShowroomInsideTheBlueContainerAndLeavingRestoresIt()
    {
        GameObject company = GameScene.BuildCompany();
        try
        {
            MeshRenderer blue = company.GetComponentInChildren<MeshRenderer>();
            BoxCollider shell = company.GetComponentInChildren<BoxCollider>();
            // After 0.2 s the plugin has hidden the original container's renderer and collider and
            // added the reversible shell in their place.
            Play.Seconds(0.2f);
            Assert.False(blue.enabled || shell.enabled);
            Assert.NotNull(GameObject.Find("GJ_NATIVE049_Reversible_Blue_Container_Shell"));
            Transform inside = Room.Find("GJ_Interior_INSIDE_Vanilla_Blue_Container");
            Assert.NotNull(inside.Find("GJ_055_Wood_Plank_Floor_SingleMesh"));
            Assert.Equal(2, inside.GetComponentsInChildren<Light>().Length);
            Assert.NotNull(inside.GetComponent<GJContainerDoorRuntime>());
            Assert.NotNull(Room.Find("GJ19_AlchemyShelf_Left_Editable"));
            Assert.NotNull(Room.Find("GJ_Entrance_WelcomeMat_ONLY_10"));
            Assert.Same(Room, Plugin._shovelPlacementDesk.parent);
            Transform merchant = Room.GetComponentInChildren<VeltaTecCustomerFacing>().transform;
            Assert.NotNull(merchant.GetComponent<Cloak20PosePlayer>());
            // Centre (20, 1.7, 30) with size (12, 3.4, 6.4) spans x 14..26, y 0..3.4 and z
            // 26.8..33.2, and both the merchant and the desk must lie in it.
            Bounds container = new Bounds(new Vector3(20f, 1.7f, 30f), new Vector3(12f, 3.4f, 6.4f));
            Assert.True(container.Contains(merchant.position) && container.Contains(Plugin._shovelPlacementDesk.position));
            Assert.True(Plugin._inCompany);

            // Switching the active scene name counts as leaving the company: the showroom is torn
            // down, the originals are re-enabled and the shell is removed.
            FrameDriver.SetActiveSceneName("SampleScene");
            Play.Seconds(0.1f);
            Assert.False(Plugin._inCompany);
            Assert.True(Plugin._showroom == null && blue.enabled && shell.enabled);
            Assert.Null(GameObject.Find("GJ_NATIVE049_Reversible_Blue_Container_Shell"));
        }
        finally
        {
            // This is repeated in finally so that a failed assert cannot leave later tests at the
            // company, and Step lets the end-of-frame Destroy take effect.
            FrameDriver.SetActiveSceneName("SampleScene");
            Object.Destroy(company);
            FrameDriver.Step();
        }
    }

    [Fact]
    public void ContainerDoorOpensAndClosesWithEAndLetsThePlayerThrough()
    {
        AtCompany(() =>
        {
            Vector3 door = Plugin._nativeAnchor.Door, inward = Plugin._nativeAnchor.Rotation * Vector3.forward;
            // This point is 1.5 units out from the doorway, against the door's inward direction.
            Vector3 outside = door - inward * 1.5f;
            // A 3-unit ray cast inward at door height from outside hits when the closed leaf is in
            // the way.
            bool Blocked() => Physics.Raycast(new Vector3(outside.x, door.y, outside.z), inward, 3f);
            Play.StandAt(player, new Vector3(outside.x, 0.17f, outside.z), Room.eulerAngles.y);
            Play.Seconds(0.1f);
            Assert.True(GuiRecord.Contains("[E] 컨테이너 문 열기 / 닫기"));
            Assert.True(Blocked());
            Play.Press(Key.E);
            // A full second lets the swing finish before the ray checks.
            Play.Seconds(1f);
            Assert.True(Room.GetComponentInChildren<GJContainerDoorRuntime>().IsOpen);
            Assert.False(Blocked());

            // The open leaf swings out to the hinge side; aimed at from beside it, E closes it.
            Play.StandAt(player, new Vector3(outside.x + 0.5f, 0.17f, door.z - 0.7f), Room.eulerAngles.y - 90f);
            Play.Press(Key.E);
            Play.Seconds(1f);
            Assert.False(Room.GetComponentInChildren<GJContainerDoorRuntime>().IsOpen);
            Assert.True(Blocked());
        });
    }

    [Fact]
    public void MerchantIdlesAndTurnsHisHeadToTheCustomerInTheBay()
    {
        AtCompany(() =>
        {
            VeltaTecCustomerFacing merchant = Room.GetComponentInChildren<VeltaTecCustomerFacing>();
            Transform head = merchant.transform.Find("GJ_CLOAK20_HeadPivot");
            // The clock is sampled before waiting; after 1 s it must have advanced by more than
            // 0.9, so the idle pose is advancing in step with time.
            float clock = Private<float>(merchant.GetComponent<Cloak20PosePlayer>(), "_clock");
            StandInRoom(Room.InverseTransformPoint(merchant.transform.position) + new Vector3(-1.5f, 0f, -1.8f));
            Play.Seconds(1f);
            Assert.True(Private<float>(merchant.GetComponent<Cloak20PosePlayer>(), "_clock") > clock + 0.9f);
            // DeltaAngle maps the 0..360 Euler value into -180..180, so a turn the other way would
            // read as -35, not 325; precision 1 compares to one decimal place.
            Assert.Equal(35f, Mathf.DeltaAngle(0f, head.localEulerAngles.y), 1);

            // Half the depth plus 3 on local -z puts the player well outside the room, and the
            // head must return to straight ahead.
            StandInRoom(new Vector3(0f, 0f, -Plugin._nativeAnchor.Depth * 0.5f - 3f));
            Play.Seconds(1f);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, head.localEulerAngles.y), 1);
        });
    }

    [Fact]
    public void AimingAtTheMerchantOffersTrade()
    {
        AtCompany(() =>
        {
            Transform merchant = Room.GetComponentInChildren<VeltaTecCustomerFacing>().transform;
            StandInRoom(Room.InverseTransformPoint(merchant.position) + new Vector3(0f, 0f, -1.9f));
            // Aiming 1.2 units above the merchant's origin points the camera at his body rather
            // than his feet.
            player.gameplayCamera.transform.LookAt(merchant.position + Vector3.up * 1.2f);
            Play.Seconds(0.1f);
            Assert.True(GuiRecord.Contains("[E] 상인과 거래하기"));
        });
    }

    [Fact]
    public void DeskSlotTakesTheHeldShovelWithEAndGivesItBack()
    {
        // The shovel is spawned 20 units below the origin, out of the way until it is picked up.
        GameObject shovel = Play.Spawn(Play.GameItem("Shovel").spawnPrefab, Vector3.down * 20f);
        try
        {
            AtCompany(() =>
            {
                StandInRoom(new Vector3(-2f, 0.05f, 0f), -90f);
                Play.PickUp(player, shovel);
                StandInRoom(Room.InverseTransformPoint(Plugin.DeskSlotWorld23()) + new Vector3(0f, -1f, -1.6f));
                player.gameplayCamera.transform.LookAt(Plugin.DeskSlotWorld23());
                // The merchant plugin holds the desk back for 0.6 s after the held item changes.
                Play.Seconds(0.6f);
                Assert.True(GuiRecord.Contains("[E] 책상 전용 슬롯에 삽 놓기"));
                Play.Press(Key.E);
                // E clears the hand at once, but the shovel reaches the slot position only after
                // the 0.3 s wait.
                Assert.Null(player.currentlyHeldObjectServer);
                Play.Seconds(0.3f);
                Assert.Equal(Plugin.DeskSlotWorld23(), shovel.transform.position);
                Assert.True(GuiRecord.Contains("[E] 책상 위 삽 집기"));
                // Aimed level at the shovel with the merchant behind it: this E only takes the shovel.
                Vector3 blade = shovel.GetComponent<Collider>().bounds.center, away = blade - Room.GetComponentInChildren<VeltaTecCustomerFacing>().transform.position;
                away.y = 0f;
                Play.StandAt(player, blade + away.normalized * 1.2f - Vector3.up * 1.6f);
                player.gameplayCamera.transform.LookAt(blade);
                Play.Press(Key.E);
                Assert.Same(shovel.GetComponent<GrabbableObject>(), player.currentlyHeldObjectServer);
                Assert.False(VeltaTec.TradeUI.IsOpen);
            });
        }
        finally
        {
            // Discarding and despawning here keeps the shovel out of later tests even if an assert
            // fails.
            player.DiscardHeldObject();
            shovel.GetComponent<Unity.Netcode.NetworkObject>().Despawn();
            FrameDriver.Step();
        }
    }

    [Fact]
    public void MerchantRestore059PutsAMissingMerchantBackBehindTheDesk()
    {
        AtCompany(() =>
        {
            // The wait of 2.2 s gives the plugin time to notice the loss and rebuild a merchant
            // with its pose player.
            Object.Destroy(Room.GetComponentInChildren<VeltaTecCustomerFacing>().gameObject);
            Play.Seconds(2.2f);
            VeltaTecCustomerFacing merchant = Room.GetComponentInChildren<VeltaTecCustomerFacing>();
            Assert.NotNull(merchant.GetComponent<Cloak20PosePlayer>());
            Assert.Contains("[ELNEVEX MERCHANT 059] Showroom merchant was missing; restored behind the desk.", Play.Log());
            StandInRoom(Room.InverseTransformPoint(merchant.transform.position) + new Vector3(0f, 0f, -1.9f));
            player.gameplayCamera.transform.LookAt(merchant.transform.position + Vector3.up * 1.2f);
            // Aim detection must find the rebuilt merchant, not only the destroyed one.
            Assert.True(Plugin.IsMerchantAimed());
        });
    }

    [Fact]
    public void ASecondShovelIsRefusedWhileTheDeskSlotIsTaken()
    {
        GameObject first = Play.Spawn(Play.GameItem("Shovel").spawnPrefab, Vector3.down * 20f), second = Play.Spawn(Play.GameItem("Shovel").spawnPrefab, Vector3.down * 20f);
        try
        {
            AtCompany(() =>
            {
                // The first shovel is set straight onto the slot position without going through E.
                first.transform.position = Plugin.DeskSlotWorld23();
                StandInRoom(new Vector3(-2f, 0.05f, 0f), -90f);
                Play.PickUp(player, second);
                StandInRoom(Room.InverseTransformPoint(Plugin.DeskSlotWorld23()) + new Vector3(0f, -1f, -1.6f));
                player.gameplayCamera.transform.LookAt(Plugin.DeskSlotWorld23());
                FrameDriver.Step();
                Assert.True(GuiRecord.Contains("삽 배치대에 이미 삽이 있습니다"));
                Play.Press(Key.E);
                // Comparing a tuple checks the slot and the hand together, so a failure reports
                // both.
                Assert.Equal((second.GetComponent<GrabbableObject>(), first.GetComponent<GrabbableObject>()), (player.ItemSlots[0], player.currentlyHeldObjectServer)); // E takes the desk's shovel into a free slot
            });
        }
        finally
        {
            Play.Press(Key.Digit1);
            player.DropAllHeldItems();
            // Both shovels are despawned even if one was never picked up.
            foreach (GameObject shovel in new[] { first, second }) shovel.GetComponent<Unity.Netcode.NetworkObject>().Despawn();
            FrameDriver.Step();
        }
    }

    [Fact]
    public void AnObstructedDoorwayLeavesTheContainerWholeAndTheAssistedDoorTakesThePlayerIn()
    {
        GameObject crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        crate.name = "Crate";
        // The crate is 1 × 2 × 0.2 units, so it spans y 0..2 and z 26.1..26.3 at x 20.
        crate.transform.position = new Vector3(20f, 1f, 26.2f);
        crate.transform.localScale = new Vector3(1f, 2f, 0.2f);
        try
        {
            AtCompany(() =>
            {
                // With the doorway obstructed, the original container stays visible, the door runs
                // in assisted mode and the log names the blocking object.
                Assert.True(Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "ShippingContainer").enabled);
                Assert.True(Room.GetComponentInChildren<GJContainerDoorRuntime>().Assisted);
                Assert.Contains("obstructs the doorway: Crate", Play.Log());

                // Opened, the assisted doorway takes a player who steps into it, facing in, to the room's floor.
                Vector3 door = Plugin._nativeAnchor.Door, inward = Plugin._nativeAnchor.Rotation * Vector3.forward;
                Play.StandAt(player, new Vector3(door.x, 0.17f, door.z) - inward * 1.5f, Room.eulerAngles.y);
                Play.Press(Key.E);
                // After E opens the door, the player steps to 0.5 units outside, and within 0.1 s
                // must be more than 1 unit inside the door along the inward direction.
                Play.StandAt(player, new Vector3(door.x, 0.17f, door.z) - inward * 0.5f, Room.eulerAngles.y);
                Play.Seconds(0.1f);
                Assert.True(Vector3.Dot(player.transform.position - door, inward) > 1f);
            });
        }
        finally
        {
            // The crate is destroyed and a frame is stepped even on failure, so later tests see a
            // clear doorway.
            Object.Destroy(crate);
            FrameDriver.Step();
        }
    }
}
