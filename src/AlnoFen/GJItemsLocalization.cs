/*
 * Keeps the tooltips and terminal text of three store items in the configured language and adds
 * extra words that buy the same items. Initialize binds the Language setting and the logger;
 * before it runs, IsKorean reports Korean and warnings are dropped. Tick is called repeatedly but
 * does work at most once a second. Each pass sets the tooltips, finds a Terminal, renames the
 * wood-plank keyword, adds missing aliases through EnsureAliases and rewrites the purchase,
 * confirm and info text through ApplyPurchaseText. Every lookup is by keyword word, and a missing
 * verb or noun makes that step do nothing.
 */
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace AlnoFen;

internal static class GJItemsLocalization
{
    private static ConfigEntry<string> language; private static ManualLogSource logger;
    /// <summary>
    /// Tick does nothing before this time, which limits it to one pass a second.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// These two are updated only when the terminal or the language setting changes.
    /// </summary>
    private static Terminal lastTerminal;
    private static string lastLang;
    /// <summary>
    /// The first word of each list must already be a buy noun; the remaining words become aliases
    /// of it.
    /// </summary>
    private static readonly string[] PoppyNames = { "poppy", "뽀삐" };
    private static readonly string[] PlankNames = { "woodplank", "나무판자", "나무" };
    private static readonly string[] CardboardNames = { "cardboard", "종이박스", "종이", "박스" };

    public static void Initialize(ConfigFile config, ManualLogSource log)
    {
        logger = log;
        language = config.Bind("General", "Language", "Korean",
            "언어 / Language: Korean(한국어) 또는 English(영어). 어느 쪽이든 poppy/뽀삐, woodplank/나무판자/나무 구매 가능.");
    }

    internal static bool IsKorean
    {
        // Anything other than english, en or 영어 counts as Korean, after trimming and ignoring
        // case, and so does an unbound setting. For example, ' English ' gives English and
        // 'Japanese' gives Korean.
        get { string value = language?.Value?.Trim().ToLowerInvariant() ?? "korean"; return value != "english" && value != "en" && value != "영어"; }
    }
    internal static string BlockedDoorMessage => IsKorean
        ? "무언가로 인해 막혀 있습니다" : "Something is blocking the way.";

