/*
 * Drives the deposit and lock shortcuts through the shared world and checks where stacks end up:
 * nearest in-range chests first, locked, equipped and quest stacks kept back, and locks surviving
 * merges and upgrades. It also checks the access rules and distance order of ChestSearch.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ItemPull.Tests;

public class DepositTests : World
{
    [Fact]
    public void Shortcut_DepositsHoveredStackIntoChestsInRange()
    {
        // Chest 1 already holds 45 Wood and takes only 5, reaching 50. The other 25 go to chest 2,
        // about 14 m away. Chest 3, at 80 m, is past the default 60 m radius and keeps its 5.
        Run("chest 5 0 Stone 450 Wood 45", "chest 10 10 Wood 5", "chest 80 0 Wood 5", "give Wood 30", "give Stone 3", "inventory", "hover 0 0");
        Assert.Contains("Message: Deposited 30 / 30 Wood.", Run("press Mouse2"));
        Assert.Equal((50, 30, 5, 0), (InChest(1, "Wood"), InChest(2, "Wood"), InChest(3, "Wood"), Carried("Wood")));

        // The out-of-range third chest is opened here. The next deposit still skips it and sends
        // all 10 Wood to chest 2, taking it from 30 to 40.
        Run("inventory", "give Wood 10", "inventory 3", "hover 0 0");
        Assert.Equal(Host.Chests[2], Host.Gui.m_currentContainer);
        Run("press Mouse2");
        Assert.Equal((40, 5, 0), (InChest(2, "Wood"), InChest(3, "Wood"), Carried("Wood")));

        Run("hover 1 0", "press Mouse2");
        Assert.Equal(3, Carried("Stone"));
    }

    [Fact]
    public void LeftClickShortcut_DepositsInsteadOfPickingUp()
    {
        Run("chest 5 0 Wood 1", "give Wood 10", "give Resin 2", "inventory", "hover 1 0", "press Mouse0");
        Assert.Equal(Slot(1, 0), Host.Gui.m_dragItem);
        Run("press Mouse0");
        Plugin.DepositShortcut.Value = new KeyboardShortcut(KeyCode.Mouse0);
        // With the deposit shortcut on Mouse0, a click on Wood deposits it. A click on Resin,
        // which no chest takes, neither deposits nor starts a drag.
        Run("hover 0 0", "press Mouse0", "hover 1 0", "press Mouse0");
        Assert.Equal((11, 0, 2), (InChest(1, "Wood"), Carried("Wood"), Carried("Resin")));
        Assert.Null(Host.Gui.m_dragItem);
    }

    [Fact]
    public void LockShortcut_TogglesLock_AndLockedStackStays()
    {
        Run("chest 5 0 Wood 1", "give Wood 10", "inventory", "hover 0 0");
        // The deposit key Mouse2 is part of this chord, yet only the lock toggles; the Wood stays
        // carried.
        Assert.Contains("Message: Wood: deposit locked.", Run("press Mouse2 LeftAlt"));
        Assert.Contains("0 0: Wood 10 [L] | Wood / <color=#ffca70>Deposit locked</color>", Run("press Mouse2", "show"));
        Assert.Equal(10, Carried("Wood"));
        Assert.Contains("Message: Wood: deposit unlocked.", Run("press Mouse2 LeftAlt"));
        Assert.DoesNotContain("[L]", Run("show"));
        Run("press Mouse2");
        Assert.Equal(0, Carried("Wood"));
    }

    [Fact]
    public void Deposit_RefusesEquippedAndQuestItems()
    {
        Run("chest 5 0 AxeFlint 1 TrophyDeer 1", "give AxeFlint 1", "inventory", "hover 0 0", "press Mouse1");
        Assert.True(Slot(0, 0).m_equipped);
        var quest = Host.Item("TrophyDeer", 1);
        // Replacing m_shared, rather than setting the flag on the existing object, marks only this
        // stack as a quest item.
        quest.m_shared = new ItemDrop.ItemData.SharedData { m_name = quest.m_shared.m_name, m_maxStackSize = 20, m_questItem = true };
        Host.Player.GetInventory().AddItem(quest);
        Run("press Mouse2", "hover 1 0", "press Mouse2", "click ItemPull", "click Deposit All");
        Assert.Equal((1, 1), (Carried("AxeFlint"), Carried("TrophyDeer")));
    }

    [Fact]
    public void Locks_CarryOverMergesAndUpgrades()
    {
        var inventory = Host.Player.GetInventory();
        var locked = Host.Item("Wood", 5);
        ItemLocks.Set(locked, true);
        Run("give Wood 10", "give Stone 10");
        inventory.AddItem(locked.Clone());
        Assert.True(ItemLocks.IsLocked(Slot(0, 0)));
        // Tries one locked Wood at slot (1,0), which holds Stone; the Stone stack must stay
        // unlocked.
        inventory.AddItem(locked.Clone(), 1, 1, 0);
        Assert.False(ItemLocks.IsLocked(Slot(1, 0)));
        var stone = Host.Item("Stone", 5);
        ItemLocks.Set(stone, true);
        inventory.AddItem(stone, new Vector2i(1, 0));
        Assert.True(ItemLocks.IsLocked(Slot(1, 0)));

        // The axe at (2,0) is locked, then upgraded in place to quality 2, and keeps its lock.
        Run("give AxeFlint 1", "give Wood 10", "give Flint 10", "inventory", "hover 2 0", "press Mouse2 LeftAlt", "craft AxeFlint 2 0");
        Assert.Equal(2, Slot(2, 0).m_quality);
        Assert.True(ItemLocks.IsLocked(Slot(2, 0)));
    }

    [Fact]
    public void CanAccess_RefusesOutOfRangePrivateWardedAndUnloadedChests()
    {
        // Chest 0, at exactly 60 m, is in reach because the radius test is inclusive; chest 1, at
        // 61 m, is not. Chest 2 is private to another creator, chest 3 sits 25 m from another
        // owner's ward, and chest 4 loses its ZDO, so its view is not valid.
        Run("chest 60 0", "chest 61 0", "chest 5 0", "chest 6 0", "chest 7 0");
        var chests = Host.Chests;
        chests[2].m_privacy = Container.PrivacySetting.Private;
        chests[2].m_creator = 99;
        var ward = new GameObject("Ward").AddComponent<PrivateArea>();
        ward.transform.position = new Vector3(6f, 0f, 30f);
        ward.m_owner = 99;
        chests[3].transform.position = new Vector3(6f, 0f, 5f);
        chests[4].m_nview.m_zdo = null;
        try
        {
            Assert.Equal(new[] { true, false, false, false, false }, chests.ConvertAll(c => Plugin.Search.CanAccess(c, Host.Player)));
            chests[2].m_creator = Host.Player.GetPlayerID();
            ward.m_owner = Host.Player.GetPlayerID();
            Plugin.Radius.Value = 61f;
            // Radius 61 admits chest 1. The order follows distance: 5, about 7.8, 60 and 61 m.
            // Chest 4 stays out as unloaded.
            Assert.Equal(new[] { chests[2], chests[3], chests[0], chests[1] }, Plugin.Search.Accessible(Host.Player));
        }
        finally { Object.Destroy(ward.gameObject); }
    }
}
