/*
 * Builds ItemPull's panel and toggle button onto an inventory screen and keeps its results list
 * current. Ensure creates the widgets once per InventoryGui. Tick reruns Refresh whenever the
 * search text changes. Refresh groups the items of accessible chests by shared name and quality.
 * Row buttons pick a result, which Pull and Locate then hand to the plug-in's Pull and Locator
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ItemPull;

// The ItemPull panel on the inventory screen: search nearby chests, pull, Locate, Deposit All.
internal sealed class SearchPanel {
  /// <summary>
  /// Only eight rows exist; results past the eighth are found but never shown.
  /// </summary>
  private const int RowCount = 8;
  private readonly ItemPullPlugin plugin;
  private readonly List<TMP_Text> rows = new();
  private List<SearchResult> results = new();
  private InventoryGui screen;
  private InventoryTheme theme;
  private GameObject button, panel;
  private TMP_InputField search, quantity;
  private TMP_Text status;
  private SearchResult selected;
  private string searched;

  internal SearchPanel(ItemPullPlugin plugin) => this.plugin = plugin;

  /// <summary>
  /// True while either field has focus, so keystrokes go to the text rather than to game keys.
  /// </summary>
  internal bool IsTyping => panel && panel.activeInHierarchy && (search.isFocused || quantity.isFocused);

  internal void Ensure(InventoryGui gui) {
    // Rebuilds only for a different InventoryGui or after the panel was destroyed; Dispose removes
    // the old widgets first.
    if (screen == gui && panel) return;
    Dispose();
    screen = gui;
    theme = new InventoryTheme(gui);
    var root = gui.m_inventoryRoot;
    // Opening the panel refreshes it at once instead of waiting for a text change.
    button = Button("ItemPull", root, 680f, 100f, 160f, 40f, "ItemPull", () => {
      panel.SetActive(!panel.activeSelf);
      if (panel.activeSelf) Refresh();
    }).gameObject;
    // Coordinates are measured from the parent's top-left, with y counted downward (see Rect).
    panel = Rect("ItemPull Panel", root, 680f, 150f, 420f, 560f).gameObject;
    InventoryTheme.Paint(panel.AddComponent<Image>(), theme.Panel, Color.white);
    var title = Text(panel.transform, 15f, 10f, 390f, 30f, "ItemPull", 22f);
    title.font = theme.TitleFont;
    title.fontSharedMaterial = theme.TitleMaterial;
    title.color = theme.Gold;
    search = Field("Search", 15f, 45f, 390f);
    for (var i = 0; i < RowCount; i++) {
      // The loop variable is copied so each row's listener keeps its own index; capturing i
      // directly would leave every row seeing 8.
      var index = i;
      rows.Add(Button("Row" + (i + 1), panel.transform, 15f, 85f + i * 34f, 390f, 30f, "", () => Select(index)).GetComponentInChildren<TMP_Text>());
      // The row text's parent is the row button, which gets the row background.
      InventoryTheme.Paint(rows[i].transform.parent.GetComponent<Image>(), theme.Row, Color.white);
    }
    quantity = Field("Quantity", 15f, 365f, 120f);
    Button("Pull", panel.transform, 145f, 365f, 120f, 34f, "Pull", Pull);
    Button("Locate", panel.transform, 275f, 365f, 130f, 34f, "Locate", () => {
      if (selected != null) plugin.Locator.Locate(selected.Chests);
    });
    Button("Deposit All", panel.transform, 15f, 410f, 390f, 34f, "Deposit All", plugin.Pull.StartDepositAll);
    status = Text(panel.transform, 15f, 455f, 390f, 90f, "", 16f);
    panel.SetActive(false);
  }

  // Searches again when the text changed since the last search.
  internal void Tick() {
    // A changed search clears the selection before searching again.
    if (panel && panel.activeInHierarchy && search.text != searched) {
      selected = null;
      Refresh();
    }
  }

  internal void Refresh() {
    var player = Player.m_localPlayer;
    if (!panel || !player) return;
    searched = search.text;
    // Results are keyed by shared name and quality, so a quality-1 and a quality-2 axe become two
    // rows.
    var found = new Dictionary<(string, int), SearchResult>();
    foreach (var chest in plugin.Search.Accessible(player)) {
      chest.Load();
      foreach (var item in chest.GetInventory().GetAllItems()) {
        var name = Localization.instance.Localize(item.m_shared.m_name);
        // This is a case-insensitive substring match on the localized name. An empty search
        // matches every item.
        if (name.IndexOf(searched, StringComparison.OrdinalIgnoreCase) < 0) continue;
        var key = (item.m_shared.m_name, item.m_quality);
        if (!found.TryGetValue(key, out var result))
          found[key] = result = new SearchResult { Key = new ItemKey(item), Name = name };
        result.Count += item.m_stack;
        // Accessible returns chests nearest first, so each result's chest list keeps that order.
        if (!result.Chests.Contains(chest)) result.Chests.Add(chest);
      }
    }
    // Rows follow name order; row i shows results[i].
    results = found.Values.OrderBy(r => r.Name).ToList();
    for (var i = 0; i < RowCount; i++) {
      // Rows without a result are hidden, not blanked.
      rows[i].transform.parent.gameObject.SetActive(i < results.Count);
      if (i < results.Count)
        rows[i].text = $"{results[i].Name}   {results[i].Count}   ({results[i].Chests.Count} chest{(results[i].Chests.Count == 1 ? "" : "s")})";
    }
  }

  internal void Status(string text) {
    if (status) status.text = text;
  }

  internal void Close() {
    if (panel) panel.SetActive(false);
  }

  internal void Dispose() {
    if (button) UnityEngine.Object.Destroy(button);
    if (panel) UnityEngine.Object.Destroy(panel);
    // The row list is emptied so a later Ensure starts again from zero rows.
    rows.Clear();
  }

  private void Select(int index) {
    // Clicking an index past the current results does nothing.
    if (index >= results.Count) return;
    selected = results[index];
    Status($"Selected {selected.Name}: {selected.Count} in {selected.Chests.Count} chest(s).");
  }

  private void Pull() {
    // The quantity must parse as a whole number above zero before the pull starts.
    if (selected == null) Status("Select an item first.");
    else if (!int.TryParse(quantity.text, out var amount) || amount <= 0) Status("Enter a quantity.");
    else plugin.Pull.Start(selected, amount);
  }

  private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height) {
    var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
    rect.SetParent(parent, false);
    // The anchors and pivot sit at the parent's top-left, so a positive y (negated below) moves
    // the rect down.
    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
    rect.anchoredPosition = new Vector2(x, -y);
    rect.sizeDelta = new Vector2(width, height);
    return rect;
  }

  private TMP_Text Text(Transform parent, float x, float y, float width, float height, string text, float size) {
    var label = Rect("Text", parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
    label.font = theme.BodyFont;
    label.fontSharedMaterial = theme.BodyMaterial;
    label.fontSize = size;
    label.text = text;
    label.alignment = TextAlignmentOptions.Left;
    label.raycastTarget = false;
    return label;
  }

  private Button Button(string name, Transform parent, float x, float y, float width, float height, string label, UnityAction click) {
    var rect = Rect(name, parent, x, y, width, height);
    InventoryTheme.Paint(rect.gameObject.AddComponent<Image>(), theme.Button, Color.white);
    var button = rect.gameObject.AddComponent<Button>();
    button.colors = theme.ButtonColors;
    button.onClick.AddListener(click);
    // The label is inset 8 units on each side of the button.
    Text(rect, 8f, 0f, width - 16f, height, label, 16f);
    return button;
  }

  private TMP_InputField Field(string name, float x, float y, float width) {
    var rect = Rect(name, panel.transform, x, y, width, 34f);
    InventoryTheme.Paint(rect.gameObject.AddComponent<Image>(), theme.Input, Color.white);
    var field = rect.gameObject.AddComponent<TMP_InputField>();
    field.textComponent = Text(rect, 8f, 0f, width - 16f, 34f, "", 16f);
    return field;
  }
}
