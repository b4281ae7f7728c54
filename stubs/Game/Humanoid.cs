// Stand-in for the game's Humanoid: a Character with an inventory, equipped items and melee swings.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class Humanoid : Character
{
    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    // A swing keeps the humanoid busy this long; its hit lands half-way through.
    private const float AttackDuration = 0.7f;
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private static readonly Comparer<RaycastHit> s_nearest = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

    private Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_chestItem;
    private Attack m_attack;
    private ItemDrop.ItemData m_attackItem;
    private float m_attackStart = float.NegativeInfinity;
    private bool m_attackHitDone = true;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) GiveDefaultItems();
    }

    protected override void Update()
    {
        base.Update();
        if (!m_attackHitDone && Time.time >= m_attackStart + AttackDuration / 2f)
        {
            m_attackHitDone = true;
            MeleeHit();
        }
    }

    private void GiveDefaultItems()
    {
        Give(m_defaultItems);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0) PickupPrefab(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield != null && m_randomShield.Length > 0) PickupPrefab(m_randomShield[Random.Range(0, m_randomShield.Length)]);
        foreach (RandomItem item in m_randomItems ?? new RandomItem[0])
        {
            if (item?.m_prefab != null && Random.value <= item.m_chance) PickupPrefab(item.m_prefab);
        }
        if (m_randomSets != null && m_randomSets.Length > 0) Give(m_randomSets[Random.Range(0, m_randomSets.Length)]?.m_items);
    }

    private void Give(GameObject[] prefabs)
    {
        foreach (GameObject prefab in prefabs ?? new GameObject[0])
        {
            if (prefab != null) PickupPrefab(prefab);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// The triggerEquipEffects argument is ignored and no effect is shown in this stub, unlike the
    /// game's Humanoid, which plays the item's equip effects when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                Wear(ref m_rightItem, item);
                return true;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                Wear(ref m_leftItem, null);
                Wear(ref m_rightItem, item);
                return true;
            case ItemDrop.ItemData.ItemType.Shield:
                Wear(ref m_leftItem, item);
                return true;
            case ItemDrop.ItemData.ItemType.Chest:
                Wear(ref m_chestItem, item);
                return true;
            default:
                return false;
        }
    }

    private static void Wear(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    // An equipped item that left the inventory is no longer worn.
    private void OnInventoryChanged()
    {
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        if (m_rightItem != null && !items.Contains(m_rightItem)) Wear(ref m_rightItem, null);
        if (m_leftItem != null && !items.Contains(m_leftItem)) Wear(ref m_leftItem, null);
        if (m_chestItem != null && !items.Contains(m_chestItem)) Wear(ref m_chestItem, null);
    }

    internal static ItemDrop.ItemData NewItem(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_equipped = false;
        if (stack > 0) item.m_stack = stack;
        return item;
    }

    // A new item of the prefab's kind goes straight into the inventory; null when there is no room.
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop.ItemData item = NewItem(prefab, stackSize);
        if (item == null || !m_inventory.AddItem(item)) return null;
        if (autoequip) EquipItem(item);
        return item;
    }

    // Moves a drop lying in the world into the inventory and destroys the drop.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // The autoPickupDelay argument is ignored in this stub, and no pick-up message goes to the
        // player, unlike the game's Humanoid, which uses it to refuse a drop that has only just
        // appeared.
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner()) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!m_inventory.AddItem(item)) return false;
        ZNetScene.instance.Destroy(go);
        if (autoequip) EquipItem(item);
        return true;
    }

    public override bool InAttack() => Time.time < m_attackStart + AttackDuration;

    public override float GetTimeSinceLastAttack() => Time.time - m_attackStart;

    /// <summary>
    /// This stub checks no stamina and plays no animation; its hit is one cast made half-way
    /// through a fixed swing length, and it stops at the nearest target. The game's Attack times
    /// its hit from the weapon's animation and spends stamina.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_nview == null || !m_nview.IsOwner()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackType == Attack.AttackType.None) return false;
        m_attack = attack;
        m_attackItem = weapon;
        m_attackStart = Time.time;
        m_attackHitDone = false;
        return true;
    }

    // The weapon's reach is cast forward from the body (or the attack's joint); the nearest thing that can be
    // damaged, other than the attacker, takes the hit.
    private void MeleeHit()
    {
        if (m_attack == null || m_attackItem == null) return;
        Transform from = transform;
        if (!string.IsNullOrEmpty(m_attack.m_attackOriginJoint) && GetVisual() != null)
        {
            Transform joint = Utils.FindChild(GetVisual().transform, m_attack.m_attackOriginJoint);
            if (joint != null) from = joint;
        }
        Vector3 origin = from.position + Vector3.up * m_attack.m_attackHeight + transform.right * m_attack.m_attackOffset;
        Vector3 dir = transform.forward;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character",
            "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        if (m_attack.m_hitTerrain) mask |= LayerMask.GetMask("terrain");
        int count = m_attack.m_attackRayWidth > 0f
            ? Physics.SphereCastNonAlloc(origin, m_attack.m_attackRayWidth, dir, s_hits, Mathf.Max(0f, m_attack.m_attackRange - m_attack.m_attackRayWidth), mask, QueryTriggerInteraction.Ignore)
            : Physics.RaycastNonAlloc(origin, dir, s_hits, m_attack.m_attackRange, mask, QueryTriggerInteraction.Ignore);
        Array.Sort(s_hits, 0, count, s_nearest);
        for (int i = 0; i < count; i++)
        {
            GameObject obj = Projectile.FindHitObject(s_hits[i].collider);
            IDestructible target = obj != null && obj != gameObject ? obj.GetComponent<IDestructible>() : null;
            if (target == null) continue;
            var hit = new HitData
            {
                m_damage = m_attackItem.m_shared.m_damages,
                m_toolTier = (short)m_attackItem.m_shared.m_toolTier,
                m_point = s_hits[i].point,
                m_dir = dir,
                m_hitType = this is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                m_skill = m_attackItem.m_shared.m_skillType,
            };
            hit.SetAttacker(this);
            target.Damage(hit);
            return;
        }
    }
}
