// Stand-in for the game: one scene helper that builds a minimal level for the start and the tests
// (host network manager, StartOfRound with the local player and its rigged model, ship room, terminal with its buy verb,
// HUD, round manager, a floor), and the company level on landing there.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class GameScene
{
    public static PlayerControllerB Build()
    {
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.StartHost();

        GameObject floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Room") };
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

        GameObject ship = new GameObject("HangarShip");
        ship.transform.position = new Vector3(0f, 0f, -20f);
        GameObject inside = new GameObject("ShipInside");
        inside.transform.SetParent(ship.transform, false);
        BoxCollider room = inside.AddComponent<BoxCollider>();
        room.isTrigger = true;
        room.center = new Vector3(0f, 2f, 0f);
        room.size = new Vector3(10f, 4f, 6f);

        GameObject body = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        body.AddComponent<NetworkObject>();
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.thisController = body.AddComponent<CharacterController>();
        player.thisController.center = Vector3.up;
        player.movementAudio = body.AddComponent<AudioSource>();
        GameObject eye = new GameObject("MainCamera");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = eye.AddComponent<Camera>();
        BuildPlayerModel(player);
        body.GetComponent<NetworkObject>().Spawn();

        GameObject managers = new GameObject("Systems");
        managers.AddComponent<NetworkObject>();
        StartOfRound round = managers.AddComponent<StartOfRound>();
        round.allPlayerScripts = new[] { player };
        round.localPlayerController = player;
        round.elevatorTransform = ship.transform;
        round.shipInnerRoomBounds = room;
        round.playerJumpSFX = AudioClip.Create("PlayerJump", 2400, 1, 24000, false);
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        managers.AddComponent<RoundManager>().spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
        HUDManager hud = managers.AddComponent<HUDManager>();
        // The four item slots, 40 wide and 50 apart, along the bottom of the screen.
        GameObject inventory = new GameObject("Inventory", typeof(RectTransform), typeof(Canvas));
        hud.itemSlotIconFrames = new UnityEngine.UI.Image[4];
        for (int i = 0; i < 4; i++)
        {
            GameObject slot = new GameObject("Slot" + i, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            slot.transform.SetParent(inventory.transform, false);
            slot.GetComponent<RectTransform>().sizeDelta = new Vector2(40f, 40f);
            slot.GetComponent<RectTransform>().anchoredPosition = new Vector2(-75f + 50f * i, 40f);
            hud.itemSlotIconFrames[i] = slot.GetComponent<UnityEngine.UI.Image>();
        }
        managers.AddComponent<GameNetworkManager>().localPlayerController = player;
        managers.GetComponent<NetworkObject>().Spawn();

        BuildTerminal();
        return player;
    }

    /// <summary>
    /// Lands at the company: the active scene becomes CompanyBuilding, holding the blue shipping
    /// container (Environment/ShippingContainers/ShippingContainer, 12 x 3.4 x 6.4 m) and the deposit
    /// desk in front of its long side. Returns the Environment root.
    /// </summary>
    public static GameObject BuildCompany()
    {
        FrameDriver.SetActiveSceneName("CompanyBuilding");
        GameObject environment = new GameObject("Environment");
        GameObject containers = new GameObject("ShippingContainers");
        containers.transform.SetParent(environment.transform, false);
        GameObject container = GameObject.CreatePrimitive(PrimitiveType.Cube);
        container.name = "ShippingContainer";
        container.transform.SetParent(containers.transform, false);
        container.transform.position = new Vector3(20f, 1.7f, 30f);
        container.transform.localScale = new Vector3(12f, 3.4f, 6.4f);
        container.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "ShippingContainerBlue" };
        GameObject desk = new GameObject("DepositItemsDesk");
        desk.transform.SetParent(environment.transform, false);
        desk.transform.position = new Vector3(20f, 0f, 24f);
        desk.AddComponent<DepositItemsDesk>();
        return environment;
    }

    /// <summary>
    /// The player's model as the game rigs it, with the game's bone names: the body (ScavengerModel
    /// with its metarig, the suit renderer LOD1 and the body animator) and the first-person arms under
    /// the camera (ScavengerModelArmsOnly with its own metarig), and the local visor before the eyes.
    /// </summary>
    private static void BuildPlayerModel(PlayerControllerB player)
    {
        Transform model = Bone(player.transform, "ScavengerModel", Vector3.zero, null);
        player.playerBodyAnimator = model.gameObject.AddComponent<Animator>();
        List<Transform> bones = new List<Transform>();
        Transform hips = Bone(Bone(model, "metarig", Vector3.zero, null), "spine", new Vector3(0f, 0.9f, 0f), bones);
        Vector3 up = new Vector3(0f, 0.15f, 0f);
        Transform chest = Bone(Bone(Bone(hips, "spine.001", up, bones), "spine.002", up, bones), "spine.003", up, bones);
        Bone(chest, "spine.004", new Vector3(0f, 0.25f, 0f), bones);
        Arms(chest, bones);
        foreach (float side in new[] { -1f, 1f })
        {
            string s = side < 0f ? ".L" : ".R";
            Bone(Bone(Bone(hips, "thigh" + s, new Vector3(0.1f * side, 0f, 0f), bones), "shin" + s, new Vector3(0f, -0.45f, 0f), bones), "foot" + s, new Vector3(0f, -0.4f, 0f), bones);
        }
        player.thisPlayerModel = Skin(Bone(model, "LOD1", Vector3.zero, null), Suit(), bones, hips);

        Transform armsOnly = Bone(player.gameplayCamera.transform, "ScavengerModelArmsOnly", Vector3.zero, null);
        player.playerModelArmsMetarig = Bone(armsOnly, "metarig", Vector3.zero, null);
        List<Transform> armBones = new List<Transform>();
        Transform armsChest = Bone(player.playerModelArmsMetarig, "spine.003", new Vector3(0f, -0.35f, 0.2f), armBones);
        Arms(armsChest, armBones);
        Mesh arms = new Mesh { name = "ScavengerArms", vertices = new[] { new Vector3(-0.2f, -0.2f, 0.2f), new Vector3(0.2f, -0.2f, 0.2f), new Vector3(0f, -0.7f, 0.3f) }, triangles = new[] { 0, 1, 2 } };
        player.thisPlayerModelArms = Skin(armsOnly, arms, armBones, armsChest);
        player.localVisor = Bone(player.gameplayCamera.transform, "ScavengerHelmet", new Vector3(0f, 0f, 0.1f), null);
    }

    /// <summary>Both arms from the chest: shoulder, upper and lower arm, hand, and five two-bone fingers.</summary>
    private static void Arms(Transform chest, List<Transform> bones)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            string s = side < 0f ? ".L" : ".R";
            Transform shoulder = Bone(chest, "shoulder" + s, new Vector3(0.05f * side, 0.15f, 0f), bones);
            Transform hand = Bone(Bone(Bone(shoulder, "arm" + s + "_upper", new Vector3(0.15f * side, 0f, 0f), bones), "arm" + s + "_lower", new Vector3(0f, -0.28f, 0f), bones), "hand" + s, new Vector3(0f, -0.25f, 0f), bones);
            for (int f = 1; f <= 5; f++)
                Bone(Bone(hand, "finger" + f + s, new Vector3(0.02f * (f - 3), -0.06f, 0f), bones), "finger" + f + s + ".001", new Vector3(0f, -0.03f, 0f), bones);
        }
    }

    private static Transform Bone(Transform parent, string name, Vector3 local, List<Transform> bones)
    {
        Transform bone = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        bone.SetParent(parent, false);
        bone.localPosition = local;
        bones?.Add(bone);
        return bone;
    }

    private static SkinnedMeshRenderer Skin(Transform at, Mesh mesh, List<Transform> bones, Transform root)
    {
        SkinnedMeshRenderer skin = at.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.bones = bones.ToArray();
        skin.rootBone = root;
        return skin;
    }

    /// <summary>
    /// The suit: the body, and the helmet's visor glass, whose five corners lie where the game's suit
    /// has them, with the visor texture's coordinates there.
    /// </summary>
    private static Mesh Suit()
    {
        Mesh suit = new Mesh { name = "ScavengerSuit" };
        suit.vertices = new[] { new Vector3(-0.3f, 1f, 0f), new Vector3(0.3f, 1f, 0f), new Vector3(0.3f, 2f, 0f), new Vector3(-0.3f, 2f, 0f),
            new Vector3(-.10673354f, 2.2081149f, .1003209f), new Vector3(.11110478f, 2.2310205f, .095783554f), new Vector3(-.016101908f, 2.2735808f, .15737589f),
            new Vector3(.012891366f, 2.204708f, .16926575f), new Vector3(-.062049422f, 2.149198f, .14774671f) };
        suit.uv = new[] { new Vector2(0.1f, 0.3f), new Vector2(0.3f, 0.3f), new Vector2(0.3f, 0.5f), new Vector2(0.1f, 0.5f),
            new Vector2(0.746301f, .027525485f), new Vector2(.5316764f, .018176198f), new Vector2(.90864474f, .6851012f),
            new Vector2(.9225086f, .6796042f), new Vector2(.73953396f, .013312161f) };
        suit.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 5, 7, 6, 4, 8, 5, 4, 6, 7 };
        return suit;
    }

    private static void BuildTerminal()
    {
        GameObject go = new GameObject("Terminal");
        Terminal terminal = go.AddComponent<Terminal>();
        GameObject screen = new GameObject("ScreenText");
        screen.transform.SetParent(go.transform, false);
        terminal.screenText = screen.AddComponent<TMPro.TMP_InputField>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[] { Keyword("buy", true), Keyword("info", true), Keyword("confirm", false), Keyword("deny", false) };
    }

    private static TerminalKeyword Keyword(string word, bool verb)
    {
        TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = word;
        keyword.word = word;
        keyword.isVerb = verb;
        return keyword;
    }
}
