/*
 * Checks how item groups steer deposits: the choice of chest, the lookup order of GroupOf across
 * custom, built-in and biome groups, and the values Rank returns.
 */
using Xunit;

namespace ItemPull.Tests;

public class GroupTests : World
{
    [Fact]
    public void Deposit_GoesToChestsHoldingTheItemFirst_ThenToChestsOfItsGroup()
    {
        // Chest 2 holds Flint, so although it is farthest it fills first, from 45 to 50. The
        // remaining 5 go to chest 1, whose Stone shares Flint's group. The nearer chest 3, holding
        // Stone and Wood, gets none.
        Run("chest 5 0 Stone 10", "chest 10 0 Flint 45 Wood 450", "chest 3 0 Stone 5 Wood 5", "give Flint 10", "inventory", "hover 0 0", "press Mouse2");
        Assert.Equal((50, 5, 0, 0), (InChest(2, "Flint"), InChest(1, "Flint"), InChest(3, "Flint"), Carried("Flint")));
    }

    [Fact]
    public void GroupOf_CustomFirst_WildcardsTypeSelectorsAndBiomes()
    {
        var groups = Plugin.Groups;
        Assert.Equal("Groups.15 Trophies", groups.GroupOf(Host.Item("TrophyDeer", 1)));
        Assert.Equal("Groups.11 Prepared Food", groups.GroupOf(Host.Item("CookedMeat", 1)));
        Assert.Equal("Groups.02 Stone and Minerals", groups.GroupOf(Host.Item("Flint", 1)));
        groups.Custom[0].Name.Value = "Sharp";
        groups.Custom[0].Items.Value = "fl*; type:OneHandedWeapon";
        Assert.Equal("CustomGroups.01", groups.GroupOf(Host.Item("Flint", 1)));
        Assert.Equal("CustomGroups.01", groups.GroupOf(Host.Item("AxeFlint", 1)));
        groups.UseBiomeGroups.Value = true;
        Assert.Equal("BiomeGroups.01 Meadows", groups.GroupOf(Host.Item("Stone", 1)));
        // An empty name turns the custom group off, so Flint falls through to its biome group.
        groups.Custom[0].Name.Value = "";
        Assert.Equal("BiomeGroups.01 Meadows", groups.GroupOf(Host.Item("Flint", 1)));
    }

    [Fact]
    public void Rank_ExactOnlyWhenGroupingIsOff_OrForTheShortcutWithoutApplyToMiddleClick()
    {
        Run("chest 5 0 Stone 10", "chest 6 0", "chest 7 0 AxeFlint 1");
        var groups = Plugin.Groups;
        var flint = Host.Item("Flint", 1);
        var betterAxe = Host.Item("AxeFlint", 1);
        betterAxe.m_quality = 2;
        // Rank gives 0 for the same item, 1 for the same group and -1 for no match. The quality-2
        // axe ranks 1 against a quality-1 axe because ItemKey compares quality.
        Assert.Equal((1, -1, 1), (groups.Rank(Host.Chests[0], flint, false), groups.Rank(Host.Chests[1], flint, true), groups.Rank(Host.Chests[2], betterAxe, false)));
        groups.ApplyToMiddleClick.Value = false;
        Assert.Equal((-1, 1), (groups.Rank(Host.Chests[0], flint, false), groups.Rank(Host.Chests[0], flint, true)));
        groups.Enabled.Value = false;
        Assert.Equal((-1, 0), (groups.Rank(Host.Chests[0], flint, true), groups.Rank(Host.Chests[0], Host.Item("Stone", 1), true)));
    }
}
