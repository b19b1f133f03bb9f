/*
 * Tests the merchant at the company: its trade window, its coin wallet, selling captured monsters,
 * buying and upgrading shovels, and settings sent from host to clients. They also cover language
 * switching, the store exterior and a doll throw. AtCompany wraps most bodies: it lands at the
 * company, runs the body, clears held items and shovels, and always resets the saved game. The
 * trade window is driven by clicking fixed points of its 1600 x 900 canvas; Earn sells a cage for
 * coins, and Buy buys a shovel from a grid cell. Shared state is changed inside try blocks and put
 * back in finally.
 */
using System;
using System.IO;
using System.Linq;
using AlneLin;
using CyviVik;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using VeltaTec;
using Xunit;
using Object = UnityEngine.Object;

[Collection("game")]
public class MerchantTests
{
    private readonly PlayerControllerB player;
    /// <summary>
    /// xUnit builds a new instance per test, so each one takes the fixture's player.
    /// </summary>
    public MerchantTests(GameFixture game) { player = game.Player; }

    /// <summary>
    /// The showroom's transform; the showroom is null when the merchant room is switched off.
    /// </summary>
    private static Transform Room => CompanyShowroomPlugin._instance._showroom.transform;
    private static string Save => GameNetworkManager.Instance.currentSaveFileName;

    /// <summary>Lands at the company, runs the body, then leaves, clears up and starts a new save.</summary>
    private void AtCompany(Action body)
    {
        // ResetSavedGameValues runs in finally, so the next test starts from a new save even when
        // the body fails.
        try
        {
            // The cleanup destroys whatever the player holds, slot by slot until the hands are
            // empty, and destroys every shovel in the scene.
            Play.AtCompany(player, body, () =>
            {
                while (player.currentlyHeldObjectServer != null) player.DestroyItemInSlotAndSync(player.currentItemSlot);
                foreach (Shovel shovel in Object.FindObjectsOfType<Shovel>()) Object.Destroy(shovel.gameObject);
            });
        }
        finally { GameNetworkManager.Instance.ResetSavedGameValues(); }
    }

    /// <summary>A click at a point of the trade window's 1600 x 900 canvas.</summary>
    private static void Click(float x, float y)
    {
        // Canvas y counts down from the top, while screen y counts up. For example, on a 1920 x
        // 1080 screen, (800, 814) maps to (960, 1080 - 976.8 = 103.2).
        FrameDriver.SetMousePosition(new Vector2(x * Screen.width / 1600f, Screen.height - y * Screen.height / 900f));
        // The button is pressed for one frame and released for one, so the window sees a full
        // click.
        FrameDriver.SetMouseButton(0, true);
        FrameDriver.Step();
        FrameDriver.SetMouseButton(0, false);
        FrameDriver.Step();
        // The mouse goes back to screen center so later aiming is not affected.
        FrameDriver.SetMousePosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
    }

    private void OpenTrade()
    {
        Transform merchant = Room.GetComponentInChildren<VeltaTecCustomerFacing>().transform;
        // Stands 1.9 m in front of the merchant along the room's local -z axis, with the room's
        // yaw.
        Play.StandAt(player, Room.TransformPoint(Room.InverseTransformPoint(merchant.position) + new Vector3(0f, 0f, -1.9f)), Room.eulerAngles.y);
        // Aims 1.2 m above the merchant's origin, and presses E after 0.7 s.
        player.gameplayCamera.transform.LookAt(merchant.position + Vector3.up * 1.2f);
        Play.Seconds(0.7f);
        Play.Press(Key.E);
    }

    private static void CloseTrade()
    {
        while (TradeUI.IsOpen) Play.Press(Key.Escape);
        Play.Seconds(0.4f);
    }

    /// <summary>Sells a captured monster worth twice the coins; the window stays on its main page.</summary>
    private GrabbableObject Earn(int coins)
    {
        // Uses the first captured species, spawned 20 m below the floor.
        GrabbableObject cage = Play.Spawn(GJCageTrap.Captured[0].spawnPrefab, Vector3.down * 20f).GetComponent<GrabbableObject>();
        // A sale pays half the value, so a value of twice the coins pays exactly the coins. For
        // example, Earn(25) sells a 50-value cage for 25.
        cage.SetScrapValue(coins * 2);
        Play.PickUp(player, cage.gameObject);
        OpenTrade();
        // The right-hand card opens the sell page, and the bottom button confirms.
        Click(1300f, 470f);
        Click(800f, 814f);
        Play.Press(Key.Escape);
        return cage;
    }

