// Stand-in only: the host's side of the game (start a world, spawn, reload, shut down), for the example and the tests.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameHost
{
    // The singletons of one machine that is the server, and the game's prefabs.
    public static void StartWorld()
    {
        long session = UnityEngine.Random.Range(1, int.MaxValue);
        ZDOMan.instance = new ZDOMan(session);
        ZRoutedRpc.instance = new ZRoutedRpc(session);
        Localization.instance = new Localization();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        ObjectDB db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        GameContent.Build(scene, db, Localization.instance);
        GameContent.BuildMinimap();
    }

    // The local player, standing at pos.
    public static Player SpawnPlayer(Vector3 pos)
    {
        Player.m_localPlayer = Spawn("Player", pos, Quaternion.identity).GetComponent<Player>();
        return Player.m_localPlayer;
    }

    public static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) throw new ArgumentException("No prefab named '" + prefabName + "'", nameof(prefabName));
        return Object.Instantiate(prefab, pos, rot);
    }

    // As leaving and loading the world again: every saved object is rebuilt from its ZDO; the local player stays.
    public static void ReloadWorld() => ZNetScene.instance.Reload();

    public static void Shutdown()
    {
        Engine.Reset();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Localization.instance = null;
        ZoneSystem.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        Minimap.instance = null;
        Player.m_localPlayer = null;
        ItemDrop.s_instances.Clear();
        CraftingStation.s_allStations.Clear();
        ZNetView.s_pendingZDO = null;
    }
}
