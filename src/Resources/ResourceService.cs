/*
 * Lets the local player craft and build with items stored in nearby containers. Harmony patches
 * raise the thread-static ReadDepth around the game's requirement checks, so CountItems and
 * HaveItem on the player's inventory also count stock from Sources, while Suppress switches that
 * off for checks that must see personal stock only. When personal stock falls short, BeginCraft or
 * BeginBuild asks plugin.Pull for access to chests holding the needed items, checks that the
 * crafting or placement state is unchanged, and runs the game's own action inside Execute. During
 * Execute, RemoveItem on the player's inventory is sent to Consume, which takes from the player
 * first and then from the held containers in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ItemPull;

internal sealed class ResourceService
    {
        private readonly ItemPullPlugin plugin;
        /// <summary>
        /// These four fields are the cache key: the container list is rebuilt when the player,
        /// position, radius or expiry time differs from them.
        /// </summary>
        private Player cachedPlayer;
        private Vector3 cachedPosition;
        private float cacheUntil;
        private float cachedRadius;
        private List<Container> cached = [];
        /// <summary>
        /// Containers granted for the running action. Non-null means Execute is running, and
        /// Sources then returns this list unfiltered.
        /// </summary>
        private List<Container> transaction;
        /// <summary>
        /// When above zero, the count patches add container stock to the local player's inventory
        /// counts. It is per thread because it is ThreadStatic.
        /// </summary>
        [ThreadStatic] internal static int ReadDepth;
        /// <summary>
        /// When above zero, the count, scope, first-ingredient and consume patches step aside, so
        /// the game sees and removes only personal stock.
        /// </summary>
        [ThreadStatic] internal static int Suppress;

        internal ResourceService(ItemPullPlugin plugin)
        {
            this.plugin = plugin;
        }

        internal bool Executing => transaction != null;
        internal bool CraftEnabled => plugin.CraftFromChests.Value && !ResourceCompatibility.ValheimPlusHandlesResources;
        internal bool BuildEnabled => plugin.BuildFromChests.Value && !ResourceCompatibility.ValheimPlusHandlesResources;
        /// <summary>
        /// Any later time is at least -1, so the next Sources call rebuilds the cache.
        /// </summary>
        internal void Invalidate() { cacheUntil = -1f; }

        /// <summary>
        /// Rebuilds the cached list after 0.4 s, on a player or radius change, or after a move of
        /// more than 0.5 units (squared distance .25). Each call still rechecks access and in-use
        /// state and returns a new list.
        /// </summary>
        internal List<Container> Sources()
        {
            var player = Player.m_localPlayer;
            if (!player) return [];
            if (transaction != null) return transaction;
            if (Time.unscaledTime >= cacheUntil || cachedPlayer != player || cachedRadius != plugin.Radius.Value ||
                (cachedPosition - player.transform.position).sqrMagnitude > .25f)
            {
                cached = plugin.Search.Accessible(player).Where(c => !InUse(c)).ToList();
                // Load is called on each container once per rebuild, not on cache hits.
                foreach (var source in cached) source.Load();
                cacheUntil = Time.unscaledTime + .4f;
                cachedPlayer = player;
                cachedPosition = player.transform.position;
                cachedRadius = plugin.Radius.Value;
            }
            return cached.Where(c => plugin.Search.CanAccess(c, player) && !InUse(c)).ToList();
        }

        /// <summary>
        /// Checks both the local in-use state and the shared ZDO flag, so a chest another player
        /// has open is skipped.
        /// </summary>
        private static bool InUse(Container chest) => chest.IsInUse() || chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;

        /// <summary>
        /// A null name matches any item and a negative quality matches any quality. With world set,
        /// an item must be at least the current world level.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData item, string name, int quality, bool world) =>
            (name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality) && (!world || item.m_worldLevel >= Game.m_worldLevel);

        internal static int OwnCount(Inventory inventory, string name, int quality = -1, bool world = true) =>
            inventory.GetAllItems().Where(i => Matches(i, name, quality, world)).Sum(i => i.m_stack);

        internal int RemoteCount(string name, int quality, bool world) => Sources().Sum(c => OwnCount(c.GetInventory(), name, quality, world));
        /// <summary>
        /// Always matches world level, and reads the local player without a null check.
        /// </summary>
        internal int Total(string name, int quality = -1)
        {
            var player = Player.m_localPlayer;
            return OwnCount(player.GetInventory(), name, quality) + RemoteCount(name, quality, true);
        }

        /// <summary>
        /// For each active requirement in order, it tries tiers from 0 up to the item's max quality
        /// and takes the first tier whose combined player and container total covers the need.
        /// Example: amount 3 with multiplier 2 needs 6; tier 0 totalling 4 is skipped, and tier 1
        /// totalling 7 is chosen. The player's own item is preferred over a container's. If no
        /// requirement fits, it returns null and zero amounts.
        /// </summary>
        internal ItemDrop.ItemData FirstIngredient(Player player, Recipe recipe, int quality, int multiplier, out int amount, out int extra)
        {
            foreach (var requirement in Active(player, recipe.m_resources))
            {
                var needed = requirement.GetAmount(quality) * multiplier;
                if (needed <= 0) continue;
                var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                for (var tier = 0; tier <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; tier++)
                {
                    if (Total(name, tier) < needed) continue;
                    var selected = player.GetInventory().GetAllItems().FirstOrDefault(i => Matches(i, name, tier, true))
                        ?? Sources().SelectMany(c => c.GetInventory().GetAllItems()).FirstOrDefault(i => Matches(i, name, tier, true));
                    if (selected == null) continue;
                    amount = needed;
                    extra = requirement.m_extraAmountOnlyOneIngredient;
                    return selected;
                }
            }
            extra = amount = 0;
            return null;
        }

        /// <summary>
        /// At a crafting station, it keeps only requirements whose upgrader flag equals the
        /// station's. Without a station, it keeps only non-upgrader requirements. Entries with no
        /// resource item are always dropped.
        /// </summary>
        private static IEnumerable<Piece.Requirement> Active(Player player, Piece.Requirement[] requirements)
        {
            var station = player.GetCurrentCraftingStation();
            return requirements.Where(r => r.m_resItem &&
                (station ? station.m_upgrader == r.m_upgraderResource : !r.m_upgraderResource));
        }

        private bool PersonalRecipe(Player player, Recipe recipe, int quality, int multiplier)
        {
            // Suppress keeps the count and scope patches out, so this answers from the player's
            // own inventory only.
            Suppress++;
            try { return player.HaveRequirements(recipe, false, quality, multiplier); }
            finally { Suppress--; }
        }

        /// <summary>
        /// The return value is the DoCrafting prefix result: true lets the original run. It returns
        /// true while Executing, so the DoCrafting call nested inside Execute runs normally.
        /// </summary>
        internal bool BeginCraft(InventoryGui gui, Player player)
        {
            var recipe = gui.m_craftRecipe;
            if (Executing || !CraftEnabled || player != Player.m_localPlayer || !recipe || player.NoCostCheat() ||
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
            // An upgrade crafts the next quality level, for example quality 2 becomes 3.
            var quality = gui.m_craftUpgradeItem == null ? 1 : gui.m_craftUpgradeItem.m_quality + 1;
            var multiplier = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
            if (PersonalRecipe(player, recipe, quality, multiplier))
            {
                // Even with enough personal stock, the craft runs inside Execute with an empty
                // held list. RemoveItem then goes through Consume, which finds no containers and
                // takes everything from the player.
                Execute([], () => gui.DoCrafting(player));
                return false;
            }
            // A click while a pull is in progress is dropped.
            if (plugin.Pull.Busy) return false;
            // Snapshot of the UI state that the WithAccess predicate compares later, so a craft
            // cannot run for a recipe, upgrade item, station, variant or amount the player has
            // since changed.
            var upgrade = gui.m_craftUpgradeItem;
            var station = player.GetCurrentCraftingStation();
            var variant = gui.m_craftVariant;
            var selection = gui.m_selectedRecipe;
            // Forces a fresh scan, so the chest list is not up to 0.4 s stale.
            Invalidate();
            var names = new HashSet<string>(Active(player, recipe.m_resources).Where(r => r.GetAmount(quality) > 0)
                .Select(r => r.m_resItem.m_itemData.m_shared.m_name));
            // Only containers that hold at least one needed ingredient name are requested.
            var sources = Sources().Where(c => c.GetInventory().GetAllItems().Any(i => names.Contains(i.m_shared.m_name))).ToArray();
            plugin.Pull.WithAccess(sources, () => CraftEnabled && player && player == Player.m_localPlayer &&
                    !player.IsDead() && !player.IsTeleporting() && gui && InventoryGui.instance == gui && InventoryGui.IsVisible() &&
                    gui.m_craftRecipe == recipe && gui.m_selectedRecipe.Recipe == selection.Recipe &&
                    gui.m_selectedRecipe.ItemData == selection.ItemData && gui.m_craftUpgradeItem == upgrade &&
                    (upgrade == null || player.GetInventory().ContainsItem(upgrade)) && player.GetCurrentCraftingStation() == station &&
                    gui.m_craftVariant == variant && (gui.m_multiCrafting ? gui.m_multiCraftAmount : 1) == multiplier,
                held => Execute(held, () =>
                {
                    // ReadDepth is raised inside Execute, so this check counts the held
                    // containers. It fails if their stock changed before access was granted.
                    if (!player.HaveRequirements(recipe, false, quality, multiplier)) Missing(player);
                    else gui.DoCrafting(player);
                }));
            return false;
        }

        /// <summary>
        /// Returns true to let TryPlacePiece run unchanged, including when the player alone holds
        /// every requirement, in which case nothing is redirected.
        /// </summary>
        internal bool BeginBuild(Player player, Piece piece)
        {
            if (Executing || !BuildEnabled || player != Player.m_localPlayer || player.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
            var requirements = piece.m_resources.Where(r => r.m_resItem && r.m_amount > 0).ToArray();
            if (requirements.All(r => OwnCount(player.GetInventory(), r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount)) return true;
            if (plugin.Pull.Busy) return false;
            // Refreshes the ghost so the pose captured below is current.
            player.UpdatePlacementGhost(false);
            var ghost = player.m_placementGhost;
            if (!ghost) return false;
            var position = ghost.transform.position;
            var rotation = ghost.transform.rotation;
            var tool = player.GetRightItem();
            Invalidate();
            var names = new HashSet<string>(requirements.Select(r => r.m_resItem.m_itemData.m_shared.m_name));
            var sources = Sources().Where(c => c.GetInventory().GetAllItems().Any(i => names.Contains(i.m_shared.m_name))).ToArray();
            plugin.Pull.WithAccess(sources, () => BuildEnabled && player && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() && player.InPlaceMode() &&
                    !InventoryGui.IsVisible() && player.GetSelectedPiece() == piece && player.GetRightItem() == tool &&
                    player.m_placementGhost == ghost && player.TakeInput(),
                held => Execute(held, () =>
                {
                    player.UpdatePlacementGhost(false);
                    // Cancels if the ghost moved more than 0.1 units (squared distance .01) or
                    // turned more than 1 degree while access was being gained.
                    if ((ghost.transform.position - position).sqrMagnitude > .01f || Quaternion.Angle(ghost.transform.rotation, rotation) > 1f)
                    {
                        if (MessageHud.instance) player.Message(MessageHud.MessageType.TopLeft, "Build cancelled: placement target moved. Click again.");
                        return;
                    }
                    if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) { Missing(player); return; }
                    // Executing is now true, so if this placement update reaches TryPlacePiece,
                    // BeginBuild returns true and the original placement runs with its removals
                    // going through Consume.
                    player.m_placePressedTime = Time.time;
                    player.UpdatePlacement(true, 0f);
                }));
            return false;
        }

        internal void Execute(List<Container> held, Action action)
        {
            // Only one transaction may be open at a time.
            if (transaction != null) throw new InvalidOperationException("Nested storage resource transaction.");
            transaction = held;
            // The saved depth is restored in finally rather than decremented, so ReadDepth comes
            // back even if the action throws. The cache is invalidated because container contents
            // may have changed.
            var depth = ReadDepth;
            ReadDepth++;
            try { action(); }
            finally { ReadDepth = depth; transaction = null; Invalidate(); }
        }

        /// <summary>
        /// Takes stock from the player first, then from each source in order. Example: 10 needed
        /// with 4 carried, chest A holding 3 and chest B holding 5 removes 4, then 3, then 3.
        /// </summary>
        internal void Consume(Inventory inventory, string name, int amount, int quality, bool world)
        {
            // Checked before any removal, so a shortfall found here removes nothing.
            if (amount > OwnCount(inventory, name, quality, world) + RemoteCount(name, quality, world))
                throw new InvalidOperationException("Resource transaction lost its validated stock.");
            var ownAmount = Math.Min(amount, OwnCount(inventory, name, quality, world));
            // With Suppress raised, the RemoveItem calls below reach the original method instead
            // of looping back into this one.
            Suppress++;
            try
            {
                inventory.RemoveItem(name, ownAmount, quality, world);
                amount -= ownAmount;
                foreach (var source in Sources())
                {
                    if (amount <= 0) break;
                    var removed = Math.Min(amount, OwnCount(source.GetInventory(), name, quality, world));
                    if (removed > 0)
                    {
                        source.GetInventory().RemoveItem(name, removed, quality, world);
                        amount -= removed;
                    }
                }
                if (amount > 0) throw new InvalidOperationException("Resource transaction lost its validated stock.");
            }
            finally { Suppress--; }
        }

        private static void Missing(Player player)
        {
            // Only shown when the HUD exists. The text is a localization token.
            if (MessageHud.instance) player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
        }
    }

/// <summary>
/// Raises ReadDepth for the duration of the four patched requirement methods, so inventory counts
/// inside them include container stock.
/// </summary>
[HarmonyPatch]
internal static class ResourceCountScopePatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), [typeof(Recipe), typeof(bool), typeof(int), typeof(int)]);
        yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), [typeof(Piece), typeof(Player.RequirementMode)]);
        yield return AccessTools.Method(typeof(Player), nameof(Player.GetFirstRequiredItem));
        yield return AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
    }

    /// <summary>
    /// __state keeps the entry depth for Finalizer, even when Suppress makes the prefix return
    /// early.
    /// </summary>
    private static void Prefix(object __instance, System.Reflection.MethodBase __originalMethod, object[] __args, out int __state)
    {
        __state = ResourceService.ReadDepth;
        var plugin = ItemPullPlugin.Instance;
        if (ResourceService.Suppress > 0) return;
        if (__originalMethod.Name == nameof(Player.HaveRequirements))
        {
            if (__instance as Player != Player.m_localPlayer) return;
            // Recipe checks are widened only when their bool argument is false and crafting from
            // chests is enabled.
            if (__args[0] is Recipe && !(bool)__args[1] && plugin.Resources.CraftEnabled) ResourceService.ReadDepth++;
            // Piece checks are widened for every mode except IsKnown.
            if (__args[0] is Piece && (Player.RequirementMode)__args[1] != Player.RequirementMode.IsKnown &&
                plugin.Resources.BuildEnabled) ResourceService.ReadDepth++;
        }
        else if (__originalMethod.Name == nameof(Player.GetFirstRequiredItem))
        {
            if (__instance as Player == Player.m_localPlayer && plugin.Resources.CraftEnabled) ResourceService.ReadDepth++;
        }
        else if ((Player)__args[2] == Player.m_localPlayer && ((bool)__args[3] ? plugin.Resources.CraftEnabled : plugin.Resources.BuildEnabled))
            ResourceService.ReadDepth++;
    }

    /// <summary>
    /// Restores the depth whether the method returned or threw, and passes any exception on
    /// unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, int __state)
    {
        ResourceService.ReadDepth = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
internal static class ResourceCountPatch
{
    /// <summary>
    /// Adds remote stock only for the local player's own inventory and only inside a raised,
    /// unsuppressed scope.
    /// </summary>
    private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        if (ResourceService.ReadDepth > 0 && ResourceService.Suppress == 0 && Player.m_localPlayer &&
            __instance == Player.m_localPlayer.GetInventory())
            __result += ItemPullPlugin.Instance.Resources.RemoteCount(name, quality, matchWorldLevel);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), [typeof(string), typeof(bool)])]
internal static class ResourceHaveItemPatch
{
    /// <summary>
    /// Only turns false into true, and ignores quality.
    /// </summary>
    private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
    {
        if (!__result && ResourceService.ReadDepth > 0 && ResourceService.Suppress == 0 && Player.m_localPlayer &&
            __instance == Player.m_localPlayer.GetInventory())
            __result = ItemPullPlugin.Instance.Resources.RemoteCount(name, -1, matchWorldLevel) > 0;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
internal static class ResourceFirstIngredientPatch
{
    private static void Postfix(Player __instance, Recipe recipe, int qualityLevel, int craftMultiplier,
        ref int amount, ref int extraAmount, ref ItemDrop.ItemData __result)
    {
        // Replaces the game's result entirely, so container items can be picked as the first
        // ingredient.
        if (__instance == Player.m_localPlayer && ItemPullPlugin.Instance.Resources.CraftEnabled && ResourceService.Suppress == 0)
            __result = ItemPullPlugin.Instance.Resources.FirstIngredient(__instance, recipe, qualityLevel, craftMultiplier, out amount, out extraAmount);
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class ResourceCraftPatch
{
    private static bool Prefix(InventoryGui __instance, Player player, out ItemDrop.ItemData __state)
    {
        // The craft timer is reset on every call, whether or not the original runs.
        __instance.m_craftTimer = -1f;
        // Remembers a locked upgrade item so that Postfix can lock the item crafted at the same
        // grid position.
        __state = __instance.m_craftUpgradeItem != null && ItemLocks.IsLocked(__instance.m_craftUpgradeItem)
            ? __instance.m_craftUpgradeItem : null;
        return ItemPullPlugin.Instance.Resources.BeginCraft(__instance, player);
    }

    private static void Postfix(Player player, ItemDrop.ItemData __state)
    {
        if (__state == null) return;
        var result = player.GetInventory().GetItemAt(__state.m_gridPos.x, __state.m_gridPos.y);
        // Relocks only when the slot holds an item of the same name that is not yet locked, then
        // marks the inventory changed.
        if (result != null && result.m_shared.m_name == __state.m_shared.m_name && !ItemLocks.IsLocked(result))
        {
            ItemLocks.Set(result, true);
            player.GetInventory().Changed(false, false);
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
internal static class ResourceCraftStartPatch
{
    /// <summary>
    /// Craft presses are ignored while a pull is in progress.
    /// </summary>
    private static bool Prefix() => !ItemPullPlugin.Instance.Pull.Busy;
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
internal static class ResourceCraftButtonPatch
{
    private static void Postfix(InventoryGui __instance)
    {
        // Keeps the craft button disabled while a pull is in progress, even if the game's panel
        // update re-enabled it.
        if (__instance.m_craftButton && ItemPullPlugin.Instance.Pull.Busy) __instance.m_craftButton.interactable = false;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
internal static class ResourceCraftCancelPatch
{
    /// <summary>
    /// Cancelling a craft also cancels any pending pull.
    /// </summary>
    private static void Prefix() => ItemPullPlugin.Instance.Pull.Cancel();
}

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class ResourceBuildPatch
{
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // When BeginBuild takes over, the original is skipped and the call reports no placement.
        if (ItemPullPlugin.Instance.Resources.BeginBuild(__instance, piece)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(string), typeof(int), typeof(int), typeof(bool)])]
internal static class ResourceConsumePatch
{
    private static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
    {
        var plugin = ItemPullPlugin.Instance;
        // Only removals from the local player's inventory during Execute are redirected. Consume's
        // own suppressed removals pass through to the original.
        if (!plugin.Resources.Executing || ResourceService.Suppress > 0 || !Player.m_localPlayer ||
            __instance != Player.m_localPlayer.GetInventory()) return true;
        plugin.Resources.Consume(__instance, name, amount, itemQuality, worldLevelBased);
        return false;
    }
}
