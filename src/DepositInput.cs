/*
 * Runs the deposit and lock shortcuts while the inventory is open, both from a per-frame key check
 * and by intercepting left and right clicks on the player's grid. Both paths use the same
 * eligibility test and go through Handle, which acts at most once per frame and either toggles the
 * item's lock or starts a deposit.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ItemPull;

internal sealed partial class DepositInput
{
    private readonly ItemPullPlugin plugin;
    private readonly List<RaycastResult> hits = new();
    /// <summary>
    /// Frame number of the last handled action, so the key poll and the click patch cannot both act
    /// on the same press.
    /// </summary>
    private int handledFrame = -1;
    internal DepositInput(ItemPullPlugin plugin) => this.plugin = plugin;

    internal void Tick(InventoryGui gui)
    {
        var lockRequested = ShortcutPressed(plugin.LockShortcut.Value, true);
        // The lock shortcut wins: when both shortcuts are down, lockRequested is true and Handle
        // toggles the lock instead of depositing.
        if (!lockRequested && !ShortcutPressed(plugin.DepositShortcut.Value, true) || !Eligible(gui)) return;
        var hovered = HoveredItem(gui, ZInput.pointerPosition);
        if (hovered != null) Handle(hovered, lockRequested);
    }

    internal bool Eligible(InventoryGui gui)
    {
        // Refuses while a drag, dialog, menu, console, focused chat, panel typing, death or
        // teleport is active, so the shortcut never takes input meant for something else.
        if (!gui || !InventoryGui.IsVisible() || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting() ||
            gui.m_dragItem != null || plugin.Panel.IsTyping || gui.m_splitDialog && gui.m_splitDialog.IsActive ||
            gui.m_variantDialog && gui.m_variantDialog.gameObject.activeSelf || Menu.IsVisible() || Console.IsVisible() || Chat.instance && Chat.instance.HasFocus()) return false;
        var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        if (selected)
        {
            var tmp = selected.GetComponent<TMP_InputField>();
            var ugui = selected.GetComponent<InputField>();
            // Without this check, a focused text field would get the shortcut keys as typed text
            // and the shortcut would fire as well.
            if (tmp && tmp.isFocused || ugui && ugui.isFocused) return false;
        }
        return true;
    }

    internal ItemDrop.ItemData? HoveredItem(InventoryGui gui, Vector2 pointer)
    {
        var grid = gui.m_playerGrid;
        if (!grid || !grid.gameObject.activeInHierarchy || grid.GetInventory() != Player.m_localPlayer.GetInventory() || !EventSystem.current) return null;
        hits.Clear();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = pointer }, hits);
        // Only the topmost UI hit counts, so a panel lying over the grid blocks the lookup.
        if (hits.Count == 0 || hits[0].gameObject.GetComponentInParent<InventoryGrid>() != grid) return null;
        return grid.GetItem(new Vector2i(Mathf.RoundToInt(pointer.x), Mathf.RoundToInt(pointer.y)));
    }

    private void Handle(ItemDrop.ItemData item, bool locking = false)
    {
        if (handledFrame == Time.frameCount) return; handledFrame = Time.frameCount;
        if (locking) ItemLocks.Toggle(item); else plugin.Pull.StartDeposit(item);
    }

    internal bool ConsumeMouse(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, KeyCode button)
    {
        // The clicked button must be the shortcut's main key; a click with the other button falls
        // through to normal handling.
        var lockRequested = plugin.LockShortcut.Value.MainKey == button && ShortcutPressed(plugin.LockShortcut.Value, false);
        if (!lockRequested && (plugin.DepositShortcut.Value.MainKey != button || !ShortcutPressed(plugin.DepositShortcut.Value, false)) ||
            grid != gui.m_playerGrid || !Eligible(gui)) return false;
        if (item != null) Handle(item, lockRequested);
        // Returns true even when the slot is empty, so the click is swallowed instead of passed
        // on.
        return true;
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class DepositLeftClickPatch
{
    /// <summary>
    /// Harmony skips the original method when a prefix returns false, so a consumed click never
    /// reaches normal item selection.
    /// </summary>
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item) => !ItemPullPlugin.Instance.Deposit.ConsumeMouse(__instance, grid, item, KeyCode.Mouse0);
}

[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class DepositRightClickPatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item) => !ItemPullPlugin.Instance.Deposit.ConsumeMouse(__instance, grid, item, KeyCode.Mouse1);
}
