/*
 * Adds ten more enemy species to the cage trap from GJCageTrap. In Awake it appends this plugin's
 * parallel tables (codes, Korean and English names, values) to GJCageTrap's, grows Captured to
 * sixteen slots and registers each new slot. It then patches GJCageTrap.TrySpecies so that an
 * enemy the base check rejects is matched here by its class name. The tables must be extended
 * before the patch goes in, because the species ids the patch returns index those tables.
 */
using System;
using System.Linq;
using AlneLin;
using BepInEx;
using HarmonyLib;

namespace AlneLinExpanded053
{
    /// <summary>
    /// Grows the cage from the six base species to sixteen. Species 6-15 follow the order of the
    /// enemy classes after the base six in DisableCapturedEnemyAttacks.Targets.
    /// </summary>
    [BepInPlugin("gj.cage.expanded053", "ELNEVEX Cage Expanded Species 053", "0.1.53")]
    [BepInDependency("gj.cagetrap.standalone", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ExpandedCagePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Entry i of each table below becomes species First + i. That lines up only while the base
        /// tables hold exactly First entries: PumaAI, at index 7, becomes species 13.
        /// </summary>
        const int First = 6;
        static readonly string[] Classes = { "FlowermanAI", "ButlerEnemyAI", "MaskedPlayerEnemy", "CaveDwellerAI", "StingrayAI", "CadaverBloomAI", "BushWolfEnemy", "PumaAI", "DoublewingAI", "FlowerSnakeEnemy" };
        static readonly string[] Codes = { "bracken", "butler", "masked", "cavedweller", "stingray", "cadaverbloom", "fox", "puma", "doublewing", "flowersnake" };
        static readonly string[] NamesKo = { "브래컨", "버틀러", "마스크드", "케이브드웰러", "스팅레이", "카다버블룸", "폭스", "퓨마", "더블윙", "플라워스네이크" };
        static readonly string[] NamesEn = { "Bracken", "Butler", "Masked", "Cave Dweller", "Stingray", "Cadaver Bloom", "Kidnapper Fox", "Puma", "Doublewing", "Flower Snake" };
        /// <summary>
        /// Values is indexed like Codes and the name tables, so a new species must be added at the
        /// same position in all five arrays.
        /// </summary>
        static readonly int[] Values = { 200, 100, 60, 300, 70, 150, 115, 200, 30, 30 };
        Harmony harmony;

        void Awake()
        {
            try
            {
                GJCageTrap.Codes = GJCageTrap.Codes.Concat(Codes).ToArray();
                GJCageTrap.NamesKo = GJCageTrap.NamesKo.Concat(NamesKo).ToArray();
                GJCageTrap.NamesEn = GJCageTrap.NamesEn.Concat(NamesEn).ToArray();
                GJCageTrap.Values = GJCageTrap.Values.Concat(Values).ToArray();
                // Array.Resize keeps the six base entries and adds empty slots up to 16. The loop
                // then registers slots 6 to 15 with the trap item's own icon.
                Array.Resize(ref GJCageTrap.Captured, First + Classes.Length);
                for (int i = First; i < GJCageTrap.Captured.Length; i++) GJCageTrap.RegisterCaptured(i, GJCageTrap.TrapItem.itemIcon);
                harmony = new Harmony("gj.cage.expanded053");
                // Only the nested JoinSpecies class is patched, and only after every table above
                // has grown.
                harmony.PatchAll(typeof(JoinSpecies));
                Logger.LogInfo("[ELNEVEX CAGE 053] " + GJCageTrap.Captured.Length + " species: added " + string.Join(", ", NamesEn) + ".");
            }
            catch (Exception e) { Logger.LogError("[ELNEVEX CAGE 053] Expanded species unavailable: " + e); }
        }

        /// <summary>
        /// harmony is still null if Awake threw before creating it, hence the null-conditional
        /// call.
        /// </summary>
        void OnDestroy() { harmony?.UnpatchSelf(); }

        /// <summary>Species 6-15 by the enemy's class; id is -1 when the enemy is none of them.</summary>
        internal static bool TryAdditionalSpecies(EnemyAI enemy, ref int id)
        {
            // The id is cleared first, so a null, dead or unknown enemy always reports -1.
            id = -1;
            if (enemy == null || enemy.isEnemyDead) return false;
            // Matches the exact runtime class name, not a base class. For example, ButlerEnemyAI
            // is found at index 1 and gets id 7.
            int i = Array.IndexOf(Classes, enemy.GetType().Name);
            if (i >= 0) id = First + i;
            return id >= 0;
        }

        [HarmonyPatch(typeof(GJCageTrap), nameof(GJCageTrap.TrySpecies))]
        static class JoinSpecies
        {
            /// <summary>
            /// Runs only when the base check failed, so the base species win. In that case kind is
            /// overwritten, with -1 when no added species matches.
            /// </summary>
            static void Postfix(EnemyAI enemy, ref int kind, ref bool __result) { if (!__result) __result = TryAdditionalSpecies(enemy, ref kind); }
        }
    }
}
