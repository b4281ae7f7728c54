// Stand-in for the game's network data: ZDOID, ZDO (an object's shared values), ZDOMan (every ZDO, by 64 m sector) and ZDOVars.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    private readonly long m_userID;
    private readonly uint m_id;

    internal ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool IsNone() => m_userID == 0 && m_id == 0;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id * 31;

    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO
{
    public ZDOID m_uid;

    internal bool m_persistent;
    internal int m_sector = -1;
    private bool m_valid = true;
    private readonly int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    // Values are kept apart by type, as the game keeps its ints, floats, strings ... apart; a bool is stored as an int.
    private readonly Dictionary<(int, Type), object> m_values = new Dictionary<(int, Type), object>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public bool IsValid() => m_valid;

    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_valid) ZDOMan.instance?.UpdateSector(this);
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;

    public void SetOwner(long owner) => m_owner = owner;

    private T Get<T>(int key, T defaultValue) => m_values.TryGetValue((key, typeof(T)), out object v) ? (T)v : defaultValue;

    private void Put<T>(int key, T value) => m_values[(key, typeof(T))] = value;

    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
}

public class ZDOMan
{
    // The world is a square of 64 x 64 sectors of 64 m, centred on the origin.
    internal const int SectorSize = 64;
    internal const int SectorsPerSide = 64;
    internal const float WorldSize = SectorSize * SectorsPerSide;

    public static ZDOMan instance;

    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsPerSide * SectorsPerSide];

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public long GetSessionID() => m_sessionID;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        // The ZDO is removed from the index and invalidated at once, whoever owns it. The game's
        // ZDOMan does nothing unless this peer owns the ZDO, and removes it later, when it sends
        // the destruction.
        if (!m_objects.Remove(zdo.m_uid)) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        zdo.m_sector = -1;
        zdo.Invalidate();
    }

    internal List<ZDO> GetAllZDOs() => new List<ZDO>(m_objects.Values);

    internal void UpdateSector(ZDO zdo)
    {
        Vector3 p = zdo.GetPosition();
        // A position beyond ±2048 m on either axis is clamped into an edge sector here. The game's
        // ZDOMan has a far wider grid and keeps objects that fall outside it apart, not in an edge
        // sector.
        int x = Mathf.Clamp(Mathf.FloorToInt((p.x + WorldSize / 2f) / SectorSize), 0, SectorsPerSide - 1);
        int z = Mathf.Clamp(Mathf.FloorToInt((p.z + WorldSize / 2f) / SectorSize), 0, SectorsPerSide - 1);
        int sector = z * SectorsPerSide + x;
        if (sector == zdo.m_sector) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        (m_objectsBySector[sector] ?? (m_objectsBySector[sector] = new List<ZDO>())).Add(zdo);
        zdo.m_sector = sector;
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    internal static readonly int s_stack = "stack".GetStableHashCode();
    internal static readonly int s_quality = "quality".GetStableHashCode();
    internal static readonly int s_variant = "variant".GetStableHashCode();
    internal static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    internal static readonly int s_items = "items".GetStableHashCode();
}
