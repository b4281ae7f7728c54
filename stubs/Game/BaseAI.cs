// Stand-in for the game's creature brains (BaseAI, MonsterAI) and the creature parts the mod strips (NpcTalk, CharacterDrop, Tameable).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_huntPlayer;
    public bool m_aggravatable = true;
    public bool m_passiveAggresive;

    [NonSerialized] public Character m_character;
    [NonSerialized] public ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid()) UpdateAI(Time.deltaTime);
    }

    // The brain runs on the machine that owns the creature; elsewhere this answers false.
    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_character != null;

    // Walks (or runs) straight toward the point until within dist of it on the ground; true once there.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        float left = delta.magnitude - dist;
        if (left <= 0f)
        {
            StopMoving();
            return true;
        }
        m_character.SetMove(delta.normalized, left, run);
        return false;
    }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMove(Vector3.zero, 0f, false);
    }

    public void LookAt(Vector3 point)
    {
        if (m_character != null) m_character.SetLook(point - transform.position);
    }

    // Whether the point lies within minAngle of where the creature faces (inverted: of where its back faces).
    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude < 1e-4f) return true;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        float angle = Vector3.Angle(forward, to);
        return inverted ? angle > 180f - minAngle : angle < minAngle;
    }

    // Creatures of one faction, or of one group, leave each other alone; any other pair are enemies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group) return false;
        return a.m_faction != b.m_faction;
    }
}

public class MonsterAI : BaseAI
{
}

public class NpcTalk : MonoBehaviour
{
}

public class CharacterDrop : MonoBehaviour
{
}

public class Tameable : MonoBehaviour
{
}
