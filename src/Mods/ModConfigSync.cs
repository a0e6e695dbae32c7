using System.Linq;
using BepInEx.Configuration;
using ServerSync;

namespace Alnolia.Mods;

// Hands a mod's settings to ServerSync, so a server's values apply to the players who join.
public static class ModConfigSync {
  // Keybinds stay each player's own.
  public const string PersonalSection = "30 - Keybinds";

  public static ConfigSync Create(ConfigFile config, string id, string name, string version) {
    var sync = new ConfigSync(id) { DisplayName = name, CurrentVersion = version, MinimumRequiredVersion = version };
    var add = typeof(ConfigSync).GetMethod(nameof(ConfigSync.AddConfigEntry));
    foreach (var entry in config.Select(pair => pair.Value).Where(e => e.Definition.Section != PersonalSection))
      add.MakeGenericMethod(entry.SettingType).Invoke(sync, new object[] { entry });
    return sync;
  }
}
