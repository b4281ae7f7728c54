// Stand-in for Jotunn's SynchronizationManager: whether the local player is an admin, and the server's settings applied to every admin-only entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager s_instance;

        public static SynchronizationManager Instance => s_instance ?? (s_instance = new SynchronizationManager());

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        private bool m_synchronized;

        // Settable by the host (stand-in only).
        public bool PlayerIsAdmin { get; set; }

        // Stand-in only: the settings a server sends, keyed "Section.Key". Each admin-only entry of every plug-in that
        // is named takes its value; then OnConfigurationSynchronized is raised.
        public void ApplyServerSettings(IDictionary<string, object> values)
        {
            var updated = new HashSet<string>();
            var unused = new HashSet<string>(values.Keys);
            foreach (BaseUnityPlugin plugin in BaseUnityPlugin.Live())
            {
                foreach (ConfigEntryBase entry in plugin.Config.Entries)
                {
                    string key = entry.Definition.Section + "." + entry.Definition.Key;
                    if (!IsAdminOnly(entry) || !values.TryGetValue(key, out object value)) continue;
                    unused.Remove(key);
                    try
                    {
                        entry.BoxedValue = ToType(value, entry.SettingType);
                        updated.Add(plugin.Info.GUID);
                    }
                    catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
                    {
                        Main.Log.LogError($"The server's value '{value}' for {key} is no {entry.SettingType.Name}; ignored.");
                    }
                }
            }
            foreach (string key in unused) Main.Log.LogWarning($"The server sent {key}, which is no admin-only setting here; ignored.");

            var args = new ConfigurationSynchronizationEventArgs { InitialSynchronization = !m_synchronized, UpdatedPluginGUIDs = updated };
            m_synchronized = true;
            OnConfigurationSynchronized?.Invoke(this, args);
        }

        public static void Reset()
        {
            s_instance = null;
            OnConfigurationSynchronized = null;
        }

        // A tag with a field IsAdminOnly that is true marks an entry the server decides.
        private static bool IsAdminOnly(ConfigEntryBase entry)
        {
            foreach (object tag in entry.Description.Tags)
            {
                if (tag?.GetType().GetField("IsAdminOnly")?.GetValue(tag) is bool admin && admin) return true;
            }
            return false;
        }

        private static object ToType(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.Parse(type, value.ToString(), true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
