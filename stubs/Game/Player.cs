// Stand-in for the game's Player: the local player's messages, unique keys, building and removing pieces, and using things.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    // Stand-in only: every message shown to this player, localized, for the host to read.
    public readonly List<string> m_messages = new List<string>();

    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();
    private Vector3 m_placePos;
    private Quaternion m_placeRot = Quaternion.identity;
    private GameObject m_placed;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        m_messages.Add(Localization.instance != null ? Localization.instance.Localize(msg) : msg);

    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);

    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    // Stand-in only: the host's placement. Sets where the ghost stands and places it; the new piece, or null.
    public GameObject PlacePiece(Piece prefab, Vector3 pos, Quaternion rot)
    {
        m_placePos = pos;
        m_placeRot = rot;
        m_placed = null;
        return TryPlacePiece(prefab) ? m_placed : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !HaveStationFor(piece, m_placePos)) return false;
        Inventory inventory = GetInventory();
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req?.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (inventory.CountItems(name) >= req.m_amount) continue;
            Message(MessageHud.MessageType.Center, "Missing requirements: " + name + " x" + req.m_amount);
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req?.m_resItem != null) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        m_placed = Object.Instantiate(piece.gameObject, m_placePos, m_placeRot);
        piece.m_placeEffect?.Create(m_placePos, m_placeRot, m_placed.transform);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() && HaveStationFor(piece, piece.transform.position);
    }

    // Stand-in only: the host's removal. When allowed, the recoverable resources come back and the piece goes.
    public bool RemovePiece(Piece piece)
    {
        if (!CheckCanRemovePiece(piece)) return false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req?.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = NewItem(req.m_resItem.gameObject, req.m_amount);
            if (!GetInventory().AddItem(item)) ItemDrop.DropItem(item, item.m_stack, piece.transform.position + Vector3.up, Quaternion.identity);
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    // A piece that needs a station needs one of that name whose build range reaches the point.
    private bool HaveStationFor(Piece piece, Vector3 point)
    {
        CraftingStation needed = piece.m_craftingStation;
        if (needed == null || CraftingStation.HaveBuildStationInRange(needed.m_name, point)) return true;
        Message(MessageHud.MessageType.Center, "Requires a " + needed.m_name + " nearby");
        return false;
    }
}
