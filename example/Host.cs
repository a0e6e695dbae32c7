// The host's part, as Valheim, Unity and BepInEx's chainloader do it, and no more: loads ItemPull, makes the local
// player at the origin, the inventory screen, a camera and the message HUD, then turns each line of input into
// the player's input and runs a few frames after each.
using System;
using System.Collections.Generic;
using System.Linq;
using ItemPull;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Type = ItemDrop.ItemData.ItemType;

public sealed class Host
{
    /// <summary>
    /// One simulated frame is 1/30 s. For example, "wait 2" runs 2 / (1/30) ≈ 60 frames, truncated
    /// by the int cast.
    /// </summary>
    public const float Frame = 1f / 30f;

    // Prefab name, shown name, type, stack size, highest quality.
    private static readonly (string Id, string Name, Type Type, int Stack, int Quality)[] Table =
    {
        ("Wood", "Wood", Type.Material, 50, 1), ("Stone", "Stone", Type.Material, 50, 1), ("Resin", "Resin", Type.Material, 50, 1),
        ("Flint", "Flint", Type.Material, 50, 1), ("TrophyDeer", "Deer trophy", Type.Trophy, 20, 1),
        ("AxeFlint", "Flint axe", Type.OneHandedWeapon, 1, 4), ("CookedMeat", "Cooked meat", Type.Consumable, 20, 1),
    };

    /// <summary>
    /// Keyed by prefab id from Table. Item, Fill and Need index it directly, so an unknown id
    /// throws KeyNotFoundException, which Main reports as "Can't do that".
    /// </summary>
    public readonly Dictionary<string, ItemDrop> Items = new();
    /// <summary>
    /// Kept in creation order; "inventory N" opens Chests[N - 1], matching the 1-based "Chest N"
    /// names.
    /// </summary>
    public readonly List<Container> Chests = new();
    public BepInEx.BaseUnityPlugin Plugin;
    public Player Player;
    public InventoryGui Gui;
    public Recipe Recipe;
    public Piece Piece;

