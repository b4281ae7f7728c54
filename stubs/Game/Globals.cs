// Stand-in for the game's world-wide services: ZoneSystem, ObjectDB, Localization, Utils and the stable string hash.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    // The ground is flat, at height 0, everywhere.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name) return item;
        }
        return null;
    }
}

public class Localization
{
    public static Localization instance;

    private static readonly Regex s_token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { ["KEY_Use"] = "E" };

    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    // Every $token with a word is replaced by it; one without is left as it is.
    public string Localize(string text) =>
        text == null ? null : s_token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // Depth first, the children of each child before its next sibling.
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            Transform found = FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number for the same string in every run and on every machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
