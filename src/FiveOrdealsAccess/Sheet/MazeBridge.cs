/*
 * Reads the party's position and the current floor from the running game through reflection and
 * speaks steps, turns, the wall look and items on the floor. It can also walk the party to a
 * chosen item by calling the game's own walk and turn methods. Poll is the entry point: it
 * advances the compass move, the door watch and the step watch, and then handles PageDown, PageUp,
 * Home, End and Delete. Escape or any of those keys ends an automatic walk. LiveMaze wraps the
 * game's map getters so MazeNav can collect, name and route items through IMaze. Doors refused by
 * a locked-door or message screen are kept per scenario and floor in a text file in the BepInEx
 * config folder, and each LiveMaze receives them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FiveOrdealsAccess.Sheet
{
    /// <summary>
    /// Everything is static and shared by Poll, the Harmony prefix and the internal helpers
    /// EventMessage and CurrentView. Bound reflection results are kept here and bound again when
    /// the Unity object behind them is gone.
    /// </summary>
    public static class MazeBridge
    {
        /// <summary>
        /// Typed as UnityEngine.Object, so the null check in Map uses Unity's comparison and also
        /// searches again after the object is destroyed.
        /// </summary>
        private static UnityEngine.Object _mapObj;
        /// <summary>
        /// The map's mazeSet member, read once in Live. It supplies each floor's size code and
        /// floor names.
        /// </summary>
        private static object _mazeSet;
        /// <summary>
        /// These map getters are bound once in Live, keyed on this field being null. Every one of
        /// them takes floor, y and x in that order.
        /// </summary>
        private static MethodInfo _north;
        private static MethodInfo _east;
        private static MethodInfo _south;
        private static MethodInfo _west;
        private static MethodInfo _eventId;
        private static MethodInfo _eventNo;
        private static MethodInfo _eventNo2;
        private static MethodInfo _eventNo3;
        private static MethodInfo _eventFlag;
        /// <summary>
        /// Takes a flag value and a floor, unlike the square getters above it.
        /// </summary>
        private static MethodInfo _scenarioFlag;
        /// <summary>
        /// Bound in BindMessages. If it is destroyed, it is found again and the message cache is
        /// cleared.
        /// </summary>
        private static object _messageSet;
        private static MethodInfo _messageText;
        /// <summary>
        /// Read from the menu's messageText option on every BindMessages call. It also forms the
        /// low bit of each cache key.
        /// </summary>
        private static bool _messageLang;
        private static bool _messageLogged;
        /// <summary>
        /// The key is the book number shifted left one bit, plus the language bit. A book with no
        /// text is cached as null, so it is not asked again.
        /// </summary>
        private static readonly Dictionary<int,string> _messageCache
            = new Dictionary<int,string>();

        /// <summary>
        /// The view seen on the previous WatchMoves call, used to catch the moment the wall look
        /// opens. It is -1 before any reading.
        /// </summary>
        private static int _mvView = -1;
        /// <summary>
        /// int.MinValue means no item has been remembered yet. Together with the next three fields
        /// it identifies the last list item spoken.
        /// </summary>
        private static int _rememberX = int.MinValue;
        private static int _rememberDir = -2;
        private static int _rememberKind = -1;
        /// <summary>
        /// Put after "Stopped by" when a walk gives up. It is cleared before each new action.
        /// </summary>
        private static string _stopReason;
        /// <summary>
        /// Passed on to MazeNav.StepSpeech for every step the watcher speaks.
        /// </summary>
        internal static bool Terse;

        /// <summary>
        /// Set when a refusal screen shows up during a walk. The waiting step then stops 0.3
        /// seconds after its wait instead of at the full give-up time.
        /// </summary>
        private static bool _stepRefused;
        // Whether the locked doors have been loaded from disk yet.
        private static bool _refusedLoaded;
        private static readonly HashSet<int> _defFailed = new HashSet<int>();

        /// <summary>
        /// False until WatchMoves has a position, and reset whenever the maze is not set up. The
        /// next reading then counts as arriving on a floor.
        /// </summary>
        private static bool _mvHave;
        private static int _mvX;
        private static int _mvY;
        private static int _mvFloor;
        private static int _mvFace;

        private static MethodInfo _floorNameE;
        private static MethodInfo _floorNameJ;
        private static MethodInfo _upMark;
        private static MethodInfo _upType;
        private static MethodInfo _downMark;
        private static MethodInfo _downType;
        private static MethodInfo _dark;

        /// <summary>
        /// getMazeSize on mazeSet. It returns a size code per floor, which Live turns into a square
        /// count.
        /// </summary>
        private static MethodInfo _mazeSize;
        /// <summary>
        /// EventTools.GetAutoMaping, handed to each LiveMaze so it can tell explored squares.
        /// </summary>
        private static MethodInfo _autoMap;
        private static UnityEngine.Object _eventObj;
        private static bool _loggedExplore;

        /// <summary>
        /// The list category in use. It persists between presses and only changes with
        /// Shift+PageDown or Shift+PageUp.
        /// </summary>
        private static int _category;
        /// <summary>
        /// Position in the current list. Each press realigns it to the remembered item, because the
        /// list is rebuilt every time.
        /// </summary>
        private static int _index;
        private static int _rememberY;
        private static bool _loggedMiss;
        private static bool _loggedGate;
        /// <summary>
        /// True while an automatic walk runs. Poll then only ticks the walk and ignores list keys.
        /// </summary>
        private static bool _walking;
        /// <summary>
        /// Action codes from MazeNav.WalkActions. _step indexes the next one to carry out.
        /// </summary>
        private static int[] _actions;
        private static int _step;
        // 0 starting an action, 1 waiting for a step to finish, 2 waiting for a turn.
        private static int _phase;
        /// <summary>
        /// Both timers are in real-time seconds from Time.realtimeSinceStartup.
        /// </summary>
        private static float _waitUntil;
        private static float _giveUp;
        /// <summary>
        /// The square the current step started from. Any change of position away from it counts the
        /// step as done.
        /// </summary>
        private static int _fromX;
        private static int _fromY;
        /// <summary>
        /// The facing expected once the current turn ends. Each turn advances it by the action code
        /// modulo 4.
        /// </summary>
        private static int _face;
        /// <summary>
        /// The CommonMenu object whose walk and turn methods are invoked. MenuObject finds it again
        /// once it is destroyed.
        /// </summary>
        private static object _menu;
        private static MethodInfo _fwd;
        private static MethodInfo _fwd2;
        private static MethodInfo _leftTurn;
        private static MethodInfo _rightTurn;
        private static MethodInfo _turnBack;
        /// <summary>
        /// Limits the "not found" log to one line until a menu turns up again.
        /// </summary>
        private static bool _moveMiss;
        /// <summary>
        /// The menu's masTools object. BindText binds again when it dies.
        /// </summary>
        private static object _masTools;
        private static object _dataSet;
        /// <summary>
        /// TextEventData(int, bool). Its presence is part of what marks the text binding as ready.
        /// </summary>
        private static MethodInfo _eventText;
        private static MethodInfo _defE;
        private static MethodInfo _defJ;
        /// <summary>
        /// The menu's textMode option. True puts the Japanese floor name first and clears
        /// MazeNav.DropJapanese.
        /// </summary>
        private static bool _textMode;
        private static bool _textReady;
        private static bool _textLogged;
        /// <summary>
        /// Set while the walk sees a view other than the maze screen. On return, the walk waits 0.2
        /// seconds before carrying on.
        /// </summary>
        private static bool _paused;
        // Where the walk is heading.
        private static int _goalX;
        private static int _goalY;
        private static int _goalDir;
        private static int _goalKind;
        private static string _goalLabel;
        private static int _goalDistance;
        /// <summary>
        /// Keyed by scenario name, a '|' and the floor number. The values are DoorKey codes.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> _refusedDoors
            = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// The cleaned scenario name. "x" is used when the game gives none, so a key never starts
        /// empty.
        /// </summary>
        private static string _scenario = "x";
        /// <summary>
        /// Starts at -10 so the first unforced refresh runs at once.
        /// </summary>
        private static float _scenarioAt = -10f;
        /// <summary>
        /// A shared empty set returned when a floor has no entry and none should be made. It is
        /// only read or removed from, never added to.
        /// </summary>
        private static readonly HashSet<int> _noRefusals = new HashSet<int>();
        /// <summary>
        /// Kept while the Unity object is alive, so the assembly scan in Game is not repeated every
        /// poll.
        /// </summary>
        private static object _gameCache;

        /// <summary>
        /// Door watch state: the last maze-screen position and facing, and whether a refusal screen
        /// has appeared since then.
        /// </summary>
        private static bool _watchHave;
        private static int _watchX;
        private static int _watchY;
        private static int _watchFloor;
        private static int _watchFace;
        private static bool _watchRefusal;

        /// <summary>
        /// When false, the prefix is not installed, and an installed prefix hands every key
        /// straight back to the game.
        /// </summary>
        internal static bool CompassMove = true;
        private static bool _compassInstalled;
        /// <summary>
        /// Installation is tried at most 30 times, one second apart. Setting this to 99 stops
        /// further tries once the key checks are known to be missing.
        /// </summary>
        private static int _compassTries;
        private static float _compassNextTry;
        /// <summary>
        /// The compass direction being carried out, or -1 when idle. A compass key that arrives
        /// while it is set is swallowed and dropped.
        /// </summary>
        private static int _cmpDir = -1;
        /// <summary>
        /// Per thread, so the prefix can recognise its own reflective call to the original method
        /// and let that call run.
        /// </summary>
        [ThreadStatic] private static bool _inOriginal;
        private static int _cmpAct;
        /// <summary>
        /// 0 means the turn has not started, 2 means waiting for the turn to finish, and 1 means
        /// the forward step is next.
        /// </summary>
        private static int _cmpPhase;
        private static float _cmpGiveUp;
        private static float _cmpWait;
        /// <summary>
        /// Tells WatchMoves not to speak the facing change caused by a compass turn. It is cleared
        /// on a step, on the wall look and when the move ends.
        /// </summary>
        private static bool _cmpSilentTurn;

        // A prefix on the maze key checks of MenuView. Returning false keeps
        // the game's own movement code from running for a compass key.
        internal static void TryInstallCompass(string guid)
        {
            // Returns at once after success, when the option is off, or when the try limit is used
            // up. Until then, each call past the one-second timer is one attempt.
            if (_compassInstalled || !CompassMove || _compassTries >= 30) return;
            float now = Time.realtimeSinceStartup;
            if (now < _compassNextTry) return;
            _compassNextTry = now + 1f;
            _compassTries++;

            // MenuView is looked up by name in Assembly-CSharp and may not be loaded yet, in which
            // case this attempt is simply spent.
            Type mt = FindType("MenuView");
            if (mt == null) return;
            MethodInfo keyCheck = mt.GetMethod("InputKeyWaitCheck_MAZE_KEYONLY",
                new Type[] { typeof(int) });
            MethodInfo padCheck = mt.GetMethod("InputKeyWaitCheck_MAZE_PADONLY",
                new Type[] { typeof(int) });
            if (keyCheck == null || padCheck == null)
            {
                _compassTries = 99;
                SheetPlugin.NavLog("Compass move: maze key checks were not found. The game's own controls stay.");
                return;
            }
            var harmony = new Harmony(guid + ".compass");
            // CompassPrefix is public and static, so this lookup with Public and Static finds it.
            var prefix = new HarmonyMethod(
                typeof(MazeBridge).GetMethod("CompassPrefix", BindingFlags.Public | BindingFlags.Static));
            // The keyboard check and the pad check share the same prefix, so both inputs get
            // compass movement.
            harmony.Patch(keyCheck, prefix: prefix);
            harmony.Patch(padCheck, prefix: prefix);
            _compassInstalled = true;
            SheetPlugin.NavLog("Compass move is on.");
        }

        /// <summary>
        /// Harmony fills __instance, Code, __result and __originalMethod by parameter name.
        /// Returning true runs the game's check; returning false skips it and uses __result as its
        /// answer.
        /// </summary>
        public static bool CompassPrefix(object __instance, int Code, ref bool __result,
                                         System.Reflection.MethodBase __originalMethod)
        {
            // The prefix invokes the original below through reflection, which enters this prefix
            // again, so that nested call passes straight through.
            if (_inOriginal) return true;
            if (!CompassMove) return true;
            // Codes that MazeNav does not map to a compass direction give a negative value and are
            // left alone.
            int compass = MazeNav.CompassDirFromCode(Code);
            if (compass < 0) return true;
            try
            {
                object game = GameCached();
                // While an automatic walk runs, the keys stay with the game.
                if (game == null || _walking) return true;
                if (!MazeNav.CompassView(IntOf(game, "ViewNo", -1))) return true;

                // The game's own check still decides whether the key counts as pressed now. The
                // prefix only changes what happens when it does.
                _inOriginal = true;
                bool decided;
                try { decided = (bool)__originalMethod.Invoke(__instance, new object[] { Code }); }
                finally { _inOriginal = false; }
                // The game is told the key was not pressed, so its own movement does not run.
                // TickCompass performs the move instead.
                __result = false;
                if (!decided) return false;
                if (_cmpDir >= 0) return false;

                // Masking keeps the facing in 0 to 3, the same numbering LiveMaze.Edge uses: 0
                // north, 1 east, 2 south, 3 west.
                int facing = IntOf(game, "PartyNowMuki", 0) & 3;
                int act = MazeNav.CompassAction(facing, compass);
                if (act == 0)
                {
                    // Unchanged keys are left to the game.
                    if (Code == 1 || Code == 101)
                    {
                        __result = true;
                        return false;
                    }
                }
                // From here the move is queued. Action 0 starts at phase 1, a plain step. A turn
                // starts at phase 0. The whole move must finish within 2.5 seconds of real time,
                // or TickCompass drops it.
                _cmpDir = compass;
                _cmpAct = act;
                _cmpPhase = (act == 0) ? 1 : 0;
                _cmpWait = 0f;
                _cmpGiveUp = Time.realtimeSinceStartup + 2.5f;
                SheetPlugin.NavLog("Compass " + MazeNav.FaceName(compass)
                    + " from " + MazeNav.FaceName(facing) + ", action " + act + ".");
                return false;
            }
            catch (Exception e)
            {
                _inOriginal = false;
                SheetPlugin.NavLog("Compass key failed: " + e.Message);
                // On any failure the key falls back to the game's own check.
                return true;
            }
        }

        /// <summary>
        /// Carries out the queued compass move a little on each Poll call. Phase 0 starts the turn,
        /// phase 2 waits until the facing equals the compass direction, and phase 1 makes one
        /// forward step after a 0.05 second settle.
        /// </summary>
        private static void TickCompass()
        {
            if (_cmpDir < 0) return;
            object game = GameCached();
            float now = Time.realtimeSinceStartup;
            // The move is dropped if the game object is lost, the maze is no longer set up, or the
            // give-up time has passed.
            if (game == null || !BoolOf(game, "MazeSetUp") || now > _cmpGiveUp)
            {
                SheetPlugin.NavLog("Compass move ended without finishing.");
                _cmpDir = -1;
                _cmpSilentTurn = false;
                return;
            }
            // Off a compass view the move waits without being dropped, but the give-up time above
            // still runs.
            if (!MazeNav.CompassView(IntOf(game, "ViewNo", -1)) || now < _cmpWait) return;
            int facing = IntOf(game, "PartyNowMuki", 0) & 3;
            if (_cmpPhase == 0)
            {
                // If the menu cannot be bound or the turn call fails, the move ends without a
                // spoken line.
                if (!BindMove() || !DoAct(_cmpAct))
                {
                    _cmpDir = -1;
                    return;
                }
                // The turn itself is not announced, only the step after it.
                _cmpSilentTurn = true;
                _cmpPhase = 2;
                return;
            }
            if (_cmpPhase == 2)
            {
                // The facing is compared with the compass direction itself, since both use the
                // same 0 to 3 numbering. Any turn action works the same way here.
                if (facing != _cmpDir) return;
                _cmpPhase = 1;
                _cmpWait = now + 0.05f;
                return;
            }
            // Phase 1 makes a single forward step. The move is finished afterwards whether or not
            // the step started.
            if (!BindMove() || !DoAct(0))
                SheetPlugin.NavLog("Compass step could not start.");
            _cmpDir = -1;
        }

        public static void Poll()
        {
            // Each watcher has its own try block, so a failure in one still lets the others and
            // the key handling run.
            try { TickCompass(); }
            catch (Exception e)
            {
                _cmpDir = -1;
                SheetPlugin.NavLog("Compass move failed: " + e.Message);
            }
            try { WatchDoors(); }
            catch (Exception e) { SheetPlugin.NavLog("Door watch failed: " + e.Message); }
            try { WatchMoves(); }
            catch (Exception e) { SheetPlugin.NavLog("Step watch failed: " + e.Message); }
            // Shift counts while held. The other keys count only on the frame they are pressed.
            bool shift = Down(KeyCode.RightShift) || Down(KeyCode.LeftShift);
            bool pageDown = Pressed(KeyCode.PageDown);
            bool pageUp = Pressed(KeyCode.PageUp);
            bool home = Pressed(KeyCode.Home);
            bool end = Pressed(KeyCode.End);
            bool del = Pressed(KeyCode.Delete);
            // Delete cycles the door list mode. End speaks what is ahead, or the square itself
            // with Shift. PageDown and PageUp move through the list, or change category with
            // Shift. Home describes the item, and Shift+Home walks to it.
            bool any = pageDown || pageUp || home || end || del;
            if (any) SheetPlugin.NavLog("Key " + (shift ? "Shift+" : "")
                + (pageDown ? "PageDown" : pageUp ? "PageUp" : home ? "Home" : end ? "End" : "Delete") + ".");

            // Escape alone only stops the walk. A navigation key stops it and is then handled
            // below against the current position.
            if (_walking && (any || Pressed(KeyCode.Escape)))
            {
                _walking = false;
                _phase = 0;
                _paused = false;
                // Any other key ends the walk and is then handled as usual.
                if (Pressed(KeyCode.Escape) && !any) { Say("Stopped."); return; }
            }

            // While no key interrupts, the walk advances one tick and the list keys are not read.
            if (_walking)
            {
                TickWalk();
                return;
            }

            if (!any) return;
            object game = Game();
            if (game == null)
            {
                SheetPlugin.NavSay("Maze position is not ready.", true);
                return;
            }
            if (!InMaze(game))
            {
                // In a text entry screen, and on the credits whose keys these are, this stays quiet.
                if (!TextEntryView(game) && IntOf(game, "ViewNo", -1) != CreditsReader.CreditsView) SheetPlugin.NavSay("Not in the maze.", true);
                return;
            }

            // Delete counts only when pressed alone. The mode takes three values in turn and wraps
            // back to the first.
            if (del && !pageDown && !pageUp && !home && !end)
            {
                MazeNav.DoorMode = (MazeNav.DoorMode + 1) % 3;
                if (MazeNav.DoorMode == MazeNav.DoorsAll) Say("All doors.");
                else if (MazeNav.DoorMode == MazeNav.DoorsNoDeadEnds) Say("Doors without dead ends.");
                else Say("New doors only.");
                return;
            }

            int x = IntOf(game, "PartyNowX", 0);
            int y = IntOf(game, "PartyNowY", 0);
            int floor = IntOf(game, "PartyNowMap", 0);
            int facing = IntOf(game, "PartyNowMuki", 0) & 3;
            // The scenario is refreshed here on every key press, so the refused doors passed to
            // Live belong to the current scenario.
            RefreshScenario(game, true);

            // Text mode lives in the saved options, so it is read here.
            BindText();
            LiveMaze maze = Live(floor);
            if (maze == null)
            {
                SheetPlugin.NavSay("Maze map is not ready.", true);
                return;
            }

            // End counts only without the list keys and Home.
            if (end && !pageDown && !pageUp && !home)
            {
                if (shift) Say(MazeNav.SquareLine(maze, x, y));
                else Say(MazeNav.Ahead(maze, x, y, facing));
                return;
            }

            // The search tries up to CategoryCount categories in the chosen direction. The last
            // try is the current category itself, so it is chosen again only when no other
            // category has items.
            if (shift && (pageDown || pageUp))
            {
                int dir = pageDown ? 1 : -1;
                MazePoint[] first = null;
                for (int t = 1; t <= MazeNav.CategoryCount; t++)
                {
                    int cat = MazeNav.Wrap(_category + dir * t, MazeNav.CategoryCount);
                    MazePoint[] found = MazeNav.Collect(maze, x, y, cat);
                    if (found.Length == 0) continue;
                    _category = cat;
                    first = found;
                    break;
                }
                if (first == null) { Say("Nothing listed on this floor."); return; }
                // A newly chosen category starts at its first item, and that item becomes the
                // remembered one.
                _index = 0;
                MazePoint p = first[0];
                MazeNav.Fill(maze, p);
                Remember(p);
                Say(MazeNav.CategoryName(_category) + ", " + first.Length + ". " + MazeNav.ItemLine(p, 0, first.Length));
                return;
            }

            // The list is rebuilt from the party's square on every press, so its order can change
            // as the party moves. The remembered item is what keeps the place.
            MazePoint[] points = MazeNav.Collect(maze, x, y, _category);
            if (points.Length == 0)
            {
                if (_category == MazeNav.CategoryDoors && MazeNav.DoorMode != MazeNav.DoorsAll)
                    Say("No doors in this list. Press Delete to change it.");
                else Say("No " + MazeNav.CategoryName(_category).ToLower() + " on this floor.");
                return;
            }
            string wrapText = "";
            // Plain PageDown, PageUp and Home go through KeepOrMove. Home sets neither direction,
            // so it stays on the remembered item.
            if (!shift)
            {
                // was is the remembered item's index before the move. Example: with 5 items and
                // the remembered item at 4, PageDown gives index 0 and the line starts with "Top.
                // ".
                bool had = Has(points);
                int was = had ? Find(points) : -1;
                _index = KeepOrMove(_index, points, pageDown, pageUp);
                // Having reached the outermost items, the next press wraps to
                // the other end and that is said.
                if (had && points.Length > 1)
                {
                    if (pageDown && was == points.Length - 1 && _index == 0) wrapText = "Top. ";
                    if (pageUp && was == 0 && _index == points.Length - 1) wrapText = "Bottom. ";
                }
            }
            // The clamp matters for Shift+Home, which skips KeepOrMove and may carry an index from
            // an earlier, longer list.
            if (_index < 0) _index = 0;
            if (_index >= points.Length) _index = points.Length - 1;
            MazePoint point = points[_index];
            MazeNav.Fill(maze, point);
            Remember(point);
            // The item is filled and remembered before the walk starts, so a later list press
            // continues from it.
            if (home && shift && !pageDown && !pageUp)
            {
                BeginWalk(maze, x, y, facing, point);
                return;
            }
            if (home)
            {
                Say(MazeNav.Home(maze, x, y, facing, point, _index, points.Length));
                return;
            }
            Say(wrapText + MazeNav.ItemLine(point, _index, points.Length));
        }

        /// <summary>
        /// These four values are what Find and KeepOrMove match on the next press.
        /// </summary>
        private static void Remember(MazePoint point)
        {
            _rememberX = point.X;
            _rememberY = point.Y;
            _rememberDir = point.DoorDir;
            _rememberKind = point.Kind;
        }

        /// <summary>
        /// True when the remembered item is still in the freshly built list.
        /// </summary>
        private static bool Has(MazePoint[] points) { return Find(points) >= 0; }

        // Two separate door or target items can share a square and side, so
        // the remembered point also has to match by kind.
        private static int Find(MazePoint[] points)
        {
            // Returns -1 when nothing is remembered yet, or when the remembered item is no longer
            // in the list.
            if (_rememberX == int.MinValue) return -1;
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i].X == _rememberX && points[i].Y == _rememberY
                    && points[i].DoorDir == _rememberDir && points[i].Kind == _rememberKind) return i;
            }
            return -1;
        }

        // Speaks each step and turn by watching the party's position.
        // View 200 is the maze and 201 is the wall look.
        private static void WatchMoves()
        {
            // Compares the party with the previous reading. The first reading or a new floor
            // counts as arrival, a new square as a step, and a new facing alone as a turn.
            // Position fields are updated even during a walk, so the next change after the walk is
            // measured from where it ended.
            object game = GameCached();
            if (game == null) return;
            int view = IntOf(game, "ViewNo", -1);
            if (!BoolOf(game, "MazeSetUp"))
            {
                // Leaving the maze forgets the position, so coming back is spoken as arriving on a
                // floor.
                _mvHave = false;
                _mvView = view;
                return;
            }
            int prevView = _mvView;
            _mvView = view;

            // Only the change into view 201 is spoken, not every poll while the wall look stays
            // open.
            if (view == 201 && prevView != 201 && !_walking)
            {
                _cmpSilentTurn = false;
                // The facing is refreshed here, so the direction seen in the wall look is not
                // spoken again as a turn when view 200 returns.
                if (_mvHave) _mvFace = IntOf(game, "PartyNowMuki", 0) & 3;
                Say("Wall.");
                return;
            }

            // Positions are only read on the maze screen. Other views leave the stored reading as
            // it was.
            if (view != 200) return;
            int x = IntOf(game, "PartyNowX", 0);
            int y = IntOf(game, "PartyNowY", 0);
            int floor = IntOf(game, "PartyNowMap", 0);
            int face = IntOf(game, "PartyNowMuki", 0) & 3;
            // Example: a stored reading of 3,4 facing 0 on floor 1, then 3,5 facing 0 on floor 1,
            // gives stepped. Then 3,5 facing 1 gives turned.
            bool moved = !_mvHave || floor != _mvFloor;
            bool stepped = !moved && (x != _mvX || y != _mvY);
            bool turned = !moved && !stepped && face != _mvFace;
            _mvHave = true;
            _mvX = x; _mvY = y; _mvFloor = floor; _mvFace = face;
            // Nothing changed since the last reading, so nothing is said.
            if (!moved && !stepped && !turned) return;
            BindText();
            LiveMaze maze = Live(floor);
            if (maze == null) return;

            if (moved)
            {
                if (_walking)
                {
                    // A floor change ends the walk.
                    _walking = false;
                    _phase = 0;
                }
                Say(MazeNav.FloorArrival(maze.FloorLabel(floor), floor, x, y, face));
                return;
            }
            // The walk speaks its own result lines.
            if (_walking) return;
            if (stepped)
            {
                _cmpSilentTurn = false;
                Say(MazeNav.StepSpeech(maze, x, y, face, Terse));
            }
            else if (_cmpSilentTurn)
            {
                // A compass turn is not announced.
                _cmpSilentTurn = false;
                return;
            }
            else Say(MazeNav.TurnSpeech(maze, x, y, face));
        }

        // Actions: 0 step, 1 right, 2 back, 3 left.
        private static void BeginWalk(LiveMaze maze, int x, int y, int facing, MazePoint point)
        {
            // Null means no route was found. An empty array means the party already stands at the
            // item, or in front of the door when the item is a door.
            int[] actions = MazeNav.WalkActions(maze, x, y, facing, point);
            string label = MazeNav.PointName(point);
            if (actions == null) { Say(label + ". No open path."); return; }
            if (actions.Length == 0)
            {
                if (point.DoorDir >= 0) Say(label + ". The door is ahead.");
                else Say(label + ". You are already there.");
                return;
            }
            // The walk only starts once the menu's five walk methods are bound.
            if (!BindMove()) { Say("Cannot walk yet."); return; }
            _actions = actions;
            _step = 0;
            _phase = 0;
            _paused = false;
            _stepRefused = false;
            // The goal fields record the item the walk heads for.
            _goalX = point.X; _goalY = point.Y; _goalDir = point.DoorDir; _goalKind = point.Kind;
            _goalLabel = point.Label; _goalDistance = point.Distance;
            // The turn target and the step origin start from the party's current facing and
            // square.
            _face = facing; _fromX = x; _fromY = y;
            _walking = true;
            SheetPlugin.NavLog("Walk started. " + actions.Length + " actions.");
            Say(label + ". Walking.");
        }

        /// <summary>
        /// One tick of the walk per Poll. Phase 0 issues the next action once _waitUntil has
        /// passed. Phase 1 waits for the square to change. Phase 2 waits for the facing to equal
        /// _face. A fight, leaving the maze or losing the game object ends the walk.
        /// </summary>
        private static void TickWalk()
        {
            object game = GameCached();
            if (game == null) { _walking = false; return; }
            if (!InMaze(game)) { _walking = false; return; }
            int view = IntOf(game, "ViewNo", -1);
            if (BattleLogic.IsBattleView(view))
            {
                _walking = false;
                _phase = 0;
                SheetPlugin.NavLog("Walk ended by a fight.");
                SheetPlugin.NavSay("Stopped by a fight.", false);
                return;
            }
            float now = Time.realtimeSinceStartup;
            int x = IntOf(game, "PartyNowX", 0);
            int y = IntOf(game, "PartyNowY", 0);
            int facing = IntOf(game, "PartyNowMuki", 0) & 3;
            // Movement is checked before the view, so a step that lands just as another screen
            // opens is still counted.
            if (_phase == 1 && (x != _fromX || y != _fromY))
            {
                _fromX = x; _fromY = y;
                _step++;
                _phase = 0;
                _stepRefused = false;
                _stopReason = null;
                SheetPlugin.NavLog("Walk moved.");
                // When the last action was a step, arrival is spoken here. The second argument is
                // true only on the maze screen.
                if (_actions == null || _step >= _actions.Length)
                {
                    Arrive(facing, view == 200);
                    return;
                }
            }
            // A locked door or a message box means the step was refused.
            if (view == 208) { _stepRefused = true; _stopReason = "a locked door"; }
            // A locked-door reason already set is kept, and the message reason only fills an empty
            // one.
            if (view == 250 || view == 260) { _stepRefused = true; if (_stopReason == null) _stopReason = "a message"; }
            // The wall look pauses the walk and counts as a refusal.
            if (view == 201) { _paused = true; _stepRefused = true; _stopReason = "a wall"; return; }
            // Any other screen pauses the walk without a give-up. It resumes when view 200
            // returns.
            if (view != 200) { _paused = true; return; }
            // On return both timers restart, giving a waiting step or turn fresh time: a 0.2
            // second wait and a give-up 1.5 seconds after return.
            if (_paused)
            {
                _paused = false;
                // Wait a moment for the game to settle before the next step.
                _waitUntil = now + 0.2f;
                _giveUp = now + 1.5f;
            }
            if (_phase == 1)
            {
                // Example: a step issued at 10.0 waits until 10.5. If a refusal screen was seen
                // and the square has not changed by 10.8, the walk stops. Without a refusal it
                // stops at 11.8.
                if (_stepRefused && now >= _waitUntil + 0.3f)
                { StopBlocked("Walk refused by a door or message.", _stopReason ?? "a door"); return; }
                if (now >= _giveUp) StopBlocked("Walk step did not move.", _stopReason ?? "something in the way");
                return;
            }
            if (_phase == 2)
            {
                // Example: facing east (1) with action 3 sets _face to (1 + 3) % 4 = 0, so the
                // turn ends once the game reports north and 0.3 seconds have passed.
                if (facing == _face && now >= _waitUntil)
                {
                    _step++;
                    _phase = 0;
                    return;
                }
                if (now >= _giveUp) StopBlocked("Walk turn did not finish.", "a turn that did not finish");
                return;
            }
            if (now < _waitUntil) return;
            // Reached when the final action was a turn, since a final step arrives in the movement
            // check above.
            if (_actions == null || _step >= _actions.Length) { Arrive(facing, true); return; }
            // The menu is bound again if it was destroyed since the last action.
            if (!Alive(_menu) && !BindMove()) { _walking = false; Say("Cannot walk yet."); return; }
            int act = _actions[_step];
            _stepRefused = false;
            _stopReason = null;
            if (!DoAct(act)) { _walking = false; Say("Cannot walk yet."); return; }
            if (act == 0)
            {
                _phase = 1;
                _fromX = x; _fromY = y;
                _waitUntil = now + 0.5f;
                _giveUp = now + 1.8f;
            }
            else
            {
                // The turn target is worked out here from the action code, not read back from the
                // game.
                _face = (_face + act) % 4;
                _phase = 2;
                _waitUntil = now + 0.3f;
                _giveUp = now + 1.5f;
            }
        }

        /// <summary>
        /// Clears the walk state, so Poll handles keys again from the next call.
        /// </summary>
        private static void Arrive(int facing, bool walkingScreen)
        {
            _walking = false;
            _phase = 0;
            _paused = false;
            SheetPlugin.NavLog("Walk arrived.");
            SheetPlugin.NavSay("Arrived. Facing " + MazeNav.FaceName(facing) + ".", walkingScreen);
        }

        /// <summary>
        /// Clears the walk state and speaks the reason. The log line stays separate from the spoken
        /// one.
        /// </summary>
        private static void StopBlocked(string log, string reason)
        {
            _walking = false;
            _phase = 0;
            _paused = false;
            SheetPlugin.NavLog(log);
            SheetPlugin.NavSay("Stopped by " + reason + ".", false);
        }

        /// <summary>
        /// Looks up the menu on every call, but binds the five walk methods once. All five must be
        /// found for a walk to start.
        /// </summary>
        private static bool BindMove()
        {
            object menu = MenuObject();
            if (menu == null)
            {
                if (!_moveMiss) { _moveMiss = true; SheetPlugin.NavLog("CommonMenu was not found."); }
                return false;
            }
            _moveMiss = false;
            // Once bound, the methods are reused for any later menu object.
            if (_fwd != null && _fwd2 != null && _leftTurn != null && _rightTurn != null && _turnBack != null)
                return true;
            // Non-public methods are included in the search.
            BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type t = menu.GetType();
            _fwd = t.GetMethod("foward_walk", bf);
            _fwd2 = t.GetMethod("foward_walk2", bf);
            _leftTurn = t.GetMethod("left_turn", bf);
            _rightTurn = t.GetMethod("right_turn", bf);
            _turnBack = t.GetMethod("turn_back", bf);
            if (_fwd == null || _fwd2 == null || _leftTurn == null || _rightTurn == null || _turnBack == null)
            { SheetPlugin.NavLog("Walk methods were not found."); return false; }
            return true;
        }

        // 0 step, 1 right, 2 back, 3 left.
        private static bool DoAct(int act)
        {
            try
            {
                // Action 3 and any unknown code fall back to the left turn.
                MethodInfo m = _leftTurn;
                if (act == 0) m = ForwardMethod();
                else if (act == 1) m = _rightTurn;
                else if (act == 2) m = _turnBack;
                // A destroyed menu returns false, and the caller then stops the walk or the
                // compass move.
                if (m == null || !Alive(_menu)) return false;
                m.Invoke(_menu, null);
                SheetPlugin.NavLog("Walk action " + act + ".");
                return true;
            }
            catch (Exception e)
            {
                SheetPlugin.NavLog("Walk step failed: " + e.Message);
                return false;
            }
        }

        // foward_walk2 is used when the mazeKeyFoward option is off.
        private static MethodInfo ForwardMethod()
        {
            // Only a boolean false option selects foward_walk2. A missing or non-boolean value
            // keeps foward_walk.
            object opt = Member(Member(_menu, "optionSet"), "mazeKeyFoward");
            if (opt is bool && !(bool)opt) return _fwd2;
            return _fwd;
        }

        private static object MenuObject()
        {
            // Returns the cached menu while it is alive. Otherwise it asks this plugin's
            // GameState.GetCommonMenu through reflection, then falls back to searching the scene
            // for a CommonMenu object.
            if (Alive(_menu)) return _menu;
            _menu = null;
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // GameState is reached by name through reflection, not called directly.
                if (asms[i].GetName().Name != "FiveOrdealsAccess") continue;
                Type gsType = asms[i].GetType("FiveOrdealsAccess.GameState");
                if (gsType == null) continue;
                MethodInfo gm = gsType.GetMethod("GetCommonMenu",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (gm == null) continue;
                object found = gm.Invoke(null, null);
                if (Alive(found)) { _menu = found; return _menu; }
            }
            Type t = FindType("CommonMenu");
            if (t == null) return null;
            _menu = UnityEngine.Object.FindObjectOfType(t);
            if (!Alive(_menu)) { _menu = null; return null; }
            return _menu;
        }

        // The message text of an event book, read through
        // MessageSet.getMessageText(lang, book, type, bit) for two types and
        // eight bits, joined by lines and cached per book and language.
        internal static string EventMessage(int book)
        {
            // Book 0 and negative books give null.
            if (book <= 0) return null;
            BindText();
            if (!BindMessages()) return null;
            // Example: book 5 with the Japanese flag set gives key (5 << 1) | 1 = 11, and in
            // English the key is 10. The two languages are therefore cached apart.
            int key = (book << 1) | (_messageLang ? 1 : 0);
            string cached;
            if (_messageCache.TryGetValue(key, out cached)) return cached;
            var sb = new StringBuilder();
            try
            {
                for (int type = 0; type < 2; type++)
                for (int bit = 0; bit < 8; bit++)
                {
                    string line = null;
                    // A single line that throws is skipped, so one bad entry does not lose the
                    // others.
                    try { line = _messageText.Invoke(_messageSet, new object[] { _messageLang, book, type, bit }) as string; }
                    catch { line = null; }
                    if (string.IsNullOrEmpty(line)) continue;
                    sb.Append(line).Append('\n');
                }
            }
            catch (Exception e) { SheetPlugin.NavLog("Event message failed for " + book + ": " + e.Message); }
            // An empty result is cached as null, the same value callers get for a book with no
            // text.
            string result = sb.Length == 0 ? null : sb.ToString();
            _messageCache[key] = result;
            return result;
        }

        private static bool BindMessages()
        {
            // The language is read on every call, even when already bound, so the cache key
            // follows the current option.
            object lang = Member(Member(MenuObject(), "optionSet"), "messageText");
            _messageLang = lang is bool && (bool)lang;
            if (Alive(_messageSet) && _messageText != null) return true;
            // The cache is cleared only when the MessageSet has to be bound again.
            _messageCache.Clear();
            Type t = FindType("MessageSet");
            if (t == null) return false;
            _messageSet = UnityEngine.Object.FindObjectOfType(t);
            if (!Alive(_messageSet)) return false;
            _messageText = t.GetMethod("getMessageText",
                new Type[] { typeof(bool), typeof(int), typeof(int), typeof(int) });
            // The first binding attempt logs whether the method was found, once per run.
            if (!_messageLogged)
            {
                _messageLogged = true;
                SheetPlugin.NavLog("Event messages " + (_messageText != null ? "ready" : "missing")
                    + ". Japanese " + _messageLang + ".");
            }
            return _messageText != null;
        }

        private static void BindText()
        {
            // Once bound, this returns at once while masTools lives, so the textMode option is
            // read again only after masTools must be bound anew.
            if (_textReady && Alive(_masTools) && _eventText != null) return;
            _textReady = false;
            object menu = MenuObject();
            if (menu == null) return;
            object masTools = Member(menu, "masTools");
            if (!Alive(masTools)) return;
            MethodInfo eventText = masTools.GetType().GetMethod("TextEventData",
                new Type[] { typeof(int), typeof(bool) });
            if (eventText == null)
            {
                if (!_textLogged) { _textLogged = true; SheetPlugin.NavLog("TextEventData was not found."); }
                return;
            }
            _masTools = masTools;
            _eventText = eventText;
            object set = Member(masTools, "mazeSet");
            // Present, not Alive, is used because mazeSet may be a plain object and not a Unity
            // object.
            if (Present(set))
            {
                _dataSet = set;
                _defE = set.GetType().GetMethod("getSystemDataDefTextE", new Type[] { typeof(int) });
                _defJ = set.GetType().GetMethod("getSystemDataDefTextJ", new Type[] { typeof(int) });
            }
            object opt = Member(Member(menu, "optionSet"), "textMode");
            _textMode = opt is bool && (bool)opt;
            // DropJapanese is the opposite of textMode.
            MazeNav.DropJapanese = !_textMode;
            _textReady = true;
            if (!_textLogged) { _textLogged = true; SheetPlugin.NavLog("Event names are ready."); }
        }

        // A null check is not enough for a Unity object, since one that has
        // been destroyed is not null but its methods throw.
        private static bool Present(object obj)
        {
            // Unlike Alive, any non-Unity object that is not null counts as present.
            if (obj == null) return false;
            UnityEngine.Object u = obj as UnityEngine.Object;
            return u == null || u != (UnityEngine.Object)null;
        }

        // A Unity object that has been destroyed is not null, but its methods
        // throw.
        private static bool Alive(object obj)
        {
            // Anything that is not a Unity object counts as not alive, even when it is not null.
            return obj is UnityEngine.Object && (UnityEngine.Object)obj != null;
        }

        private static void Say(string line)
        {
            // Every line spoken through this helper passes true to NavSay. The walk's stop and
            // arrival lines call NavSay directly and may pass false.
            SheetPlugin.NavSay(line, true);
        }

        private static int KeepOrMove(int index, MazePoint[] points, bool pageDown, bool pageUp)
        {
            // Searches for the remembered item first. Without a match, PageUp alone goes to the
            // last item and anything else to the first.
            if (points.Length == 0) return 0;
            bool found = false;
            if (_rememberX != int.MinValue)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    if (points[i].X == _rememberX && points[i].Y == _rememberY
                        && points[i].DoorDir == _rememberDir && points[i].Kind == _rememberKind)
                    { index = i; found = true; break; }
                }
            }
            if (!found) return pageUp && !pageDown ? points.Length - 1 : 0;
            // Example: with 3 items and the remembered item at 2, PageDown gives 3, which wraps to
            // 0. With both keys pressed, the index stays where it was.
            if (pageDown) index++;
            if (pageUp) index--;
            if (index < 0) index = points.Length - 1;
            if (index >= points.Length) index = 0;
            return index;
        }

        // Views where text is entered.
        private static bool TextEntryView(object game)
        {
            // Poll uses this to stay quiet, rather than saying it is not in the maze, while text
            // is being typed.
            int view = IntOf(game, "ViewNo", -1);
            return view == 17 || view == 26 || view == 32 || view == 66 || view == 89;
        }

        internal static int CurrentView()
        {
            object game = GameCached();
            // Gives -1 when the game object cannot be found.
            return game == null ? -1 : IntOf(game, "ViewNo", -1);
        }

        private static object GameCached()
        {
            // A result that is not a Unity object fails Alive, so it is fetched again on every
            // call.
            if (Alive(_gameCache)) return _gameCache;
            _gameCache = Game();
            return _gameCache;
        }

        private static void RefreshScenario(object game, bool force)
        {
            float now = Time.realtimeSinceStartup;
            // Without force, the name is read at most once a second.
            if (!force && now < _scenarioAt + 1f) return;
            _scenarioAt = now;
            object code = Member(game, "scNameCode");
            string name = code is string ? (string)code : "x";
            // An empty name also becomes "x".
            if (string.IsNullOrEmpty(name)) name = "x";
            // The name becomes a field of a list line, so it cannot carry a
            // separator of its own.
            _scenario = name.Replace('|', '_').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static string DoorsFile()
        {
            // Stored in BepInEx's config folder.
            return System.IO.Path.Combine(Paths.ConfigPath, "FiveOrdealsAccess_locked_doors.txt");
        }

        private static HashSet<int> RefusedSet(int floor, bool create)
        {
            // LoadRefused runs before any lookup, so entries from the file are present before a
            // first save could overwrite it.
            LoadRefused();
            // Example: scenario "x" on floor 3 gives key "x|3".
            string key = _scenario + "|" + floor;
            HashSet<int> set;
            if (_refusedDoors.TryGetValue(key, out set)) return set;
            if (!create) return _noRefusals;
            set = new HashSet<int>();
            _refusedDoors[key] = set;
            return set;
        }

        /// <summary>
        /// Packs y, x and the side into one int. Example: x 5, y 2, dir 1 gives ((2 &lt;&lt; 8 | 5)
        /// &lt;&lt; 2) | 1 = 2069. Coordinates are masked to 0 to 255.
        /// </summary>
        private static int DoorKey(int x, int y, int dir)
        {
            return ((y & 255) << 8 | (x & 255)) << 2 | (dir & 3);
        }

        private static void LoadRefused()
        {
            // The file is read once per run, even if reading fails.
            if (_refusedLoaded) return;
            _refusedLoaded = true;
            try
            {
                string file = DoorsFile();
                if (!System.IO.File.Exists(file)) return;
                foreach (string line in System.IO.File.ReadAllLines(file))
                {
                    // Each line is scenario|floor|x|y|dir. Lines with another field count or a bad
                    // number are skipped.
                    string[] f = line.Split('|');
                    if (f.Length != 5) continue;
                    int floor, x, y, dir;
                    if (!int.TryParse(f[1], out floor) || !int.TryParse(f[2], out x)
                        || !int.TryParse(f[3], out y) || !int.TryParse(f[4], out dir)) continue;
                    string key = f[0] + "|" + floor;
                    HashSet<int> set;
                    if (!_refusedDoors.TryGetValue(key, out set))
                    {
                        set = new HashSet<int>();
                        _refusedDoors[key] = set;
                    }
                    set.Add(DoorKey(x, y, dir));
                }
                SheetPlugin.NavLog("Locked doors loaded.");
            }
            catch (Exception e) { SheetPlugin.NavLog("Locked doors could not be read: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file from memory on every change.
        /// </summary>
        private static void SaveRefused()
        {
            try
            {
                var lines = new List<string>();
                foreach (KeyValuePair<string, HashSet<int>> p in _refusedDoors)
                {
                    // The key is split at its last '|', which works because scenario names have
                    // '|' replaced.
                    int at = p.Key.LastIndexOf('|');
                    if (at < 0) continue;
                    string scenario = p.Key.Substring(0, at);
                    string floor = p.Key.Substring(at + 1);
                    foreach (int key in p.Value)
                    {
                        // Undoes DoorKey. 2069 gives dir 1, x (2069 >> 2) & 255 = 5 and y (2069 >>
                        // 10) & 255 = 2.
                        int dir = key & 3;
                        int y = (key >> 10) & 255;
                        int x = (key >> 2) & 255;
                        lines.Add(scenario + "|" + floor + "|" + x + "|" + y + "|" + dir);
                    }
                }
                System.IO.File.WriteAllLines(DoorsFile(), lines.ToArray());
            }
            catch (Exception e) { SheetPlugin.NavLog("Locked doors could not be saved: " + e.Message); }
        }

        // A door is remembered as locked when a locked door or message screen
        // came up and the party is then back on the same square, facing the
        // same way. Moving to another square forgets the doors passed through.
        private static void WatchDoors()
        {
            object game = GameCached();
            if (game == null) return;
            if (!BoolOf(game, "MazeSetUp"))
            {
                _watchHave = false;
                _watchRefusal = false;
                return;
            }
            int view = IntOf(game, "ViewNo", -1);
            // A refusal screen is noted only when a maze-screen position was already recorded.
            if (view == 208 || view == 250 || view == 260)
            {
                if (_watchHave) _watchRefusal = true;
                return;
            }
            // Position is only compared on the maze screen.
            if (view != 200) return;
            RefreshScenario(game, false);
            int x = IntOf(game, "PartyNowX", 0);
            int y = IntOf(game, "PartyNowY", 0);
            int floor = IntOf(game, "PartyNowMap", 0);
            int face = IntOf(game, "PartyNowMuki", 0) & 3;
            // A move to another square on the same floor clears refusals for the side crossed.
            // Otherwise, a refusal seen while standing still, with the same facing, records the
            // door in front.
            if (_watchHave && floor == _watchFloor && (x != _watchX || y != _watchY))
                ForgetRefusal(floor, _watchX, _watchY, x, y);
            else if (_watchHave && _watchRefusal && floor == _watchFloor && face == _watchFace)
                RememberRefusal(floor, x, y, face);
            // Every maze-screen poll clears the refusal flag, so a refusal must be followed by the
            // party's next maze-screen reading to count.
            _watchRefusal = false;
            _watchHave = true;
            _watchX = x; _watchY = y; _watchFloor = floor; _watchFace = face;
        }

        private static void RememberRefusal(int floor, int x, int y, int dir)
        {
            // Only an edge that MazeNav reads as a door is recorded. A door already recorded is
            // not saved again.
            LiveMaze maze = Live(floor);
            if (maze == null) return;
            if (MazeNav.NormalizeEdge(maze.Edge(x, y, dir)) != MazeNav.Door) return;
            HashSet<int> set = RefusedSet(floor, true);
            int key = DoorKey(x, y, dir);
            if (set.Contains(key)) return;
            // Whether the door is listed is checked before adding, so the spoken notice only comes
            // when the door drops out of a list.
            bool listed = MazeNav.IsListedDoor(maze, x, y, dir);
            set.Add(key);
            SaveRefused();
            SheetPlugin.NavLog("Locked door remembered. Floor " + floor + " square "
                + x + "," + y + " facing " + dir + ". Listed " + listed + ".");
            if (listed) SheetPlugin.NavSay("Door removed from list, locked.", false);
        }

        // A door the party has walked through is not locked after all.
        private static void ForgetRefusal(int floor, int fromX, int fromY, int toX, int toY)
        {
            // Without a stored set, nothing is created or loaded beyond LoadRefused.
            HashSet<int> set = RefusedSet(floor, false);
            if (set.Count == 0) return;
            LiveMaze maze = Live(floor);
            if (maze == null) return;
            bool removed = false;
            // Finds the side that leads from the old square to the new one and removes both faces
            // of that door. A jump to a square that is not a neighbour removes nothing.
            for (int dir = 0; dir < 4; dir++)
            {
                if (MazeNav.NeighborX(fromX, dir, maze.Size) != toX
                    || MazeNav.NeighborY(fromY, dir, maze.Size) != toY) continue;
                if (set.Remove(DoorKey(fromX, fromY, dir))) removed = true;
                // The opposite side is (dir + 2) & 3. Example: leaving east (1) means the door is
                // west (3) from the new square.
                if (set.Remove(DoorKey(toX, toY, (dir + 2) & 3))) removed = true;
            }
            if (removed)
            {
                SaveRefused();
                SheetPlugin.NavLog("Locked door passed, forgotten.");
            }
        }

        // In the maze when it is set up, or on any view from 200 to 260.
        private static bool InMaze(object game)
        {
            bool set = BoolOf(game, "MazeSetUp");
            int view = IntOf(game, "ViewNo", -1);
            // The first check only is logged, to show the state the maze gate saw.
            if (!_loggedGate)
            {
                _loggedGate = true;
                SheetPlugin.NavLog("Maze check. View " + view + ". Maze set up " + set + ".");
            }
            if (set) return true;
            return view >= 200 && view <= 260;
        }

        /// <summary>
        /// Builds a new LiveMaze on every call, with the current floor's size and refused doors.
        /// The getters themselves are bound only once.
        /// </summary>
        private static LiveMaze Live(int floor)
        {
            object inst = Map();
            if (inst == null) return null;
            // The map getters are bound from the MapTools type the first time only. A getter that
            // is missing stays null and LiveMaze falls back to a default.
            if (_north == null)
            {
                Type t = inst.GetType();
                _north = t.GetMethod("getMapNorth");
                _east = t.GetMethod("getMapEast");
                _south = t.GetMethod("getMapSouth");
                _west = t.GetMethod("getMapWest");
                _eventId = t.GetMethod("getMapEventId");
                _eventNo = t.GetMethod("getMapEventNo1");
                _eventNo2 = t.GetMethod("getMapEventNo2");
                _eventNo3 = t.GetMethod("getMapEventNo3");
                _eventFlag = t.GetMethod("getMapEventFlag");
                _scenarioFlag = t.GetMethod("getSinarioMapFlag", new Type[] { typeof(int), typeof(int) });
                _upMark = t.GetMethod("getFlorUpMark");
                _upType = t.GetMethod("getFlorUpType");
                _downMark = t.GetMethod("getFlorDownMark");
                _downType = t.GetMethod("getFlorDownType");
                _dark = t.GetMethod("getFlorDarkZone");
            }
            BindExplored();
            if (_mazeSet == null)
            {
                _mazeSet = Member(inst, "mazeSet");
                if (_mazeSet != null)
                {
                    Type t = _mazeSet.GetType();
                    _mazeSize = t.GetMethod("getMazeSize");
                    _floorNameE = t.GetMethod("getMazeDataNameEp", new Type[] { typeof(int) });
                    _floorNameJ = t.GetMethod("getMazeDataNameJp", new Type[] { typeof(int) });
                }
            }
            // If getMazeSize is missing or throws, the size stays 2 and the floor is treated as 24
            // squares.
            int size = 2;
            if (_mazeSize != null)
            {
                try { size = (int)_mazeSize.Invoke(_mazeSet, new object[] { floor }); }
                catch { size = 2; }
            }
            // Size 0 is a 16 square floor, 1 a 20 square floor and any other
            // size a 24 square floor.
            int floorSize = size == 1 ? 20 : (size == 0 ? 16 : 24);
            return new LiveMaze()
            {
                Map = inst,
                Floor = floor,
                FloorSize = floorSize,
                North = _north,
                East = _east,
                South = _south,
                West = _west,
                EventId = _eventId,
                EventNo = _eventNo,
                EventNo2 = _eventNo2,
                EventNo3 = _eventNo3,
                EventFlag = _eventFlag,
                ScenarioFlag = _scenarioFlag,
                MazeSet = _mazeSet,
                NameE = _floorNameE,
                NameJ = _floorNameJ,
                UpMark = _upMark,
                UpType = _upType,
                DownMark = _downMark,
                DownType = _downType,
                DarkZone = _dark,
                AutoMap = _autoMap,
                Events = _eventObj,
                Refusals = RefusedSet(floor, false)
            };
        }

        // EventTools holds GetAutoMaping, which tells the explored squares.
        private static void BindExplored()
        {
            // Binding stops once both the object and the method are found. Until then, a missing
            // type or object is logged once.
            if (_eventObj != null && _autoMap != null) return;
            Type t = FindType("EventTools");
            if (t == null)
            {
                if (!_loggedExplore) { _loggedExplore = true; SheetPlugin.NavLog("EventTools type was not found."); }
                return;
            }
            if (_eventObj == null) _eventObj = UnityEngine.Object.FindObjectOfType(t);
            if (_eventObj == null)
            {
                if (!_loggedExplore) { _loggedExplore = true; SheetPlugin.NavLog("EventTools object was not found."); }
                return;
            }
            if (_autoMap == null)
                _autoMap = t.GetMethod("GetAutoMaping",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private static object Map()
        {
            // A Unity null check, so a destroyed MapTools object is looked up again.
            if (_mapObj != null) return _mapObj;
            Type t = FindType("MapTools");
            if (t == null)
            {
                if (!_loggedMiss) { _loggedMiss = true; SheetPlugin.NavLog("MapTools type was not found."); }
                return null;
            }
            _mapObj = UnityEngine.Object.FindObjectOfType(t);
            if (_mapObj == null && !_loggedMiss) { _loggedMiss = true; SheetPlugin.NavLog("MapTools object was not found."); }
            return _mapObj;
        }

        /// <summary>
        /// Prefers this plugin's GameState.GetGs, reached by name through reflection, and falls
        /// back to the scene's GlovalSet object.
        /// </summary>
        private static object Game()
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                if (asms[i].GetName().Name != "FiveOrdealsAccess") continue;
                Type gsType = asms[i].GetType("FiveOrdealsAccess.GameState");
                if (gsType == null) continue;
                MethodInfo mi = gsType.GetMethod("GetGs",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (mi == null) continue;
                object gs = mi.Invoke(null, null);
                if (gs != null) return gs;
            }
            Type t = FindType("GlovalSet");
            if (t == null) return null;
            return UnityEngine.Object.FindObjectOfType(t);
        }

        private static Type FindType(string name)
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // Only Assembly-CSharp is searched. The type from the first assembly with that
                // name is returned, or null.
                if (asms[i].GetName().Name != "Assembly-CSharp") continue;
                return asms[i].GetType(name);
            }
            return null;
        }

        private static object Member(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            // A readable property wins over a field of the same name. Non-public members count. A
            // null object or a missing member gives null.
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (p != null && p.CanRead) return p.GetValue(obj, null);
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(obj);
            return null;
        }

        private static int IntOf(object obj, string name, int fallback)
        {
            object v = Member(obj, name);
            // Only a boxed int counts. Any other type or a missing member gives the fallback.
            if (v is int) return (int)v;
            return fallback;
        }

        private static bool BoolOf(object obj, string name)
        {
            object v = Member(obj, name);
            // Missing or non-boolean values read as false.
            return v is bool && (bool)v;
        }

        private static bool Pressed(KeyCode key)
        {
            // True only on the frame the key goes down.
            return BepInEx.UnityInput.Current.GetKeyDown(key);
        }

        private static bool Down(KeyCode key)
        {
            // True on every frame the key is held.
            return BepInEx.UnityInput.Current.GetKey(key);
        }

        // The live maze, read from the game's map through reflection.
        private sealed class LiveMaze : IMaze
        {
            public object Map;
            public int Floor;
            public int FloorSize;
            public MethodInfo North;
            public MethodInfo East;
            public MethodInfo South;
            public MethodInfo West;
            public MethodInfo EventId;
            public MethodInfo EventNo;
            public MethodInfo EventNo2;
            public MethodInfo EventNo3;
            public MethodInfo EventFlag;
            public MethodInfo ScenarioFlag;
            public object MazeSet;
            public MethodInfo NameE;
            public MethodInfo NameJ;
            public MethodInfo UpMark;
            public MethodInfo UpType;
            public MethodInfo DownMark;
            public MethodInfo DownType;
            public MethodInfo DarkZone;
            public MethodInfo AutoMap;
            public object Events;
            public HashSet<int> Refusals;

            /// <summary>
            /// The square count worked out in Live: 16, 20 or 24.
            /// </summary>
            public int Size { get { return FloorSize; } }

            /// <summary>
            /// The direction picks the getter: 0 north, 1 east, 2 south, 3 west. Any other value
            /// reads north. A missing getter or a non-int result gives 1.
            /// </summary>
            public int Edge(int x, int y, int dir)
            {
                MethodInfo m = North;
                if (dir == 1) m = East;
                else if (dir == 2) m = South;
                else if (dir == 3) m = West;
                if (m == null) return 1;
                object v = m.Invoke(Map, new object[] { Floor, y, x });
                if (v is int) return (int)v;
                return 1;
            }

            public int Place(int x, int y)
            {
                // MazeNav turns the event id of the square into a place kind.
                return MazeNav.PlaceFrom(Call(EventId, x, y), false, false);
            }

            public string Label(int x, int y)
            {
                // MazeNav picks which event number holds the message book: field 2 reads the
                // second, any other non-zero field the first, and 0 means no label.
                int field = MazeNav.MessageField(Call(EventId, x, y));
                if (field == 0) return null;
                return EventMessage(Call(field == 2 ? EventNo2 : EventNo, x, y));
            }

            public string Target(int x, int y)
            {
                // Event id 2 is named castle. The other listed ids read their destination from the
                // three event numbers as x, y and floor.
                int id = Call(EventId, x, y);
                if (id == 2) return "castle";
                if (id != 10 && id != 11 && id != 12 && id != 13 && id != 14 && id != 130 && id != 131) return null;
                if (EventNo == null || EventNo2 == null || EventNo3 == null) return null;
                int toX = Call(EventNo, x, y);
                int toY = Call(EventNo2, x, y);
                int toFloor = Call(EventNo3, x, y);
                // Destination floors outside 0 to 99 give no target.
                if (toFloor < 0 || toFloor > 99) return null;
                string text = MazeNav.TargetText(FloorLabel(toFloor), toFloor, toX, toY, Floor);
                if (id == 130 || id == 131)
                {
                    // For ids 130 and 131, the scenario flag decides whether "when unlocked" is
                    // added.
                    if (!FlagOpen(x, y)) text += " when unlocked";
                }
                return text;
            }

            public string FloorLabel(int floor)
            {
                // The option picks which language is tried first. A blank or missing name falls
                // back to the other.
                MethodInfo first = _textMode ? NameJ : NameE;
                MethodInfo second = _textMode ? NameE : NameJ;
                string name = FloorName(first, floor);
                if (name == null || name.Trim().Length == 0) name = FloorName(second, floor);
                return name;
            }

            private bool FlagOpen(int x, int y)
            {
                // A missing getter, a throw or a non-boolean result all count as open.
                if (EventFlag == null || ScenarioFlag == null) return true;
                try
                {
                    int flag = Call(EventFlag, x, y);
                    object v = ScenarioFlag.Invoke(Map, new object[] { flag, Floor });
                    return !(v is bool) || (bool)v;
                }
                catch { return true; }
            }

            private string FloorName(MethodInfo method, int floor)
            {
                // Gives null when the name getter or mazeSet is missing, or when the call throws.
                if (method == null || MazeSet == null) return null;
                try { return method.Invoke(MazeSet, new object[] { floor }) as string; }
                catch { return null; }
            }

            public bool HasExplored
            {
                // True only when both GetAutoMaping and the EventTools object were found.
                get { return AutoMap != null && Events != null; }
            }

            public bool Explored(int x, int y)
            {
                // Without explored data, every square reads as not explored.
                if (!HasExplored) return false;
                object v = AutoMap.Invoke(Events, new object[] { Floor, y, x });
                return v is bool && (bool)v;
            }

            public bool Dark(int x, int y)
            {
                return Flag(DarkZone, x, y);
            }

            public bool Refused(int x, int y, int dir)
            {
                // Looked up with the same DoorKey packing the saved file uses.
                return Refusals != null && Refusals.Count > 0 && Refusals.Contains(DoorKey(x, y, dir));
            }

            private int Call(MethodInfo method, int x, int y)
            {
                // A missing getter or a non-int result gives 0.
                if (method == null) return 0;
                object v = method.Invoke(Map, new object[] { Floor, y, x });
                if (v is int) return (int)v;
                return 0;
            }

            private bool Flag(MethodInfo method, int x, int y)
            {
                // A missing getter or a non-boolean result gives false.
                if (method == null) return false;
                object v = method.Invoke(Map, new object[] { Floor, y, x });
                return v is bool && (bool)v;
            }
        }
    }
}