    // On a dedicated server (-batchmode) only the plug-in loads.
    public static Host Start()
    {
        // The plug-in is created before the batch-mode check, so it loads even when nothing else
        // is built.
        var host = new Host { Plugin = new GameObject("BepInEx_Manager").AddComponent<ItemPullPlugin>() };
        if (Application.isBatchMode) return host;
        // Each item's shared name is "$item_" plus its lowercased id, so the shown name is
        // registered under that key without the "$", e.g. item_axeflint → "Flint axe".
        var words = Localization.instance.m_translations;
        foreach (var (id, name, type, stack, quality) in Table)
        {
            var prefab = new GameObject(id);
            // The prefab is deactivated before its ItemDrop is added, so the component is not
            // woken as a live object in the scene.
            prefab.SetActive(false);
            var drop = host.Items[id] = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + id.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack, m_maxQuality = quality };
            drop.m_itemData.m_dropPrefab = prefab;
            words["item_" + id.ToLowerInvariant()] = name;
        }
        words["piece_chest"] = "Chest";
        words["msg_inuse"] = "In use by someone else.";
        words["msg_missingrequirement"] = "Missing requirements.";
        // Crafting a flint axe takes 4 wood and 6 flint, with per-level amounts of 2 and 3 that
        // the game applies to higher qualities.
        host.Recipe = new Recipe { name = "AxeFlint", m_item = host.Items["AxeFlint"], m_resources = new[] { host.Need("Wood", 4, 2), host.Need("Flint", 6, 3) } };
        var workbench = new GameObject("Workbench");
        workbench.SetActive(false);
        host.Piece = workbench.AddComponent<Piece>();
        // Building the workbench costs 10 wood; "build Workbench" relies on the GameObject's name.
        host.Piece.m_resources = new[] { host.Need("Wood", 10, 0) };
        // Also set as the game's local player, which the plug-in's panel and locator read.
        host.Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.5f, -10f);
        new GameObject("MessageHud").AddComponent<MessageHud>();
        // The screen is created with a RectTransform from the start, since UI components expect
        // one.
        host.Gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        // One frame lets the new objects start before the first command runs.
        host.Frames(1);
        return host;
    }

    private Piece.Requirement Need(string id, int amount, int perLevel) => new() { m_resItem = Items[id], m_amount = amount, m_amountPerLevel = perLevel };

    /// <summary>
    /// Clones the prefab's item data and sets the stack without limiting it; Fill does the
    /// splitting into stacks.
    /// </summary>
    public ItemDrop.ItemData Item(string id, int count)
    {
        var item = Items[id].m_itemData.Clone();
        item.m_stack = count;
        return item;
    }

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++) Engine.Step(Frame);
    }

    public void Execute(string line)
    {
        // Commands that return true are followed by 30 frames, one simulated second.
        if (Do(line)) Frames(30);
    }

    // Carries out one line; true when frames should follow.
    public bool Do(string line)
    {
        // Words are split on spaces with empties dropped. rest joins the words from the third on,
        // so "type Search flint axe" gives rest "flint axe".
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = string.Join(" ", words.Skip(2));
        // An empty line gives null here and falls to the default case, which lists the commands.
        switch (words.FirstOrDefault())
        {
            case "chest":
                var chest = new GameObject("Chest " + (Chests.Count + 1));
                // "chest 3 4 Wood 120" places Chest 1 at x 3, z 4 and puts 120 wood in it.
                chest.transform.position = new Vector3(float.Parse(words[1]), 0f, float.Parse(words[2]));
                Chests.Add(chest.AddComponent<Container>());
                Fill(Chests.Last().GetInventory(), words.Skip(3));
                break;
            case "give":
                Fill(Player.GetInventory(), words.Skip(1));
                break;
            case "inventory":
                // With a number, the chest is opened through its own Interact; without one, the
                // inventory screen is toggled.
                if (words.Length > 1) Chests[int.Parse(words[1]) - 1].Interact(Player, false, false);
                else if (InventoryGui.IsVisible()) Gui.Hide();
                else Gui.Show(null);
                break;
            case "hover":
                var corners = new Vector3[4];
                ((RectTransform)Slot(int.Parse(words[1]), int.Parse(words[2])).transform).GetWorldCorners(corners);
                // GetWorldCorners gives bottom-left first and top-right third, so the pointer
                // lands at the slot's center.
                ZInput.pointerPosition = new Vector2((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
                break;
            case "press":
                // Key names parse case-insensitively. The first key is the one pressed and the
                // rest are held as modifiers.
                Press(words.Skip(1).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray());
                break;
            case "click":
                Click(string.Join(" ", words.Skip(1)));
                break;
            case "type":
                // Fields are found by GameObject name, e.g. Search or Quantity on the ItemPull
                // panel; the text is assigned directly, not typed.
                var field = UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.name == words[1]);
                if (!field) throw new ArgumentException($"no field {words[1]} is shown");
                EventSystem.current.SetSelectedGameObject(field.gameObject);
                field.text = rest;
                break;
            case "craft":
                if (words[1] != Recipe.name) throw new ArgumentException($"no recipe {words[1]}");
                // With COL ROW, the item in that slot of the player's inventory goes with the
                // recipe; otherwise the pair carries null.
                Gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(Recipe, words.Length > 3 ? Player.GetInventory().GetItemAt(int.Parse(words[2]), int.Parse(words[3])) : null);
                Gui.UpdateCraftingPanel();
                Click("Craft");
                break;
            case "build":
                if (words[1] != Piece.name) throw new ArgumentException($"no piece {words[1]}");
                Player.m_buildPiece = Piece;
                Player.UpdatePlacementGhost(false);
                // Marks the place key as pressed now, then runs one placement update with the
                // player's current input.
                Player.m_placePressedTime = Time.time;
                Player.UpdatePlacement(Player.TakeInput(), Frame);
                break;
            case "wait":
                // Returns false because the frames have already run; otherwise Execute would add
                // another 30.
                Frames((int)(float.Parse(words[1]) / Frame));
                return false;
            case "show":
                Show();
                return false;
            default:
                throw new ArgumentException("commands: chest X Z [ITEM COUNT]..., give ITEM COUNT, inventory [N], hover COL ROW, press KEY [MODIFIER]..., click NAME, type NAME TEXT, craft RECIPE [COL ROW], build PIECE, wait SECONDS, show");
        }
        return true;
    }

    private void Fill(Inventory inventory, IEnumerable<string> pairs)
    {
        var list = pairs.ToArray();
        // Words are read as ITEM COUNT pairs, and a trailing odd word is ignored. Counts are split
        // into full stacks: Wood 120 with a stack size of 50 adds 50, 50 and 20. A count of zero
        // or less adds nothing.
        for (var i = 0; i + 1 < list.Length; i += 2)
            for (var left = int.Parse(list[i + 1]); left > 0; left -= Items[list[i]].m_itemData.m_shared.m_maxStackSize)
                inventory.AddItem(Item(list[i], Math.Min(left, Items[list[i]].m_itemData.m_shared.m_maxStackSize)));
    }

    /// <summary>
    /// First throws InvalidOperationException when no element sits at that column and row; Main
    /// catches it.
    /// </summary>
    private InventoryGrid.Element Slot(int column, int row) =>
        InventoryGui.IsVisible() ? Gui.m_playerGrid.m_elements.First(e => e.Position.x == column && e.Position.y == row) : throw new ArgumentException("open the inventory first");

    // The key goes down for one frame with the modifiers held; a mouse button also clicks what is under the pointer.
    private void Press(KeyCode[] keys)
    {
        // The first key goes down and every key is held, so modifiers count during this single
        // frame.
        ZInput.SetKeys(keys.Take(1), keys);
        Engine.Step(Frame);
        var hits = new List<RaycastResult>();
        // RaycastAll sorts hits front to back, so hits[0] is the topmost UI object under the
        // pointer.
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = ZInput.pointerPosition }, hits);
        var element = hits.Count > 0 ? hits[0].gameObject.GetComponentInParent<InventoryGrid.Element>() : null;
        // A mouse press clears the selection, so a focused input field loses focus as it would on
        // a real click.
        if (keys[0] is KeyCode.Mouse0 or KeyCode.Mouse1) EventSystem.current.SetSelectedGameObject(null);
        if (element && keys[0] == KeyCode.Mouse0) element.GetComponentInParent<InventoryGrid>().OnLeftClick(element);
        if (element && keys[0] == KeyCode.Mouse1) element.GetComponentInParent<InventoryGrid>().OnRightClick(element);
        // All keys are released afterward, so nothing stays held into later frames.
        ZInput.SetKeys(new KeyCode[0], new KeyCode[0]);
    }

    private void Click(string name)
    {
        var button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == name);
        // A missing button and a disabled button both throw, so a click never fires a greyed-out
        // control.
        if (!button || !button.interactable) throw new ArgumentException($"no button {name} can be clicked");
        EventSystem.current.SetSelectedGameObject(button.gameObject);
        button.onClick.Invoke();
    }

    /// <summary>
    /// A quality above 1 is appended, so two axes of different quality read apart.
    /// </summary>
    private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name) + (item.m_quality > 1 ? $" (quality {item.m_quality})" : "");

    private void Show()
    {
        // With the screen closed, the list comes from inventory data. With it open, the list comes
        // from what the grid elements show.
        if (!InventoryGui.IsVisible())
            System.Console.WriteLine("Inventory (closed): " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i => $"{Name(i)} {i.m_stack}")));
        else
        {
            System.Console.WriteLine("Inventory:");
            // Only elements whose amount text isn't empty are listed.
            foreach (var element in Gui.m_playerGrid.m_elements.Where(e => e.m_amount.text != ""))
                System.Console.WriteLine($"  {element.Position.x} {element.Position.y}: {string.Join(" ", element.GetComponentsInChildren<TMP_Text>().Select(t => t.text))} | {element.m_tooltip.m_text.Replace("\n", " / ")}");
            System.Console.WriteLine("Screen:");
            // Everything on the screen outside the inventory grids is listed: buttons, input
            // fields and loose texts.
            foreach (var part in Gui.m_inventoryRoot.GetComponentsInChildren<Behaviour>().Where(b => !b.GetComponentInParent<InventoryGrid>()))
            {
                var label = part.GetComponentInChildren<TMP_Text>()?.text;
                // A button's label is printed only when it differs from the button's name.
                if (part is Button button) System.Console.WriteLine($"  button {button.name}{(button.interactable ? "" : " (off)")}{(label is null || label == button.name ? "" : ": " + label)}");
                else if (part is TMP_InputField field) System.Console.WriteLine($"  field {field.name}: {field.text}");
                else if (part is TMP_Text text && text.text != "" && !text.transform.parent.GetComponent<Selectable>()) System.Console.WriteLine($"  text: {text.text}");
            }
        }
        // Unity's bool conversion skips chests that have been destroyed.
        foreach (var chest in Chests.Where(c => c))
            System.Console.WriteLine($"{chest.name} ({Mathf.RoundToInt(Vector3.Distance(chest.transform.position, Player.transform.position))} m): " +
                string.Join(", ", chest.GetInventory().GetAllItems().Select(i => $"{Name(i)} {i.m_stack}")));
        // Without an include-inactive option this finds only active objects, so the inactive
        // workbench prefab is not listed; only placed pieces are.
        foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            System.Console.WriteLine($"Placed {piece.name} at {piece.transform.position.x} {piece.transform.position.z}");
        // Each recorded GUI draw call, such as the locator's boxes and distance labels, is printed
        // with its rounded position and text.
        foreach (var (kind, rect, text) in GUI.Drawn)
            System.Console.WriteLine($"GUI {kind} at {Mathf.RoundToInt(rect.x)} {Mathf.RoundToInt(rect.y)}: {text}");
    }

    public static void Main()
    {
        var host = Start();
        if (Application.isBatchMode)
        {
            // In batch mode, Start returned before building a player, so only the settings path is
            // reported.
            System.Console.WriteLine($"Dedicated server: settings in {host.Plugin.Config.ConfigFilePath}; no player or screen.");
            return;
        }
        string line;
        // Reads commands until input ends.
        while ((line = System.Console.ReadLine()) != null)
        {
            System.Console.WriteLine("> " + line);
            // Only the listed exception kinds are reported and skipped; any other exception ends
            // the program.
            try { host.Execute(line); }
            catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or KeyNotFoundException or InvalidOperationException)
            {
                System.Console.WriteLine("Can't do that: " + e.Message);
            }
        }
    }
}
