/*
 * Moves items between the local player's inventory and networked chests, running one transfer at a
 * time as a Unity coroutine started on the plugin. For each chest it sends an open request to the
 * chest's current owner by RPC and waits up to five real seconds. Receive records the answer, and
 * the coroutine also waits for ownership to arrive. It then marks the chest in use, moves stacks
 * and releases the chest. Busy stops a second transfer from starting, and generation acts as a
 * cancellation ticket that each coroutine captures when it starts. The requests map is shared
 * between the waiting coroutines and Receive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemPull;

sealed class PullService
{
    readonly ItemPullPlugin plugin;
    /// <summary>
    /// Cancel increments this value; each coroutine keeps the value it started with as its ticket
    /// and treats any difference as cancellation.
    /// </summary>
    int generation;
    /// <summary>
    /// Set when a coroutine starts and cleared in its finally block, so every start method refuses
    /// while a transfer runs.
    /// </summary>
    internal bool Busy { get; private set; }

    /// <summary>
    /// Owner is the ZDO owner the RPC was sent to, so only that peer's reply is accepted; Receive
    /// fills in Received and Granted; Deadline is when the request stops blocking new ones.
    /// </summary>
    sealed class Request
    {
        internal long Owner;
        internal bool Received, Granted;
        internal float Deadline;
    }
    /// <summary>
    /// Entries are removed by Receive, or at the start of a transfer once their chest has been
    /// destroyed.
    /// </summary>
    readonly Dictionary<Container, Request> requests = [];

    internal PullService(ItemPullPlugin plugin)
    {
        this.plugin = plugin;
    }

    /// <summary>
    /// Nothing is stopped here; each coroutine compares its ticket with generation and leaves at
    /// its next check.
    /// </summary>
    internal void Cancel()
    {
        generation++;
    }

    internal bool Receive(Container chest, long sender, bool granted)
    {
        // A chest with no request, or a reply from a peer other than the recorded owner, is
        // ignored and reported as false.
        if (!requests.TryGetValue(chest, out var request) || request.Owner != sender)
        {
            return false;
        }
        request.Received = true;
        request.Granted = granted;
        // The coroutine still holds this Request object and reads the answer from it; dropping the
        // entry only makes Pending false.
        _ = requests.Remove(chest);
        return true;
    }

    internal void Start(SearchResult result, int quantity)
    {
        // A non-positive quantity, a missing local player or a running transfer makes the call do
        // nothing.
        if (Busy || quantity <= 0 || !Player.m_localPlayer)
        {
            return;
        }
        Busy = true;
        _ = plugin.StartCoroutine(Run(result, quantity, generation));
    }

    internal bool StartDeposit(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        // Equipped, quest, locked or empty items, and items no longer in the inventory, are
        // refused with false, so the caller knows nothing started.
        if (Busy || !player || item is null || item.m_stack <= 0 || item.m_equipped || item.m_shared.m_questItem || ItemLocks.IsLocked(item) || !player.GetInventory().ContainsItem(item))
        {
            return false;
        }
        var result = plugin.Groups.Destinations(item, false);
        // A null result means no destinations were found for this item, so nothing starts.
        if (result is null)
        {
            return false;
        }
        Busy = true;
        // The whole current stack is the target quantity.
        _ = plugin.StartCoroutine(RunTransfer(result, item.m_stack, generation, item));
        return true;
    }

    IEnumerator Run(SearchResult result, int quantity, int ticket)
    {
        // A pull is a transfer with no deposit item: items matching result.Key move from the
        // chests into the player.
        return RunTransfer(result, quantity, ticket, null);
    }

    internal void StartDepositAll()
    {
        var player = Player.m_localPlayer;
        if (Busy || !player || !InventoryGui.IsVisible())
        {
            return;
        }
        // The item list is a snapshot taken once, and the loop checks each item again because the
        // inventory can change between frames.
        var items = player.GetInventory().GetAllItems().Where(i => !i.m_equipped && !i.m_shared.m_questItem && !ItemLocks.IsLocked(i)).ToArray();
        Busy = true;
        _ = plugin.StartCoroutine(DepositAll(items, generation));
    }

    IEnumerator DepositAll(ItemDrop.ItemData[] items, int ticket)
    {
        var deposited = 0;
        try
        {
            foreach (var item in items)
            {
                var player = Player.m_localPlayer;
                // Cancellation or a closed inventory skips each remaining item instead of
                // breaking, and the finally block still reports the total.
                if (ticket != generation || !player || !InventoryGui.IsVisible() || !player.GetInventory().ContainsItem(item) || item.m_equipped || ItemLocks.IsLocked(item))
                {
                    continue;
                }
                var result = plugin.Groups.Destinations(item, true);
                if (result is null)
                {
                    continue;
                }
                var initialStack = item.m_stack;
                // Yielding the nested enumerator runs the transfer inside this coroutine. With
                // batch set to true, the transfer leaves Busy set and shows no message of its own.
                yield return RunTransfer(result, initialStack, ticket, item, true);
                // Counted from the shrinking stack: a stack of 50 with 30 left after the transfer
                // adds 20.
                deposited += initialStack - item.m_stack;
                // Keeps Busy set between items so no other transfer can start during the batch.
                Busy = true;
            }
        }
        finally
        {
            // Clears Busy and reports the total even when the loop ended early through
            // cancellation.
            Busy = false;
            plugin.Resources.Invalidate();
            var message = $"Deposit All: {deposited} item(s) deposited.{(ticket != generation ? " Deposit cancelled." : " Locked, equipped and unmatched items stay in your inventory.")}";
            plugin.Panel.Refresh();
            plugin.Panel.Status(message);
            if (Player.m_localPlayer && MessageHud.instance)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
            }
        }
    }

    internal bool WithAccess(IEnumerable<Container> chests, Func<bool> valid, Action<List<Container>> execute)
    {
        if (Busy)
        {
            return false;
        }
        Busy = true;
        // The chests are copied to an array so the caller's sequence is fixed when the call is
        // made.
        _ = plugin.StartCoroutine(Access(chests.ToArray(), generation, valid, execute));
        return true;
    }

    IEnumerator Access(Container[] chests, int ticket, Func<bool> valid, Action<List<Container>> execute)
    {
        var held = new List<Container>();
        var player = Player.m_localPlayer;
        try
        {
            foreach (var chest in chests)
            {
                // The player is captured at the start; a different local player ends the run.
                if (ticket != generation || !player || player != Player.m_localPlayer || !valid())
                {
                    yield break;
                }
                // Chests that are already in use or still waiting on a request are skipped, not
                // waited on.
                if (!plugin.Search.CanAccess(chest, player) || InUse(chest) || Pending(chest))
                {
                    continue;
                }
                var request = new Request { Owner = chest.m_nview.GetZDO().GetOwner() };
                requests[chest] = request;
                _ = chest.m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
                // Both waits below share this deadline, so the whole handshake for a chest is
                // capped at five seconds, not ten.
                var deadline = request.Deadline = Time.realtimeSinceStartup + 5;
                while (ticket == generation && !request.Received && chest && valid() && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                // After a grant, ownership of the chest's ZDO reaches this client later, so the
                // loop waits until IsOwner holds.
                while (ticket == generation && request.Granted && chest && !chest.IsOwner() && valid() && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                if (ticket != generation || !valid())
                {
                    yield break;
                }
                // Conditions are checked again after the waits, since the chest or its access can
                // change across frames.
                if (request.Received && request.Granted && chest && chest.IsOwner() && !InUse(chest) && plugin.Search.CanAccess(chest, player))
                {
                    chest.Load();
                    chest.SetInUse(true);
                    held.Add(chest);
                }
            }
            // Every held chest must still exist, be owned and be reachable, or execute is skipped
            // for all of them. An empty held list passes, so execute can receive no chests.
            if (ticket == generation && valid() && held.All(c => c && c.IsOwner() && plugin.Search.CanAccess(c, player)))
            {
                execute(held);
            }
        }
        finally
        {
            // The finally block releases the in-use flag even if execute throws, but only on
            // chests this client still owns.
            foreach (var chest in held)
            {
                if (chest && chest.IsOwner())
                {
                    chest.SetInUse(false);
                }
            }
            Busy = false;
            plugin.Resources.Invalidate();
        }
    }

    /// <summary>
    /// With deposit null, pulls up to quantity matching items from the chests in result.Chests
    /// order into the player; otherwise moves the deposit item into them. Moved adds up across
    /// chests, and skipped counts chests that could not be reached.
    /// </summary>
    IEnumerator RunTransfer(SearchResult result, int quantity, int ticket, ItemDrop.ItemData deposit, bool batch = false)
    {
        var player = Player.m_localPlayer;
        var moved = 0;
        var skipped = 0;
        try
        {
            // Unity's null check on the key drops requests whose chest was destroyed.
            requests.Where(entry => !entry.Key).Select(entry => entry.Key).ToList().ForEach(chest => requests.Remove(chest));
            foreach (var chest in result.Chests.ToArray())
            {
                if (ticket != generation || !player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || !InventoryGui.IsVisible() || moved >= quantity || (deposit is not null && (!player.GetInventory().ContainsItem(deposit) || deposit.m_equipped || ItemLocks.IsLocked(deposit))))
                {
                    break;
                }
                // For a deposit into the chest the player already has open and owns, the handshake
                // and the in-use marking are skipped.
                var alreadyOpen = deposit is not null && IsOwnOpenChest(chest);
                if (!plugin.Search.CanAccess(chest, player) || (InUse(chest) && !alreadyOpen) || Pending(chest))
                {
                    skipped++;
                    continue;
                }
                if (deposit is not null)
                {
                    chest.Load();
                    // A negative rank means this chest doesn't take the item; it is passed over
                    // before any RPC and isn't counted as unavailable.
                    if (plugin.Groups.Rank(chest, deposit, batch) < 0)
                    {
                        continue;
                    }
                }
                if (!alreadyOpen)
                {
                    var request = new Request { Owner = chest.m_nview.GetZDO().GetOwner() };
                    requests[chest] = request;
                    plugin.Panel.Status($"Requesting {Localization.instance.Localize(chest.m_name)}…");
                    _ = chest.m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
                    var deadline = request.Deadline = Time.realtimeSinceStartup + 5;
                    while (ticket == generation && !request.Received && chest && Time.realtimeSinceStartup < deadline)
                    {
                        yield return null;
                    }
                    while (ticket == generation && request.Granted && chest && !chest.IsOwner() && Time.realtimeSinceStartup < deadline)
                    {
                        yield return null;
                    }
                    // A timeout, a refusal, a destroyed chest or missing ownership counts as
                    // unavailable.
                    if (!request.Received || !request.Granted || !chest || !chest.IsOwner())
                    {
                        skipped++;
                        continue;
                    }
                }
                // Frames passed while waiting, so the player and cancellation are checked again
                // before anything moves.
                if (ticket != generation || !player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || !InventoryGui.IsVisible())
                {
                    break;
                }
                if (!plugin.Search.CanAccess(chest, player) || (InUse(chest) && !alreadyOpen))
                {
                    skipped++;
                    continue;
                }
                chest.Load();
                // The deposit item is checked again, including whether it still matches the key; a
                // failure ends the whole transfer.
                if (deposit is not null && (!player.GetInventory().ContainsItem(deposit) || deposit.m_equipped || ItemLocks.IsLocked(deposit) || !result.Key.Matches(deposit)))
                {
                    break;
                }
                if (deposit is not null && plugin.Groups.Rank(chest, deposit, batch) < 0)
                {
                    continue;
                }
                if (!alreadyOpen)
                {
                    // The in-use flag surrounds only the move. The inner finally releases it even
                    // if the move throws, as long as the chest is still owned.
                    chest.SetInUse(true);
                }
                try
                {
                    // Only the remaining amount, quantity minus moved, is asked for in each chest.
                    moved += deposit is null
                        ? MoveMatching(chest.GetInventory(), player.GetInventory(), result.Key, quantity - moved)
                        : MoveExact(player.GetInventory(), chest.GetInventory(), deposit, quantity - moved);
                }
                finally
                {
                    if (!alreadyOpen && chest && chest.IsOwner())
                    {
                        chest.SetInUse(false);
                    }
                }
            }
        }
        finally
        {
            // A single transfer clears Busy; inside Deposit All it stays set until that batch
            // ends.
            Busy = batch;
            plugin.Resources.Invalidate();
            plugin.Panel.Refresh();
            // Cancellation wins over the unavailable note, which wins over the shortfall note: 7
            // of 10 moved with one chest skipped gives "Pulled 7 / 10 X. 1 chest(s) unavailable."
            var message = $"{(deposit is null ? "Pulled" : "Deposited")} {moved} / {quantity} {result.Name}." + (ticket != generation ? " Transfer cancelled." : skipped > 0 ? $" {skipped} chest(s) unavailable." : moved < quantity ? " No more matching items or space." : "");
            plugin.Panel.Status(message);
            if (deposit is not null && !batch && player && player == Player.m_localPlayer && MessageHud.instance) { player.Message(MessageHud.MessageType.TopLeft, message); }
        }
    }

    // An earlier request to this chest is still waiting for its answer.
    bool Pending(Container chest)
    {
        // Entries left over after their deadline no longer block a new request, which then
        // replaces them.
        return requests.TryGetValue(chest, out var request) && request.Deadline > Time.realtimeSinceStartup;
    }

    static bool InUse(Container chest)
    {
        // The networked ZDO flag is checked as well as the local one, so a chest opened by another
        // client counts as in use.
        return chest.IsInUse() || chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;
    }

    static bool IsOwnOpenChest(Container chest)
    {
        // True only for the container shown in the inventory GUI, and only if this client owns it.
        return InventoryGui.instance && InventoryGui.instance.m_currentContainer == chest && chest.IsOwner();
    }

    internal static int MoveMatching(Inventory source, Inventory destination, ItemKey key, int quantity)
    {
        var moved = 0;
        foreach (var item in source.GetAllItems().Where(key.Matches).ToArray())
        {
            moved += MoveExact(source, destination, item, quantity - moved);
            if (moved >= quantity)
            {
                break;
            }
        }
        return moved;
    }

    internal static int MoveExact(Inventory source, Inventory destination, ItemDrop.ItemData item, int quantity)
    {
        var moved = 0;
        while (source.ContainsItem(item) && item.m_stack > 0 && moved < quantity)
        {
            var slot = FindSlot(destination, item);
            if (slot.x < 0)
            {
                break;
            }
            var existing = destination.GetItemAt(slot.x, slot.y);
            var room = item.m_shared.m_maxStackSize - (existing?.m_stack ?? 0);
            var batch = Math.Min(quantity - moved, Math.Min(item.m_stack, room));
            if (batch <= 0)
            {
                break;
            }
            var previous = item.m_stack;
            _ = destination.MoveItemToThis(source, item, batch, slot.x, slot.y);
            // Progress is measured from the stack, not from batch; a move that changed nothing
            // breaks the loop instead of spinning.
            var actual = previous - item.m_stack;
            moved += actual;
            if (actual <= 0)
            {
                break;
            }
        }
        return moved;
    }

    static Vector2i FindSlot(Inventory inventory, ItemDrop.ItemData item)
    {
        foreach (var stack in inventory.GetAllItems())
        {
            if (stack.IsSameType(item) && stack.m_stack < stack.m_shared.m_maxStackSize)
            {
                return stack.m_gridPos;
            }
        }
        for (var y = 0; y < inventory.GetHeight(); y++)
        {
            for (var x = 0; x < inventory.GetWidth(); x++)
            {
                if (inventory.GetItemAt(x, y) is null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }
}
