// Stand-in for the game's networked objects on one machine that is the server: ZNetView, ZNetScene and ZRoutedRpc.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public long m_id;

    internal ZRoutedRpc(long id)
    {
        m_id = id;
    }
}

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene while it rebuilds an object from a saved ZDO; the next ZNetView to wake takes it.
    internal static ZDO s_pendingZDO;

    public bool m_persistent;
    public bool m_distant;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (s_pendingZDO != null)
        {
            m_zdo = s_pendingZDO;
            s_pendingZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.m_persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    internal void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && ZDOMan.instance != null && m_zdo.GetOwner() == ZDOMan.instance.GetSessionID();

    public bool HasOwner() => IsValid() && m_zdo.GetOwner() != 0L;

    public void ClaimOwnership()
    {
        if (IsValid() && ZDOMan.instance != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    // To everybody: here that is this machine alone, so the handler runs at once with this peer as the sender.
    public void InvokeRPC(string method, params object[] parameters) => Deliver(method, parameters);

    // To one peer (0 means everybody); a peer other than this machine does not exist, so nothing arrives.
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (targetPeerID == 0L || (ZRoutedRpc.instance != null && targetPeerID == ZRoutedRpc.instance.m_id)) Deliver(method, parameters);
    }

    private void Deliver(string method, object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null || !m_functions.TryGetValue(method, out Action<long, object[]> f)) return;
        f(ZRoutedRpc.instance.m_id, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private const float ActiveRange = 100f;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name == name) return prefab;
        }
        return null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        }
        return null;
    }

    // The instance goes at the end of the frame, its ZDO at once: it is gone for good.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            RemoveInstance(zdo, view);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public bool OutsideActiveArea(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        return player == null || Utils.DistanceXZ(player.transform.position, point) > ActiveRange;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    private void LateUpdate() => SyncTransforms();

    // Owned instances write where they are into their ZDOs, as the game does every frame.
    private void SyncTransforms()
    {
        if (ZDOMan.instance == null) return;
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value == null || !pair.Key.IsValid() || pair.Key.GetOwner() != ZDOMan.instance.GetSessionID()) continue;
            pair.Key.SetPosition(pair.Value.transform.position);
            pair.Key.SetRotation(pair.Value.transform.rotation);
        }
    }

    // Unloads every instance but the local player's, drops the ZDOs that are not saved, and builds the saved ones again.
    internal void Reload()
    {
        SyncTransforms();
        GameObject keep = Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null && view.gameObject != keep) Object.DestroyImmediate(view.gameObject);
        }
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            if (!zdo.m_persistent)
            {
                ZDOMan.instance.DestroyZDO(zdo);
                continue;
            }
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_pendingZDO = zdo;
            try
            {
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.s_pendingZDO = null;
            }
        }
    }
}
