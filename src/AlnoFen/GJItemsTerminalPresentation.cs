/*
 * Polls the active terminal and rewrites its store rows in place, so they show the item names and
 * price label of the current language, outside the per-message postprocess path. LateTick is
 * rate-limited to one attempt every 0.1 seconds of unscaled time. It only acts while the terminal
 * is in use and has no pending added text, and it writes back only when Localize reports a changed
 * row. The first three writes for each terminal instance are logged.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace AlnoFen;

// Unified, language-aware ELNEVEX Store text.  This presenter reads the store rows
// (`* Wood Plank // Price: ...` in English and `* 나무판자 // 가격: ...` in Korean)
// after Terminal has built the active screen and rewrites only ELNEVEX-owned labels.
internal static class GJItemsTerminalPresentation
{
    /// <summary>
    /// Case-insensitive and multiline; [ \t-]* also matches spellings like "Wood-Plank" or
    /// "WoodPlank", and suffix takes the rest of the row after "//".
    /// </summary>
    private static readonly Regex ShopRow = new Regex(
        @"(?im)^(?<prefix>[ \t]*\*[ \t]*)" +
        @"(?<name>Wood[ \t-]*Plank|Poppy|Cardboard|나무판자|뽀삐|종이박스)(?<suffix>[ \t]*//[^\r\n]*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static Terminal observedTerminal;
    /// <summary>
    /// Unscaled time keeps the throttle running even when the game's time scale is zero.
    /// </summary>
    private static float nextAttempt;
    private static int loggedApplied;

    public static void LateTick()
    {
        if (Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 0.10f;

        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal == null || !terminal.terminalInUse || terminal.screenText == null)
        {
            return;
        }

        if (observedTerminal != terminal)
        {
            // A new terminal instance restarts the three-entry log allowance.
            observedTerminal = terminal;
            loggedApplied = 0;
        }

        // TextPostProcess owns active gameplay messages such as order confirmation.
        if (terminal.textAdded != 0) return;

        string current = terminal.screenText.text;
        if (string.IsNullOrEmpty(current)) return;

        bool korean = GJItemsLocalization.IsKorean;
        string corrected = Localize(current, korean, out int changed);
        // If the text already matches the language, nothing is written, so the screen is not
        // reassigned on every tick.
        if (changed <= 0 || string.Equals(corrected, current, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            terminal.screenText.text = corrected;
            // currentText is updated too, so the terminal's own copy agrees with what is
            // displayed.
            terminal.currentText = corrected;

            if (loggedApplied < 3)
            {
                loggedApplied++;
                var plugin = GJDogDollPlugin.Instance;
                if (plugin == null) return;
                plugin.DogLogger.LogInfo(
                    "[ELNEVEX STORE DISPLAY v0.5.25] "
                    + (korean ? "Korean" : "English")
                    + " rows corrected=" + changed);
            }
        }
        catch (Exception e)
        {
            GJDogDollPlugin.Instance?.DogLogger.LogWarning(
                "[ELNEVEX STORE DISPLAY] " + e.Message);
        }
    }

    private static string Localize(string text, bool korean, out int changed)
    {
        int replacements = 0;
        string result = ShopRow.Replace(text, delegate (Match m)
        {
            string itemName = m.Groups["name"].Value;
            // Any name that is neither plank nor cardboard falls through to Poppy.
            bool isPlank =
                itemName == "나무판자"
                || itemName.IndexOf("plank", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isCardboard =
                itemName == "종이박스"
                || itemName.IndexOf("cardboard", StringComparison.OrdinalIgnoreCase) >= 0;

            string displayName = isPlank
                ? (korean ? "나무판자" : "Wood Plank")
                : (isCardboard
                    ? (korean ? "종이박스" : "Cardboard")
                    : (korean ? "뽀삐" : "Poppy"));

            string suffix = m.Groups["suffix"].Value;
            if (korean)
            {
                // \b and the colon lookahead limit the change to a "Price:" label, leaving other
                // uses of the word untouched.
                suffix = Regex.Replace(
                    suffix,
                    @"(?i)\bPrice(?=[ \t]*:)",
                    "가격");
            }
            else
            {
                suffix = suffix.Replace("가격", "Price");
            }

            string replacement = m.Groups["prefix"].Value + displayName + suffix;
            // Only rows whose text really changes are counted; in English mode, "* Poppy // Price:
            // $20" maps to itself and adds nothing.
            if (!string.Equals(replacement, m.Value, StringComparison.Ordinal))
            {
                replacements++;
            }
            return replacement;
        });

        changed = replacements;
        return result;
    }
}
