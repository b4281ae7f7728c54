// Stand-in for the game's ItemDrop: an item lying in the world, its ItemData and the SharedData of its kind.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [NonSerialized] public ZNetView m_nview;
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_stack) > 0)
        {
            m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack);
            m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
            m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant);
            m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel);
        }
        else
        {
            Save();
        }
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    // Only the owner may take an item; on one machine asking is getting.
    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// This enum lists fewer kinds than Valheim's, so its numbers do not match the game's.
        /// </summary>
        public enum ItemType { None, Material, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Chest, Tool }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        [NonSerialized] public GameObject m_dropPrefab;

        // Memberwise: the copy shares its SharedData with the original, as every item of a kind does.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>
        /// Valheim's IsWeapon also counts kinds this enum lacks, such as the torch.
        /// </summary>
        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_questItem;
            public string m_dlc = "";
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public AnimationState m_animationState;
            public ItemType m_attachOverride;
            public float m_equipDuration = 1f;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_backstabBonus = 1f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public AiTarget m_aiTargetType;
        }
    }
}

// A slot in an inventory's grid.
[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
