/*
 * Checks the cage's tuning in play: a failed break-out roll and its eight-second hold, a caged
 * enemy that cannot hurt the player, the parts and scale used to draw caged enemies, a
 * nutcracker's gun and shells dropped on capture, every species caught into its own scrap item,
 * and which enemy prefab a look is built from. Many checks count lines in the shared log before
 * and after a step, because the log keeps lines from earlier tests. SessionReset starts a new cage
 * session by switching the save slot away and back; the tests use it to show what is kept for one
 * session only.
 */
using System;
using System.Linq;
using AlneLin;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The cage tuning (050), the sixteen species (053) and the vanilla look corrections (057).</summary>
[Collection("game")]
public class CageTuneTests
{
    private readonly PlayerControllerB player;

    public CageTuneTests(GameFixture game) { player = game.Player; }

    /// <summary>Another mod's loaded enemy type whose prefab carries one small mesh per named part (path "a/b" nests).</summary>
    private static EnemyType Look(string enemyName, string asset, Type ai, params string[] parts)
    {
        GameObject prefab = new GameObject(asset);
        prefab.AddComponent(ai);
        foreach (string path in parts)
        {
            Transform parent = prefab.transform;
            foreach (string name in path.Split('/'))
                parent = parent.Find(name) ?? new GameObject(name) { transform = { parent = parent } }.transform;
            Mesh mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up * 0.2f, Vector3.right * 0.2f }, triangles = new[] { 0, 1, 2 } };
            parent.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            parent.gameObject.AddComponent<MeshRenderer>();
        }
        FrameDriver.MakePrefabAsset(prefab);
        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        // The type takes the game enemy's enemyName but a different asset name, which the look
        // tests tell apart in the log.
        type.name = asset; type.enemyName = enemyName; type.enemyPrefab = prefab;
        return type;
    }

    /// <summary>A save slot change is a new session for the cage; switching back restores the slot.</summary>
    private static void SessionReset()
    {
        string slot = GameNetworkManager.Instance.currentSaveFileName;
        // Each switch is followed by 0.1 s of play, so the other slot name is in effect before the
        // original is put back.
        GameNetworkManager.Instance.currentSaveFileName = slot + "_other";
        Play.Seconds(0.1f);
        GameNetworkManager.Instance.currentSaveFileName = slot;
        Play.Seconds(0.1f);
    }

    private static int Count(string text) => BepInEx.Logging.Logger.Lines.Count(l => l.Contains(text));

    private static void StepUntilPhase(GJCageTrapController cage, byte phase)
    {
        // Steps at most 60 frames; if the phase is not reached by then, the assert fails and
        // reports the actual phase.
        for (int i = 0; i < 60 && cage.Phase != phase; i++) FrameDriver.Step();
        Assert.Equal(phase, cage.Phase);
    }

    [Fact]
    public void AFailedRollHoldsEightSecondsWithPlankThudsAndShakesAndTheEnemyIsRolledAgainOnlyAfterASessionReset()
    {
        GJCageTrapController cage = Play.InstallCage(player, new Vector3(20f, 0f, 0f));
        EnemyAI bug = Play.Enemy(typeof(HoarderBugAI), cage.transform.position);
        // Baselines taken before the capture let the later counts ignore lines from earlier tests.
        int rolls = Count("outcome=BREAK OUT ONE_ROLL"), thuds = Count("ESCAPE 1/3 real plank thud");
        StepUntilPhase(cage, 3);
        Transform visuals = cage.transform.Find("GJ_Cage_Animated_Root");
        Play.Seconds(1.9f);
        // At 1.9 s into the hold the animated root is unrotated, with the x and y of its rotation
        // under 1e-4. At 2.05 s the first of three plank thuds is logged, the woodbreak clip plays
        // on the cage and the root is visibly shaking.
        Assert.True(Mathf.Abs(visuals.localRotation.x) + Mathf.Abs(visuals.localRotation.y) < 1e-4f);
        Play.Seconds(0.15f);
        Assert.Equal(thuds + 1, Count("ESCAPE 1/3 real plank thud"));
        Assert.Equal("woodbreak", AudioRecord.Plays.Last(p => p.source != null && p.source.gameObject == cage.gameObject).clipName);
        Assert.True(Mathf.Abs(visuals.localRotation.x) + Mathf.Abs(visuals.localRotation.y) > 1e-3f);
        // At 7.75 s the cage is still holding, with all three thuds logged and no impact line. By
        // 8.15 s it is in phase 4, the bug is enabled and exactly one roll has been logged.
        Play.Seconds(5.7f);
        Assert.Equal(3, cage.Phase);
        Assert.Contains("ESCAPE 3/3 real plank thud", Play.Log());
        Assert.DoesNotContain("[ELNEVEX CAGE IMPACT] ", Play.Log());
        Play.Seconds(0.4f);
        Assert.Equal(4, cage.Phase);
        Assert.True(bug.enabled);
        Assert.Equal(rolls + 1, Count("outcome=BREAK OUT ONE_ROLL"));

        Play.Seconds(1.3f);
        // A second cage on the same spot stays in phase 1 and logs no new roll, since this bug was
        // already rolled in this session.
        GJCageTrapController second = Play.InstallCage(player, new Vector3(20f, 0f, 0f));
        Play.Seconds(0.5f);
        Assert.Equal(1, second.Phase);
        Assert.Equal(rolls + 1, Count("outcome=BREAK OUT ONE_ROLL"));
        // After a session reset the same bug is held in phase 3, and a second roll is logged.
        SessionReset();
        StepUntilPhase(second, 3);
        Assert.Equal(rolls + 2, Count("outcome=BREAK OUT ONE_ROLL"));
        Object.Destroy(second.gameObject);
        Object.Destroy(bug.gameObject);
        FrameDriver.Step();
    }

    [Fact]
    public void ACagedEnemyCannotAttackAndStaysFrozenWhenItsCageGoes()
    {
        int health = player.health;
        // Going through the entrance puts the player inside, and the cage is installed where the
        // player then stands.
        Play.GoThroughEntrance(player);
        Vector3 inside = player.transform.position;
        GJCageTrapController cage = Play.InstallCage(player, inside);
        EnemyAI crawler = Play.Enemy(typeof(CrawlerAI), cage.transform.position, true);
        StepUntilPhase(cage, 2);
        // Standing on the caged crawler for 0.3 s must leave the player's health unchanged.
        Play.StandAt(player, cage.transform.position);
        Play.Seconds(0.3f);
        Assert.Equal(health, player.health);

        Play.StandAt(player, inside);
        // Once the cage under it is destroyed, the crawler must still be disabled.
        Object.Destroy(cage.gameObject);
        Play.Seconds(0.3f);
        Assert.False(crawler.enabled);
        Play.GoThroughEntrance(player);
        Object.Destroy(crawler.gameObject);
        FrameDriver.Step();
    }

    [Fact]
    public void HoarderWingsAreLeftOutSmallLooksGrowAndANutcrackerCagedByItsBodyDropsItsGunAndTwoShellsInEachSession()
    {
        GJCageTrapController bugCage = Play.InstallCage(player, new Vector3(30f, 0f, 0f));
        Play.Enemy(typeof(HoarderBugAI), bugCage.transform.position, true);
        // 8.7 s covers the catch and the whole capture. The log must show the body part drawn and
        // the left wing named as left out.
        Play.Seconds(8.7f);
        Assert.Contains("Hoarder bug wing excluded: LeftWing", Play.Log());
        Assert.Contains("HoarderBugAI part=Body ", Play.Log());
        Assert.DoesNotContain("HoarderBugAI part=LeftWing", Play.Log());
        CapturedCageController bug = Object.FindObjectsOfType<CapturedCageController>().Single(c => c.species == 1);
        // The hoarder bug's look, species 1, is scaled to 1.65, compared to three decimal places.
        Assert.Equal(1.65f, bug.transform.Find("Full_Size_Captured_Cage/ROUND_Cyan_Orb/OriginalVanilla_hoarderbug").localScale.x, 3);
        Object.Destroy(bug.gameObject);

        // Network ids start again with each session: the same steps in the next one cage a nutcracker with the same id.
        Assert.Equal(NutcrackerCagedInANewSession(), NutcrackerCagedInANewSession());
    }

    /// <summary>Leaves and hosts again; a nutcracker beside a cage, its gun over the plate, is caged only once its body walks onto it.</summary>
    private ulong NutcrackerCagedInANewSession()
    {
        // Leaving and hosting again starts a new session. The caller compares the nutcracker ids
        // from two runs to show network ids start again.
        GameNetworkManager.Instance.Disconnect();
        Play.Seconds(0.1f);
        NetworkManager.Singleton.StartHost();
        GJCageTrapController cage = Play.InstallCage(player, new Vector3(33f, 0f, 0f));
        // Vector3.left places the nutcracker 1 m along -x from the cage. After 0.5 s it is not
        // caught, so the cage is still in phase 1, until its agent walks it onto the cage.
        NutcrackerEnemyAI nut = (NutcrackerEnemyAI)Play.Enemy(typeof(NutcrackerEnemyAI), cage.transform.position + Vector3.left, true);
        Play.Seconds(0.5f);
        Assert.Equal(1, cage.Phase);
        nut.agent.SetDestination(cage.transform.position);
        StepUntilPhase(cage, 2);
        (ulong id, ShotgunItem gun, Vector3 dropAt) = (nut.NetworkObjectId, nut.gun, nut.gunPoint.position);
        Play.Seconds(8.7f);

        // The gun fell from the drop point onto what lay below it then, the cage's plate.
        Assert.Null(gun.heldByEnemy);
        // The gun must lie within 5 mm of the spot straight below the drop point at height 0.16.
        // For example, a drop point at (32.1, 1.2, 0.3) gives (32.1, 0.16, 0.3).
        Assert.True(Vector3.Distance(new Vector3(dropAt.x, 0.16f, dropAt.z), gun.transform.position) < 0.005f);
        Transform scrap = RoundManager.Instance.spawnedScrapContainer;
        // Exactly two items, the shells, are in the scrap container, and both are spawned on the
        // network.
        Assert.Equal(2, scrap.childCount);
        Assert.All(Enumerable.Range(0, 2), i => Assert.True(scrap.GetChild(i).GetComponent<NetworkObject>().IsSpawned));
        // Cages, shells and the gun are destroyed, so the second session starts with none and the
        // two runs match.
        foreach (CapturedCageController c in Object.FindObjectsOfType<CapturedCageController>()) Object.Destroy(c.gameObject);
        for (int i = scrap.childCount - 1; i >= 0; i--) Object.Destroy(scrap.GetChild(i).gameObject);
        Object.Destroy(gun.gameObject);
        FrameDriver.Step();
        return id;
    }

    [Fact]
    public void EachAddedSpeciesAndTheBaseOnesAreCagedIntoTheirOwnScrap()
    {
        // The bush wolf (12) is left out: the store tune (058) makes it immune.
        Type[] kinds = { typeof(FlowermanAI), typeof(ButlerEnemyAI), typeof(MaskedPlayerEnemy), typeof(CaveDwellerAI), typeof(StingrayAI),
            typeof(CadaverBloomAI), typeof(PumaAI), typeof(DoublewingAI), typeof(FlowerSnakeEnemy), typeof(SandSpiderAI) };
        // species[i] is the number expected for kinds[i]; the numbers do not follow the listed
        // order, as the sand spider's 2 shows.
        int[] species = { 6, 7, 8, 9, 10, 11, 13, 14, 15, 2 };
        // Captured holds one item per species, sixteen in all, indexed by species number 0 to 15.
        Assert.Equal(16, GJCageTrap.Captured.Length);
        // Cages are set 3 m apart along x at z = 20, from -15 for the first kind to 12 for the
        // tenth.
        GJCageTrapController[] cages = kinds.Select((_, i) => Play.InstallCage(player, new Vector3(-15f + 3f * i, 0f, 20f))).ToArray();
        EnemyAI[] enemies = kinds.Select((k, i) => Play.Enemy(k, cages[i].transform.position, true)).ToArray();
        Play.Seconds(8.5f);

        CapturedCageController[] captured = Object.FindObjectsOfType<CapturedCageController>();
        // Comparing sorted lists checks that each expected species was caught exactly once,
        // whatever order FindObjectsOfType returns.
        Assert.Equal(species.OrderBy(s => s), captured.Select(c => c.species).OrderBy(s => s));
        foreach (CapturedCageController c in captured)
        {
            GrabbableObject item = c.GetComponent<GrabbableObject>();
            Assert.Same(GJCageTrap.Captured[c.species], item.itemProperties);
            Assert.Equal(GJCageTrap.Values[c.species], item.scrapValue);
            Object.Destroy(c.gameObject);
        }
        // Every enemy is destroyed by its capture, which Unity's null comparison reports.
        Assert.All(enemies, e => Assert.True(e == null));
        FrameDriver.Step();
    }

    [Fact]
    public void LooksOfBrackenMaskedAdultCaveDwellerAndStingrayComeFromTheBuiltInPrefabUntilASessionReset()
    {
        // A reset first makes the choices in this test the first of their session.
        SessionReset();
        (int species, string name, Type ai)[] cases = { (6, "Flowerman", typeof(FlowermanAI)), (8, "Masked", typeof(MaskedPlayerEnemy)), (9, "Cave Dweller", typeof(CaveDwellerAI)), (10, "Stingray", typeof(StingrayAI)) };
        // Another mod's variants of the same enemies are loaded beside the game's.
        EnemyType[] variants = cases.Select(c => Look(c.name, "Modded" + c.ai.Name, c.ai, "VariantBody")).ToArray();
        // The game's own cave dweller prefab, loaded from Resources, must still have its baby
        // container on and adult off after its look is built.
        CaveDwellerAI dweller = Resources.LoadAll<EnemyType>("").Single(t => t.enemyName == "Cave Dweller").enemyPrefab.GetComponent<CaveDwellerAI>();
        int bodies = Count("FlowermanAI part=Body "), picks = Count("Species=6, candidates=1, selected EnemyType=Flowerman, asset=Flowerman,");

        GameObject[] scrap = cases.Select(c => Play.Spawn(GJCageTrap.Captured[c.species].spawnPrefab, new Vector3(0f, 0f, -30f))).ToArray();
        Play.Seconds(0.1f);
        // Each variant shares the enemy name, yet the log must show one candidate whose asset is
        // the built-in one. The asset is named by the enemy name without spaces, so "Cave Dweller"
        // gives asset=CaveDweller.
        foreach (var c in cases) Assert.Contains("Species=" + c.species + ", candidates=1, selected EnemyType=" + c.name + ", asset=" + c.name.Replace(" ", "") + ",", Play.Log());
        // The bracken's body is drawn exactly once and no variant part is drawn. The cave dweller
        // is drawn from its adult body, although the prefab shows the baby.
        Assert.Equal(bodies + 1, Count("FlowermanAI part=Body "));
        Assert.DoesNotContain("part=VariantBody", Play.Log());
        Assert.Contains("CaveDwellerAI part=AdultBody", Play.Log());
        Assert.DoesNotContain("CaveDwellerAI part=BabyBody", Play.Log());
        Assert.True(dweller.babyContainer.activeSelf && !dweller.adultContainer.activeSelf);

        SessionReset();
        GameObject again = Play.Spawn(GJCageTrap.Captured[6].spawnPrefab, new Vector3(0f, 0f, -30f));
        Play.Seconds(0.1f);
        // After the reset the choice is made again, so the bracken pick count is two above the
        // baseline: one from before the reset and one after.
        Assert.Equal(picks + 2, Count("Species=6, candidates=1, selected EnemyType=Flowerman, asset=Flowerman,"));

        foreach (GameObject s in scrap.Append(again)) Object.Destroy(s);
        foreach (EnemyType t in variants) { Object.Destroy(t.enemyPrefab); Object.Destroy(t); }
        // A final reset ends the session in which the variants were loaded.
        SessionReset();
    }
}
