using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Alnolia.Mods;

// Settings layout and start-up shared by Alnolia mods.
public static class ConfigLayout {
  // Headless, started with -batchmode as valheim_server is.
  public static bool IsDedicated => Application.isBatchMode;

  // Renames the sections of an existing settings file that `section` maps to another name, then rereads it.
  public static void Migrate(ConfigFile config, Func<string, string> section) {
    var path = config.ConfigFilePath;
    if (!File.Exists(path)) return;
    var lines = File.ReadAllLines(path);
    var changed = false;
    for (var i = 0; i < lines.Length; i++) {
      var header = Regex.Match(lines[i], @"^\s*\[(.+)\]\s*$");
      var name = header.Success ? section(header.Groups[1].Value) : null;
      if (name == null || name == header.Groups[1].Value) continue;
      lines[i] = "[" + name + "]";
      changed = true;
    }
    if (!changed) return;
    File.WriteAllLines(path, lines);
    config.Reload();
  }

  public static void PatchGameplay(Harmony harmony, Type type) => harmony.PatchAll(type.Assembly);
}
