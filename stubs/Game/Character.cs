// Stand-in for the game's Character: a creature or player with health in its ZDO, that walks, turns and takes hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss, Dverger }

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public string m_group = "";
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 4f;
    public float m_turnSpeed = 300f;

    protected ZNetView m_nview;
    private GameObject m_visual;
    private CapsuleCollider m_collider;
    private Vector3 m_moveDir;
    private float m_moveLeft;
    private bool m_run;
    private Vector3 m_lookDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        Transform visual = Utils.FindChild(transform, "Visual");
        m_visual = visual != null ? visual.gameObject : null;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    // Walks and turns as the brain asked, on the ground, on the machine that owns the character.
    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (m_moveLeft > 0f)
        {
            // The transform moves in a straight line and is set onto the ground height with no
            // collision, whereas the game's Character moves through its Rigidbody.
            float step = Mathf.Min(m_moveLeft, (m_run ? m_runSpeed : m_walkSpeed) * dt);
            Vector3 p = transform.position + m_moveDir * step;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float height)) p.y = height;
            transform.position = p;
            m_moveLeft -= step;
        }
        if (m_lookDir != Vector3.zero)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_lookDir), m_turnSpeed * dt);
        }
    }

    internal void SetMove(Vector3 dir, float distance, bool run)
    {
        m_moveDir = dir;
        m_moveLeft = distance;
        m_run = run;
        SetLook(dir);
    }

    internal void SetLook(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized;
    }

    // The hit goes to the owner of the character, which applies it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        // Hits lose nothing to resistances and cause no stagger, whereas the game's Character
        // first weighs each damage type against its damage modifiers.
        if (TreeBase.TakeDamage(m_nview, hit.m_damage.BodyDamage(), m_health)) ZNetScene.instance.Destroy(gameObject);
    }

    public virtual bool InAttack() => false;

    public virtual float GetTimeSinceLastAttack() => float.PositiveInfinity;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public GameObject GetVisual() => m_visual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