    /// <summary>
    /// A shovel counts as the merchant's only when the Store holds a state for its network id.
    /// </summary>
    private static Shovel[] MerchantShovels() => Object.FindObjectsOfType<Shovel>().Where(s => Store.StateOf(s.NetworkObjectId) != null).ToArray();

    /// <summary>Buys the shovel of the shop's grid cell with the window open on its main page.</summary>
    private static Shovel Buy(int cell)
    {
        Click(300f, 470f);
        // The grid has 4 columns and 115 px steps. For example, cell 7 is column 3, row 1, at
        // (972, 345).
        Click(627f + cell % 4 * 115f, 230f + cell / 4 * 115f);
        Click(800f, 814f);
        Play.Press(Key.Escape);
        // The highest network id is taken as the newest shovel.
        return MerchantShovels().OrderBy(s => s.NetworkObjectId).Last();
    }

    [Fact]
    public void EOnTheMerchantOpensTheTradeWindowWithItsPagesAndLocksInputUntilEscDistanceDeathGoingOfflineOrLeavingCloseIt()
    {
        AtCompany(() =>
        {
            OpenTrade();
            Assert.True(TradeUI.IsOpen && Cursor.visible && Cursor.lockState == CursorLockMode.None && player.disableMoveInput);
            // Each card opens its page, and Escape returns to the main page with the window still
            // open. A last Escape closes it and gives input back.
            foreach (var (card, text) in new[] { (300f, "무지개 삽"), (800f, "업그레이드할 삽을 고르세요"), (1300f, "판매 가능") })
            {
                Click(card, 470f);
                Assert.True(GuiRecord.Contains(text));
                Play.Press(Key.Escape);
                Assert.True(TradeUI.IsOpen && !GuiRecord.Contains(text));
            }
            Play.Press(Key.Escape);
            Assert.False(TradeUI.IsOpen || player.disableMoveInput || Cursor.visible);

            OpenTrade();
            // Walking 10 m away from the merchant closes the window within a frame.
            player.transform.position += Room.forward * -10f;
            FrameDriver.Step();
            Assert.False(TradeUI.IsOpen);
            OpenTrade();
            // 100 damage kills the player, which closes the window; the health and dead flag are
            // then set back by hand.
            player.DamagePlayer(100);
            FrameDriver.Step();
            Assert.False(TradeUI.IsOpen);
            player.health = 100;
            player.isPlayerDead = false;
            OpenTrade();
            Assert.True(TradeUI.IsOpen);
            // Disconnecting closes the window. The host is started again so the window can reopen.
            GameNetworkManager.Instance.Disconnect();
            Play.Seconds(0.1f);
            Assert.False(TradeUI.IsOpen);
            NetworkManager.Singleton.StartHost();
            OpenTrade();
            Assert.True(TradeUI.IsOpen);
            // Switching the active scene to SampleScene closes it and frees movement.
            FrameDriver.SetActiveSceneName("SampleScene");
            Play.Seconds(0.1f);
            Assert.False(TradeUI.IsOpen || player.disableMoveInput);
        });
    }

    [Fact]
    public void TheHostsWalletGoesToClientsIsSavedAndANewSaveEmptiesIt()
    {
        AtCompany(() =>
        {
            Earn(25);
            CloseTrade();
            // Earning 25 coins writes 25 under the wallet key of the current save.
            Assert.Equal(25, ES3.Load(Store.WalletKey, Save, 0));
            NetworkManager net = NetworkManager.Singleton;
            net.AddRemoteClient(6);
            net.CustomMessagingManager.Outbox.Clear();
            // Within 2.2 s the host sends client 6 a wallet message: op byte first, then the
            // amount as an Int32 from byte 1.
            Play.Seconds(2.2f);
            byte[] wallet = net.CustomMessagingManager.Outbox.Single(m => m.MessageName == Net.Channel && m.ClientId == 6 && m.Payload[0] == (byte)Op.Wallet).Payload;
            net.RemoveRemoteClient(6);
            Assert.Equal(25, BitConverter.ToInt32(wallet, 1));
            // A new save sets the wallet to 0 in memory and 0 in the save file. The default of -1
            // proves the key was written, not missing.
            GameNetworkManager.Instance.ResetSavedGameValues();
            Assert.Equal(0, Store.Wallet);
            Assert.Equal(0, ES3.Load(Store.WalletKey, Save, -1));
        });
    }

