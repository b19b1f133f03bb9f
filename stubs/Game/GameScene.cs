// Stand-in for the game: one scene helper that builds a minimal level for the start and the tests
// (host network manager, StartOfRound with the local player, ship room, terminal with its buy verb,
// HUD, round manager, a floor).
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
        new GameObject("ShipInside").transform.SetParent(ship.transform, false);

        GameObject body = new GameObject("Player");
        body.AddComponent<NetworkObject>();
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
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
        managers.AddComponent<RoundManager>();
        managers.AddComponent<HUDManager>();
        managers.AddComponent<GameNetworkManager>().localPlayerController = player;
        managers.GetComponent<NetworkObject>().Spawn();

        BuildTerminal();
        return player;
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
