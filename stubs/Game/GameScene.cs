// Stand-in for the game: one scene helper that builds a minimal level for the start and the tests
// (host network manager, StartOfRound with the local player, ship room, terminal with its buy verb,
// HUD, round manager, a floor, a ladder), and the company level on landing there.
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
        BuildLadder();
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

    /// <summary>A ladder, 4 m tall, with its E trigger, standing at (-30, 0, 10) off the paths of the level.</summary>
    private static void BuildLadder()
    {
        GameObject ladder = new GameObject("Ladder");
        ladder.transform.position = new Vector3(-30f, 2f, 10f);
        BoxCollider box = ladder.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(0.8f, 4f, 0.3f);
        ladder.AddComponent<InteractTrigger>().isLadder = true;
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
