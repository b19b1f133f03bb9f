// Stand-in for the game: the round, network and HUD managers.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public AllItemsList allItemsList;
    public Transform propsContainer;
    public Transform elevatorTransform;
    /// <summary>Where the player slots no client controls wait, below the level.</summary>
    public Transform notSpawnedPosition;
    public Collider shipInnerRoomBounds;
    public AudioClip playerJumpSFX;
    public int collidersAndRoomMaskAndDefault = -1;
    public bool inShipPhase;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool beganLoadingNewLevel;
    public bool hangarDoorsClosed;
    public Camera activeCamera;

    private void Awake()
    {
        Instance = this;
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnect;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnect;
        NetworkManager.Singleton.OnServerStarted += LoadShipGrabbableItems;
    }

    private void LateUpdate() { }

    /// <summary>A client that connects takes the first free player slot, which appears in the ship: controlled by it, its object owned by it.
    /// On the connecting client's own side, the slot it owns becomes the local player, whose camera is the one on.</summary>
    private void OnClientConnect(ulong clientId)
    {
        if (clientId == NetworkManager.LocalClientId)
        {
            localPlayerController = GameNetworkManager.Instance.localPlayerController = System.Array.Find(allPlayerScripts, p => p.isPlayerControlled && p.IsOwner);
            foreach (PlayerControllerB player in allPlayerScripts) player.gameplayCamera.enabled = player == localPlayerController;
            return;
        }
        PlayerControllerB slot = System.Array.Find(allPlayerScripts, p => !p.isPlayerControlled);
        (slot.actualClientId, slot.isPlayerControlled, slot.transform.position) = (clientId, true, elevatorTransform.position);
        slot.NetworkObject.ChangeOwnership(clientId);
    }

    /// <summary>A client that leaves frees its slot, which waits below the level again, owned by the server.</summary>
    private void OnClientDisconnect(ulong clientId)
    {
        PlayerControllerB slot = System.Array.Find(allPlayerScripts, p => p.isPlayerControlled && p.actualClientId == clientId);
        slot.isPlayerControlled = false;
        slot.transform.position = notSpawnedPosition.position;
        slot.NetworkObject.RemoveOwnership();
    }

    /// <summary>The round starts, on the level's first frame and each time the host starts again: the host loads the ship's saved items.</summary>
    private void Start() { if (IsServer) LoadShipGrabbableItems(); }

    /// <summary>Spawns the saved ship items: each one's prefab at its saved position, lying in the ship as its child; scrap takes its saved value.</summary>
    public void LoadShipGrabbableItems()
    {
        string save = GameNetworkManager.Instance.currentSaveFileName;
        int[] ids = ES3.Load("shipGrabbableItemIDs", save, new int[0]);
        Vector3[] positions = ES3.Load("shipGrabbableItemPos", save, new Vector3[0]);
        int[] values = ES3.Load("shipScrapValues", save, new int[0]);
        for (int i = 0, scrap = 0; i < ids.Length; i++)
        {
            GrabbableObject item = Object.Instantiate(allItemsList.itemsList[ids[i]].spawnPrefab, positions[i], Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
            item.isInShipRoom = item.isInElevator = true;
            if (item.itemProperties.isScrap) item.SetScrapValue(values[scrap++]);
            item.NetworkObject.Spawn();
        }
    }
}

/// <summary>The company's counter where scrap is sold.</summary>
public class DepositItemsDesk : NetworkBehaviour { }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

/// <summary>Something that hears noises the round manager plays.</summary>
public interface INoiseListener
{
    void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0);
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public Transform spawnedScrapContainer;

    private void Awake() { Instance = this; }

    /// <summary>
    /// Spawns an enemy of the type at the position, turned yRot about the vertical, and lists it among the spawned
    /// enemies. (enemyNumber picks from the level's enemies, which the stand-in round has none of: the type is given.)
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.GetComponent<EnemyAI>().isOutside = enemyType.isOutsideEnemy;
        enemy.GetComponent<NetworkObject>().Spawn(true);
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        return enemy.GetComponent<NetworkObject>();
    }

    /// <summary>Every listener with a collider within the range hears the noise.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (Collider collider in Physics.OverlapSphere(noisePosition, noiseRange, -1, QueryTriggerInteraction.Collide))
            collider.GetComponentInParent<INoiseListener>()?.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

    /// <summary>Saves the game; the ship's items are part of it.</summary>
    public void SaveGame() { SaveItemsInShip(); }

    /// <summary>Saves the loose items in the ship: each one's index in the round's item list and its position, and the scrap ones' values in order.</summary>
    public void SaveItemsInShip()
    {
        List<int> ids = new List<int>(), values = new List<int>();
        List<Vector3> positions = new List<Vector3>();
        List<Item> all = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null ? StartOfRound.Instance.allItemsList.itemsList : new List<Item>();
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
            if (item.isInShipRoom && !item.isHeld && !item.deactivated && all.Contains(item.itemProperties))
            {
                ids.Add(all.IndexOf(item.itemProperties));
                positions.Add(item.transform.position);
                if (item.itemProperties.isScrap) values.Add(item.scrapValue);
            }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", values.ToArray(), currentSaveFileName);
    }

    /// <summary>Leaves the game: the host saves it, then the network shuts down (the stand-in has no menu to go back to; the level stays).</summary>
    public void Disconnect()
    {
        if (NetworkManager.Singleton.IsServer) SaveGame();
        NetworkManager.Singleton.Shutdown();
    }

    /// <summary>Deletes the save file's keys, as starting a new save does.</summary>
    public void ResetSavedGameValues()
    {
        ES3.DeleteFile(currentSaveFileName);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    private List<ScanNodeProperties> nodesOnScreen = new List<ScanNodeProperties>();
    private const int MaxNodes = 13;
    public UnityEngine.UI.Image[] itemSlotIconFrames = new UnityEngine.UI.Image[0];
    public UnityEngine.UI.Image[] itemSlotIcons = new UnityEngine.UI.Image[0];
    public TMPro.TextMeshProUGUI tipsPanelHeader;
    public TMPro.TextMeshProUGUI tipsPanelBody;

    private void Awake()
    {
        Instance = this;
        tipsPanelHeader = new GameObject("TipsPanelHeader").AddComponent<TMPro.TextMeshProUGUI>();
        tipsPanelBody = new GameObject("TipsPanelBody").AddComponent<TMPro.TextMeshProUGUI>();
    }

    /// <summary>Shows a tip: its header and body are on the tips panel.</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
    }

    /// <summary>The scanner: every node in range and on screen, in line of sight where the node asks for it.</summary>
    public void AssignNewNodes(PlayerControllerB playerScript)
    {
        nodesOnScreen.Clear();
        Camera camera = playerScript.gameplayCamera;
        int i = 0;
        foreach (ScanNodeProperties node in Object.FindObjectsOfType<ScanNodeProperties>())
        {
            Vector3 eye = camera.transform.position, at = node.transform.position;
            float distance = Vector3.Distance(eye, at);
            if (distance > node.maxRange || distance < node.minRange) continue;
            Vector3 viewport = camera.WorldToViewportPoint(at);
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) continue;
            if (node.requiresLineOfSight && Physics.Linecast(eye, at, LayerMask.GetMask("Room"), QueryTriggerInteraction.Ignore)) continue;
            AttemptScanNode(node, i++, playerScript);
        }
    }

    private void AttemptScanNode(ScanNodeProperties node, int i, PlayerControllerB playerScript)
    {
        if (nodesOnScreen.Count < MaxNodes && !nodesOnScreen.Contains(node)) nodesOnScreen.Add(node);
    }
}
