// Stand-in for Jotunn's PieceManager: holds the mods' building pieces and puts their prefabs into the game's ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        private PieceManager() { }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null) return false;
            if (pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            // PieceTable and Category are never read here, so the piece joins no build menu.
            // Jotunn adds the piece to its named piece table.
            if (customPiece.Piece != null)
                customPiece.Piece.m_resources = ItemManager.Requirements(customPiece.PieceConfig.Requirements);
            pieces.Add(customPiece);
            RegisterWithGame();
            return true;
        }

        internal void RegisterWithGame()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (CustomPiece piece in pieces)
                if (scene.GetPrefab(piece.PiecePrefab.name) != piece.PiecePrefab) scene.AddPrefab(piece.PiecePrefab);
        }
    }
}
