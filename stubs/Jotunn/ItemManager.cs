// Stand-in for Jotunn's ItemManager: registers a custom item with ObjectDB and ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager s_instance;

        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        private readonly List<CustomItem> m_items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            GameObject prefab = customItem?.ItemPrefab;
            if (prefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogError("Cannot add an item without a prefab carrying an ItemDrop.");
                return false;
            }
            GameObject other = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab.name) : null;
            if (m_items.Exists(i => i.ItemPrefab == prefab) || (other != null && other != prefab))
            {
                Main.Log.LogError($"Cannot add item '{prefab.name}': an item of that name already exists.");
                return false;
            }
            m_items.Add(customItem);
            Register(prefab);
            PrefabManager.Instance.AddPrefab(prefab);
            return true;
        }

        public static void Reset() => s_instance = null;

        // Items added before ObjectDB was there are registered once it is.
        internal void RegisterAll()
        {
            foreach (CustomItem item in m_items) Register(item.ItemPrefab);
        }

        private static void Register(GameObject prefab)
        {
            ObjectDB db = ObjectDB.instance;
            if (prefab == null || db == null || db.m_items.Contains(prefab)) return;
            db.m_items.Add(prefab);
        }
    }
}
