// Stand-in for the game: the terminal (E begins using it, Escape quits), its keywords and nodes; a buy
// node takes credits; the store page lists the buyable items.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
    public bool isConfirmationNode;
    public int buyItemIndex = -1;
    public int itemCost;
    public bool clearPreviousText = true;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalKeyword defaultVerb;
    /// <summary>The node a keyword typed alone leads to (as "store" to the store page).</summary>
    public TerminalNode specialKeywordResult;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
}

[System.Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int groupCredits = 60;
    public bool terminalInUse;
    public TMPro.TMP_InputField screenText;
    public string currentText = "";
    public int textAdded;
    public TerminalNode currentNode;
    public int playerDefinedAmount = 1;
    public int totalCostOfItems;

    private string typedSentence = "";

    /// <summary>Escape quits the terminal the local player uses.</summary>
    private void Update()
    {
        if (terminalInUse && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
            terminalInUse = GameNetworkManager.Instance.localPlayerController.inTerminalMenu = false;
    }

    /// <summary>Stand-in for the typed sentence: "verb noun [amount]", or an option word of the node on screen.</summary>
    public TerminalNode Submit(string sentence)
    {
        typedSentence = sentence;
        TerminalNode node = ParsePlayerSentence();
        LoadNewNode(node);
        return node;
    }

    /// <summary>The node the typed sentence leads to, or null.</summary>
    private TerminalNode ParsePlayerSentence()
    {
        string[] words = typedSentence.Trim().ToLowerInvariant().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        CompatibleNoun option = currentNode?.terminalOptions?.FirstOrDefault(o => o?.noun != null && o.noun.word == words[0]);
        if (option != null) return option.result;
        TerminalKeyword first = Keyword(words[0]);
        if (first == null) return null;
        if (first.specialKeywordResult != null) return first.specialKeywordResult;
        TerminalKeyword verb = first.isVerb ? first : first.defaultVerb;
        TerminalKeyword noun = first.isVerb ? (words.Length > 1 ? Keyword(words[1]) : null) : first;
        int amountAt = first.isVerb ? 2 : 1;
        playerDefinedAmount = words.Length > amountAt && int.TryParse(words[amountAt], out int amount) ? Mathf.Clamp(amount, 1, 10) : 1;
        CompatibleNoun match = verb?.compatibleNouns?.FirstOrDefault(n => n?.noun == noun);
        return match?.result;
    }

    private TerminalKeyword Keyword(string word) => terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == word);

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        if (node.buyItemIndex >= 0 && !node.isConfirmationNode)
        {
            int total = node.itemCost * playerDefinedAmount;
            if (total > groupCredits) { ShowText(TextPostProcess("You could not afford these items!\nYour balance is [playerCredits].\n\n", null)); currentNode = null; return; }
            groupCredits -= total;
            for (int i = 0; i < playerDefinedAmount; i++) orderedItemsFromTerminal.Add(node.buyItemIndex);
        }
        currentNode = node;
        totalCostOfItems = node.itemCost * playerDefinedAmount;
        ShowText(TextPostProcess(node.displayText, node));
    }

    /// <summary>Fills the node text's [tokens] in; [buyableItemsList] becomes one "* name // Price: $cost" row per buyable item.</summary>
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        string rows = string.Concat(buyableItemsList.Select(item => "* " + item.itemName + " // Price: $" + item.creditsWorth + "\n"));
        return (modifiedDisplayText ?? "").Replace("[buyableItemsList]", rows).Replace("[variableAmount]", playerDefinedAmount.ToString()).Replace("[totalCost]", "$" + totalCostOfItems).Replace("[playerCredits]", "$" + groupCredits);
    }

    private void ShowText(string text)
    {
        if (screenText != null) screenText.text = text;
        currentText = text;
    }
}
