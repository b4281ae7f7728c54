// Stand-in for the game's building pieces: Piece, PieceTable, CraftingStation, StationExtension, WearNTear, Container and EffectList.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    internal static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);

    private void OnDestroy() => s_allStations.Remove(this);

    internal static bool HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.Exists(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

/// <summary>
/// This class is empty in this stub, unlike the game's StationExtension, which names the crafting
/// station it raises the level of when it is placed near it.
/// </summary>
public class StationExtension : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public Action m_onDestroyed;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // This stub counts only the total damage, unlike the game's WearNTear, which also applies
        // its own damage modifiers and its minimum tool tier before any health is taken.
        if (TreeBase.TakeDamage(m_nview, hit.m_damage.TotalDamage(), m_health)) Remove();
    }

    // The piece goes for good, after telling whoever listens.
    internal void Remove()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Vagon : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Vagon m_wagon;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        byte[] saved = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (saved != null) m_inventory.Load(new ZPackage(saved));
        m_inventory.m_onChanged += Save;
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    // Stand-in only: a player opens (true) or closes (false) the chest.
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

[Serializable]
public class EffectList
{
    /// <summary>
    /// Each effect in this stub is a bare prefab that is always created, unlike the game's
    /// EffectList, which holds entries that can each be turned off or attached to the parent.
    /// </summary>
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null) continue;
            GameObject go = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            created.Add(go);
        }
        return created.ToArray();
    }
}
