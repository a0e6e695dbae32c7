/*
 * Checks start-up and settings handling: the start log, the default radius, Harmony patches and
 * chest registration. It also checks section migration with a one-time default upgrade, and which
 * settings ServerSync carries.
 */
using System.IO;
using System.Linq;
using Alnolia.Mods;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ItemPull.Tests;

public class StartTests : World
{
    [Fact]
    public void Start_BindsSettingsPatchesAndRegistersChests()
    {
        Assert.Contains("ItemPull loaded. Open inventory and select ItemPull.", StartLog);
        Assert.Equal(60f, Plugin.Radius.Value);
        Assert.Contains(ItemPullPlugin.PluginId, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), nameof(Container.Awake))).Owners);
        Run("chest 5 0 Wood 1");
        // A chest made after start shows up in Accessible, so new chests reach the search.
        Assert.Equal(Host.Chests, Plugin.Search.Accessible(Host.Player));
    }

    [Fact]
    public void Migrate_RenamesOldSectionsOnce_AndUpgradeDefaultsRunsOnce()
    {
        var path = Path.GetFullPath("old.cfg");
        File.WriteAllText(path, "[Search]\nRadius = 30\n\n[Controls]\nDepositItem = Mouse0\n\n[Groups.01 Wood]\nName = Timber\n\n[10 - Search]\nOther = 1\n");
        var config = new ConfigFile(path, true);
        // ConfigSection maps the old Search, Controls and Groups headers to numbered names and
        // leaves "10 - Search" as it is.
        ConfigLayout.Migrate(config, ItemPullPlugin.ConfigSection);
        var radius = config.Bind("10 - Search", "Radius", 60f, new ConfigDescription("", new AcceptableValueRange<float>(1f, 100f)));
        var duration = config.Bind("40 - Locate", "Duration", 20f);
        ItemPullPlugin.UpgradeDefaults(config, radius, duration);
        // UpgradeDefaults raises the migrated Radius from 30 to 60 and lowers Duration from 20 to
        // 4.
        Assert.Equal((60f, 4f), (radius.Value, duration.Value));
        Assert.Equal(KeyCode.Mouse0, config.Bind("30 - Keybinds", "DepositItem", new KeyboardShortcut(KeyCode.Mouse2)).Value.MainKey);
        Assert.Equal("Timber", config.Bind("13 - Groups.01 Wood", "Name", "Wood").Value);
        var sections = File.ReadAllLines(path).Where(l => l.StartsWith("[")).ToArray();
        // Migrate leaves two [10 - Search] headers, yet the saved file lists each section once,
        // plus 99 - Internal added by UpgradeDefaults.
        Assert.Equal(new[] { "[10 - Search]", "[13 - Groups.01 Wood]", "[30 - Keybinds]", "[40 - Locate]", "[99 - Internal]" }, sections);

        var migrated = File.ReadAllText(path);
        // A second Migrate finds nothing to rename, and a second UpgradeDefaults keeps the user's
        // 30, so the file differs only in that value.
        ConfigLayout.Migrate(config, ItemPullPlugin.ConfigSection);
        radius.Value = 30f;
        ItemPullPlugin.UpgradeDefaults(config, radius, duration);
        Assert.Equal(30f, radius.Value);
        Assert.Equal(migrated.Replace("Radius = 60", "Radius = 30"), File.ReadAllText(path));
    }

    [Fact]
    public void ModConfigSync_SyncsSettingsButNotKeybinds()
    {
        var sync = Plugin.SettingsSync;
        Assert.Equal((ItemPullPlugin.PluginId, "ItemPull", "0.5.0", "0.5.0"), (sync.Name, sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion));
        Assert.Contains(Plugin.Radius, sync.Entries);
        Assert.Contains(Plugin.Groups.Custom[4].Items, sync.Entries);
        Assert.DoesNotContain(Plugin.DepositShortcut, sync.Entries);
        Assert.DoesNotContain(Plugin.LockShortcut, sync.Entries);
        // Exactly two entries, the two keybinds, are left out.
        Assert.Equal(Plugin.Config.Count() - 2, sync.Entries.Count);
    }
}
