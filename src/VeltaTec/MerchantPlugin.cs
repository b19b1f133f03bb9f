/*
 * Bootstraps the plugin: Awake keeps the loader's manager object alive across scene loads,
 * resolves the asset folder, then initialises settings and installs each subsystem's Harmony
 * patches in a fixed order. Unity's Update and OnGUI callbacks then fan out to the subsystems'
 * per-frame Tick and draw methods. Errors go through LogOnce, which reports each key and exception
 * type once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace VeltaTec
{
    [BepInPlugin(Guid, "ELNEVEX Store Merchant", "1.0.0")]
    [BepInDependency("ELNEVEX.CompanyShowroom")]
    [BepInDependency("gj.store.tune058", BepInDependency.DependencyFlags.SoftDependency)]
    public class MerchantPlugin : BaseUnityPlugin
    {
        public const string Guid = "belbeza.soltedor.merchant";
        internal static MerchantPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static string AssetDir;
        /// <summary>
        /// Keys already reported by LogOnce and LogOnceInfo; entries are never removed, so each
        /// message appears at most once per session.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Runs after Log is assigned because it may log.
            KeepPluginsAlive();
            try
            {
                // Falls back to the working directory when the plugin location has no directory
                // part; for a DLL in plugins/Foo the result is plugins/Foo/Assets.
                AssetDir = Path.Combine(Path.GetDirectoryName(Info.Location) ?? ".", "Assets");
                _harmony = new Harmony(Guid);
                // Permanent defaults must land BEFORE Settings.Init.
                try { LegacyDefaults.Apply(); }
                catch (Exception e) { LogOnce("legacydefaults", e); }
                // Settings.Init and the Install calls below have no guard of their own, so an
                // exception in any of them skips every later step and lands in the outer catch.
                Settings.Init(_harmony);
                try { Exterior.Init(Settings.File); } catch (Exception e) { LogOnce("exteriorinit", e); }
                Patches.Install(_harmony);
                Upgrades.Install(_harmony);
                DogThrow.Install(_harmony);
                DogUpright.Install(_harmony);
                ScooterFpHands.Install(_harmony);
                Log.LogInfo($"ELNEVEX Store Merchant ready. Assets={AssetDir}");
            }
            catch (Exception e) { Log.LogError("ELNEVEX Store Merchant init failed: " + e); }
        }

        // Keep the plugin manager object hidden and persistent across scene loads
        // so this plugin keeps running.
        private void KeepPluginsAlive()
        {
            try
            {
                GameObject mgr = BepInEx.Bootstrap.Chainloader.ManagerObject ?? gameObject;
                if (mgr == null) return;
                const HideFlags wanted = HideFlags.HideAndDontSave;
                // Adds the flags and logs only when at least one HideAndDontSave bit is missing,
                // so an already hidden object produces no message.
                if ((mgr.hideFlags & wanted) != wanted)
                {
                    mgr.hideFlags |= wanted;
                    Log.LogInfo("ELNEVEX merchant: plugin manager object hidden so the game keeps SolteDor running (HideManagerGameObject was off)");
                }
                UnityEngine.Object.DontDestroyOnLoad(mgr);
            }
            catch (Exception e) { LogOnce("keepalive", e); }
        }

        private void Update()
        {
            // Each tick has its own guard, so a throwing subsystem does not skip the ones after
            // it; an error that repeats every frame is still logged once.
            try { Net.Tick(); } catch (Exception e) { LogOnce("net", e); }
            try { Settings.Tick(); } catch (Exception e) { LogOnce("settings", e); }
            try { Exterior.Tick(); } catch (Exception e) { LogOnce("exterior", e); }
            try { Store.Tick(); } catch (Exception e) { LogOnce("store", e); }
            try { TradeUI.Tick(); } catch (Exception e) { LogOnce("ui", e); }
            try { Upgrades.Tick(); } catch (Exception e) { LogOnce("upg", e); }
            try { CageSync.Tick(); } catch (Exception e) { LogOnce("cagesync", e); }
            try { DogUpright.Tick(); } catch (Exception e) { LogOnce("dogupright", e); }
            try { ScooterFpHands.Tick(); } catch (Exception e) { LogOnce("scooterhandstick", e); }
        }

        private void OnGUI()
        {
            try { Upgrades.DrawGauges(); } catch (Exception e) { LogOnce("gauge", e); }
            try { TradeUI.Draw(); } catch (Exception e) { LogOnce("gui", e); }
        }

        internal static void LogOnceInfo(string key, string msg)
        {
            if (_logged.Add("info:" + key)) Log.LogInfo(msg);
        }

        internal static void LogOnce(string key, Exception e)
        {
            // The key joins the caller's tag with the exception type name, so a different
            // exception type under the same tag is reported once more.
            if (_logged.Add(key + e.GetType().Name)) Log.LogError($"[{key}] {e}");
        }
    }
}