    [Fact]
    public void ACapturedMonsterLeftInTheShipKeepsItsValueOverLeavingAndSellingPaysHalfOfItAndTakesIt()
    {
        AtCompany(() =>
        {
            GrabbableObject cage = Play.Spawn(GJCageTrap.Captured[0].spawnPrefab, Vector3.down * 20f).GetComponent<GrabbableObject>();
            // A value of 121 sells for 60, half rounded down.
            cage.SetScrapValue(121);
            // G drops the cage at the ship's elevator spot, so it stays there across the
            // disconnect and restart below.
            Play.StandAt(player, StartOfRound.Instance.elevatorTransform.position);
            Play.PickUp(player, cage.gameObject);
            Play.Press(Key.G);
            GameNetworkManager.Instance.Disconnect();
            Play.Seconds(0.1f);
            NetworkManager.Singleton.StartHost();
            // Exactly one cage exists after the host restarts.
            cage = Object.FindObjectsOfType<CapturedCageController>().Single().GetComponent<GrabbableObject>();
            Play.PickUp(player, cage.gameObject);
            OpenTrade();
            Click(1300f, 470f);
            Assert.True(GuiRecord.Contains("121 → 60원"));
            Click(800f, 814f);
            Assert.Equal(60, Store.Wallet);
            // Selling destroys the cage and leaves every item slot empty.
            Assert.True(cage == null && player.ItemSlots.All(s => s == null));
            Assert.True(GuiRecord.Contains("판매 완료! 상인 화폐 +60원"));
            CloseTrade();
        });
    }

    [Fact]
    public void ABoughtShovelLiesTintedAndPinnedOnTheDeskAndTooFewCoinsBuyNothing()
    {
        AtCompany(() =>
        {
            // 60 coins buy cell 0 and leave the wallet at 0. The shovel gets tint 0, a red
            // material color and a spot on the desk within its x extents and above its top.
            Earn(60);
            Shovel red = Buy(0);
            Assert.Equal(0, Store.Wallet);
            Assert.Equal(0, Store.TintOf(red.NetworkObjectId));
            Assert.Equal(new Color(.9f, .12f, .1f), red.GetComponent<MeshRenderer>().material.GetColor("_Color"));
            Bounds desk = CompanyShowroomPlugin._instance._shovelPlacementSurface.bounds;
            Assert.True(Mathf.Abs(red.transform.position.x - desk.center.x) < desk.extents.x && red.transform.position.y > desk.max.y);
            Vector3 pinned = red.transform.position;
            // The shovel is pinned: moving it 1 m right is undone by the next frame.
            red.transform.position += Vector3.right;
            FrameDriver.Step();
            Assert.Equal(pinned, red.transform.position);

            // Cell 7 needs 150 coins and the wallet holds 0, so no second shovel appears and a
            // shortage message is shown.
            Buy(7);
            Assert.Single(MerchantShovels());
            Assert.True(GuiRecord.Contains("상인 화폐가 부족해요 (150원 필요)"));
            CloseTrade();
        });
    }

