// Stand-in for the ServerSync library: a ConfigSync that holds its name, versions and the entries added to it.
// There is no server here, so nothing is sent.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public readonly List<ConfigEntryBase> Entries = new();
        public ConfigSync(string name) => Name = name;
        public void AddConfigEntry<T>(ConfigEntry<T> configEntry) => Entries.Add(configEntry);
    }
}
