/*
 * Buys the cage trap at the terminal, first in the default Korean and then in English, and checks
 * the order text, the charge, the ordered item, the aliases that reach the same order node, the
 * tooltip and the rewritten store row. The finally block switches the language back and waits
 * again, so later tests in the "game" collection see Korean.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("game")]
public class CageShopTests
{
    [Fact]
    public void CageTrapIsBoughtAtTheTerminalUnderEachAliasInTheChosenLanguage()
    {
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        terminal.groupCredits = 500;
        Play.Seconds(1.2f);
        TerminalNode order = terminal.Submit("buy cage-trap");
        Assert.StartsWith("케이지함정 주문을 요청했습니다. 수량: 1", terminal.currentText);
        terminal.Submit("confirm");
        // The charge happens only on confirm. "confirm" is matched as an option of the order node,
        // so the amount of 1 set by "buy cage-trap" still applies: 500 - 90 × 1 = 410.
        Assert.Equal(410, terminal.groupCredits);
        Assert.Equal(AlneLin.GJCageTrap.TrapItem, terminal.buyableItemsList[terminal.orderedItemsFromTerminal.Last()]);
        Assert.Same(order, terminal.Submit("buy cagetrap"));
        Assert.Same(order, terminal.Submit("케이지함정"));
        Assert.Same(order, terminal.Submit("buy 케이지"));
        Assert.Equal("좌클릭: 3초 설치 / E 길게: 3초 회수", AlneLin.GJCageTrap.TrapItem.toolTips[0]);

        AlneLin.GJCagePlugin.Language.Value = "English";
        Play.English(true);
        try
        {
            Play.Seconds(1.2f);
            terminal.Submit("buy cage-trap");
            Assert.StartsWith("Requested Cage Trap. Amount: 1", terminal.currentText);
            Assert.StartsWith("LMB: Install", AlneLin.GJCageTrap.TrapItem.toolTips[0]);
            terminal.terminalInUse = true;
            // The Korean store row is written into the open terminal's screen, and after 0.3 s of
            // play it must be shown in English.
            terminal.screenText.text = "* 케이지함정 // 가격: 90";
            Play.Seconds(0.3f);
            Assert.Equal("* Cage Trap // Price: 90", terminal.screenText.text);
        }
        finally
        {
            terminal.terminalInUse = false;
            AlneLin.GJCagePlugin.Language.Value = "Korean";
            Play.English(false);
            Play.Seconds(1.2f);
        }
    }
}
