/*
 * Piece shapes numbered 0 to 3; Player picks one by random index.
 */
namespace MatchingFrenzy
{
    public enum Shapes
    {
        Square,
        Polygon,
        Star,
        SquareGradient
    }
}
