/*
 * Registers a BepInEx plugin that binds a Language setting, initializes GJCageTrap with itself as
 * owner, and applies three Harmony patch classes. Each frame it forwards Update, OnGUI and
 * LateUpdate to the trap and terminal helpers. Once a second, CageTerminalLocalization sets the
 * trap tooltip and order texts to the chosen language, and adds extra buy and info aliases that
 * reuse the existing "cage-trap" result nodes. Every 0.15 seconds it also rewrites the trap's
 * store line on the visible terminal screen. The static Language entry is the state the two
 * classes share, read through the Korean property.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using GameNetcodeStuff;

namespace AlneLin
{
    internal static class CageTerminalLocalization
    {
        /// <summary>
        /// The first entry must already be a registered buy noun for the trap; only the later
        /// entries are created as aliases pointing at its result.
        /// </summary>
        private static readonly string[] Aliases = { "cage-trap", "cagetrap", "케이지함정", "케이지" };
        private static float nextScan;
        private static float nextPaint;

        internal static bool Korean
        {
            get
            {
                // A missing config entry or a null value counts as Korean; the value is lowercased
                // before comparing.
                string language = GJCagePlugin.Language != null ? (GJCagePlugin.Language.Value ?? "Korean").ToLowerInvariant() : "korean";
                // Any value other than these three English spellings selects Korean, so "French"
                // or a typo gives Korean text.
                return language != "english" && language != "en" && language != "영어";
            }
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < nextScan) return;
            // Unscaled time keeps the once-per-second scan running even when Time.timeScale is
            // zero.
            nextScan = Time.unscaledTime + 1f;

            if (GJCageTrap.TrapItem != null)
            {
                GJCageTrap.TrapItem.toolTips = Korean
                    ? new[] { "좌클릭: 3초 설치 / E 길게: 3초 회수" }
                    : new[] { "LMB: Install (3s) / Hold E: Recover (3s)" };
            }

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The method returns early until a terminal with a keyword list exists, and retries on
            // the next scan.
            if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null) return;

            try
            {
                TerminalKeyword buy = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "buy");
                if (buy == null || buy.compatibleNouns == null) return;

                CompatibleNoun original = buy.compatibleNouns.FirstOrDefault(n => n != null && n.noun != null && n.noun.word == Aliases[0] && n.result != null);
                // If the trap is not among the buy nouns, no aliases are made and no texts change.
                if (original == null) return;

                for (int i = 1; i < Aliases.Length; i++)
                {
                    string alias = Aliases[i];
                    // Existing words are skipped, so repeated scans don't add duplicate aliases.
                    if (terminal.terminalNodes.allKeywords.Any(k => k != null && k.word == alias)) continue;

                    TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                    keyword.name = "GJCageAlias_" + i;
                    keyword.word = alias;
                    keyword.isVerb = false;
                    keyword.defaultVerb = buy;
                    terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Concat(new[] { keyword }).ToArray();
                    // The alias shares original.result, so the display text edits below also apply
                    // to orders made through any alias.
                    buy.compatibleNouns = buy.compatibleNouns.Concat(new[] { new CompatibleNoun(keyword, original.result) }).ToArray();

                    // The info noun is only copied when a new alias is created, so an alias added
                    // earlier is not revisited.
                    TerminalKeyword info = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "info");
                    if (info != null && info.compatibleNouns != null)
                    {
                        CompatibleNoun infoNoun = info.compatibleNouns.FirstOrDefault(n => n != null && n.noun != null && n.noun.word == Aliases[0] && n.result != null);
                        if (infoNoun != null)
                            info.compatibleNouns = info.compatibleNouns.Concat(new[] { new CompatibleNoun(keyword, infoNoun.result) }).ToArray();
                    }
                }

                // The text is reassigned on every scan, so a Language change shows up within about
                // a second.
                TerminalNode result = original.result;
                if (Korean)
                {
                    result.displayText = "케이지함정 주문을 요청했습니다. 수량: [variableAmount].\n총 가격: [totalCost].\n\nCONFIRM(확인) 또는 DENY(취소)를 입력하세요.\n\n";
                }
                else
                {
                    result.displayText = "Requested Cage Trap. Amount: [variableAmount].\nTotal cost: [totalCost].\n\nCONFIRM or DENY.\n\n";
                }

                if (result.terminalOptions != null)
                {
                    foreach (CompatibleNoun option in result.terminalOptions)
                    {
                        if (option != null && option.noun != null && option.noun.word == "confirm" && option.result != null)
                        {
                            option.result.displayText = Korean
                                ? "케이지함정 [variableAmount]개를 주문했습니다.\n남은 크레딧: [playerCredits].\n\n"
                                : "Ordered [variableAmount] Cage Trap. Balance: [playerCredits].\n\n";
                            // Only the first confirm option is edited.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures only log the message, and only when Owner is set; the next scan tries
                // again.
                GJCageTrap.Owner?.CageLogger.LogWarning("[ELNEVEX CAGE TERMINAL] " + e.Message);
            }
        }

        internal static void LateTick()
        {
            if (Time.unscaledTime < nextPaint) return;
            nextPaint = Time.unscaledTime + 0.15f;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The screen is only repainted while the terminal is in use and textAdded is zero.
            if (terminal == null || !terminal.terminalInUse || terminal.screenText == null || terminal.textAdded != 0) return;
            string current = terminal.screenText.text;
            if (string.IsNullOrEmpty(current)) return;
            string localized = Localize(current, Korean);
            // Reassigning unchanged text is skipped; currentText is set together with screenText
            // so both hold the same string.
            if (localized == current) return;
            terminal.screenText.text = localized;
            terminal.currentText = localized;
        }

        private static string Localize(string input, bool ko)
        {
            // Matches lines that start with optional spaces and an asterisk, then "Cage Trap",
            // "Cage-Trap", "CageTrap" or the Korean name, then "//" text; for example "* Cage-Trap
            // // Price: $60" becomes "* 케이지함정  // 가격: $60" in Korean, and English turns "가격" back
            // into "Price".
            return System.Text.RegularExpressions.Regex.Replace(
                input,
                "(?im)^(?<prefix>\\s*\\*\\s*)(?<name>Cage[ \\t-]*Trap|케이지\\s*함정)(?<rest>[ \\t]*//[^\\r\\n]*)",
                m => m.Groups["prefix"].Value + (ko ? "케이지함정" : "Cage Trap") +
                    (ko ? System.Text.RegularExpressions.Regex.Replace(m.Groups["rest"].Value, "(?i)\\bPrice(?=[ \\t]*:)", "가격") : m.Groups["rest"].Value.Replace("가격", "Price")));
        }
    }

    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("gj.cagetrap.standalone", "ELNEVEX Cage Trap - Test", "0.12.0")]
    public sealed class GJCagePlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        /// <summary>
        /// Exposes the protected Logger so static code can log through GJCageTrap.Owner.
        /// </summary>
        internal BepInEx.Logging.ManualLogSource CageLogger => Logger;
        internal static ConfigEntry<string> Language;

        private void Awake()
        {
            try
            {
                Language = Config.Bind("General", "Language", "Korean",
                    "Korean or English; terminal display, tooltip only.");

                // The trap is set up before any patches are applied.
                GJCageTrap.Initialize(this);

                harmony = new Harmony("gj.cagetrap.standalone.patch");
                // Each patch class has its own try, so one failing hook doesn't stop the others;
                // the outer catch logs errors from binding or initialization.
                try { harmony.PatchAll(typeof(GJCageVanillaActivationPatch)); }
                catch (Exception e) { Logger.LogWarning("[ELNEVEX CAGE] Vanilla activation hook unavailable, mouse fallback remains: " + e.Message); }
                try { harmony.PatchAll(typeof(GJCageVanillaResetPatch)); }
                catch (Exception e) { Logger.LogWarning("[ELNEVEX CAGE] Save reset observer unavailable: " + e.Message); }
                try { harmony.PatchAll(typeof(GJCageScannerFallbackPatch)); }
                catch (Exception e) { Logger.LogWarning("[ELNEVEX CAGE] Scanner fallback unavailable: " + e.Message); }

                Logger.LogInfo("[ELNEVEX CAGE] Standalone loaded. No SolteDor / Showroom code included.");
            }
            catch (Exception e)
            {
                Logger.LogError("[ELNEVEX CAGE] Initialization failure: " + e);
            }
        }

        private void Update()
        {
            // The trap logic runs before the terminal scan in each frame.
            GJCageTrap.Tick();
            CageTerminalLocalization.Tick();
        }

        private void OnGUI()
        {
            // Unity may call OnGUI more than once per frame, so the drawing is repeated for each
            // GUI event.
            GJCageTrap.DrawWorkProgress();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so repainting the screen comes after that
            // frame's terminal text changes.
            CageTerminalLocalization.LateTick();
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches registered under this Harmony id.
            if (harmony != null)
                harmony.UnpatchSelf();
        }
    }
}
