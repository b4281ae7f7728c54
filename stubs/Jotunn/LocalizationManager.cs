// Stand-in for Jotunn's LocalizationManager and CustomLocalization: a mod's texts, handed to the game's Localization in English.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!m_translations.TryGetValue(language, out Dictionary<string, string> known))
            {
                m_translations[language] = known = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> pair in tokens) known[pair.Key] = pair.Value;
            FeedGame();
        }

        // The game's Localization, when there is one, gets every English text; PrefabManager calls this again once the
        // game's prefabs exist.
        internal void FeedGame()
        {
            if (Localization.instance == null || !m_translations.TryGetValue("English", out Dictionary<string, string> english)) return;
            foreach (KeyValuePair<string, string> pair in english) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;

        public static LocalizationManager Instance => s_instance ?? (s_instance = new LocalizationManager());

        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;

        public static void Reset() => s_instance = null;
    }
}
