using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemPull;

// The chests the game has loaded, and which of them the player may use.
internal sealed class ChestSearch
{
    private readonly ItemPullPlugin plugin;
    private readonly HashSet<Container> chests = new();

    internal ChestSearch(ItemPullPlugin plugin)
    {
        this.plugin = plugin;
    }

    internal void Register(Container chest)
    {
        chests.Add(chest);
    }

    // Nearest first.
    internal List<Container> Accessible(Player player)
    {
        chests.RemoveWhere(chest => !chest);
        return chests.Where(chest => CanAccess(chest, player))
            .OrderBy(chest => Vector3.Distance(chest.transform.position, player.transform.position)).ToList();
    }

    // Loaded, in range, and opened by the game's own checks: privacy and wards.
    internal bool CanAccess(Container chest, Player player)
    {
        return chest && player && chest.m_nview && chest.m_nview.IsValid() &&
            Vector3.Distance(chest.transform.position, player.transform.position) <= plugin.Radius.Value &&
            chest.CheckAccess(player.GetPlayerID()) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false));
    }
}

// One item found in nearby chests; Chests are visited in order.
internal sealed class SearchResult
{
    internal ItemKey Key;
    internal string Name;
    internal int Count;
    internal readonly List<Container> Chests = new();
}

// The same item: same shared name and same quality.
internal sealed class ItemKey
{
    private readonly string name;
    private readonly int quality;

    internal ItemKey(ItemDrop.ItemData item)
    {
        name = item.m_shared.m_name;
        quality = item.m_quality;
    }

    internal bool Matches(ItemDrop.ItemData other)
    {
        return other.m_shared.m_name == name && other.m_quality == quality;
    }
}
