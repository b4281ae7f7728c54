// Stand-in for the game's combat data: HitData (with its DamageTypes), a weapon's Attack, and the Skills' SkillType.
using System;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // What a body takes: everything but the tool damages, which only wood and stone feel.
        internal float BodyDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        internal float TotalDamage() => BodyDamage() + m_chop + m_pickaxe;
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;

    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackRayWidth;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public bool m_hitTerrain = true;

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class Skills
{
    /// <summary>
    /// Only these five skills exist, so their numbers differ from the game's SkillType, which has
    /// many more, such as Swords and Bows.
    /// </summary>
    public enum SkillType { None, Clubs, Axes, Pickaxes, WoodCutting }
}
