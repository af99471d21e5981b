// Stand-in for the game's maze classes (The Five Ordeals, assembly Assembly-CSharp): the map
// (MapTools and its mazeSet), the explored squares (EventTools), the message books (MessageSet),
// the maze screen's key checks (MenuView), the party's place on GlovalSet and the moves on
// CommonMenu. Only the members the plug-in calls, by the names and parameter types it asks for.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Where the party stands: square x east, y north, floor, facing 0 north to 3 west.
public partial class GlovalSet
{
    public int PartyNowX;
    public int PartyNowY;
    public int PartyNowMap;
    public int PartyNowMuki;
    public bool MazeSetUp;
    public string scNameCode;
}

// The party's moves in the maze.
public partial class CommonMenu
{
    public OptionSet optionSet = new OptionSet();
    public MasTools masTools;

    // A step one square ahead, unless a wall (the wall look, view 201) or a locked door (view
    // 208) is in the way. Stairs and teleporters take the party to their floor and square.
    public void foward_walk()
    {
        GlovalSet gs = GlovalSet.FromTag();
        MapTools map = (MapTools)Object.FindObjectOfType(typeof(MapTools));
        int dir = gs.PartyNowMuki & 3;
        int code = map.Side(gs.PartyNowMap, gs.PartyNowY, gs.PartyNowX, dir);
        if (MapTools.IsWall(code))
        {
            gs.ViewNo = 201;
            return;
        }
        if (code == MapTools.LockedDoor)
        {
            gs.ViewNo = 208;
            return;
        }
        map.Beyond(gs.PartyNowMap, dir, ref gs.PartyNowY, ref gs.PartyNowX);
        MapTools.Square at = map.At(gs.PartyNowMap, gs.PartyNowY, gs.PartyNowX);
        if (MapTools.Leads(at.EventId) && (at.EventId < 130 || map.getSinarioMapFlag(at.Flag, gs.PartyNowMap)))
        {
            gs.PartyNowMap = at.No3;
            gs.PartyNowX = at.No1;
            gs.PartyNowY = at.No2;
        }
    }

    // The same step, taken when the mazeKeyFoward option is off.
    public void foward_walk2()
    {
        foward_walk();
    }

    public void left_turn()
    {
        Turn(3);
    }

    public void right_turn()
    {
        Turn(1);
    }

    public void turn_back()
    {
        Turn(2);
    }

    private void Turn(int by)
    {
        GlovalSet gs = GlovalSet.FromTag();
        gs.PartyNowMuki = (gs.PartyNowMuki + by) & 3;
    }
}

// The saved options the maze reads.
public class OptionSet
{
    public bool mazeKeyFoward = true;
    // Messages in Japanese.
    public bool messageText;
    // Names in Japanese.
    public bool textMode;
}

// The floors' names and sizes, and the events' default texts.
public class MazeSet
{
    // Size 0 is 16 squares a side, 1 is 20, 2 is 24.
    public readonly Dictionary<int, int> Sizes = new Dictionary<int, int>();
    public readonly Dictionary<int, string> NamesE = new Dictionary<int, string>();
    public readonly Dictionary<int, string> NamesJ = new Dictionary<int, string>();
    public readonly Dictionary<int, string> DefTextsE = new Dictionary<int, string>();
    public readonly Dictionary<int, string> DefTextsJ = new Dictionary<int, string>();

    public int getMazeSize(int floor) { return Sizes.TryGetValue(floor, out int size) ? size : 0; }
    public string getMazeDataNameEp(int floor) { return NamesE.TryGetValue(floor, out string name) ? name : ""; }
    public string getMazeDataNameJp(int floor) { return NamesJ.TryGetValue(floor, out string name) ? name : ""; }
    public string getSystemDataDefTextE(int id) { return DefTextsE.TryGetValue(id, out string text) ? text : ""; }
    public string getSystemDataDefTextJ(int id) { return DefTextsJ.TryGetValue(id, out string text) ? text : ""; }
}

// The event texts.
public class MasTools : MonoBehaviour
{
    public MazeSet mazeSet;

    public string TextEventData(int id, bool japanese)
    {
        return japanese ? mazeSet.getSystemDataDefTextJ(id) : mazeSet.getSystemDataDefTextE(id);
    }
}

// The maze map: each square's four sides, its event and marks, by floor, y and x.
public class MapTools : MonoBehaviour
{
    public const int LockedDoor = 4;

    public sealed class Square
    {
        public readonly int[] Sides = new int[4];
        public int EventId, No1, No2, No3, Flag;
        public int UpMark, UpType, DownMark, DownType;
        public bool Dark;
    }

    public MazeSet mazeSet = new MazeSet();
    private readonly Dictionary<int, Square> _squares = new Dictionary<int, Square>();
    private readonly HashSet<long> _flags = new HashSet<long>();

    // Side codes 1, 6 and 8 are walls; 2 to 9 otherwise are doors, LockedDoor a locked one.
    public static bool IsWall(int code) { return code == 1 || code == 6 || code == 8; }

    // Events that lead to their floor and square (No3, No1, No2): stairs and teleporters.
    public static bool Leads(int id) { return (id >= 10 && id <= 14) || id == 130 || id == 131; }

    public int Size(int floor)
    {
        int size = mazeSet.getMazeSize(floor);
        return size == 0 ? 16 : size == 1 ? 20 : 24;
    }

