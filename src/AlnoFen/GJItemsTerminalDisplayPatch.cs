/*
 * Harmony postfix on Terminal.TextPostProcess that runs after other postfixes and rewrites the
 * finished terminal text for the Poppy, Wood Plank and Cardboard store items in the language
 * GJItemsLocalization.IsKorean selects. It first relabels matching store rows anywhere in the
 * text. Then, when the processed node's buyItemIndex points at one of these three items, it
 * replaces the whole order confirmation or order completion screen with its own text, taking
 * amounts, cost and balance from the Terminal instance.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace AlnoFen;

[HarmonyPatch(typeof(Terminal), "TextPostProcess")]
internal static class GJItemsTerminalDisplayPatch
{
    /// <summary>
    /// Priority.Last lets this rewrite see, and override, text that earlier postfixes produced.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Terminal __instance, TerminalNode node, ref string __result)
    {
        if (__instance == null || string.IsNullOrEmpty(__result)) return;

        bool korean = GJItemsLocalization.IsKorean;

        // Make every ELNEVEX Store/catalog row match the player's selected language.
        if (korean)
        {
            // (?m) makes ^ match at each row start; the captured bullet, separator and ": $"
            // groups are kept, so only the item name and the price label change.
            __result = Regex.Replace(
                __result,
                @"(?m)(^\s*\*\s*)Poppy(\s*//\s*)(?:Price|가격)(\s*:\s*\$)",
                "$1뽀삐$2가격$3",
                RegexOptions.IgnoreCase);
            __result = Regex.Replace(
                __result,
                @"(?m)(^\s*\*\s*)Wood Plank(\s*//\s*)(?:Price|가격)(\s*:\s*\$)",
                "$1나무판자$2가격$3",
                RegexOptions.IgnoreCase);
        }
        else
        {
            // The English pass accepts either name and either label, so rows already localized to
            // Korean are switched back.
            __result = Regex.Replace(
                __result,
                @"(?m)(^\s*\*\s*)(?:뽀삐|Poppy)(\s*//\s*)(?:Price|가격)(\s*:\s*\$)",
                "$1Poppy$2Price$3",
                RegexOptions.IgnoreCase);
            __result = Regex.Replace(
                __result,
                @"(?m)(^\s*\*\s*)(?:나무판자|Wood Plank)(\s*//\s*)(?:Price|가격)(\s*:\s*\$)",
                "$1Wood Plank$2Price$3",
                RegexOptions.IgnoreCase);
        }

        // Also make the ELNEVEX Store row match the currently selected language.
        if (korean)
        {
            __result = Regex.Replace(
                __result,
                @"(?m)(^\s*\*\s*)Cardboard(\s*//\s*)(?:Price|가격)(\s*:\s*\$)",
                "$1종이박스$2가격$3",
                RegexOptions.IgnoreCase);
        }
        else
        {
            __result = Regex.Replace(
                __result,
                @"(?m)(^\s*\*\s*)(?:종이박스|Cardboard)(\s*//\s*)(?:Price|가격)(\s*:\s*\$)",
                "$1Cardboard$2Price$3",
                RegexOptions.IgnoreCase);
        }

        // Row relabeling above applies to every screen; the order rewrites below need a purchase
        // node with a valid item index.
        if (node == null || __instance.buyableItemsList == null) return;

        int index = node.buyItemIndex;
        // An index outside buyableItemsList leaves the text unchanged rather than throwing.
        if (index < 0 || index >= __instance.buyableItemsList.Length) return;

        Item item = __instance.buyableItemsList[index];
        if (item == null || (
            item.itemName != "Poppy"
            && item.itemName != "Wood Plank"
            && item.itemName != "Cardboard"))
        {
            return;
        }

        // Wood Plank and Cardboard are told apart here; any other name returned above, so the
        // final branch is always Cardboard.
        string displayName = item.itemName == "Poppy"
            ? (korean ? "뽀삐" : "Poppy")
            : (item.itemName == "Wood Plank"
                ? (korean ? "나무판자" : "Wood Plank")
                : (korean ? "종이박스" : "Cardboard"));

        // The marker is matched in both languages because an earlier pass may already have
        // produced the Korean form.
        if (__result.Contains("You have requested to order")
            || __result.Contains("주문을 요청했습니다"))
        {
            int amount = __instance.playerDefinedAmount;
            // totalCostOfItems is read by reflection; if it is absent, the cost is estimated, for
            // example 15 credits times an amount of 3 gives 45.
            FieldInfo totalCostField = AccessTools.Field(typeof(Terminal), "totalCostOfItems");
            int totalCost = totalCostField != null
                ? (int)totalCostField.GetValue(__instance)
                : item.creditsWorth * amount;

            __result = korean
                ? "\n\n\n" + displayName + " 구매 요청\n"
                  + "수량: " + amount + "개\n"
                  + "총 가격: $" + totalCost + "\n\n"
                  + "확인: CONFIRM / 취소: DENY\n\n"
                : "\n\n\nYou have requested to order " + displayName
                  + ". Amount: " + amount
                  + ".\nTotal cost of items: $" + totalCost
                  + ".\n\nPlease CONFIRM or DENY.\n\n";
            // Returning here keeps the completion check below from running on the text just built.
            return;
        }

        // The completion screen is rebuilt with the current groupCredits as the new balance.
        if (__result.Contains("Ordered ") || __result.Contains("개를 주문했습니다"))
        {
            __result = korean
                ? "\n\n\n" + displayName + " 주문이 완료되었습니다.\n"
                  + "잔액: $" + __instance.groupCredits + "\n"
                  + "배송 로켓으로 도착합니다.\n\n"
                : "\n\n\nOrdered " + __instance.playerDefinedAmount + " " + displayName
                  + ". Your new balance is $" + __instance.groupCredits + ".\n\n";
        }
    }
}
