// Small working replacement of the LethalLib library: shop items land in the terminal (buy, confirm,
// deny and info nodes), shop items and scrap join the game's item list, network prefabs are inactive templates.
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        /// <summary>
        /// LethalLib's LevelTypes names many moons and an All value; this stub declares only None.
        /// </summary>
        [System.Flags]
        public enum LevelTypes { None = 0 }
    }

    public static class Items
    {
        public class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1;
            public TerminalNode buyNode2;
            public TerminalNode itemInfo;
            public int price;
            /// <summary>The item's name when it was registered: the terminal's words are made from it.</summary>
            internal string registeredName;
        }

        public static List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterShopItem(Item shopItem, int price = -1)
        {
            RegisterShopItem(shopItem, null, null, null, price);
        }

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) shopItem.creditsWorth = price;
            shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = shopItem.creditsWorth, registeredName = shopItem.itemName });
            AddToItemList(shopItem);
        }

        public static void UpdateShopItemPrice(Item shopItem, int price)
        {
            shopItem.creditsWorth = price;
            foreach (ShopItem entry in shopItems.Where(s => s.item == shopItem))
            {
                entry.price = price;
                if (entry.buyNode1 != null) entry.buyNode1.itemCost = price;
                if (entry.buyNode2 != null) entry.buyNode2.itemCost = price;
            }
        }

        /// <summary>
        /// Rarity and level flags are ignored here. LethalLib adds the scrap to the chosen levels'
        /// spawn lists with that rarity, while this stub only puts it in the game's item list.
        /// </summary>
        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) => AddToItemList(spawnableItem);

        /// <summary>Registered items (shop and scrap) join the game's item list, by which saves name them.</summary>
        private static void AddToItemList(Item item)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null && !StartOfRound.Instance.allItemsList.itemsList.Contains(item)) StartOfRound.Instance.allItemsList.itemsList.Add(item);
        }

        /// <summary>Adds every shop item not yet in this terminal: a buyable entry, its noun, and buy/info nodes.</summary>
        internal static void AddToTerminal(Terminal terminal)
        {
            foreach (ShopItem entry in shopItems)
            {
                if (terminal.buyableItemsList.Contains(entry.item)) continue;
                int index = terminal.buyableItemsList.Length;
                terminal.buyableItemsList = terminal.buyableItemsList.Append(entry.item).ToArray();
                TerminalKeyword[] keywords = terminal.terminalNodes.allKeywords;
                TerminalKeyword buy = keywords.First(k => k.word == "buy"), info = keywords.First(k => k.word == "info");
                TerminalKeyword confirm = keywords.First(k => k.word == "confirm"), deny = keywords.First(k => k.word == "deny");
                string name = entry.registeredName;
                if (entry.buyNode2 == null)
                {
                    entry.buyNode2 = ScriptableObject.CreateInstance<TerminalNode>();
                    entry.buyNode2.displayText = "Ordered [variableAmount] " + name + ". Your new balance is [playerCredits].\n\n";
                }
                if (entry.buyNode1 == null)
                {
                    entry.buyNode1 = ScriptableObject.CreateInstance<TerminalNode>();
                    entry.buyNode1.displayText = "You have requested to order " + name + ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
                }
                TerminalNode denied = ScriptableObject.CreateInstance<TerminalNode>();
                denied.displayText = "Cancelled order.\n";
                entry.buyNode1.isConfirmationNode = true;
                entry.buyNode1.buyItemIndex = entry.buyNode2.buyItemIndex = index;
                entry.buyNode1.itemCost = entry.buyNode2.itemCost = entry.price;
                entry.buyNode1.terminalOptions = new[] { new CompatibleNoun(confirm, entry.buyNode2), new CompatibleNoun(deny, denied) };
                if (entry.itemInfo == null)
                {
                    entry.itemInfo = ScriptableObject.CreateInstance<TerminalNode>();
                    entry.itemInfo.displayText = "[No information about this object was found.]\n\n";
                }
                TerminalKeyword noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.word = name.ToLowerInvariant().Replace(" ", "-");
                noun.name = noun.word;
                noun.defaultVerb = buy;
                terminal.terminalNodes.allKeywords = keywords.Append(noun).ToArray();
                buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(noun, entry.buyNode1)).ToArray();
                info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(noun, entry.itemInfo)).ToArray();
            }
        }
    }

    public static class NetworkPrefabs
    {
        private static GameObject holder;

        /// <summary>A network prefab: a template under an inactive holder, so only its spawned copies run.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null)
            {
                holder = new GameObject("NetworkPrefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            // LethalLib also registers the new prefab with the network manager's prefab list; this
            // stub does not.
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }
}
