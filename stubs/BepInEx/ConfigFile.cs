// Stand-in for BepInEx's settings file: entries bound by section and key, kept in memory.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        internal IEnumerable<ConfigEntryBase> Entries => m_entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}");
            }
            // Always starts at its default, whereas BepInEx's Bind first takes any value saved for
            // this section and key in the plug-in's .cfg file.
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription ?? ConfigDescription.Empty);
            m_entries[definition] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }
}