    [Fact]
    public void AnUpgradedShovelComesBackWithMoreDamageFasterSwingsLessWeightAGaugeAndItsAuraUntilItsSwingsRunOut()
    {
        EnemyAI target = null;
        try
        {
            AtCompany(() =>
            {
                // 850 coins: 60 for the shovel and 790 for the upgrade.
                Earn(60 + 790);
                Shovel shovel = Buy(0);
                CloseTrade();
                Play.PickUp(player, shovel.gameObject);
                OpenTrade();
                Click(800f, 470f);
                // Picks the held shovel. The stat clicks are row 0 twice, row 1 once and row 2
                // twice, which gives Atk 2, Spd 1 and Wt 2. The next click picks the Aurora
                // effect, then the purchase is confirmed.
                Click(596f, 250f);
                foreach (int stat in new[] { 0, 0, 1, 2, 2 }) Click(958f, 386f + stat * 56f);
                Click(1055f, 608f);
                Click(800f, 814f);
                Assert.True(GuiRecord.Contains("업그레이드 완료! (-790원)"));
                CloseTrade();
                Shovel upgraded = MerchantShovels().Single();
                ShovelState state = Store.StateOf(upgraded.NetworkObjectId);
                Assert.Equal((2, 1, 2, 0, (int)Variant.Aurora), (state.Atk, state.Spd, state.Wt, state.Dur, state.Fx));
                Assert.Equal(Variant.Aurora, (Variant)upgraded.GetComponent<ShovelFx>().Kind);
                Assert.NotNull(GameObject.Find("GJ_ShovelAura"));

                Play.PickUp(player, upgraded.gameObject);
                // The expected carry weight is 1 + 0.2 × 2 / 6.5 ≈ 1.062.
                Assert.Equal(1f + 0.2f * 2f / 6.5f, player.carryWeight, 3);
                Play.Seconds(0.1f);
                // A fresh upgrade shows a gauge of 30/30 swings.
                Assert.True(GuiRecord.Contains("30/30"));
                player.gameplayCamera.transform.localRotation = Quaternion.identity;
                // The enemy is placed 1 m ahead of the camera and 0.75 m lower, in the path of the
                // swings.
                target = Play.Enemy(typeof(FlowermanAI), player.gameplayCamera.transform.position + player.gameplayCamera.transform.forward * 1f - Vector3.up * 0.75f);
                for (int swing = 0; swing < 2; swing++)
                {
                    FrameDriver.SetMouseButton(0, true);
                    FrameDriver.Step();
                    FrameDriver.SetMouseButton(0, false);
                    FrameDriver.Step();
                    // Each swing plays at a pitch of 1.1.
                    Assert.Equal(1.1f, upgraded.shovelAudio.pitch, 3);
                    Play.Seconds(0.5f);
                }
                // Two swings kill it and use up 2 swings, so the gauge reads 28/30.
                Assert.True(target.isEnemyDead && state.Swings == 2);
                Assert.True(GuiRecord.Contains("28/30"));
                (target.isEnemyDead, target.enemyHP, state.Swings) = (false, 10, state.MaxSwings - 1);
                // Swings were set to one short of the maximum and the enemy was revived, so this
                // swing is the last one. It removes the upgrade, the effect and the ShovelFx
                // component.
                FrameDriver.SetMouseButton(0, true);
                FrameDriver.Step();
                FrameDriver.SetMouseButton(0, false);
                Play.Seconds(0.1f);
                Assert.False(state.Upgraded || state.Fx != 0 || upgraded.GetComponent<ShovelFx>() != null);
            });
        }
        finally { if (target != null) Object.Destroy(target.gameObject); }
    }

    [Fact]
    public void AShipsShovelKeepsItsUpgradesInTheSaveAndTheLoadedShovelAtItsSpotTakesThemBack()
    {
        AtCompany(() =>
        {
            Earn(60);
            Shovel saved = Buy(0);
            CloseTrade();
            // Spd is set to 2 so the save has a non-default upgrade to keep.
            Store.StateOf(saved.NetworkObjectId).Spd = 2;
            Play.StandAt(player, StartOfRound.Instance.elevatorTransform.position);
            Play.PickUp(player, saved.gameObject);
            Play.Press(Key.G);
            Play.Seconds(0.3f);
            // The spot is read after a 0.3 s settle, and the reloaded shovel must lie exactly
            // there with color 0 and Spd 2.
            Vector3 spot = saved.transform.position;
            GameNetworkManager.Instance.Disconnect();
            Play.Seconds(0.1f);
            NetworkManager.Singleton.StartHost();
            Shovel loaded = Object.FindObjectsOfType<Shovel>().Single();
            Assert.Equal(spot, loaded.transform.position);
            Assert.Equal((0, 2), (Store.StateOf(loaded.NetworkObjectId).Color, Store.StateOf(loaded.NetworkObjectId).Spd));
        });
    }

