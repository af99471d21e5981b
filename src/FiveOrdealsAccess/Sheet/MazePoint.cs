/*
 * Holds one record in public mutable fields, with no methods or validation.
 */
namespace FiveOrdealsAccess.Sheet;

public sealed class MazePoint
{
    public int Category;
    public int Kind;
    public int X;
    public int Y;
    public int DoorDir;
    public int Distance;
    public int Number;
    public int Total;
    /// <summary>
    /// String fields stay null until a caller assigns them.
    /// </summary>
    public string Detail;
    public string Name;
    public string Label;
    public bool Visited;
    public bool VisitedKnown;
}
