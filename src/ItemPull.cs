using System;
using BepInEx;
using BepInEx.Configuration;
using Alnolia.Mods;
using HarmonyLib;
using UnityEngine;

namespace ItemPull;

// Deposits matching items into accessible chests within a radius around the player.
[BepInPlugin(PluginId, "ItemPull", PluginVersion)]
[BepInDependency(ResourceCompatibility.ValheimPlusId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInProcess("valheim.exe")]
[BepInProcess("valheim.x86_64")]
[BepInProcess("valheim_server.exe")]
[BepInProcess("valheim_server.x86_64")]
public sealed class ItemPullPlugin : BaseUnityPlugin {
  public const string PluginId = "Alnolia.ItemPull";
  public const string PluginVersion = "0.5.0";

  internal static ItemPullPlugin Instance { get; private set; }

  internal static string ConfigSection(string section) => section switch {
    "Search" => "10 - Search",
    "Resources" => "11 - Resources",
    "Grouping" => "12 - Grouping",
    "Controls" => "30 - Keybinds",
    "Locate" => "40 - Locate",
    "Internal" => "99 - Internal",
    _ when section.StartsWith("Groups.", StringComparison.Ordinal) => "13 - " + section,
    _ when section.StartsWith("CustomGroups.", StringComparison.Ordinal) =>
        "14 - " + section,
    _ when section.StartsWith("BiomeGroups.", StringComparison.Ordinal) =>
        "15 - " + section,
    _ => section };

  private void Awake() {
    ConfigLayout.Migrate(Config, ConfigSection);
    Instance = this;
    Radius = Config.Bind("10 - Search", "Radius", 60f,
        new ConfigDescription("Search radius in metres, measured from your character. Only loaded chests are searched.",
        new AcceptableValueRange<float>(1f, 100f)));
    LocateSeconds = Config.Bind("40 - Locate", "Duration", 4f,
        new ConfigDescription("Seconds to show chest outlines and distance labels after Locate.",
        new AcceptableValueRange<float>(3f, 120f)));
    UpgradeDefaults(Config, Radius, LocateSeconds);
    DepositShortcut = Config.Bind("30 - Keybinds", "DepositItem",
        new KeyboardShortcut(KeyCode.Mouse2),
        "Deposit the hovered player-inventory stack into nearby matching chests, including while a container is open. Group routing is controlled by Grouping. Use None to disable; supports modifiers.");
    LockShortcut = Config.Bind("30 - Keybinds", "LockItem",
        new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt),
        "Toggle the hovered stack's deposit lock. Locks survive saves, moves and splits. Use None to disable.");
    CraftFromChests = Config.Bind("11 - Resources", "CraftFromChests", true,
        "Use accessible nearby chest resources for crafting and upgrades, using Search / Radius.");
    BuildFromChests = Config.Bind("11 - Resources", "BuildFromChests", true,
        "Use accessible nearby chest resources for building, using Search / Radius.");
    Groups = new DepositGroups(this);
    SettingsSync = ModConfigSync.Create(Config, PluginId, "ItemPull", PluginVersion);
    if (ConfigLayout.IsDedicated) return;
    Search = new ChestSearch(this);
    Pull = new PullService(this);
    Deposit = new DepositInput(this);
    Locator = new ChestLocator(this);
    Panel = new SearchPanel(this);
    Resources = new ResourceService(this);
    harmony = new Harmony(PluginId);
    ConfigLayout.PatchGameplay(harmony, typeof(ItemPullPlugin));
    foreach (var container in FindObjectsByType<Container>(FindObjectsSortMode.None))
      Search.Register(container);
    Logger.LogInfo("ItemPull loaded. Open inventory and select ItemPull.");
  }

  private void Update() {
    if (ConfigLayout.IsDedicated) return;
    Panel.Tick();
    Locator.Tick();
  }

  private void OnGUI() {
    if (!ConfigLayout.IsDedicated)
      Locator.Draw();
  }

  private void OnDestroy() {
    StopAllCoroutines();
    Panel?.Dispose();
    Locator?.Clear();
    harmony?.UnpatchAll(PluginId);
  }

  internal void Error(Exception exception) => Logger.LogError(exception);

  internal void CompatibilityWarning() => Logger.LogWarning(
      "Valheim Plus resource configuration is unavailable. ItemPull defers chest crafting/building to Valheim Plus to prevent conflicting consumption.");

  internal ConfigEntry<float> Radius;
  internal ConfigEntry<float> LocateSeconds;
  internal ConfigEntry<KeyboardShortcut> DepositShortcut;
  internal ConfigEntry<KeyboardShortcut> LockShortcut;
  internal ConfigEntry<bool> CraftFromChests;
  internal ConfigEntry<bool> BuildFromChests;
  internal ResourceService Resources;
  internal DepositInput Deposit;
  internal DepositGroups Groups;
  internal ChestSearch Search;
  internal PullService Pull;
  internal SearchPanel Panel;
  internal ChestLocator Locator;
  private Harmony harmony;
  internal ServerSync.ConfigSync SettingsSync;

  // Existing installs had 30/20 before this default migration. Do not overwrite afterwards.
  internal static void UpgradeDefaults(ConfigFile config, ConfigEntry<float> radius,
      ConfigEntry<float> duration) {
    var revision = config.Bind("99 - Internal", "DefaultSettingsRevision", 0,
        "Automatic default migration. Do not edit.");
    if (revision.Value >= 1) return;
    if (Mathf.Approximately(radius.Value, 30f)) radius.Value = 60f;
    if (Mathf.Approximately(duration.Value, 20f)) duration.Value = 4f;
    revision.Value = 1;
  }
}

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ContainerAwakePatch {
  private static void Postfix(Container __instance) =>
      ItemPullPlugin.Instance.Search.Register(__instance);
}

[HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
internal static class OpenResponsePatch {
  // Poll requests never opened, but must not become an "open failed" warning toast.
  private static bool Prefix(Container __instance, long uid, bool granted) =>
      !ItemPullPlugin.Instance.Pull.Receive(__instance, uid, granted);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class InventoryShowPatch {
  private static void Postfix(InventoryGui __instance) =>
      ItemPullPlugin.Instance.Panel.Ensure(__instance);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class InventoryHidePatch {
  private static void Prefix() {
    ItemPullPlugin.Instance.Panel.Close();
    ItemPullPlugin.Instance.Pull.Cancel();
  }
}

// While typing in the panel, keep the Inventory and Use buttons from acting as game input.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class InventoryTypingPatch {
  private static void Prefix(InventoryGui __instance) {
    ItemPullPlugin.Instance.Deposit.Tick(__instance);
    if (!ItemPullPlugin.Instance.Panel.IsTyping) return;
    ZInput.ResetButtonStatus("Inventory");
    ZInput.ResetButtonStatus("Use");
  }
}
