/*
 * Chooses Korean or English once from a config setting and makes several other plugins follow that
 * choice. Init binds and saves the setting, sets En, and patches the other mods' language-flag
 * getters to return the opposite of En. In English mode it also rewrites listed Korean string
 * literals in foreign methods through Map and renames already-captured cage items. T picks between
 * paired literals at call time. FixScooter is a separate entry point that reads En, so it gives
 * Korean text unless Init has already run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VeltaTec
{
    // Wire up English for every ELNEVEX item and the merchant screen: write into the mods'
    // own language flags and rewrite their hardcoded Korean UI strings via a string-literal
    // transpiler.
    internal static class Lang
    {
        /// <summary>
        /// Stays false until Init assigns it, so T and Tr return the Korean text before then.
        /// </summary>
        public static bool En { get; private set; }

        public static string T(string ko, string en) => En ? en : ko;

        /// <summary>
        /// Returns the input unchanged when Korean is active, when it is null or when Map has no
        /// entry for it; for example "[E] 감옥 문 열기" becomes "[E] Open cell door" only when En is
        /// true.
        /// </summary>
        public static string Tr(string s) => En && s != null && Map.TryGetValue(s, out var e) ? e : s;

        public static void Init(ConfigFile cfg, Harmony h)
        {
            var lang = cfg.Bind("General", "Language", "Auto",
                new ConfigDescription("Auto / Korean / English. Auto picks Korean on a Korean-language PC or when LCKorean is installed, otherwise English. Applies to every ELNEVEX Store item, prompt, terminal text and the merchant screen. Restart the game after changing it.",
                    new AcceptableValueList<string>("Auto", "Korean", "English")));
            // ResolveKorean gives the Korean decision; En is its negation, so "Auto" with no
            // Korean signal ends up as English.
            En = !ResolveKorean(lang.Value);
            // Saving writes the bound entry, so the default "Auto" shows up in the config file
            // even on a first run.
            cfg.Save();
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: language = " + (En ? "English" : "Korean")
                                       + " (setting " + lang.Value + ")");
            // Shared item prompts.
            PostfixGetter(h, "AlnoFen.GJItemsLocalization", "IsKorean");
            // Capture-cage terminal text.
            PostfixGetter(h, "AlneLin.CageTerminalLocalization", "Korean");
            // The flag getters above are patched in both modes, because the postfix forces them
            // either way. The literal rewrite and the rename below are only needed when switching
            // the Korean text to English.
            if (!En)
            {
                return;
            }
            // Shovel hints + captured cage scan node (string literal rewrite).
            foreach (var target in new[]
                     {
                         "CyviVik.CompanyShowroomPlugin:OnGUI",
                         "CyviVik.CompanyShowroomPlugin:ShovelDeskSlotPrompt23",
                         "AlneLin.CapturedCageController:RefreshScanNode"
                     })
            {
                try
                {
                    // AccessTools.Method takes the "Type:Method" form here; a name that does not
                    // resolve is logged and skipped, and the other targets are still patched.
                    var m = AccessTools.Method(target);
                    if (m == null)
                    {
                        MerchantPlugin.Log.LogWarning("ELNEVEX merchant: translate target missing " + target);
                        continue;
                    }
                    h.Patch(m, transpiler: new HarmonyMethod(typeof(Lang), nameof(TrTranspiler)));
                }
                catch (Exception e) { MerchantPlugin.LogOnce("lang:" + target, e); }
            }
            // Items already named "케이지에 갇힌 X" get relabelled with the English prefix.
            try { FixCaptured(); } catch (Exception e) { MerchantPlugin.LogOnce("langcage", e); }
        }

        // Auto -> Korean when any signal says Korean: system language, UI culture, or
        // LCKorean being installed.
        private static bool ResolveKorean(string v)
        {
            // The two explicit values are matched without regard to case; any other value,
            // including "Auto", falls through to detection.
            if (string.Equals(v, "Korean", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(v, "English", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                // The checks run in order and stop at the first Korean signal: engine system
                // language, then .NET UI culture, then any loaded plugin whose GUID or name
                // contains "lckorean".
                if (Application.systemLanguage == SystemLanguage.Korean) return true;
                if (string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ko",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var name = kv.Value?.Metadata?.Name ?? "";
                    if ((kv.Key ?? "").IndexOf("lckorean", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("lckorean", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            // Reached when nothing signals Korean, and also when detection throws, because the
            // empty catch swallows the error; both cases mean English.
            return false;
        }

        private static void PostfixGetter(Harmony h, string type, string prop)
        {
            try
            {
                var t = AccessTools.TypeByName(type);
                // A missing type or a missing property getter both leave m null and give a single
                // warning instead of throwing.
                var m = t == null ? null : AccessTools.PropertyGetter(t, prop);
                if (m == null)
                {
                    MerchantPlugin.Log.LogWarning("ELNEVEX merchant: language flag missing " + type + "." + prop);
                    return;
                }
                h.Patch(m, postfix: new HarmonyMethod(typeof(Lang), nameof(KoreanPostfix)));
            }
            catch (Exception e) { MerchantPlugin.LogOnce("langflag:" + type, e); }
        }

        /// <summary>
        /// Harmony passes the getter's result by ref, and the postfix overwrites it whatever the
        /// mod computed.
        /// </summary>
        private static void KoreanPostfix(ref bool __result) => __result = !En;

        // Rewrite the exact Korean string literals to English — only literals in Map, so other
        // strings are untouched.
        private static IEnumerable<CodeInstruction> TrTranspiler(IEnumerable<CodeInstruction> code)
        {
            var tr = AccessTools.Method(typeof(Lang), nameof(Tr));
            foreach (var c in code)
            {
                // The original ldstr is kept. A call to Tr is added directly after it for mapped
                // literals only, so Tr takes the pushed string and leaves the translated one in
                // its place, and the stack depth does not change.
                yield return c;
                if (c.opcode == OpCodes.Ldstr && c.operand is string s && Map.ContainsKey(s))
                {
                    yield return new CodeInstruction(OpCodes.Call, tr);
                }
            }
        }

        private static void FixCaptured()
        {
            var gjType = AccessTools.TypeByName("AlneLin.GJCageTrap");
            if (gjType == null) return;
            // Both fields are read as statics with a null instance; if either is absent or not a
            // string array, nothing is renamed.
            var ko = AccessTools.Field(gjType, "NamesKo")?.GetValue(null) as string[];
            var en = AccessTools.Field(gjType, "NamesEn")?.GetValue(null) as string[];
            if (ko == null || en == null) return;
            var map = new Dictionary<string, string>();
            // The map pairs names by index up to the shorter array, skipping pairs where either
            // side is null.
            for (int i = 0; i < ko.Length && i < en.Length; i++)
            {
                if (ko[i] != null && en[i] != null) map[ko[i]] = en[i];
            }
            var items = Resources.FindObjectsOfTypeAll<Item>();
            int n = 0;
            foreach (var it in items)
            {
                if (it == null || it.itemName == null) continue;
                // The prefix includes its trailing space, so only names of the exact form "케이지에 갇힌
                // <name>" are touched.
                if (!it.itemName.StartsWith("케이지에 갇힌 ")) continue;
                var cap = it.itemName.Substring("케이지에 갇힌 ".Length);
                // The Korean suffix is looked up in the table, so a known monster name becomes
                // "Caged " plus its English name, while an unknown suffix is kept as is after
                // "Caged ".
                it.itemName = "Caged " + (map.TryGetValue(cap, out var e) ? e : cap);
                n++;
            }
            // Overwrite the Korean name table with the English names.
            for (int i = 0; i < ko.Length && i < en.Length; i++)
            {
                if (en[i] != null) ko[i] = en[i];
            }
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: captured monster names in English (" + n + " items)");
        }

        public static void FixScooter()
        {
            var t = AccessTools.TypeByName("VelriTra.ScooterPlugin");
            if (t == null) return;
            // Pushes the language into the scooter plugin's own static flag before its item,
            // prefab and shop text are relabelled.
            AccessTools.Field(t, "Korean")?.SetValue(null, !En);
            var def = AccessTools.Field(t, "Definition")?.GetValue(null) as Item;
            var prefab = AccessTools.Field(t, "Prefab")?.GetValue(null) as GameObject;
            if (def != null) def.itemName = T("전동킥보드", "Scooter");
            if (prefab != null)
            {
                // Passing true includes inactive children, so scan nodes and triggers on disabled
                // parts of the prefab are relabelled too.
                foreach (var n in prefab.GetComponentsInChildren<ScanNodeProperties>(true))
                {
                    n.headerText = T("전동킥보드", "Electric Scooter");
                    n.subText = T("GJItems · 100크레딧", "GJItems · 100 credits");
                }
                foreach (var tr in prefab.GetComponentsInChildren<InteractTrigger>(true))
                {
                    tr.hoverTip = T("탑승하기 : [E]", "Ride scooter : [E]");
                }
            }
            var node = FindShopInfo(def);
            // The invariant culture keeps a dot as the decimal separator, and "0.##" trims
            // trailing zeros: 1.5 gives "1.5", 2 gives "2", 1.234 gives "1.23".
            var mult = Settings.Active.ScooterSpeed.ToString("0.##", CultureInfo.InvariantCulture);
            if (node != null)
            {
                // The speed multiplier is interpolated into both texts. If no shop entry matches
                // the definition, the terminal text is left as it was.
                node.displayText =
                    T("전동킥보드\n파란색 / 핑크색 랜덤 배송 (각 50%).\n가격: 100크레딧 / 무게: 25kg." +
                      $"\n함선 안/야외에서 킥보드 어디든 바라보고 E키: 탑승하기.\n탑승 중 E키: 내리기." +
                      $"\n시설 입구의 E키는 정상 작동하며 탑승 중 누르면 자동 하차.\n줍거나 벨트에 장비할 수 없음." +
                      $"\nShift 달리기의 약 {mult}배 속도 · 스태미나 소모 없음 · 주행음.\n\n",
                    "Electric Scooter\nRandom Blue / Pink variant (50% each).\nPrice: 100 credits / Mass: 25 kg." +
                      $"\nLook at any part of the scooter and press E to ride (ship or outdoors)." +
                      $"\nPress E to dismount; holding E at a facility door still works." +
                      $"\nCannot be carried or equipped to a belt." +
                      $"\nAbout {mult}x sprint speed · No stamina use · Engine sound.\n\n");
            }
        }

        private static TerminalNode FindShopInfo(Item def)
        {
            if (def == null) return null;
            // The shop list is read by reflection from LethalLib's static shopItems field; if the
            // type or field is missing, the result is null and no shop text is changed.
            var items = AccessTools.Field(AccessTools.TypeByName("LethalLib.Modules.Items"), "shopItems")?.GetValue(null) as System.Collections.IList;
            if (items == null) return null;
            foreach (var e in items)
            {
                if (e == null) continue;
                var et = e.GetType();
                // The cast to object forces a reference comparison, so only the entry that holds
                // this exact Item instance matches.
                if (AccessTools.Field(et, "item")?.GetValue(e) != (object)def) continue;
                return AccessTools.Field(et, "itemInfo")?.GetValue(e) as TerminalNode;
            }
            return null;
        }

        /// <summary>
        /// Keys must equal the literals exactly, including leading or trailing spaces, because
        /// TrTranspiler only wraps ldstr operands that are keys here.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // Shared item prompts
            {"[E] 상인과 거래하기", "[E] Trade with the merchant"},
            {"[E] 컨테이너 문 열기 / 닫기", "[E] Open / close container door"},
            {"[E] 감옥 문 열기", "[E] Open cell door"},
            {"[E] 감옥 문 닫기", "[E] Close cell door"},
            // Shovel hints (prompts keep a leading space)
            {" 삽 꺼내기", " Take shovel"},
            {"삽 배치대에 이미 삽이 있습니다", "There is already a shovel on the desk"},
            {"[E] 책상 위 삽 집기", "[E] Pick up shovel"},
            {"[E] 책상 전용 슬롯에 삽 놓기", "[E] Put shovel on the desk"},
            // Capture-cage captured-prefix names
            {"케이지에 갇힌 ", "Caged "},
        };
    }
}
