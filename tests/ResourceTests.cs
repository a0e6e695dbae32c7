/*
 * Checks crafting and building from nearby chests: the counts a recipe shows, inventory used
 * before chests, refusal when short, and the CraftFromChests and BuildFromChests switches. It also
 * covers cancel and unanswered chests during a craft, and standing aside while the Valheim Plus
 * craft-from-chest setting is on.
 */
using ValheimPlus.Configurations;
using UnityEngine;
using Xunit;

namespace ItemPull.Tests;

public class ResourceTests : World
{
    [Fact]
    public void Craft_TakesInventoryFirstThenNearbyChests()
    {
        // The recipe needs 4 Wood and 6 Flint. The 2 carried Wood go first and chest 1 gives 2
        // more, leaving 8, while the 6 carried Flint cover the Flint.
        Run("chest 5 0 Wood 10 Flint 10", "give Wood 2", "give Flint 6", "inventory");
        SelectRecipe();
        Assert.Contains("text: Wood 12/4", Run("show"));
        Assert.Contains("Message: Crafted Flint axe (quality 1).", Run("craft AxeFlint"));
        Assert.Equal((0, 8, 0, 10, 1), (Carried("Wood"), InChest(1, "Wood"), Carried("Flint"), InChest(1, "Flint"), Carried("AxeFlint")));
    }

    [Fact]
    public void Craft_RefusedWhenShortAnywhere_OrWhenCraftFromChestsIsOff()
    {
        Run("chest 5 0 Wood 1 Flint 10", "give Wood 2", "inventory");
        // Only 3 Wood exist anywhere, so the craft command throws and nothing is taken.
        Assert.Throws<System.ArgumentException>(() => Host.Execute("craft AxeFlint"));
        Assert.Contains("text: Wood 3/4", Run("show"));
        Plugin.CraftFromChests.Value = false;
        Run("give Wood 5");
        // With CraftFromChests off, counts cover the inventory only: 7 Wood, and none of the
        // chest's Flint.
        Assert.Contains("text: Wood 7/4", Run("show"));
        Assert.Contains("text: Flint 0/6", Run("show"));
        Assert.Equal(0, Carried("AxeFlint"));
    }

    [Fact]
    public void Craft_OneIngredientRecipe_TakesItFromAChest()
    {
        Host.Recipe.m_requireOnlyOneIngredient = true;
        try
        {
            Run("chest 5 0 Flint 10", "inventory", "craft AxeFlint");
            Assert.Equal((1, 4), (Carried("AxeFlint"), InChest(1, "Flint")));
        }
        finally { Host.Recipe.m_requireOnlyOneIngredient = false; }
    }

    [Fact]
    public void Craft_ButtonOffDuringTransfer_AndCancelAborts()
    {
        Run("chest 5 0 Wood 10 Flint 10", "inventory");
        SelectRecipe();
        Host.Gui.OnCraftPressed();
        // Waits at most 60 frames for the transfer to start, so the check below sees it busy.
        for (var frame = 0; frame < 60 && !Plugin.Pull.Busy; frame++) Host.Frames(1);
        Host.Gui.UpdateCraftingPanel();
        Assert.False(Host.Gui.m_craftButton.interactable);
        Host.Gui.OnCraftCancelPressed();
        Host.Frames(30);
        Assert.Equal((0, 10), (Carried("AxeFlint"), InChest(1, "Wood")));
        // A chest whose owner never answers is skipped by that craft only.
        Host.Gui.OnCraftPressed();
        for (var frame = 0; frame < 60 && !Plugin.Pull.Busy; frame++) Host.Frames(1);
        Host.Chests[0].m_nview.StopAllCoroutines();
        Host.Frames(160);
        Assert.Equal(0, Carried("AxeFlint"));
        Assert.Contains("Message: Crafted Flint axe (quality 1).", Run("craft AxeFlint"));
    }

    [Fact]
    public void Build_TakesFromChests_UnlessMovedOrOff()
    {
        // The Workbench takes 10 Wood here: 3 carried and 7 from the chest.
        Run("chest 5 0 Wood 30", "give Wood 3", "build Workbench");
        Assert.Equal((0, 23), (Carried("Wood"), InChest(1, "Wood")));
        Assert.Single(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));

        Host.Do("build Workbench");
        // Moving the player while the transfer runs cancels the build and leaves the chest at 23.
        Host.Player.transform.position = new Vector3(1f, 0f, 0f);
        Assert.Contains("Message: Build cancelled: placement target moved. Click again.", Capture(() => Host.Frames(30)));
        Assert.Equal(23, InChest(1, "Wood"));

        Plugin.BuildFromChests.Value = false;
        Assert.Contains("Message: Missing requirements.", Run("build Workbench"));
        Assert.Equal(23, InChest(1, "Wood"));
    }

    [Fact]
    public void ValheimPlus_CraftFromChest_TakesPrecedence()
    {
        Run("chest 5 0 Wood 10 Flint 10", "give Flint 6", "inventory");
        SelectRecipe();
        Configuration.Current.CraftFromChest.IsEnabled = true;
        try
        {
            Assert.Contains("text: Wood 0/4", Run("wait 0.1", "show"));
            Configuration.Current = null;
            var log = Run("wait 0.1", "show");
            Assert.Contains("text: Wood 0/4", log);
            // Splitting on the message gives one more part than it has occurrences, so a single
            // leftover part means it was logged exactly once.
            Assert.Single(log.Split("Valheim Plus resource configuration is unavailable.")[1..]);
        }
        finally { Configuration.Current = new Configuration(); }
        // With the configuration restored and its setting off, the chest's Wood counts again.
        Assert.Contains("text: Wood 10/4", Run("wait 0.1", "show"));
    }
}
