/*
 * Static list of build piece prefab names, with one entry.
 */
namespace DrameVia
{
    class BuildPieceList
    {
        public static string[] buildPieces = {
        "piece_obeliskPortal_bal"
        };
    }
}
