// The start: does the loader's part and the game's part and no more. It points the loader at a
// work folder, builds the stand-in level, loads the plugins through the stand-in chainloader,
// lands the ship, steps frames and prints the log.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Start
{
    /// <summary>Sets up the work folder and the level, and loads LethalLib's and SolteDor's plugins.</summary>
    public static GameNetcodeStuff.PlayerControllerB Run(string workFolder)
    {
        BepInEx.Paths.SetRoot(workFolder);
        ES3.Folder = Path.Combine(workFolder, "saves");
        GameNetcodeStuff.PlayerControllerB player = GameScene.Build();
        Chainloader.Load(typeof(LethalLib.Plugin).Assembly);
        Chainloader.LoadAssembly(Path.Combine(AppContext.BaseDirectory, "SolteDor.dll"));
        return player;
    }

    public static void Main(string[] args)
    {
        string work = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "soltedor-example");
        Run(work);
        GameScene.LandShip();
        FrameDriver.Steps(args.Length > 1 ? int.Parse(args[1]) : 120);
        Console.WriteLine("Plugins loaded: " + string.Join(", ", Chainloader.PluginInfos.Keys));
        foreach (var item in LethalLib.Modules.Items.shopItems) Console.WriteLine("Shop item: " + item.item.itemName + " (" + item.price + " credits)");
    }
}
