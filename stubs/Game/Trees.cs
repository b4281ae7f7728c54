// Stand-in for the game's destructible world: trees, logs, stumps and other Destructibles, their drop tables, plants and pickables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Damage arrives through IDestructible.Damage. TreeBase and TreeLog count only chop damage,
/// Destructible counts total damage, and each counts nothing when the hit's tool tier is below its
/// minimum. TreeBase.TakeDamage subtracts that damage from the health kept in the object's ZDO and
/// reports when health reaches 0. The object then drops a roll of its DropTable near where it stood
/// and is destroyed through ZNetScene. A felled TreeBase also leaves its stump and a log 3 units
/// along the hit's level direction.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public enum DestructibleType { None, Default, Tree, Character }

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;

    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Felled at 0 health: the stump stays where it stood, the log lies beside it the way the hit pushed it, the drops fall.
    public void Damage(HitData hit)
    {
        if (!TakeDamage(m_nview, hit.m_toolTier >= m_minToolTier ? hit.m_damage.m_chop : 0f, m_health)) return;
        Vector3 pos = transform.position;
        Vector3 fall = hit.m_dir;
        fall.y = 0f;
        fall = fall.sqrMagnitude > 1e-4f ? fall.normalized : transform.forward;
        if (m_stubPrefab != null) Object.Instantiate(m_stubPrefab, pos, transform.rotation);
        if (m_logPrefab != null) Object.Instantiate(m_logPrefab, pos + fall * 3f, Quaternion.LookRotation(fall));
        m_dropWhenDestroyed.Drop(pos, 1.5f);
        ZNetScene.instance.Destroy(gameObject);
    }

    // Takes damage from the health kept in the object's ZDO; true when that brings it to 0.
    internal static bool TakeDamage(ZNetView nview, float damage, float maxHealth)
    {
        if (nview == null || !nview.IsValid() || damage <= 0f) return false;
        ZDO zdo = nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, maxHealth) - damage;
        zdo.Set(ZDOVars.s_health, health);
        return health <= 0f;
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (!TreeBase.TakeDamage(m_nview, hit.m_toolTier >= m_minToolTier ? hit.m_damage.m_chop : 0f, m_health)) return;
        m_dropWhenDestroyed.Drop(transform.position, 1.5f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public int m_minToolTier;

    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!TreeBase.TakeDamage(m_nview, hit.m_toolTier >= m_minToolTier ? hit.m_damage.TotalDamage() : 0f, m_health)) return;
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null) drops.m_dropWhenDestroyed.Drop(transform.position, 0.8f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // A roll of the table: m_dropMin..m_dropMax picks by weight, each a stack of its item; the same item adds up.
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        if (total <= 0f || Random.value > m_dropChance) return drops;
        for (int pick = Random.Range(m_dropMin, m_dropMax + 1); pick > 0; pick--)
        {
            float roll = Random.Range(0f, total);
            DropData chosen = m_drops[m_drops.Count - 1];
            foreach (DropData d in m_drops)
            {
                if ((roll -= d.m_weight) > 0f) continue;
                chosen = d;
                break;
            }
            if (chosen.m_item == null) continue;
            int stack = Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            int known = drops.FindIndex(p => p.Key == chosen.m_item);
            drops.Add(new KeyValuePair<GameObject, int>(chosen.m_item, stack + (known >= 0 ? drops[known].Value : 0)));
            if (known >= 0) drops.RemoveAt(known);
        }
        return drops;
    }

    // Rolls the table and spawns each drop on the ground within radius of the point.
    internal void Drop(Vector3 point, float radius)
    {
        foreach (KeyValuePair<GameObject, int> drop in GetDropList())
        {
            Vector2 offset = Random.insideUnitCircle * radius;
            Vector3 pos = new Vector3(point.x + offset.x, 0.2f, point.z + offset.y);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float height)) pos.y = height + 0.2f;
            ItemDrop.DropItem(Humanoid.NewItem(drop.Key, drop.Value), drop.Value, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }
    }
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Pickable : MonoBehaviour
{
}

public static class Projectile
{
    // The object a hit on this collider damages: the nearest IDestructible above it, else the collider's own object.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        return destructible is Component c ? c.gameObject : collider.gameObject;
    }
}
