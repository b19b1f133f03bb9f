// Stand-in for the game: one scene helper that builds a minimal level for the start and the tests
// (host network manager, StartOfRound with the local player, ship room, terminal with its buy verb,
// HUD, round manager, a floor, the game's enemy types), and the company level on landing there.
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
        BuildEnemyTypes(player);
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
    /// The game's enemies: each kind is an enemy type loaded from Resources with its prefab (a body mesh, the
    /// hit points, a navigation agent, and a trigger collider on the Enemies layer with the collision-detect
    /// component). The Nutcracker's prefab holds its shotgun and shells, which are items of the item list.
    /// </summary>
    private static void BuildEnemyTypes(PlayerControllerB player)
    {
        player.gameObject.tag = "Player"; // what the collision-detect component looks for
        Item shotgun = EnemyLoot("Shotgun", typeof(ShotgunItem)), shell = EnemyLoot("Ammo", typeof(GunAmmo));
        (System.Type kind, string name, int hp)[] kinds =
        {
            (typeof(NutcrackerEnemyAI), "Nutcracker", 5), (typeof(HoarderBugAI), "Hoarding Bug", 2), (typeof(SandSpiderAI), "Bunker Spider", 5),
            (typeof(CentipedeAI), "Centipede", 2), (typeof(BaboonBirdAI), "Baboon Hawk", 4), (typeof(CrawlerAI), "Crawler", 4),
            (typeof(FlowermanAI), "Flowerman", 3), (typeof(ButlerEnemyAI), "Butler", 2), (typeof(MaskedPlayerEnemy), "Masked", 4),
            (typeof(CaveDwellerAI), "Cave Dweller", 3), (typeof(StingrayAI), "Stingray", 3), (typeof(CadaverBloomAI), "Cadaver Bloom", 3),
            (typeof(BushWolfEnemy), "Bush Wolf", 3), (typeof(PumaAI), "Puma", 3), (typeof(DoublewingAI), "Doublewing", 3),
            (typeof(FlowerSnakeEnemy), "Flower Snake", 3), (typeof(GiantKiwiAI), "Giant Kiwi", 3), (typeof(RadMechAI), "RadMech", 3),
            (typeof(ClaySurgeonAI), "Clay Surgeon", 3), (typeof(ForestGiantAI), "ForestGiant", 3), (typeof(SpringManAI), "Spring", 3),
            (typeof(JesterAI), "Jester", 3), (typeof(MouthDogAI), "MouthDog", 12),
        };
        foreach ((System.Type kind, string name, int hp) in kinds)
        {
            GameObject prefab = new GameObject(name.Replace(" ", "")) { layer = LayerMask.NameToLayer("Enemies") };
            FrameDriver.MakePrefabAsset(prefab);
            prefab.AddComponent<NetworkObject>();
            EnemyAI enemy = (EnemyAI)prefab.AddComponent(kind);
            enemy.enemyHP = hp;
            enemy.agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            GameObject collision = EnemyPart(prefab.transform, "Collision", null);
            BoxCollider trigger = collision.AddComponent<BoxCollider>();
            (trigger.isTrigger, trigger.center, trigger.size) = (true, new Vector3(0f, 0.75f, 0f), new Vector3(1f, 1.5f, 1f));
            collision.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            if (enemy is CaveDwellerAI dweller)
            {
                dweller.babyContainer = EnemyPart(prefab.transform, "BabyContainer", null);
                EnemyPart(dweller.babyContainer.transform, "BabyBody", new Vector3(0.5f, 0.4f, 0.6f));
                dweller.adultContainer = EnemyPart(prefab.transform, "AdultContainer", null);
                EnemyPart(dweller.adultContainer.transform, "AdultBody", new Vector3(1f, 2.2f, 1f));
                dweller.adultContainer.SetActive(false);
            }
            else EnemyPart(prefab.transform, "Body", new Vector3(0.8f, 1.5f, 0.8f));
            if (enemy is HoarderBugAI)
                foreach (string wing in new[] { "LeftWing", "RightWing" }) EnemyPart(prefab.transform.Find("Body"), wing, new Vector3(0.4f, 0.05f, 0.3f));
            if (enemy is NutcrackerEnemyAI nutcracker)
            {
                nutcracker.gunPoint = EnemyPart(prefab.transform, "GunPoint", null).transform;
                nutcracker.gunPoint.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
                (nutcracker.gunPrefab, nutcracker.shotgunShellPrefab) = (shotgun.spawnPrefab, shell.spawnPrefab);
            }
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            (type.name, type.enemyName, type.enemyPrefab) = (prefab.name, name, prefab);
            enemy.enemyType = type;
            ResourceTable.Add("ScriptableObjects/EnemyTypes/" + type.name, type);
        }
    }

    /// <summary>A child of the enemy; with a size, a small mesh whose bounds are that size, standing on its origin.</summary>
    private static GameObject EnemyPart(Transform parent, string name, Vector3? size)
    {
        GameObject part = new GameObject(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        if (size == null) return part;
        Vector3 half = size.Value * 0.5f;
        Mesh mesh = new Mesh { name = name, vertices = new[] { new Vector3(-half.x, 0f, -half.z), new Vector3(half.x, 0f, half.z), new Vector3(-half.x, size.Value.y, half.z), new Vector3(half.x, size.Value.y, -half.z) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return part;
    }

    /// <summary>An item the Nutcracker carries, in the item list, with its prefab.</summary>
    private static Item EnemyLoot(string itemName, System.Type kind)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = itemName;
        GameObject prefab = new GameObject(kind.Name);
        FrameDriver.MakePrefabAsset(prefab);
        prefab.AddComponent<NetworkObject>();
        ((GrabbableObject)prefab.AddComponent(kind)).itemProperties = item;
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.8f);
        item.spawnPrefab = prefab;
        StartOfRound.Instance.allItemsList.itemsList.Add(item);
        return item;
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
