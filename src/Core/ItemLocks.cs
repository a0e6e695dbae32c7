/*
 * Keeps a per-item deposit lock as a key in the item's custom data, and marks locked stacks in the
 * local player's inventory grid with a gold "[L]" label and an extra tooltip line. Because the
 * game merges stacks when items are added, the merge patches carry a lock onto whichever stack
 * receives a locked item. LockMergePatch records whether the item being added is locked for the
 * length of an AddItem call. The FindFreeStackItem postfix locks the stack it returns. The
 * slot-targeted AddItem prefix locks a matching stack that is already in that slot. These patches
 * only add locks and never clear them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ItemPull;

// Inventory-level deposit lock; saved in item.m_customData.
internal static class ItemLocks {
  internal const string DataKey = "Alnolia.ItemPull.DepositLocked";

  /// <summary>
  /// Only the key's presence counts. Its stored value is never read.
  /// </summary>
  internal static bool IsLocked(ItemDrop.ItemData item) =>
      item.m_customData.ContainsKey(DataKey);

  internal static void Set(ItemDrop.ItemData item, bool locked) {
    if (locked) item.m_customData[DataKey] = "1"; else item.m_customData.Remove(DataKey);
  }

  internal static void Toggle(ItemDrop.ItemData item) {
    var player = Player.m_localPlayer;
    // Only stacks in the local player's own inventory can be toggled. Any other item is left
    // unchanged.
    if (!player || !player.GetInventory().ContainsItem(item)) return;
    bool locked = !IsLocked(item);
    Set(item, locked);
    player.GetInventory().Changed(false, false);
    if (MessageHud.instance)
      player.Message(MessageHud.MessageType.TopLeft,
          Localization.instance.Localize(item.m_shared.m_name)
              + ": deposit " + (locked ? "locked" : "unlocked") + ".");
  }

  internal static void Render(InventoryGrid grid, Player player) {
    // Draws markers only on the grid that shows the local player's own inventory.
    if (!grid || !player || player != Player.m_localPlayer ||
        grid.GetInventory() != player.GetInventory()) return;
    foreach (var element in grid.m_elements) {
      var item = grid.GetInventory().GetItemAt(element.Position.x, element.Position.y);
      bool locked = item != null && IsLocked(item);
      // Each slot element gets at most one marker. It is created the first time that slot holds a
      // locked item, and after that it is only shown or hidden.
      var existing = element.transform.Find("ItemPull lock");
      if (!existing && locked) {
        var marker = new GameObject("ItemPull lock",
            typeof(RectTransform)) { layer = element.gameObject.layer };
        var rect = marker.GetComponent<RectTransform>();
        rect.SetParent(element.transform, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
        rect.anchoredPosition = new Vector2(3f, 2f);
        rect.sizeDelta = new Vector2(28f, 22f);
        var text = marker.AddComponent<TextMeshProUGUI>();
        text.font = element.m_amount.font;
        text.fontSharedMaterial = element.m_amount.fontSharedMaterial;
        text.text = "[L]";
        text.fontSize = 16f;
        text.color = new Color(1f, 0.77f, 0.43f);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.raycastTarget = false;
        existing = rect;
      }
      if (existing) {
        existing.gameObject.SetActive(locked);
        // Moves the marker to the end of the slot's children so it draws above the slot's other
        // graphics.
        existing.SetAsLastSibling();
      }
      // The text check stops the line from being appended again on every grid update.
      if (locked && element.m_tooltip &&
          !element.m_tooltip.m_text.Contains("Deposit locked"))
        element.m_tooltip.m_text += "\n<color=#ffca70>Deposit locked</color>";
    }
  }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
internal static class LockMarkerPatch {
  private static void Postfix(InventoryGrid __instance, Player player) =>
      ItemLocks.Render(__instance, player);
}

// Valheim auto-merges even locked stacks; propagate the lock onto merged stacks.
[HarmonyPatch]
internal static class LockMergePatch {
  /// <summary>
  /// Tells the FindFreeStackItem postfix whether the stack being added by the current AddItem call
  /// is locked.
  /// </summary>
  [ThreadStatic] internal static bool IncomingLocked;

  private static IEnumerable<MethodBase> TargetMethods() {
    yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
        new[] { typeof(ItemDrop.ItemData) });
    yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
        new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
    yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
  }

  /// <summary>
  /// Saves the outer value in __state so that nested AddItem calls each see their own item's lock.
  /// The finalizer puts that value back even when AddItem throws.
  /// </summary>
  private static void Prefix(ItemDrop.ItemData item, out bool __state) {
    __state = IncomingLocked;
    IncomingLocked = ItemLocks.IsLocked(item);
  }

  private static Exception Finalizer(Exception __exception, bool __state) {
    IncomingLocked = __state;
    return __exception;
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
internal static class LockAutoMergePatch {
  private static void Postfix(ItemDrop.ItemData __result) {
    // For example, when a locked stack is added while an unlocked, partly filled stack of the same
    // item exists, the stack returned here becomes locked as well.
    if (__result != null && LockMergePatch.IncomingLocked)
      ItemLocks.Set(__result, true);
  }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
internal static class LockSlotMergePatch {
  private static void Prefix(Inventory __instance, ItemDrop.ItemData item, int amount,
      int x, int y, bool skipValidPositionCheck) {
    // Skips amounts and positions that can't be used. The height check is waived when the caller
    // skips position validation.
    if (amount <= 0 || item.m_stack <= 0 || x < 0 || y < 0 ||
        x >= __instance.GetWidth() || (y >= __instance.GetHeight() && !skipValidPositionCheck))
      return;
    var target = __instance.GetItemAt(x, y);
    // Locks the stack already in the slot only when it has room, is the same item type, and the
    // incoming item is locked.
    if (target != null && target.m_stack < target.m_shared.m_maxStackSize &&
        target.IsSameType(item) && ItemLocks.IsLocked(item))
      ItemLocks.Set(target, true);
  }
}
