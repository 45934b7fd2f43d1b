// Stand-in for the ComfortMe plug-in: the Comfort build category's filter.
using System.Collections.Generic;

namespace ComfortMe
{
    public class ComfortUsageTag
    {
        // Lists the table's available pieces that give comfort.
        public static void Fill(PieceTable table, IList<Piece> resultOut)
        {
            foreach (Piece piece in table.m_availablePieces)
                if (piece.m_comfort > 0 && !resultOut.Contains(piece))
                    resultOut.Add(piece);
        }
    }
}
