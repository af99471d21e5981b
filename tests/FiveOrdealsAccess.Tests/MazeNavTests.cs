using System.Collections.Generic;
using FiveOrdealsAccess.Sheet;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    // MazeNav's rules on a small test maze. Its static DoorMode and DropJapanese are set by
    // each test, and the tests of this class run one at a time.
    public class MazeNavTests
    {
        // An 8 square floor, open but for a one-square pocket at 0,7 behind a door on the north
        // side of 0,6 (walls on its other sides).
        private sealed class TestMaze : IMaze
        {
            /// <summary>
            /// Keyed by (y * 8 + x) * 4 + dir; a side with no key is open.
            /// </summary>
            private readonly Dictionary<int, int> _edges = new Dictionary<int, int>();
            public readonly Dictionary<int, int> Places = new Dictionary<int, int>();
            public readonly HashSet<int> Visited = new HashSet<int>();
            public readonly HashSet<int> Refusals = new HashSet<int>();
            public bool Known;

            public TestMaze()
            {
                // Sides 0, 1 and 3 of the pocket are closed. Side 2 is the door, which SetEdge(0,
                // 6, 0, Door) sets from the other square.
                SetEdge(0, 7, 0, MazeNav.Wall);
                SetEdge(0, 7, 1, MazeNav.Wall);
                SetEdge(0, 7, 3, MazeNav.Wall);
                SetEdge(0, 6, 0, MazeNav.Door);
            }

            public void SetEdge(int x, int y, int dir, int code)
            {
                // Both squares of an edge get the code, the neighbour on side (dir + 2) % 4.
                // SetEdge(0, 6, 0, Door) sets keys 192 and 226.
                _edges[(y * 8 + x) * 4 + dir] = code;
                _edges[(MazeNav.NeighborY(y, dir, 8) * 8 + MazeNav.NeighborX(x, dir, 8)) * 4 + (dir + 2) % 4] = code;
            }

            public int Size { get { return 8; } }
            public int Edge(int x, int y, int dir) { return _edges.TryGetValue((y * 8 + x) * 4 + dir, out int code) ? code : MazeNav.Open; }
            public int Place(int x, int y) { return Places.TryGetValue(y * 8 + x, out int kind) ? kind : MazeNav.PlaceNone; }
            public string Label(int x, int y) { return null; }
            public string Target(int x, int y) { return null; }
            public bool HasExplored { get { return Known; } }
            public bool Explored(int x, int y) { return Visited.Contains(y * 8 + x); }
            public bool Dark(int x, int y) { return false; }
            public bool Refused(int x, int y, int dir) { return Refusals.Contains((y * 8 + x) * 4 + dir); }
        }

        // All doors; without dead ends (an empty pocket is one, one with a sign is not); new
        // doors only (one side explored); a refused door in any mode.
        [Theory]
        [InlineData(MazeNav.DoorsAll, false, false, false, true)]
        [InlineData(MazeNav.DoorsNoDeadEnds, false, false, false, false)]
        [InlineData(MazeNav.DoorsNoDeadEnds, true, false, false, true)]
        [InlineData(MazeNav.DoorsNewOnly, true, true, false, true)]
        [InlineData(MazeNav.DoorsNewOnly, true, true, true, false)]
        public void DoorModesListDoorsAndLeaveOutDeadEndPockets(int mode, bool sign, bool nearVisited, bool farVisited, bool listed)
        {
            // HasExplored is true only when a square has been visited.
            var maze = new TestMaze { Known = nearVisited || farVisited };
            // Key 56 is square 0,7, the pocket.
            if (sign) maze.Places[7 * 8] = MazeNav.PlaceSign;
            // Key 48 is square 0,6, the door's near side.
            if (nearVisited) maze.Visited.Add(6 * 8);
            if (farVisited) maze.Visited.Add(7 * 8);
            MazeNav.DoorMode = mode;
            Assert.Equal(listed, MazeNav.IsListedDoor(maze, 0, 6, 0));
            // Key 192 is the north side of 0,6. Once it is refused the door is left out whatever
            // the mode.
            maze.Refusals.Add((6 * 8) * 4);
            Assert.False(MazeNav.IsListedDoor(maze, 0, 6, 0));
            MazeNav.DoorMode = MazeNav.DoorsAll;
        }

        [Fact]
        public void DoorDetailCountsTheDeadEndSideAndWhatIsOnIt()
        {
            var maze = new TestMaze();
            maze.Places[7 * 8] = MazeNav.PlaceSign;
            Assert.Equal("North side is a dead end, 1 square, with a sign.", MazeNav.DoorDetail(maze, 0, 6, 0));
        }

        // The route to the door item ends facing it; the route to the pocket goes through it.
        [Theory]
        [InlineData(0, "Door 3, 2 steps, 2 north, door to the north.")]
        [InlineData(-1, "Sign, 3 steps, 3 north.")]
        public void RouteLeadsToAndThroughADoor(int doorDir, string said)
        {
            var maze = new TestMaze();
            maze.Places[7 * 8] = MazeNav.PlaceSign;
            // DoorDir -1 makes the point a square, the pocket at 0,7. Otherwise it is the door on
            // the north of 0,6.
            var point = new MazePoint { X = 0, Y = doorDir < 0 ? 7 : 6, DoorDir = doorDir, Number = 3, Distance = 3,
                Kind = MazeNav.PlaceSign, Name = "Sign" };
            // From 0,4 the door is 2 steps away, the pocket 3.
            Assert.Equal(said, MazeNav.Home(maze, 0, 4, 0, point, 0, 1));
        }

        // Facing east: a left turn and three steps north; with the wall north of 0,5 closed the
        // walk goes round it.
        [Theory]
        [InlineData(false, new[] { 3, 0, 0, 0 })]
        [InlineData(true, new[] { 3, 0, 1, 0, 3, 0, 3, 0, 1, 0 })]
        public void WalkActionsTurnStepAndGoRoundClosedWalls(bool closed, int[] actions)
        {
            // The pocket, three squares north of 0,4.
            var point = new MazePoint { X = 0, Y = 7, DoorDir = -1, Distance = 3 };
            // Key 160, the north side of 0,5.
            int[] walls = { (5 * 8 + 0) * 4 + 0 };
            // Action 3 turns left, 1 turns right and 0 steps. Closed: left, step to 0,5, right,
            // step to 1,5, left, step to 1,6, left, step to 0,6, right, step to 0,7.
            Assert.Equal(actions, MazeNav.WalkActions(new TestMaze(), 0, 4, 1, point, walls, closed ? 1 : 0));
        }

        // Markup and carriage returns dropped, stars and wide spaces read as spaces, no space
        // before a stop; Japanese-only lines dropped while DropJapanese is set.
        [Theory]
        [InlineData(false, new[] { "Beware the pit.", "\u6ce8\u610f", "Old sign" })]
        [InlineData(true, new[] { "Beware the pit.", "Old sign" })]
        public void MessageLinesAreSquashedAndJapaneseOnlyLinesDropped(bool dropJapanese, string[] lines)
        {
            MazeNav.DropJapanese = dropJapanese;
            // Squashed: the tags, double spaces, stars, the wide space and the space before the
            // stop. The empty line between the carriage return and the next line yields no entry.
            Assert.Equal(lines, MazeNav.MessageLines("<b>Beware</b>  *the*\u3000pit .\r\n\n\u6ce8\u610f\nOld  sign"));
            MazeNav.DropJapanese = false;
        }
    }
}
