/*
 * Three ink modes: drawing ink, erasing whole strokes, or erasing single points.
 */
namespace InkPointErase
{
    public enum InkMode
    {
        Ink = 0,
        StrokeErase = 1,
        PointErase = 2
    }
}