    public static void Tick()
    {
        if (Time.time < nextScan) return;
        nextScan = Time.time + 1f;
        // Tooltips are reassigned on every pass, so a language change shows within about a second;
        // null items are skipped.
        if (GJDogDollPlugin.DogItem != null)
            GJDogDollPlugin.DogItem.toolTips = IsKorean
                ? new[] { "좌클릭: 던지기", "R: 음악 켜기/끄기" }
                : new[] { "LMB: Throw", "R: Music ON / OFF" };
        if (GJCardboard.CardboardItem != null)
            GJCardboard.CardboardItem.toolTips = System.Array.Empty<string>();
        if (WoodPlankSystem.PlankItem != null)
            WoodPlankSystem.PlankItem.toolTips = IsKorean
                ? new[] { "좌클릭: 열쇠로 잠글 수 있는 문에 판자 설치" }
                : new[] { "LMB: Barricade a key-lockable door" };
        // The terminal is searched for on each pass, so a newly loaded terminal is picked up.
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null) return;
        // Any exception is logged as a warning and swallowed, and the next pass tries again.
        try
        {
            // Renaming first lets the later steps find the plank by the word woodplank.
            foreach (var k in terminal.terminalNodes.allKeywords)
                if (k != null && k.word == "wood-plank") k.word = "woodplank";
            // Repeated passes add nothing new, because words that already exist are left as they
            // are.
            EnsureAliases(terminal, PoppyNames);
            EnsureAliases(terminal, PlankNames);
            EnsureAliases(terminal, CardboardNames);
            ApplyPurchaseText(terminal, "poppy", "뽀삐", "Poppy", 30,
                "음악을 재생하고 던질 수 있는 강아지 인형입니다.", "A musical dog doll that can be thrown.");
            ApplyPurchaseText(terminal, "woodplank", "나무판자", "Wood Plank", 20,
                "실내의 잠금 가능한 문에 설치하는 판자입니다.", "A plank used to barricade lockable indoor doors.");
            ApplyPurchaseText(terminal, "cardboard", "종이박스", "Cardboard", 25,
                "숨을 수 있는 가벼운 종이박스. 전용 슬롯에 보관합니다.",
                "A lightweight cardboard box stored in its own dedicated slot.");
            // A null setting is stored as an empty string.
            string lang = language != null ? language.Value : "";
            if (lastTerminal != terminal || lastLang != lang)
            {
                lastTerminal = terminal; lastLang = lang;
            }
        }
        catch (System.Exception ex) { logger?.LogWarning("[ELNEVEX ITEMS LOCALIZATION] " + ex); }
    }

    /// <summary>
    /// Rewrites the order prompt, the first confirm reply and the info text for the buy noun that
    /// matches buyWord. Bracketed tokens stay literal in both languages. A missing buy verb or
    /// purchase entry stops it before any change is made; a missing info entry skips only the last
    /// text.
    /// </summary>
    private static void ApplyPurchaseText(Terminal terminal, string buyWord, string koreanName,
        string englishName, int price, string koreanDescription, string englishDescription)
    {
        var keywords = terminal.terminalNodes.allKeywords;
        var buy = keywords.FirstOrDefault(k => k != null && k.word == "buy");
        if (buy == null || buy.compatibleNouns == null) return;
        var purchase = buy.compatibleNouns.FirstOrDefault(n =>
            n != null && n.noun != null && n.noun.word == buyWord && n.result != null);
        if (purchase is null) return;
        var node = purchase.result; bool ko = IsKorean;
        node.displayText = ko
            ? koreanName + " 주문을 요청했습니다. 수량: [variableAmount].\n아이템 총 가격: [totalCost].\n\nCONFIRM(확인) 또는 DENY(취소)를 입력하세요.\n\n"
            : "You have requested to order " + englishName + ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
        if (node.terminalOptions is not null)
        {
            foreach (var option in node.terminalOptions)
            {
                // Only the first option whose noun is confirm is changed.
                if (option is null || option.noun == null || option.result == null || option.noun.word != "confirm") continue;
                var confirm = option.result;
                confirm.displayText = ko
                    ? koreanName + " [variableAmount]개를 주문했습니다.\n남은 크레딧: [playerCredits].\n\n주문한 아이템은 배송 로켓으로 도착합니다.\n\n"
                    : "Ordered [variableAmount] " + englishName + ". Your new balance is [playerCredits].\n\nPurchased items will be delivered by the dropship.\n\n";
                break;
            }
        }
        var info = keywords.FirstOrDefault(k => k != null && k.word == "info");
        if (info == null || info.compatibleNouns == null) return;
        var details = info.compatibleNouns.FirstOrDefault(n =>
            n != null && n.noun != null && n.noun.word == buyWord && n.result != null);
        if (details is not null)
            details.result.displayText = (ko ? koreanName + ": " + koreanDescription
                : englishName + ": " + englishDescription) + "\n\n";
    }

    /// <summary>
    /// Adds each alias after the first as a noun that buys the same node as aliases[0], and gives
    /// it the same info text when one exists. Words that already exist are never replaced. A
    /// warning is logged only when such a word does not already lead to that purchase, so aliases
    /// added on an earlier pass stay quiet. Returns true if any alias was created.
    /// </summary>
    private static bool EnsureAliases(Terminal terminal, string[] aliases)
    {
        var keywords = terminal.terminalNodes.allKeywords;
        var buy = keywords.FirstOrDefault(k => k != null && k.word == "buy");
        if (buy == null || buy.compatibleNouns == null) return false;
        var target = buy.compatibleNouns.FirstOrDefault(n =>
            n != null && n.noun != null && n.noun.word == aliases[0] && n.result != null);
        if (target is null) return false;
        bool created = false;
        for (int i = 1; i < aliases.Length; i++)
        {
            string alias = aliases[i];
            var existing = keywords.FirstOrDefault(k => k != null && k.word == alias);
            if (existing != null)
            {
                if (!buy.compatibleNouns.Any(n => n != null && n.noun == existing && n.result == target.result))
                    logger?.LogWarning("[STORE ALIAS COLLISION] " + alias + " belongs to another terminal command; keeping that command unchanged.");
                continue;
            }
            var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
            // The keyword is named from aliases[0] and its position in the list, e.g.
            // GJItems_Alias_poppy_1, and buy is its default verb.
            noun.name = "GJItems_Alias_" + aliases[0] + "_" + i; noun.word = alias; noun.isVerb = false; noun.defaultVerb = buy;
            var list = terminal.terminalNodes.allKeywords.ToList(); list.Add(noun);
            // The keyword array is replaced by a copy one entry longer, and the info lookup below
            // searches that copy.
            terminal.terminalNodes.allKeywords = list.ToArray();
            var newNouns = buy.compatibleNouns.ToList(); newNouns.Add(new CompatibleNoun(noun, target.result));
            buy.compatibleNouns = newNouns.ToArray();
            var info = list.FirstOrDefault(k => k != null && k.word == "info");
            if (info != null && info.compatibleNouns != null)
            {
                var details = info.compatibleNouns.FirstOrDefault(n => n != null && n.noun != null && n.noun.word == aliases[0]);
                if (details != null && details.result != null)
                {
                    var detailNouns = info.compatibleNouns.ToList();
                    detailNouns.Add(new CompatibleNoun(noun, details.result));
                    info.compatibleNouns = detailNouns.ToArray();
                }
            }
            created = true;
        }
        return created;
    }
}
