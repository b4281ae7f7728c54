// Stand-in for Jotunn's custom entities: a piece or an item prefab with what is to be registered about it.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable => Config?.PieceTable;
        internal PieceConfig Config { get; }

        // fixReference resolves placeholder references in a prefab; the prefabs here hold real ones.
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            Config = config;
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(GameObject prefab, bool fixReference)
        {
            ItemPrefab = prefab;
            ItemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }
    }
}
