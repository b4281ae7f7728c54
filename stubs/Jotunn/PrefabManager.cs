// Stand-in for Jotunn's PrefabManager: clones prefabs into an inactive holder, finds prefabs, and registers them with ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager s_instance;

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private readonly List<GameObject> m_added = new List<GameObject>();
        private GameObject m_holder;

        public GameObject CreateClonedPrefab(string name, string sourceName)
        {
            GameObject source = GetPrefab(sourceName);
            if (source == null)
            {
                Main.Log.LogWarning($"Cannot clone '{sourceName}' as '{name}': there is no prefab '{sourceName}'.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (source == null)
            {
                Main.Log.LogWarning($"Cannot clone a missing prefab as '{name}'.");
                return null;
            }
            if (string.IsNullOrEmpty(name) || IsTaken(name))
            {
                Main.Log.LogWarning($"Cannot clone '{source.name}' as '{name}': a prefab of that name already exists.");
                return null;
            }
            if (m_holder == null)
            {
                m_holder = new GameObject("JotunnPrefabs");
                m_holder.SetActive(false);
            }
            GameObject clone = Object.Instantiate(source, m_holder.transform);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            if (found == null && m_prefabs.TryGetValue(name, out GameObject own) && own != null) found = own;
            return found;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                Main.Log.LogWarning("Cannot add a missing prefab.");
                return;
            }
            GameObject other = GetPrefab(prefab.name);
            if (other != null && other != prefab)
            {
                Main.Log.LogWarning($"Cannot add '{prefab.name}': another prefab of that name already exists.");
                return;
            }
            m_prefabs[prefab.name] = prefab;
            if (!m_added.Contains(prefab)) m_added.Add(prefab);
            Register(prefab);
        }

        // Stand-in only: the host calls this once the game's prefabs exist. Prefabs added before ZNetScene was there
        // are registered now, and the texts are handed to the game's Localization.
        public void RaiseVanillaPrefabsAvailable()
        {
            foreach (GameObject prefab in m_added) Register(prefab);
            ItemManager.Instance.RegisterAll();
            LocalizationManager.Instance.GetLocalization().FeedGame();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public static void Reset()
        {
            if (s_instance?.m_holder != null) Object.DestroyImmediate(s_instance.m_holder);
            s_instance = null;
            OnVanillaPrefabsAvailable = null;
        }

        private bool IsTaken(string name) =>
            (m_prefabs.TryGetValue(name, out GameObject own) && own != null)
            || (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null);

        private static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (prefab == null || scene == null || scene.m_prefabs.Contains(prefab)) return;
            scene.m_prefabs.Add(prefab);
        }
    }
}
