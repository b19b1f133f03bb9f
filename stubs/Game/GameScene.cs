// Stand-in for the game: one scene helper that builds a minimal level for the start and the tests
// (host network manager, StartOfRound with the game's four player slots, the local player's first, each
// with its rigged model, ship room with its charger and door button, terminal with its buy verb and store page, HUD, round
// manager, the game's items and enemy types, a floor, the facility's entrance (E on it takes the player in and out),
// its doors and a ladder), the company level on landing
// there, and the round's landing and end (stand-in-only steps). The level's network objects are placed in
// the scene (IsSceneObject): they outlive a shutdown and spawn again when the host starts.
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

        Transform notSpawned = new GameObject("NotSpawnedPosition").transform;
        notSpawned.position = new Vector3(0f, -100f, 0f);
        PlayerControllerB[] players = BuildPlayers(notSpawned);
        PlayerControllerB player = players[0];

        GameObject managers = new GameObject("Systems");
        managers.AddComponent<NetworkObject>().IsSceneObject = true;
        StartOfRound round = managers.AddComponent<StartOfRound>();
        round.allPlayerScripts = players;
        round.notSpawnedPosition = notSpawned;
        round.localPlayerController = player;
        round.elevatorTransform = ship.transform;
        round.shipInnerRoomBounds = room;
        round.playerJumpSFX = AudioClip.Create("PlayerJump", 2400, 1, 24000, false);
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.inShipPhase = true;
        BuildItems(round.allItemsList);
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

        BuildTerminal(ship.transform);
        BuildCharger(ship.transform);
        BuildDoorButton(ship.transform);
        BuildDoors();
        BuildLadder();
        BuildEntrance();
        BuildEnemyTypes();
        return player;
    }

    /// <summary>
    /// The game's four player slots, each rigged alike: the local player's (slot 0) and three that wait
    /// uncontrolled, their cameras off, at the not-spawned position below the level until a client joins.
    /// </summary>
    private static PlayerControllerB[] BuildPlayers(Transform notSpawned)
    {
        PlayerControllerB[] players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            GameObject body = new GameObject(i == 0 ? "Player" : "Player (" + i + ")") { layer = LayerMask.NameToLayer("Player"), tag = "Player" };
            body.transform.position = i == 0 ? Vector3.zero : notSpawned.position;
            body.AddComponent<NetworkObject>().IsSceneObject = true;
            PlayerControllerB player = players[i] = body.AddComponent<PlayerControllerB>();
            player.isPlayerControlled = i == 0;
            player.thisController = body.AddComponent<CharacterController>();
            player.thisController.center = Vector3.up;
            player.movementAudio = body.AddComponent<AudioSource>();
            GameObject eye = new GameObject("MainCamera");
            eye.transform.SetParent(body.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = eye.AddComponent<Camera>();
            player.gameplayCamera.enabled = i == 0;
            BuildPlayerModel(player);
            body.GetComponent<NetworkObject>().Spawn();
        }
        return players;
    }

    /// <summary>Stand-in-only step for the round's start: the ship has landed on the level and the round runs.</summary>
    public static void LandShip()
    {
        StartOfRound round = StartOfRound.Instance;
        (round.inShipPhase, round.shipIsLeaving, round.shipHasLanded) = (false, false, true);
    }

    /// <summary>Stand-in-only step for the round's end: the ship leaves the level and is back in orbit between rounds.</summary>
    public static void EndRound()
    {
        StartOfRound round = StartOfRound.Instance;
        (round.shipHasLanded, round.shipIsLeaving, round.inShipPhase) = (false, false, true);
    }

    /// <summary>The game's items the code names, each with its spawnable prefab: the shovel, the stun grenade with its fall curves, the V-type engine.</summary>
    private static void BuildItems(AllItemsList items)
    {
        Shovel shovel = ItemPrefab<Shovel>(items, "Shovel", 1.2f, new Vector3(0.3f, 1.4f, 0.3f));
        shovel.shovelAudio = shovel.GetComponent<AudioSource>();
        // The grenade's arc: across at an even pace while the drop speeds up (t squared), with or without a bounce on landing.
        StunGrenadeItem grenade = ItemPrefab<StunGrenadeItem>(items, "Stun grenade", 1.05f, new Vector3(0.12f, 0.18f, 0.12f));
        grenade.grenadeFallCurve = Curve((0f, 0f, 1f), (1f, 1f, 1f));
        grenade.grenadeVerticalFallCurveNoBounce = Curve((0f, 0f, 0f), (1f, 1f, 2f));
        grenade.grenadeVerticalFallCurve = Curve((0f, 0f, 0f), (0.75f, 1f, 2f / 0.75f), (0.87f, 0.9f, 0f), (1f, 1f, 0f));
        Item engine = ItemPrefab<PhysicsProp>(items, "V-type engine", 1.8f, new Vector3(0.8f, 0.6f, 0.6f)).itemProperties;
        engine.isScrap = true;
        (engine.grabSFX, engine.dropSFX) = (AudioClip.Create("EngineGrab", 2400, 1, 24000, false), AudioClip.Create("EngineDrop", 2400, 1, 24000, false));
    }

    /// <summary>An item of the game's list with its prefab asset: the item kind, a NetworkObject, a box collider and mesh of the size.</summary>
    private static T ItemPrefab<T>(AllItemsList items, string name, float weight, Vector3 size) where T : GrabbableObject
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        (item.name, item.itemName, item.weight) = (name, name, weight);
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<NetworkObject>();
        T grabbable = prefab.AddComponent<T>();
        grabbable.itemProperties = item;
        BoxCollider box = prefab.AddComponent<BoxCollider>();
        (box.center, box.size) = (new Vector3(0f, size.y / 2f, 0f), size);
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = new[] { new Vector3(-size.x / 2f, 0f, -size.z / 2f), new Vector3(size.x / 2f, size.y, size.z / 2f) } };
        grabbable.mainObjectRenderer = prefab.AddComponent<MeshRenderer>();
        grabbable.mainObjectRenderer.sharedMaterial = new Material(Shader.Find("Standard"));
        prefab.AddComponent<AudioSource>();
        item.spawnPrefab = prefab;
        FrameDriver.MakePrefabAsset(prefab);
        items.itemsList.Add(item);
        return grabbable;
    }

    private static AnimationCurve Curve(params (float time, float value, float tangent)[] keys)
    {
        return new AnimationCurve { keys = System.Array.ConvertAll(keys, k => new Keyframe { time = k.time, value = k.value, inTangent = k.tangent, outTangent = k.tangent }) };
    }

    /// <summary>The ship's charger against the ship room's wall: E on it charges the held item.</summary>
    private static void BuildCharger(Transform ship)
    {
        GameObject go = new GameObject("ChargeStation");
        go.transform.SetParent(ship, false);
        go.transform.localPosition = new Vector3(4.6f, 1.2f, 2f);
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.5f, 0.6f);
        ItemCharger charger = go.AddComponent<ItemCharger>();
        go.AddComponent<InteractTrigger>().onInteract.AddListener(_ => charger.ChargeItem());
        NetworkObject net = go.AddComponent<NetworkObject>();
        net.IsSceneObject = true;
        net.Spawn();
    }

    /// <summary>The ship's door button: E on it closes the hangar doors, or opens them when they are closed.</summary>
    private static void BuildDoorButton(Transform ship)
    {
        GameObject go = new GameObject("HangarDoorButton");
        go.transform.SetParent(ship, false);
        go.transform.localPosition = new Vector3(4.6f, 1.2f, -2f);
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.3f, 0.3f);
        go.AddComponent<InteractTrigger>().onInteract.AddListener(_ => StartOfRound.Instance.hangarDoorsClosed = !StartOfRound.Instance.hangarDoorsClosed);
    }

    /// <summary>
    /// The facility's lockable doors, facing +z at z 40: a single door at x -30 and a double door (two twinned
    /// leaves) at x -36. Each has its lock, its animated leaf 1 m wide and 2 m high and the leaf's E trigger.
    /// </summary>
    private static void BuildDoors()
    {
        Door(new Vector3(-30f, 0f, 40f));
        DoorLock left = Door(new Vector3(-36.5f, 0f, 40f)), right = Door(new Vector3(-35.5f, 0f, 40f));
        (left.twinDoor, right.twinDoor) = (right, left);
    }

    private static DoorLock Door(Vector3 at)
    {
        GameObject frame = new GameObject("DoorFrame");
        frame.transform.position = at;
        frame.AddComponent<NetworkObject>().IsSceneObject = true;
        DoorLock door = frame.AddComponent<DoorLock>();
        GameObject leaf = GameObject.CreatePrimitive(PrimitiveType.Cube);
        leaf.name = "DoorLeaf";
        leaf.transform.SetParent(frame.transform, false);
        (leaf.transform.localPosition, leaf.transform.localScale) = (Vector3.up, new Vector3(1f, 2f, 0.1f));
        frame.AddComponent<AnimatedObjectTrigger>().triggerAnimator = leaf.AddComponent<Animator>();
        door.doorTrigger = leaf.AddComponent<InteractTrigger>();
        door.doorTrigger.onInteract.AddListener(door.OpenOrCloseDoor);
        frame.GetComponent<NetworkObject>().Spawn();
        return door;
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

    /// <summary>
    /// The game's enemies: each kind is an enemy type loaded from Resources with its prefab (a body mesh, the
    /// hit points, a navigation agent, and a trigger collider on the Enemies layer with the collision-detect
    /// component); the kinds that roam outside the facility are outside enemies. The Nutcracker's prefab holds its
    /// shotgun and shells, which are items of the item list.
    /// </summary>
    private static void BuildEnemyTypes()
    {
        // The Nutcracker's shotgun and shells are items of the game's list.
        AllItemsList items = StartOfRound.Instance.allItemsList;
        Item shotgun = ItemPrefab<ShotgunItem>(items, "Shotgun", 1f, new Vector3(0.2f, 0.2f, 0.8f)).itemProperties, shell = ItemPrefab<GunAmmo>(items, "Ammo", 1f, new Vector3(0.2f, 0.2f, 0.8f)).itemProperties;
        (System.Type kind, string name)[] kinds =
        {
            (typeof(NutcrackerEnemyAI), "Nutcracker"), (typeof(HoarderBugAI), "Hoarding Bug"), (typeof(SandSpiderAI), "Bunker Spider"),
            (typeof(CentipedeAI), "Centipede"), (typeof(BaboonBirdAI), "Baboon Hawk"), (typeof(CrawlerAI), "Crawler"),
            (typeof(FlowermanAI), "Flowerman"), (typeof(ButlerEnemyAI), "Butler"), (typeof(MaskedPlayerEnemy), "Masked"),
            (typeof(CaveDwellerAI), "Cave Dweller"), (typeof(StingrayAI), "Stingray"), (typeof(CadaverBloomAI), "Cadaver Bloom"),
            (typeof(BushWolfEnemy), "Bush Wolf"), (typeof(PumaAI), "Puma"), (typeof(DoublewingAI), "Doublewing"),
            (typeof(FlowerSnakeEnemy), "Flower Snake"), (typeof(GiantKiwiAI), "Giant Kiwi"), (typeof(RadMechAI), "RadMech"),
            (typeof(ClaySurgeonAI), "Clay Surgeon"), (typeof(ForestGiantAI), "ForestGiant"), (typeof(SpringManAI), "Spring"),
            (typeof(JesterAI), "Jester"), (typeof(MouthDogAI), "MouthDog"),
        };
        foreach ((System.Type kind, string name) in kinds)
        {
            GameObject prefab = new GameObject(name.Replace(" ", "")) { layer = LayerMask.NameToLayer("Enemies") };
            FrameDriver.MakePrefabAsset(prefab);
            prefab.AddComponent<NetworkObject>();
            EnemyAI enemy = (EnemyAI)prefab.AddComponent(kind);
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
            type.isOutsideEnemy = enemy is BaboonBirdAI or ForestGiantAI or MouthDogAI or RadMechAI or BushWolfEnemy or PumaAI or DoublewingAI or FlowerSnakeEnemy or GiantKiwiAI;
            enemy.enemyType = type;
            ResourceTable.Add("ScriptableObjects/EnemyTypes/" + type.name, type);
        }
    }

    /// <summary>A child of the enemy; with a size, a small mesh whose bounds are that size, standing on its origin.</summary>
    private static GameObject EnemyPart(Transform parent, string name, Vector3? size)
    {
        GameObject part = Bone(parent, name, Vector3.zero, null).gameObject;
        if (size == null) return part;
        Vector3 half = size.Value * 0.5f;
        Mesh mesh = new Mesh { name = name, vertices = new[] { new Vector3(-half.x, 0f, -half.z), new Vector3(half.x, 0f, half.z), new Vector3(-half.x, size.Value.y, half.z), new Vector3(half.x, size.Value.y, -half.z) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return part;
    }

    /// <summary>The terminal against the ship room's wall: E on it begins using it (Escape quits).</summary>
    private static void BuildTerminal(Transform ship)
    {
        GameObject go = new GameObject("Terminal");
        go.transform.SetParent(ship, false);
        go.transform.localPosition = new Vector3(-4.6f, 1.2f, 2f);
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.6f, 0.8f);
        Terminal terminal = go.AddComponent<Terminal>();
        go.AddComponent<InteractTrigger>().onInteract.AddListener(user => terminal.terminalInUse = user.inTerminalMenu = true);
        GameObject screen = new GameObject("ScreenText");
        screen.transform.SetParent(go.transform, false);
        terminal.screenText = screen.AddComponent<TMPro.TMP_InputField>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[] { Keyword("buy", true), Keyword("info", true), Keyword("confirm", false), Keyword("deny", false), Keyword("store", false) };
        // The store page: its text lists the buyable items when the terminal fills it in.
        TerminalNode store = ScriptableObject.CreateInstance<TerminalNode>();
        (store.name, store.displayText) = ("store", "[buyableItemsList]\n\n");
        terminal.terminalNodes.allKeywords[4].specialKeywordResult = store;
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

    /// <summary>
    /// The facility's entrance: its door outside at (40, 0, -40), facing +z, and its exit inside the facility at
    /// (-33, 0, 34), facing -z, 6 m before the lockable doors; each an E trigger 1 m wide and 2 m high. E on one takes
    /// the player to the floor 1.5 m before the other, inside or outside the facility.
    /// </summary>
    private static void BuildEntrance()
    {
        Transform entrance = EntranceDoor("FacilityEntrance", new Vector3(40f, 0f, -40f), 0f), exit = EntranceDoor("FacilityExit", new Vector3(-33f, 0f, 34f), 180f);
        entrance.GetComponent<InteractTrigger>().onInteract.AddListener(player => { player.TeleportPlayer(exit.position - exit.forward * 1.5f); player.isInsideFactory = true; });
        exit.GetComponent<InteractTrigger>().onInteract.AddListener(player => { player.TeleportPlayer(entrance.position - entrance.forward * 1.5f); player.isInsideFactory = false; });
    }

    private static Transform EntranceDoor(string name, Vector3 at, float yaw)
    {
        GameObject door = new GameObject(name);
        door.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
        BoxCollider box = door.AddComponent<BoxCollider>();
        (box.isTrigger, box.center, box.size) = (true, Vector3.up, new Vector3(1f, 2f, 0.2f));
        door.AddComponent<InteractTrigger>();
        return door.transform;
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
