/*
 * Replaces the enemy that a cage appearance snapshot is taken from with the stock game prefab for
 * four species, and shows only the adult body of the cave dweller while that snapshot is taken. A
 * Harmony prefix on VanillaCageAppearance.Remember calls Select. Select scores every loaded
 * EnemyType against fixed names and classes, keeps the highest, and caches it per species in
 * PreferredPrefabs. A postfix on ResetSession empties that cache and the warn-once set, so the
 * next Remember searches again. Both patches are applied in Awake and removed in OnDestroy.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AlneLinVisual057
{
    [BepInPlugin("gj.cage.visual057", "ELNEVEX Cage Vanilla Visual Corrections", "0.1.57")]
    [BepInDependency("gj.cage.expanded053", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("gj.cagetrap.standalone", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Visual057Plugin : BaseUnityPlugin
    {
        internal static Visual057Plugin Instance;
        /// <summary>
        /// Filled by Select only on success. A cached entry whose Unity object was destroyed
        /// compares equal to null, so Select searches again.
        /// </summary>
        static readonly Dictionary<int, EnemyAI> PreferredPrefabs = new Dictionary<int, EnemyAI>();
        /// <summary>
        /// Species already warned about having no match, so the warning appears once per species
        /// until ResetCache or OnDestroy empties this set.
        /// </summary>
        static readonly HashSet<int> WarnedNoPrefab = new HashSet<int>();
        /// <summary>
        /// Keys 6, 8, 9 and 10 are the only species handled. Score indexes these four tables
        /// directly, so Prefix lets any other species through before Select is reached. The names
        /// are already in Normalize form.
        /// </summary>
        static readonly Dictionary<int, string[]> ExpectedNames = new Dictionary<int, string[]>
        {
            { 6, new[] { "flowerman", "bracken" } },
            { 8, new[] { "masked", "maskedplayer" } },
            { 9, new[] { "cavedweller", "maneater" } },
            { 10, new[] { "stingray", "backwatergunkfish", "gunkfish" } }
        };
        static readonly Dictionary<int, string> ExpectedClasses = new Dictionary<int, string>
        {
            { 6, "FlowermanAI" },
            { 8, "MaskedPlayerEnemy" },
            { 9, "CaveDwellerAI" },
            { 10, "StingrayAI" }
        };
        static readonly Dictionary<int, string> CanonicalNames = new Dictionary<int, string>
        {
            { 6, "flowerman" },
            { 8, "masked" },
            { 9, "cavedweller" },
            { 10, "stingray" }
        };
        /// <summary>
        /// If any of these substrings appears in the normalized asset or prefab name, the candidate
        /// is rejected outright.
        /// </summary>
        static readonly string[] VariantKeywords = { "wesley", "variant", "custom", "reskin", "shenanigan", "halloween", "alternate", "interior", "special", "impostor", "skin", "modded", "clone" };
        Harmony _harmony;

        void Awake()
        {
            Instance = this;
            _harmony = new Harmony("gj.cage.visual057");
            try
            {
                _harmony.PatchAll(typeof(ForceOriginalSnapshot));
                _harmony.PatchAll(typeof(ClearVanillaCacheAtSessionReset));
                Logger.LogInfo("[ELNEVEX CAGE 057] Prefab-first vanilla snapshot: Bracken, Masked, Stingray; adult-only CaveDweller.");
            }
            catch (Exception ex)
            {
                Logger.LogError("[ELNEVEX CAGE 057] Visual patch initialization failed: " + ex);
                // If either PatchAll throws, UnpatchSelf removes whatever this Harmony id did
                // apply, so no half-patched state remains.
                _harmony.UnpatchSelf();
            }
        }
        void OnDestroy() { _harmony?.UnpatchSelf(); PreferredPrefabs.Clear(); WarnedNoPrefab.Clear(); }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so "Masked Player" becomes
        /// "maskedplayer". Null, empty or whitespace input gives "".
        /// </summary>
        internal static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            char[] b = new char[s.Length]; int n = 0;
            foreach (char c in s) if (char.IsLetterOrDigit(c)) b[n++] = char.ToLowerInvariant(c);
            return new string(b, 0, n);
        }

        /// <summary>
        /// Returns int.MinValue to reject a candidate, otherwise a rank. The enemy name must be
        /// listed in ExpectedNames. The AI component's exact type name must match ExpectedClasses,
        /// and that type must come from the assembly that defines EnemyAI.
        /// </summary>
        static int Score(EnemyType type, EnemyAI ai, bool builtInResource, int species)
        {
            if (type == null || ai == null || type.enemyPrefab == null) return int.MinValue;
            string enemyName = Normalize(type.enemyName);
            if (!ExpectedNames[species].Contains(enemyName)) return int.MinValue;
            if (ai.GetType().Name != ExpectedClasses[species]) return int.MinValue;
            if (ai.GetType().Assembly != typeof(EnemyAI).Assembly) return int.MinValue;
            string assetName = Normalize(type.name); string prefabName = Normalize(type.enemyPrefab.name); string combined = assetName + " " + prefabName;
            foreach (string bad in VariantKeywords) if (combined.Contains(bad)) return int.MinValue;
            // For species 8, a Resources asset named "Masked" with a non-scene prefab, enemyName
            // "Masked", and an AI pointing back to this type scores 1000+150+200+110+40+50 = 1550.
            // An exact asset or prefab name also passes the Contains test, so it gains 150 in
            // total.
            int score = builtInResource ? 1000 : 0;
            // A prefab asset has no valid scene, while an instance living in a loaded scene does
            // not get this bonus.
            if (!type.enemyPrefab.scene.IsValid()) score += 150;
            if (enemyName == CanonicalNames[species]) score += 200;
            if (assetName == CanonicalNames[species] || prefabName == CanonicalNames[species]) score += 110;
            if (assetName.Contains(CanonicalNames[species]) || prefabName.Contains(CanonicalNames[species])) score += 40;
            if (ai.enemyType == type) score += 50;
            return score;
        }

        /// <summary>
        /// Gathers the Resources.LoadAll results first and remembers their instance IDs as
        /// built-in. It then appends any other EnemyType found in memory, so those are scored too
        /// but without the 1000 bonus.
        /// </summary>
        internal static EnemyAI Select(int species)
        {
            if (PreferredPrefabs.TryGetValue(species, out EnemyAI cached) && cached != null) return cached;
            List<EnemyType> all = new List<EnemyType>(); HashSet<int> builtIn = new HashSet<int>();
            try
            {
                foreach (EnemyType e in Resources.LoadAll<EnemyType>(""))
                    if (e != null) { builtIn.Add(e.GetInstanceID()); all.Add(e); }
            }
            catch (Exception ex) { Instance.Logger.LogWarning("[ELNEVEX CAGE 057] Resources built-in list unavailable: " + ex.Message); }
            // FindObjectsOfTypeAll also returns the types LoadAll already found, and the Contains
            // check drops those duplicates.
            foreach (EnemyType e in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (e != null && !all.Contains(e)) all.Add(e);

            EnemyAI best = null; EnemyType bestType = null; int bestScore = int.MinValue; int candidates = 0;
            foreach (EnemyType e in all)
            {
                if (e == null || e.enemyPrefab == null) continue;
                EnemyAI ai = e.enemyPrefab.GetComponent<EnemyAI>();
                int s = Score(e, ai, builtIn.Contains(e.GetInstanceID()), species);
                if (s == int.MinValue) continue;
                candidates++;
                // Strict greater-than keeps the earliest of equal scores, which favours the
                // Resources entries listed first.
                if (s > bestScore) { bestScore = s; best = ai; bestType = e; }
            }
            if (best != null)
            {
                // Only a found prefab is cached. A miss stores nothing, so the next call scans
                // again.
                PreferredPrefabs[species] = best;
                Instance.Logger.LogInfo("[ELNEVEX CAGE VANILLA 057] Species=" + species + ", candidates=" + candidates + ", selected EnemyType=" + bestType.enemyName + ", asset=" + bestType.name + ", prefab=" + bestType.enemyPrefab.name + ", fromResources=" + builtIn.Contains(bestType.GetInstanceID()) + ", score=" + bestScore);
                return best;
            }
            // HashSet.Add returns false after the first time, so the warning is written once per
            // species while lookups keep retrying.
            if (WarnedNoPrefab.Add(species))
                Instance.Logger.LogWarning("[ELNEVEX CAGE VANILLA 057] Species=" + species + " no exact original EnemyType prefab loaded; will retry. Never cache a modded live look.");
            return null;
        }

        internal static void ResetCache() { PreferredPrefabs.Clear(); WarnedNoPrefab.Clear(); }

        [HarmonyPatch]
        static class ClearVanillaCacheAtSessionReset
        {
            /// <summary>
            /// Resolved by name from this plugin's own assembly.
            /// </summary>
            static MethodBase TargetMethod()
            {
                var t = typeof(Visual057Plugin).Assembly.GetType("AlneLin.VanillaCageAppearance");
                return t == null ? null : AccessTools.Method(t, "ResetSession");
            }
            /// <summary>
            /// Runs after each session reset, so the next snapshot picks its prefab again instead
            /// of reusing one from an earlier session.
            /// </summary>
            static void Postfix() { ResetCache(); }
        }

        /// <summary>
        /// Holds the cave dweller's baby and adult containers and their activeSelf states from
        /// before the snapshot. Restore puts those states back once; the restored flag makes later
        /// calls do nothing.
        /// </summary>
        sealed class AdultRestore { internal GameObject baby; internal GameObject adult; internal bool wasBaby; internal bool wasAdult; internal bool restored; internal void Restore() { if (restored) return; restored = true; if (baby != null) baby.SetActive(wasBaby); if (adult != null) adult.SetActive(wasAdult); } }

        [HarmonyPriority(Priority.First)]
        [HarmonyPatch]
        static class ForceOriginalSnapshot
        {
            static MethodBase TargetMethod()
            {
                var t = typeof(Visual057Plugin).Assembly.GetType("AlneLin.VanillaCageAppearance");
                return t == null ? null : AccessTools.Method(t, "Remember");
            }
            /// <summary>
            /// Returning false skips Remember for this call. Unknown species run Remember
            /// unchanged. A known species with no stock prefab skips it, so a modded look is never
            /// remembered. Otherwise source is swapped for the selected prefab's EnemyAI.
            /// </summary>
            static bool Prefix(int species, ref EnemyAI source, out AdultRestore __state)
            {
                __state = null;
                if (!ExpectedClasses.ContainsKey(species)) return true;
                EnemyAI original = Select(species);
                if (original == null) return false;
                source = original;
                // Only species 9 needs the container toggling below. For the others, __state stays
                // null, so Postfix and Finalizer do nothing.
                if (species != 9) return true;
                // Adult-only: never fall through to baby.
                CaveDwellerAI cd = source as CaveDwellerAI;
                if (cd == null || cd.adultContainer == null)
                {
                    Instance.Logger.LogWarning("[ELNEVEX CAGE ADULT 057] Missing adultContainer. Skipping baby snapshot.");
                    return false;
                }
                // States are saved before any SetActive call. A missing baby container counts as
                // inactive.
                AdultRestore restore = new AdultRestore{ baby = cd.babyContainer, adult = cd.adultContainer, wasBaby = cd.babyContainer != null && cd.babyContainer.activeSelf, wasAdult = cd.adultContainer.activeSelf };
                __state = restore;
                try
                {
                    // The baby is hidden and the adult shown for the duration of Remember. Postfix
                    // or Finalizer undoes this afterwards.
                    if (restore.baby != null) restore.baby.SetActive(false);
                    restore.adult.SetActive(true);
                    Instance.Logger.LogInfo("[ELNEVEX CAGE ADULT 057] Baking adult-only CaveDweller mesh (baby excluded).");
                    return true;
                }
                catch (Exception ex)
                {
                    restore.Restore(); Instance.Logger.LogWarning("[ELNEVEX CAGE ADULT 057] Adult snapshot not prepared: " + ex); return false;
                }
            }
            static void Postfix(AdultRestore __state) { __state?.Restore(); }
            /// <summary>
            /// Runs even when Remember throws, so the containers are still restored. Returning
            /// __exception passes that exception on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception, AdultRestore __state) { __state?.Restore(); return __exception; }
        }
    }
}
