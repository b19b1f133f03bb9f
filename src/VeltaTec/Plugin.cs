/*
 * Copies bundled default config and layout files into the BepInEx config folder, then makes the
 * plugins that read those files pick up the new contents. Apply walks a fixed list of names,
 * prefers a ".gjdefault" source, leaves targets that predate this process untouched, and calls
 * Reload for each file it copies. Reload first reloads any matching ConfigFile reachable from
 * loaded plugin instances, then runs a type-specific refresh for several named files through
 * reflection. A byte-backed message enum is also declared here.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace VeltaTec
{
    // -------------------------------------------------------------
    // Utilities
    // -------------------------------------------------------------

    // Copies the tuned defaults from Assets/Defaults into the BepInEx config
    // folder when a target file is missing or was created during this session,
    // then reloads whatever config reads that file.
    internal static class LegacyDefaults
    {
        /// <summary>
        /// The list order is the processing order, and names are compared case-insensitively
        /// against each ConfigFile's file name during reload.
        /// </summary>
        private static readonly string[] Files =
        {
            "ELNEVEX.CompanyShowroom.cfg",
            "gj.noisydog.cfg",
            "belbeza.soltedor.scooter.cfg",
            "gj.items.woodplank.cfg",
            "gj.items.cardboard.ground.cfg",
            "gj.items.cardboard.nativehands.cfg",
            "gj.items.cardboard.thirdperson.cfg",
            "GJ_Store_Editor_Layout.json",
        };

        public static void Apply()
        {
            // A null AssetDir makes this a relative "Defaults" path.
            string defaults = Path.Combine(MerchantPlugin.AssetDir ?? "", "Defaults");
            if (!Directory.Exists(defaults)) { MerchantPlugin.Log.LogWarning("ELNEVEX merchant: Assets/Defaults missing, tuned defaults not applied"); return; }
            DateTime proc;
            // The cutoff is process start minus two seconds, in UTC, falling back to five minutes
            // before now when the start time cannot be read; for a 12:00:10 start the cutoff is
            // 12:00:08, so a target created at 12:00:09 still gets overwritten.
            try { proc = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(); proc = proc.AddSeconds(-2); }
            catch { proc = DateTime.UtcNow.AddMinutes(-5); }
            int applied = 0;
            foreach (string name in Files)
            {
                try
                {
                    string src = Path.Combine(defaults, name + ".gjdefault");
                    // Without a ".gjdefault" copy, a source with the bare name is used; if neither
                    // exists, the file is skipped.
                    if (!File.Exists(src)) src = Path.Combine(defaults, name);
                    if (!File.Exists(src)) continue;
                    string dst = Path.Combine(Paths.ConfigPath, name);
                    // Copying happens only when the target is missing or was created at or after
                    // the cutoff.
                    if (File.Exists(dst) && File.GetCreationTimeUtc(dst) < proc) continue;
                    File.Copy(src, dst, true);
                    // A failed copy or reload is logged once per file name and does not stop the
                    // loop.
                    Reload(name);
                    applied++;
                }
                catch (Exception e) { MerchantPlugin.LogOnce("legacy:" + name, e); }
            }
            if (applied > 0) MerchantPlugin.Log.LogInfo("ELNEVEX merchant: first run, tuned SolteDor defaults written (" + applied + " files)");
        }

        // reload only the configs that read the given file
        private static void Reload(string name)
        {
            // One set is shared by the main Config and every reflected field, so a ConfigFile
            // reachable several ways is reloaded once per call.
            HashSet<ConfigFile> seen = new HashSet<ConfigFile>();
            foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                BaseUnityPlugin inst = kv.Value?.Instance;
                if (inst == null) continue;
                ReloadIfMatch(inst.Config, name, seen);
                // Declared fields are scanned from the concrete type up to, but not including,
                // BaseUnityPlugin, covering both static and instance fields.
                for (Type t = inst.GetType(); t != null && t != typeof(BaseUnityPlugin); t = t.BaseType)
                {
                    foreach (System.Reflection.FieldInfo fi in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (!typeof(ConfigFile).IsAssignableFrom(fi.FieldType)) continue;
                        // Errors while reading a field are ignored.
                        try { ReloadIfMatch(fi.GetValue(fi.IsStatic ? null : inst) as ConfigFile, name, seen); }
                        catch { }
                    }
                }
            }
            // file-backed config these plugins load their own way
            if (name == "belbeza.soltedor.scooter.cfg") { Invoke("VelriTra.ScooterPoseEditor", "Revert"); return; }
            if (name == "gj.items.woodplank.cfg")
            {
                Type wp = AccessTools.TypeByName("AlnoFen.WoodPlankSystem");
                ConfigFile wcfg = wp == null ? null : AccessTools.Field(wp, "poseConfig")?.GetValue(null) as ConfigFile;
                if (wcfg != null) wcfg.Reload();
                System.Reflection.MethodInfo ipc = wp == null ? null : AccessTools.Method(wp, "InitPoseConfig");
                // InitPoseConfig is called only if it takes exactly one parameter, with the first
                // loaded plugin instance of that parameter's type; if none is found, it is not
                // called.
                if (ipc != null && ipc.GetParameters().Length == 1)
                {
                    Type parm = ipc.GetParameters()[0].ParameterType;
                    object owner = null;
                    foreach (KeyValuePair<string, BepInEx.PluginInfo> kvp in BepInEx.Bootstrap.Chainloader.PluginInfos)
                        if (kvp.Value?.Instance != null && parm.IsInstanceOfType(kvp.Value.Instance)) { owner = kvp.Value.Instance; break; }
                    if (owner != null) ipc.Invoke(null, new[] { owner });
                }
                return;
            }
            if (name == "gj.items.cardboard.ground.cfg") { ResetAndLoad("AlnoFen.GJCardboardGround", "loaded", "Load"); return; }
            if (name == "gj.items.cardboard.thirdperson.cfg") { ResetAndLoad("AlnoFen.GJCardboardThirdPerson", "loaded", "Load"); return; }
            if (name == "gj.items.cardboard.nativehands.cfg") { ResetAndLoad("AlnoFen.GJCardboardNativeArms", "calibrationLoaded", "EnsureLoaded"); return; }
        }

        private static void ReloadIfMatch(ConfigFile cfg, string name, HashSet<ConfigFile> seen)
        {
            // seen.Add marks every config it checks, including non-matching ones, so later calls
            // in the same pass skip them.
            if (cfg == null || cfg.ConfigFilePath == null || !seen.Add(cfg)) return;
            if (!string.Equals(Path.GetFileName(cfg.ConfigFilePath), name, StringComparison.OrdinalIgnoreCase)) return;
            cfg.Reload();
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: reloaded " + name);
        }

        // reset the once-only flag, then rerun the plugin's own load path
        private static void ResetAndLoad(string type, string flag, string method)
        {
            Type t = AccessTools.TypeByName(type);
            if (t == null) return;
            var f = AccessTools.Field(t, flag);
            // Nothing happens unless the static flag holds a bool that is currently true.
            if (f == null || !(f.GetValue(null) is bool on) || !on) return;
            f.SetValue(null, false);
            Invoke(type, method);
        }

        private static void Invoke(string type, string method)
        {
            var m = AccessTools.Method(AccessTools.TypeByName(type), method);
            // Only a static method with no parameters is invoked.
            if (m != null && m.IsStatic && m.GetParameters().Length == 0) m.Invoke(null, null);
        }
    }

    /// <summary>
    /// Hello is 1 and each later member is one higher, so Settings is 11.
    /// </summary>
    internal enum Op : byte { Hello = 1, Wallet, Sell, Buy, States, Toast, Pins, Upgrade, Swing, CageWork, Settings }
}
