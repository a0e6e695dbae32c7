// Stand-in for Valheim's own assembly (global namespace, public as the publicized assembly that mods build against):
// items and inventories that stack as the game's do, chests with a network view, the local player with crafting
// and building, the inventory screen, messages and input. Not the game: one local peer, no world, no server.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Ammo, AmmoNonEquipable, Helmet, Chest, Legs, Hands, Shoulder, Trophy, Torch, Tool, Utility, Trinket, Fish }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public ItemType m_itemType = ItemType.Material;
            public bool m_questItem;
        }

        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
    }
}

public class Inventory
{
    private readonly int m_width, m_height;
    public readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    /// <summary>
    /// Does nothing here; in the game it recalculates the inventory's weight and notifies listeners
    /// of the change.
    /// </summary>
    public void Changed(bool updateWeight = true, bool updateInventory = true) { }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    // Merges into the stacks FindFreeStackItem finds, then takes the first free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack;
        while (item.m_stack > 0 && (stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
        {
            var moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        var added = item.m_stack == 0;
        for (var n = 0; !added && n < m_width * m_height; n++)
            if (GetItemAt(n % m_width, n / m_width) == null)
            {
                item.m_gridPos = new Vector2i(n % m_width, n / m_width);
                m_inventory.Add(item);
                added = true;
            }
        return added;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    // Puts amount of item into that slot, merging into its stack when there is room for all of it; item itself is left as it is.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height && !skipValidPositionCheck) return false;
        var target = GetItemAt(x, y);
        if (target != null)
        {
            if (!target.IsSameType(item) || target.m_stack + amount > target.m_shared.m_maxStackSize) return false;
            target.m_stack += amount;
        }
        else
        {
            var copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) =>
        AddItem(item, amount, x, y) && fromInventory.RemoveItem(item, Math.Min(amount, item.m_stack));

    public bool RemoveItem(ItemDrop.ItemData item) => RemoveItem(item, item.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToArray())
        {
            var taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool world) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!world || item.m_worldLevel >= Game.m_worldLevel);
}

public class ZDO
{
    private long owner;
    private readonly Dictionary<int, int> ints = new();
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => ints[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetHashCode();
}

public static class ZDOMan
{
    /// <summary>
    /// Always 1 here, so every ID, owner and sender is this one peer; in the game each session has
    /// its own ID.
    /// </summary>
    public static long GetSessionID() => 1L;
}

// Routes an RPC, as the network would, to the RPC_ method of this object's components on the next frame.
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == ZDOMan.GetSessionID();

    public bool InvokeRPC(string method, params object[] parameters)
    {
        StartCoroutine(Deliver(method, new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray()));
        return true;
    }

    private IEnumerator Deliver(string method, object[] parameters)
    {
        yield return null;
        foreach (var component in gameObject.components.ToArray())
            component.GetType().GetMethod(method)?.Invoke(component, parameters);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "$piece_chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public long m_creator;
    public ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Empty here; in the game it reads the chest's items from its network data.
    /// </summary>
    public void Load() { }
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview.IsOwner();
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_creator == playerID;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool Interact(Player character, bool hold, bool alt)
    {
        if (!CheckAccess(character.GetPlayerID()) || m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        m_nview.InvokeRPC("RPC_RequestOpen", character.GetPlayerID());
        return true;
    }

    // Granted unless in use or private to another player; answered by the current owner, who hands the chest over.
    public void RPC_RequestOpen(long uid, long playerID)
    {
        var owner = m_nview.GetZDO().GetOwner();
        var granted = !IsInUse() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 0 && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        RPC_OpenResponse(owner, granted);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public long m_owner;
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Ignores flash and wardCheck, and only the owner passes; in the game wards can be switched
    /// off and also let permitted players through.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        m_allAreas.All(a => a.m_owner == Player.m_localPlayer.GetPlayerID() || Vector3.Distance(a.transform.position, point) > a.m_radius + radius);
}

public enum GlobalKeys { NoCraftCost, NoBuildCost }

public class ZoneSystem
{
    public static ZoneSystem instance = new();
    public readonly HashSet<GlobalKeys> m_globalKeys = new();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public static class Game
{
    public static int m_worldLevel;
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public long m_playerID = 1L;
    public bool m_noPlacementCost;
    public float m_placePressedTime = -1000f;
    public GameObject m_placementGhost;
    public Piece m_buildPiece;
    public CraftingStation m_currentStation;
    public ItemDrop.ItemData m_rightItem;
    private readonly Inventory m_inventory = new("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// IsDead, IsTeleporting and NoCostCheat are always false here; in the game they follow the
    /// player's state and the cheat setting.
    /// </summary>
    public bool IsDead() => false;
    public bool IsTeleporting() => false;
    public bool NoCostCheat() => false;
    /// <summary>
    /// Here only the inventory screen blocks input; in the game chat, the console, menus and more
    /// do too.
    /// </summary>
    public bool TakeInput() => !InventoryGui.IsVisible();
    public bool InPlaceMode() => m_buildPiece;
    public Piece GetSelectedPiece() => m_buildPiece;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        recipe.m_requireOnlyOneIngredient ? GetFirstRequiredItem(m_inventory, recipe, qualityLevel, out _, out _, amount) != null
            : recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        mode == RequirementMode.IsKnown || piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (var requirement in recipe.m_resources)
        {
            var shared = requirement.m_resItem.m_itemData.m_shared;
            amount = requirement.GetAmount(qualityLevel) * craftMultiplier;
            extraAmount = requirement.m_extraAmountOnlyOneIngredient;
            for (var quality = 0; quality <= shared.m_maxQuality; quality++)
                if (inventory.CountItems(shared.m_name, quality) >= amount)
                    return inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == shared.m_name && i.m_quality == quality);
        }
        amount = extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var requirement in requirements)
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    // The ghost stands two metres in front of the player.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = transform.position + new Vector3(0f, 0f, 2f);
        m_placementGhost.transform.rotation = transform.rotation;
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !InPlaceMode() || Time.time - m_placePressedTime > 0.2f) return;
        m_placePressedTime = -1000f;
        UpdatePlacementGhost(false);
        TryPlacePiece(m_buildPiece);
    }

    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        ConsumeResources(piece.m_resources, 0);
        var placed = new GameObject(piece.name).AddComponent<Piece>();
        placed.transform.position = m_placementGhost.transform.position;
        return true;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Writes to the console and ignores type; the game shows the message on its HUD at the place
    /// the type names.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"Message: {Localization.instance.Localize(text)}");
}

// Replaces each $token that has a translation.
public class Localization
{
    public static Localization instance = new();
    public readonly Dictionary<string, string> m_translations = new();
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}

public static class ZInput
{
    public static Vector2 pointerPosition;
    private static readonly HashSet<KeyCode> down = new(), held = new();
    private static readonly HashSet<string> reset = new();
    private static readonly Dictionary<string, KeyCode> buttons = new() { ["Inventory"] = KeyCode.Tab, ["Use"] = KeyCode.E };

    // The host's input for this frame: keys that went down, and keys held.
    public static void SetKeys(IEnumerable<KeyCode> pressed, IEnumerable<KeyCode> holding)
    {
        down.Clear(); held.Clear(); reset.Clear();
        down.UnionWith(pressed);
        held.UnionWith(holding);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => down.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);
    /// <summary>
    /// Only the buttons in the table exist; any other name throws KeyNotFoundException here, while
    /// the game binds many more.
    /// </summary>
    public static bool GetButtonDown(string name) => !reset.Contains(name) && down.Contains(buttons[name]);
    public static void ResetButtonStatus(string name) => reset.Add(name);
}

/// <summary>
/// Menu, Console and Chat always report hidden or unfocused here; in the game they follow the real
/// menu, console and chat.
/// </summary>
public class Menu { public static bool IsVisible() => false; }
public class Console { public static bool IsVisible() => false; }
public class Chat : MonoBehaviour { public static Chat instance; public bool HasFocus() => false; }
public class SplitDialog : MonoBehaviour { public bool IsActive => gameObject.activeSelf; }
public class VariantDialog : MonoBehaviour { }
public class UITooltip : MonoBehaviour { public string m_text = ""; }

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public readonly List<Element> m_elements = new();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;

    public class Element : MonoBehaviour
    {
        public Vector2i Position;
        public TMP_Text m_amount;
        public UITooltip m_tooltip;
    }

    public Inventory GetInventory() => m_inventory;

    // Elements of 64 pixels, 70 apart, from the grid's top left corner.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        for (var n = m_elements.Count; n < inventory.GetWidth() * inventory.GetHeight(); n++)
        {
            var go = new GameObject($"Element {n}", typeof(RectTransform), typeof(Image), typeof(UITooltip), typeof(Element));
            var rect = (RectTransform)go.transform;
            rect.SetParent(transform);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(n % inventory.GetWidth() * 70f, -(n / inventory.GetWidth()) * 70f);
            rect.sizeDelta = new Vector2(64f, 64f);
            go.GetComponent<Image>().sprite = new Sprite { name = "item_background" };
            var element = go.GetComponent<Element>();
            element.Position = new Vector2i(n % inventory.GetWidth(), n / inventory.GetWidth());
            element.m_tooltip = go.GetComponent<UITooltip>();
            element.m_amount = new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            element.m_amount.transform.SetParent(rect);
            m_elements.Add(element);
        }
        foreach (var element in m_elements)
        {
            var item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_amount.text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + " " + item.m_stack;
            element.m_tooltip.m_text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + (item.m_equipped ? " (equipped)" : "");
        }
    }

    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        var element = m_elements.FirstOrDefault(e => ((RectTransform)e.transform).ScreenRect().Contains(new Vector2(cursorPosition.x, cursorPosition.y)));
        return element ? m_inventory.GetItemAt(element.Position.x, element.Position.y) : null;
    }

