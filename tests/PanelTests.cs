/*
 * Works the ItemPull panel through typed commands: searching nearby chests, pulling a quantity,
 * Deposit All, keeping typed keys from the game, and the on-screen labels of Locate.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ItemPull.Tests;

public class PanelTests : World
{
    [Fact]
    public void Panel_SearchesAndPulls()
    {
        // The search "wo" matches Wood in both chests (20 + 20 = 40) but not Stone, so only one
        // row appears.
        Run("chest 5 0 Wood 20 Stone 15", "chest 10 10 Wood 20", "inventory", "click ItemPull", "type Search wo");
        var shown = Run("show");
        Assert.Contains("button Row1: Wood   40   (2 chests)", shown);
        Assert.DoesNotContain("button Row2", shown);
        // Pulling 25 empties the nearer chest's 20, then takes 5 from the second chest, leaving it
        // 15.
        Assert.Contains("text: Pulled 25 / 25 Wood.", Run("click Row1", "type Quantity 25", "click Pull", "show"));
        Assert.Equal((25, 0, 15), (Carried("Wood"), InChest(1, "Wood"), InChest(2, "Wood")));
        Assert.DoesNotContain("button Row1", Run("type Search zzz", "show"));
        Run("inventory");
        Assert.DoesNotContain(Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None), b => b.name == "Pull");
    }

    [Fact]
    public void Pull_ReportsShortfallAndChestsInUse()
    {
        Run("chest 5 0 Wood 10", "chest 6 0 Wood 10", "inventory", "click ItemPull", "type Search wood", "click Row1", "type Quantity 30");
        // With chest 2 marked in use, only chest 1's 10 are reachable, and chest 2 counts as
        // unavailable.
        Host.Chests[1].m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        Assert.Contains("text: Pulled 10 / 30 Wood. 1 chest(s) unavailable.", Run("click Pull", "show"));
        Host.Chests[1].m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
        // Chest 1 is now empty, so this pull takes chest 2's 10 and still falls 20 short.
        Assert.Contains("text: Pulled 10 / 30 Wood. No more matching items or space.", Run("click Pull", "show"));
        // A chest whose owner never answers is skipped by that transfer only.
        Run("chest 7 0 Wood 10", "type Search woo", "click Row1", "type Quantity 5");
        Host.Do("click Pull");
        // Stopping the third chest's coroutines leaves its answer unsent. After 160 frames the
        // pull reports that chest unavailable, and the next click pulls from it as usual.
        Host.Chests[2].m_nview.StopAllCoroutines();
        Host.Frames(160);
        Assert.Contains("text: Pulled 0 / 5 Wood. 1 chest(s) unavailable.", Run("show"));
        Assert.Contains("text: Pulled 5 / 5 Wood.", Run("click Pull", "show"));
    }

    [Fact]
    public void Panel_DepositAll_PutsBackUnlockedMatchedStacks()
    {
        Run("chest 5 0 Wood 1 Stone 1", "give Wood 20", "give Stone 10", "give Resin 5", "inventory", "hover 1 0", "press Mouse2 LeftAlt", "click ItemPull");
        // Stone is locked and Resin has no matching chest, so only the 20 Wood move, bringing the
        // chest to 21.
        Assert.Contains("text: Deposit All: 20 item(s) deposited. Locked, equipped and unmatched items stay in your inventory.", Run("click Deposit All", "show"));
        Assert.Equal((0, 10, 5, 21), (Carried("Wood"), Carried("Stone"), Carried("Resin"), InChest(1, "Wood")));
    }

    [Fact]
    public void Typing_KeepsGameKeysQuiet()
    {
        // While the search field has focus, neither the deposit key nor Tab acts: the Wood stays
        // and the inventory stays open.
        Run("chest 5 0 Wood 1", "give Wood 10", "inventory", "click ItemPull", "type Search w", "hover 0 0", "press Mouse2", "press Tab");
        Assert.True(InventoryGui.IsVisible());
        Assert.Equal(10, Carried("Wood"));
        Run("click ItemPull", "press Tab");
        Assert.False(InventoryGui.IsVisible());
    }

    [Fact]
    public void Locate_LabelsChestsForItsDuration()
    {
        Run("chest 5 0 Wood 20", "chest 10 10 Wood 20", "chest 3 0 Stone 1", "inventory", "click ItemPull", "type Search wood", "click Row1");
        var shown = Run("click Locate", "show");
        // Only the two Wood chests get labels. The one at (10,10) is about 14.1 m away and shows
        // as 14 m.
        Assert.Equal(new[] { "Chest 5 m", "Chest 14 m" }, GUI.Drawn.Where(d => d.Kind == "Label").Select(d => d.Text));
        Assert.Equal(2, GUI.Drawn.Count(d => d.Kind == "Box"));
        Run("wait 5");
        Assert.Empty(GUI.Drawn);
    }
}
