// Stand-in for Jotunn, the modding library: its piece and prefab managers keep what a mod adds and
// find it by name; the entities and configs hold what the mod hands over.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored here and in CustomPiece; in Jotunn, true makes it resolve the
        /// prefab's mock references at runtime.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            CraftingStation = pieceConfig.CraftingStation;
            Requirements = pieceConfig.Requirements;
            if (!Piece) return;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            Piece.enabled = pieceConfig.Enabled;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
        public string CraftingStation { get; }
        public RequirementConfig[] Requirements { get; }
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, CustomPiece> pieces = new Dictionary<string, CustomPiece>();

        /// <summary>Refuses a prefab without a Piece or a name already added.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.Piece || pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            pieces[customPiece.PiecePrefab.name] = customPiece;
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => pieces.TryGetValue(pieceName, out var piece) ? piece : null;
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        readonly Dictionary<string, CustomPrefab> prefabs = new Dictionary<string, CustomPrefab>();

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab.Prefab && !GetPrefab(customPrefab.Prefab.name))
                prefabs[customPrefab.Prefab.name] = customPrefab;
        }

        /// <summary>
        /// Finds only prefabs added through AddPrefab; Jotunn's GetPrefab also searches the game's
        /// own prefabs.
        /// </summary>
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out var prefab) ? prefab.Prefab : null;
    }
}
