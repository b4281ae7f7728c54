// Stand-in for Jotunn's PieceManager: resolves a custom piece's config onto its Piece and puts it into its piece table.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager s_instance;

        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece?.PiecePrefab;
            if (prefab == null || customPiece.Piece == null || customPiece.Config == null)
            {
                Main.Log.LogError("Cannot add a piece without a prefab carrying a Piece, or without its config.");
                return false;
            }
            if (string.IsNullOrEmpty(customPiece.PieceTable))
            {
                Main.Log.LogError($"Cannot add piece '{prefab.name}': its config names no piece table.");
                return false;
            }
            GameObject other = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab.name) : null;
            if (m_pieces.Exists(p => p.PiecePrefab == prefab) || (other != null && other != prefab))
            {
                Main.Log.LogError($"Cannot add piece '{prefab.name}': a prefab of that name is already registered.");
                return false;
            }
            // The config is applied now, so a requirement item or crafting station that ObjectDB
            // or PrefabManager does not yet hold is logged and left out for good. Jotunn resolves
            // such references later, once the game's prefabs are loaded.
            Apply(customPiece.Config, customPiece.Piece, prefab.name);
            PrefabManager.Instance.AddPrefab(prefab);
            m_pieces.Add(customPiece);
            return true;
        }

        public PieceTable GetPieceTable(string name)
        {
            GameObject tool = PrefabManager.Instance.GetPrefab(name);
            return tool != null ? tool.GetComponent<PieceTable>() : null;
        }

        // Stand-in only: the host calls this once the game's piece tables are filled. Each added piece goes into its
        // table once, then OnPiecesRegistered is raised.
        public void RaisePiecesRegistered()
        {
            foreach (CustomPiece piece in m_pieces)
            {
                if (piece.PiecePrefab == null) continue;
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table == null)
                {
                    Main.Log.LogError($"Piece '{piece.PiecePrefab.name}': there is no piece table '{piece.PieceTable}'.");
                    continue;
                }
                if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }

        public static void Reset()
        {
            s_instance = null;
            OnPiecesRegistered = null;
        }

        private static void Apply(PieceConfig config, Piece piece, string prefabName)
        {
            if (!string.IsNullOrEmpty(config.Name)) piece.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) piece.m_description = config.Description;
            if (!string.IsNullOrEmpty(config.Category))
            {
                // A category name that is not in Piece.PieceCategory is only logged here. Jotunn
                // makes a new custom category of that name instead.
                if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) piece.m_category = category;
                else Main.Log.LogError($"Piece '{prefabName}': there is no category '{config.Category}'.");
            }

            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig req in config.Requirements ?? new RequirementConfig[0])
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(req.Item) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Main.Log.LogError($"Piece '{prefabName}': requirement '{req.Item}' is not an item; left out.");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
            }
            piece.m_resources = resources.ToArray();

            piece.m_craftingStation = null;
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                GameObject station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                if (piece.m_craftingStation == null)
                {
                    Main.Log.LogError($"Piece '{prefabName}': '{config.CraftingStation}' is not a crafting station.");
                }
            }
        }
    }
}