    [Fact]
    public void TheHostsStoreSettingsReachClientsAndADisabledItemIsNotSoldOrListed()
    {
        NetworkManager net = NetworkManager.Singleton;
        net.AddRemoteClient(8);
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        try
        {
            // Within 2.2 s the host sends settings to client 8. The op byte is read first, then
            // the data.
            Play.Seconds(2.2f);
            FastBufferReader reader = new FastBufferReader(net.CustomMessagingManager.Outbox.Single(m => m.ClientId == 8 && m.Payload[0] == (byte)Op.Settings).Payload, Unity.Collections.Allocator.Temp);
            reader.ReadValueSafe(out byte op);
            Settings.Data sent = Settings.Data.Read(ref reader);
            // Defaults: doll at 30, scooter at 300, plank durability 7, selling at 50%.
            Assert.Equal((30, 300, 7, 50), (sent.Price[Settings.Poppy], sent.Price[Settings.Scooter], sent.PlankDurability, sent.SellPercent));
            // The scooter's speed config is 9.2 × 1.2 ≈ 11.04.
            Assert.Equal(9.2f * 1.2f, VelriTra.ScooterPlugin.Speed.Value, 2);

            // With the doll switched off, ordering it is refused and the store lists the plank but
            // not the doll.
            Settings.Active.On[Settings.Poppy] = false;
            terminal.Submit("buy poppy");
            Assert.Equal("이 아이템은 이 서버에서 판매하지 않아요.\n\n", terminal.currentText);
            terminal.Submit("store");
            Assert.Contains("* 나무판자 // ", terminal.currentText);
            Assert.DoesNotContain("뽀삐", terminal.currentText);

            // A settings message carrying scooter speed 2 is delivered from the server while
            // acting as client 8. The scooter's shop text then shows the new speed multiple.
            sent.ScooterSpeed = 2f;
            FastBufferWriter hostSettings = Net.Begin(Op.Settings, 256);
            sent.Write(ref hostSettings);
            net.RunAsClient(8);
            net.CustomMessagingManager.DeliverFromServer(Net.Channel, hostSettings.ToArray());
            Assert.Contains("약 2배", LethalLib.Modules.Items.shopItems.Single(i => i.item == VelriTra.ScooterPlugin.Definition).itemInfo.displayText);
        }
        finally
        {
            net.RunAsHost();
            // Back as host, the session is ended and the doll is switched back on.
            Settings.OnSessionEnded();
            Settings.Active.On[Settings.Poppy] = true;
            net.RemoveRemoteClient(8);
        }
    }