    public void OnLeftClick(Element element) => m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position, Modifier.Select);
    public void OnRightClick(Element element) => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position);
}

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
    }

    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    public TMP_Text m_playerName, m_recipeName, m_recipeDecription;
    public Button m_craftButton;
    public TMP_Text[] m_recipeRequirementList;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1, m_craftVariant;
    public float m_craftTimer = -1f, m_craftDuration = 0.5f;
    private bool visible;

    public static bool IsVisible() => instance && instance.visible;

    // The screen: a root, the player grid at the top left, the crafting panel below it, a few themed sprites.
    private void Awake()
    {
        instance = this;
        m_inventoryRoot = Ui<RectTransform>("Inventory", transform, 0f, 0f, Screen.width, Screen.height, "woodpanel_playerinventory");
        m_inventoryRoot.gameObject.SetActive(false);
        m_playerGrid = Ui<InventoryGrid>("PlayerGrid", m_inventoryRoot, 100f, 100f, 560f, 280f, null);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_playerName = Ui<TextMeshProUGUI>("PlayerName", m_inventoryRoot, 100f, 60f, 300f, 30f, null);
        var crafting = Ui<RectTransform>("Crafting", m_inventoryRoot, 100f, 420f, 560f, 300f, "woodpanel_crafting_240");
        m_recipeName = Ui<TextMeshProUGUI>("RecipeName", crafting, 10f, 10f, 300f, 30f, null);
        m_recipeDecription = Ui<TextMeshProUGUI>("RecipeDescription", crafting, 10f, 40f, 300f, 30f, null);
        m_recipeRequirementList = Enumerable.Range(0, 4).Select(i => Ui<TextMeshProUGUI>("Requirement", crafting, 10f + i * 130f, 80f, 120f, 30f, null)).ToArray();
        m_craftButton = Ui<Button>("Craft", crafting, 10f, 240f, 160f, 40f, "button");
        m_craftButton.onClick.AddListener(OnCraftPressed);
        foreach (var sprite in new[] { "InputFieldBackground", "BraidLineHorisontalMedium", "panel_separator" })
            Ui<Image>(sprite, m_inventoryRoot, 0f, 0f, 0f, 0f, sprite).gameObject.SetActive(false);
    }

    private static T Ui<T>(string name, Transform parent, float x, float y, float w, float h, string sprite) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        if (sprite != null) (go.GetComponent<Image>() ?? go.AddComponent<Image>()).sprite = new Sprite { name = sprite };
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    public void Show(Container container, int activeGroup = 1)
    {
        visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
        m_craftTimer = -1f;
        visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible() || !player) return;
        if (ZInput.GetButtonDown("Inventory")) { Hide(); return; }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateCraftingPanel();
        if (m_craftTimer >= 0f && (m_craftTimer += Time.deltaTime) >= m_craftDuration) DoCrafting(player);
    }

    // Picks the stack up, or puts the one picked up into that slot.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null) { m_dragItem = item; return; }
        if (item == null) grid.GetInventory().MoveItemToThis(grid.GetInventory(), m_dragItem, m_dragItem.m_stack, pos.x, pos.y);
        m_dragItem = null;
    }

    // Equips or unequips the item.
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null) item.m_equipped = !item.m_equipped;
    }

    public void OnCraftPressed()
    {
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        if (m_craftRecipe) m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    public void UpdateCraftingPanel()
    {
        var recipe = m_selectedRecipe.Recipe;
        var player = Player.m_localPlayer;
        var quality = m_selectedRecipe.ItemData == null ? 1 : m_selectedRecipe.ItemData.m_quality + 1;
        m_recipeName.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
        for (var i = 0; i < m_recipeRequirementList.Length; i++)
        {
            m_recipeRequirementList[i].text = "";
            if (recipe && i < recipe.m_resources.Length) SetupRequirement(m_recipeRequirementList[i].transform, recipe.m_resources[i], player, true, quality, 1);
        }
        m_craftButton.interactable = recipe && player.HaveRequirements(recipe, false, quality, 1);
    }

    // Shows have/need for one requirement.
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        var name = req.m_resItem.m_itemData.m_shared.m_name;
        var have = player.GetInventory().CountItems(name);
        elementRoot.GetComponent<TMP_Text>().text = $"{Localization.instance.Localize(name)} {have}/{req.GetAmount(quality) * craftMultiplier}";
        return true;
    }

    // Consumes the requirements and adds the item; an upgrade replaces the item with the next quality in its slot.
    public void DoCrafting(Player player)
    {
        m_craftTimer = -1f;
        var quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        var multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        var inventory = player.GetInventory();
        if (!player.HaveRequirements(m_craftRecipe, false, quality, multiplier) || m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (m_craftRecipe.m_requireOnlyOneIngredient)
        {
            var first = player.GetFirstRequiredItem(inventory, m_craftRecipe, quality, out var amount, out _, multiplier);
            inventory.RemoveItem(first.m_shared.m_name, amount, first.m_quality);
        }
        else player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
        var crafted = m_craftRecipe.m_item.m_itemData.Clone();
        crafted.m_stack = m_craftRecipe.m_amount * multiplier;
        crafted.m_quality = quality;
        if (m_craftUpgradeItem != null)
        {
            inventory.RemoveItem(m_craftUpgradeItem);
            inventory.AddItem(crafted, m_craftUpgradeItem.m_gridPos);
        }
        else inventory.AddItem(crafted);
        player.Message(MessageHud.MessageType.TopLeft, $"Crafted {Localization.instance.Localize(crafted.m_shared.m_name)} (quality {quality}).");
    }
}