    public Square At(int floor, int y, int x)
    {
        int key = (floor * 256 + y) * 256 + x;
        if (!_squares.TryGetValue(key, out Square square)) _squares[key] = square = new Square();
        return square;
    }

    public int Side(int floor, int y, int x, int dir) { return At(floor, y, x).Sides[dir & 3]; }

    // A side and the same side seen from the square beyond it.
    public void SetSide(int floor, int y, int x, int dir, int code)
    {
        At(floor, y, x).Sides[dir] = code;
        Beyond(floor, dir, ref y, ref x);
        At(floor, y, x).Sides[(dir + 2) & 3] = code;
    }

    // The square beyond a side; the floor wraps.
    public void Beyond(int floor, int dir, ref int y, ref int x)
    {
        int size = Size(floor);
        x = (x + (dir == 1 ? 1 : dir == 3 ? -1 : 0) + size) % size;
        y = (y + (dir == 0 ? 1 : dir == 2 ? -1 : 0) + size) % size;
    }

    public void SetFlag(int flag, int floor) { _flags.Add((long)floor << 32 | (uint)flag); }

    public int getMapNorth(int floor, int y, int x) { return Side(floor, y, x, 0); }
    public int getMapEast(int floor, int y, int x) { return Side(floor, y, x, 1); }
    public int getMapSouth(int floor, int y, int x) { return Side(floor, y, x, 2); }
    public int getMapWest(int floor, int y, int x) { return Side(floor, y, x, 3); }
    public int getMapEventId(int floor, int y, int x) { return At(floor, y, x).EventId; }
    public int getMapEventNo1(int floor, int y, int x) { return At(floor, y, x).No1; }
    public int getMapEventNo2(int floor, int y, int x) { return At(floor, y, x).No2; }
    public int getMapEventNo3(int floor, int y, int x) { return At(floor, y, x).No3; }
    public int getMapEventFlag(int floor, int y, int x) { return At(floor, y, x).Flag; }
    public int getFlorUpMark(int floor, int y, int x) { return At(floor, y, x).UpMark; }
    public int getFlorUpType(int floor, int y, int x) { return At(floor, y, x).UpType; }
    public int getFlorDownMark(int floor, int y, int x) { return At(floor, y, x).DownMark; }
    public int getFlorDownType(int floor, int y, int x) { return At(floor, y, x).DownType; }
    public bool getFlorDarkZone(int floor, int y, int x) { return At(floor, y, x).Dark; }
    public bool getSinarioMapFlag(int flag, int floor) { return _flags.Contains((long)floor << 32 | (uint)flag); }
}

// The auto-map: the squares the party has stood on.
public class EventTools : MonoBehaviour
{
    private readonly HashSet<long> _stood = new HashSet<long>();

    private void Update()
    {
        GlovalSet gs = GlovalSet.FromTag();
        if (gs.MazeSetUp) _stood.Add(Key(gs.PartyNowMap, gs.PartyNowY, gs.PartyNowX));
    }

    public bool GetAutoMaping(int floor, int y, int x) { return _stood.Contains(Key(floor, y, x)); }

    private static long Key(int floor, int y, int x) { return ((long)floor * 256 + y) * 256 + x; }
}

// The message books: each book's lines by language, type (0 or 1) and bit (0 to 7).
public class MessageSet : MonoBehaviour
{
    public readonly Dictionary<long, string> Lines = new Dictionary<long, string>();

    public static long Key(bool lang, int book, int type, int bit) { return ((long)book * 2 + type) * 16 + bit * 2 + (lang ? 1 : 0); }

    public string getMessageText(bool lang, int book, int type, int bit)
    {
        return Lines.TryGetValue(Key(lang, book, type, bit), out string line) ? line : "";
    }
}

// The maze screen. Each frame in the maze view (200) it checks the arrow keys, codes 1 Up,
// 2 Down, 3 Left and 4 Right, and acts on the first that says true: a step, turn back, turn
// left, turn right. The wall look (201) and the locked door (208) last half a second.
public class MenuView : MonoBehaviour
{
    private const int LookFrames = 30;
    private static readonly KeyCode[] Arrows = { KeyCode.None, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow };
    private int _lookFrames;

    private void Update()
    {
        GlovalSet gs = GlovalSet.FromTag();
        if (!gs.MazeSetUp) return;
        if (gs.ViewNo == 201 || gs.ViewNo == 208)
        {
            if (++_lookFrames >= LookFrames) gs.ViewNo = 200;
            return;
        }
        _lookFrames = 0;
        if (gs.ViewNo != 200) return;
        CommonMenu menu = (CommonMenu)Object.FindObjectOfType(typeof(CommonMenu));
        for (int code = 1; code <= 4; code++)
        {
            if (!InputKeyWaitCheck_MAZE_KEYONLY(code) && !InputKeyWaitCheck_MAZE_PADONLY(code)) continue;
            if (code == 1) { if (menu.optionSet.mazeKeyFoward) menu.foward_walk(); else menu.foward_walk2(); }
            else if (code == 2) menu.turn_back();
            else if (code == 3) menu.left_turn();
            else menu.right_turn();
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InputKeyWaitCheck_MAZE_KEYONLY(int Code)
    {
        return Code >= 1 && Code <= 4 && Input.GetKeyDown(Arrows[Code]);
    }

    // No game pad is attached here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InputKeyWaitCheck_MAZE_PADONLY(int Code)
    {
        return false;
    }
}