    [Fact]
    public void WithTheMerchantRoomSwitchedOffTheBlueContainerStaysShut()
    {
        // Switched off before landing, so no showroom is built and the container's renderer stays
        // enabled.
        Settings.Active.On[Settings.Merchant] = false;
        try
        {
            AtCompany(() =>
            {
                Assert.True(CompanyShowroomPlugin._instance._showroom == null);
                Assert.True(Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "ShippingContainer").enabled);
            });
        }
        finally { Settings.Active.On[Settings.Merchant] = true; }
        // Switched back on, the next landing builds the showroom again.
        AtCompany(() => Assert.NotNull(Room));
    }

    [Fact]
    public void TheMerchantsSettingsHoldAValueForEveryCatchableSpeciesButTheFox()
    {
        string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "BelbeZa.SolteDor.cfg"));
        // There is one "Value " line per captured species except one, and no Fox entry.
        Assert.Equal(GJCageTrap.Captured.Length - 1, config.Split('\n').Count(line => line.StartsWith("Value ")));
        Assert.DoesNotContain("Fox =", config);
    }

    [Fact]
    public void FirstRunCopiesTheTunedDefaultsReloadsTheirConfigsAndKeepsThePluginObjectAlive()
    {
        // Start-up logs the reload of the doll's config and the first-run copy of 3 files.
        Assert.Contains("ELNEVEX merchant: reloaded gj.noisydog.cfg", Play.Log());
        Assert.Contains("first run, tuned SolteDor defaults written (3 files)", Play.Log());
        GameObject manager = MerchantPlugin.Instance.gameObject;
        // The plugin's object is flagged HideAndDontSave.
        Assert.Equal(HideFlags.HideAndDontSave, manager.hideFlags);
    }

    [Fact]
    public void TheMerchantsLanguageIsForcedOnThePluginsAndEnglishRewritesTheShowroomAndTheCagedNames()
    {
        // Setting the cage plugin to English does not take: its terminal text stays Korean.
        GJCagePlugin.Language.Value = "English";
        Play.Seconds(0.1f);
        Assert.True(CageTerminalLocalization.Korean);
        GJCagePlugin.Language.Value = "Korean";
        // Play.English turns every plugin to English, including the scooter's item name.
        Play.English(true);
        Assert.False(CageTerminalLocalization.Korean || AlnoFen.GJItemsLocalization.IsKorean);
        Assert.Equal("Scooter", VelriTra.ScooterPlugin.Definition.itemName);

        // Started in English: the merchant's own start with that setting, on a harmony of its own.
        HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("test.merchant.english");
        // The Korean names and the current caged names are saved so the finally block can put them
        // back.
        string[] namesKo = (string[])GJCageTrap.NamesKo.Clone();
        string[] caged = GJCageTrap.Captured.Select(i => i.itemName).ToArray();
        try
        {
            BepInEx.Configuration.ConfigFile english = new BepInEx.Configuration.ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "test.english.cfg"), true);
            english.Bind("General", "Language", "Auto").Value = "English";
            // Starting with an English config renames the captured items. Element 5 becomes "Caged
            // Thumper", and the trade prompt is in English.
            Lang.Init(english, harmony);
            Assert.Equal("Caged Thumper", GJCageTrap.Captured[5].itemName);
            AtCompany(() =>
            {
                OpenTrade();
                CloseTrade();
                Assert.True(GuiRecord.Contains("[E] Trade with the merchant"));
            });
        }
        finally
        {
            // Undoes only this harmony's patches, then restores the names and English mode.
            harmony.UnpatchAll(harmony.Id);
            namesKo.CopyTo(GJCageTrap.NamesKo, 0);
            for (int i = 0; i < caged.Length; i++) GJCageTrap.Captured[i].itemName = caged[i];
            Play.English(false);
        }
    }

    [Fact]
    public void AnotherPlayersCagePlacingShowsItsGhostAndCageItemsTakeTheEngineSounds()
    {
        NetworkManager net = NetworkManager.Singleton;
        net.AddRemoteClient(9);
        try
        {
            // Sends a place message with active 1 and then with active 0. The remote ghost must
            // appear at (3, 0, 3) for the first and be gone after the second.
            foreach (byte active in new byte[] { 1, 0 })
            {
                FastBufferWriter work = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
                (byte op, ulong who, byte kind, ulong id, Vector3 at, float yaw) = ((byte)Op.CageWork, 9, CageSync.KindPlace, 0, new Vector3(3f, 0f, 3f), 90f);
                // Message layout: op, sender id, kind, active flag, object id, position, yaw.
                work.WriteValueSafe(op); work.WriteValueSafe(who); work.WriteValueSafe(kind); work.WriteValueSafe(active);
                work.WriteValueSafe(id); work.WriteValueSafe(at); work.WriteValueSafe(yaw);
                net.CustomMessagingManager.DeliverFromClient(9, Net.Channel, work);
                FrameDriver.Step();
                GameObject ghost = GameObject.Find("GJ_Cage_Placement_Ghost_Remote");
                Assert.Equal(active == 1, ghost != null && ghost.transform.position == at);
            }
            Item engine = Play.GameItem("V-type engine");
            // Every captured cage and the trap itself use the engine's grab and drop sounds.
            Assert.All(GJCageTrap.Captured.Append(GJCageTrap.TrapItem), cage => Assert.True(cage.grabSFX == engine.grabSFX && cage.dropSFX == engine.dropSFX));
        }
        finally
        {
            net.RemoveRemoteClient(9);
        }
    }

    [Fact]
    public void TheStoreExteriorIsBuiltOnTheContainerAndRebuiltWhenItsConfigChanges()
    {
        // Bind returns the live awning entry from the settings file, so setting it triggers a
        // rebuild.
        BepInEx.Configuration.ConfigEntry<bool> awning = Settings.File.Bind("Store - ELNEVEX Store Exterior", "Awning", true);
        try
        {
            AtCompany(() =>
            {
                // With the awning, the exterior has an awning mesh with 2 submeshes and 3 boxes,
                // and no sign.
                Play.Seconds(2.5f);
                Transform outside = Room.Find("GJ_StoreExterior");
                Assert.Equal(2, outside.Find("GJ_ExteriorAwning").GetComponent<MeshFilter>().sharedMesh.subMeshCount);
                Assert.Equal(3, outside.GetComponentsInChildren<Transform>().Count(t => t.name == "GJ_ExteriorBox"));
                // The 3.4 m container leaves the letters room above the door only without the awning.
                Assert.Null(outside.Find("GJ_ExteriorSign"));
                // Removing the awning causes a rebuild within 2.5 s: the sign appears with a light
                // of intensity 60, and the change is logged.
                awning.Value = false;
                Play.Seconds(2.5f);
                outside = Room.Find("GJ_StoreExterior");
                Assert.True(outside.Find("GJ_ExteriorAwning") == null && outside.Find("GJ_ExteriorSign") != null);
                Assert.Equal(60f, outside.Find("GJ_ExteriorSignLight").GetComponent<Light>().intensity);
                Assert.Contains("ELNEVEX exterior: config changed, rebuilding", Play.Log());
            });
        }
        finally { awning.Value = true; }
    }

    [Fact]
    public void PoppyIsThrownToTheAimedSpotShortOfAWallAndStandsUprightHeldOrDropped()
    {
        // A 0.2 m thick wall centered at z 4 has its near face at z 3.9, so the doll must stop at
        // z 3.85.
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        (wall.transform.position, wall.transform.localScale) = (new Vector3(0f, 1.6f, 4f), new Vector3(4f, 4f, 0.2f));
        GameObject dog = Play.Spawn(AlnoFen.GJDogDollPlugin.DogItem.spawnPrefab, Vector3.down * 20f);
        try
        {
            Play.StandAt(player, Vector3.zero);
            // The doll is put 1 m ahead, looked at and picked up with E.
            dog.transform.position = Vector3.forward;
            player.gameplayCamera.transform.LookAt(dog.transform.position + Vector3.up * 0.02f);
            Play.Press(Key.E);
            Play.Seconds(0.3f);
            Transform visual = (Transform)typeof(AlnoFen.DogDollController).GetField("visual", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(dog.GetComponent<AlnoFen.DogDollController>());
            // While held, the doll's visual faces yaw -90°. It is read by reflection because the
            // field is not public.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, -90f, 0f), visual.rotation), 1);
            player.gameplayCamera.transform.localRotation = Quaternion.identity;
            // The doll's position in hand is the start of the throw.
            Vector3 hand = dog.transform.position;
            Play.Click();
            // It flies the stun grenade's arc, above the straight line from the hand, and lands short of the wall.
            float above = 0f;
            for (int frame = 0; frame < 30; frame++, FrameDriver.Step())
                above = Mathf.Max(above, dog.transform.position.y - Mathf.Lerp(hand.y, 0.05f, (dog.transform.position.z - hand.z) / (3.85f - hand.z)));
            Assert.Contains("Poppy throw arc from Stun grenade", Play.Log());
            // Rising more than 0.1 m above that line shows an arc, and the doll comes to rest
            // within 0.01 of (0, 0.05, 3.85).
            Assert.True(above > 0.1f);
            Assert.True(Vector3.Distance(new Vector3(0f, 0.05f, 3.85f), dog.transform.position) < 0.01f);
            // Tilted to 70° pitch, the dropped doll is back upright within 2.2 s and keeps its 30°
            // yaw.
            dog.transform.rotation = Quaternion.Euler(70f, 30f, 0f);
            Play.Seconds(2.2f);
            Assert.InRange(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), dog.transform.rotation), 0f, 0.2f);
        }
        finally
        {
            player.DiscardHeldObject();
            dog.GetComponent<NetworkObject>().Despawn();
            Object.Destroy(wall);
            // One frame is stepped so the wall and the doll are gone before the next test.
            FrameDriver.Step();
        }
    }
}
