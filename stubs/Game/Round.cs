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

    private void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() { Instance = this; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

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

    private void Awake() { Instance = this; }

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
