using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    // Jobs 11 to 15 through the host: the stand-in game's map laid out by the host's maze commands.
    public class MazeTests
    {
        // Floor 1: a sign at 2,0 (book 5), stairs down at 0,3 to 5,5 on floor 2, a door on the
        // east side of 1,0 and a wall south of 0,0.
        private const string Map = "floor 1 0 = Upper Halls\nfloor 2 0 = Lower Halls\n"
            + "event 1 2 0 6 5\nbook 5 = Beware *the* pit.\nevent 1 0 3 11 5 5 2\n"
            + "edge 1 1 0 E 2\nedge 1 0 0 S 1\n";

        /// <summary>
        /// Writes the Sheet part's .cfg with a [Maze] section. Run is passed no config, so the main
        /// plug-in's .cfg is not written.
        /// </summary>
        private static HostRun RunMaze(string script, string mazeSettings = "")
        {
            string root = Path.Combine(Path.GetTempPath(), "foa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.veldazo.fiveordealsaccess.sheet.cfg"),
                "[Maze]\n" + mazeSettings + "\n");
            return HostRun.Run(script, null, root);
        }

        private static string[] Nav(HostRun run)
        {
            // Skip(1) drops the first spoken line. The title and unload lines are dropped so only
            // maze speech is compared.
            return run.Spoken.Skip(1).Where(s => s != "Title menu" && s != "unloaded").ToArray();
        }

        // Job 11: items, wrap, categories skipping empty ones, door modes, route, ahead, square.
        [Fact]
        public void ListsStepItemsCategoriesAndSayRouteAheadAndSquare()
        {
            // The first PageDown comes before the map and party exist, giving "Not in the maze."
            HostRun run = RunMaze("wait 0.2\nkey PageDown\n" + Map + "party 1 0 0 N\nwait 0.2\n"
                + "key PageDown\nkey PageDown\nkey PageDown\nkey Shift+PageDown\nkey Shift+PageDown\n"
                + "key Delete\nkey Home\nkey End\nkey Shift+End\nkey Shift+PageDown\n");
            Assert.Equal(new[]
            {
                "Not in the maze.",
                "Upper Halls. 0 east, 0 north. Facing north.",
                "Sign: Beware the pit., 2 east, 0 north, 2 steps, not visited.",
                "Stairs down to Lower Halls, 0 east, 3 north, 3 steps, not visited.",
                "Top. Sign: Beware the pit., 2 east, 0 north, 2 steps, not visited.",
                "Doors, 1. Door 1, east edge of 1 east 0 north, 1 step, not visited.",
                "Stairs, 1. Stairs down to Lower Halls, 0 east, 3 north, 3 steps, not visited.",
                "Doors without dead ends.",
                "Stairs down to Lower Halls, 3 steps, 3 north.",
                "Facing north. Ahead open 15 then wall. Left open 14. Right open 1.",
                "0 east, 0 north. Nothing here.",
                "Signs, 1. Sign: Beware the pit., 2 east, 0 north, 2 steps, not visited.",
            }, Nav(run));
        }

        // Job 12: Shift+Home walks to the chosen item and arrives; Escape stops a walk; a locked
        // door on the way stops it.
        [Fact]
        public void WalkArrivesStopsOnEscapeAndAtALockedDoor()
        {
            // Each "party" line puts the party back at 0,0 facing north. The third run closes the
            // north side of 0,1 with code 4, the locked door on the route to the stairs.
            HostRun run = RunMaze(Map + "party 1 0 0 N\nwait 0.2\nkey PageDown\nkey Shift+Home\nwait 3\n"
                + "party 1 0 0 N\nwait 0.2\nkey PageDown\nkey Shift+Home\nwait 0.3\nkey Escape\n"
                + "party 1 0 0 N\nedge 1 0 1 N 4\nwait 0.2\nkey Shift+Home\nwait 3\n");
            // Skip(2) drops the lines from before the first walk.
            Assert.Equal(new[]
            {
                "Sign: Beware the pit.. Walking.", "Arrived. Facing east.", "0 east, 0 north.",
                "Stairs down to Lower Halls, 0 east, 3 north, 3 steps, not visited.",
                "Stairs down to Lower Halls. Walking.", "Stopped.", "0 east, 0 north.",
                "Stairs down to Lower Halls. Walking.", "Door removed from list, locked.", "Stopped by a locked door.",
            }, Nav(run).Skip(2));
        }

        // Job 13: steps, turns, a floor arrival by stairs and a wall; TerseSteps leaves the square out.
        [Fact]
        public void ArrowKeysSpeakStepsTurnsFloorsAndWalls()
        {
            string script = Map + "edge 1 0 1 E 2\nedge 2 5 5 N 1\nparty 1 0 0 N\nwait 0.2\n"
                + "key UpArrow\nwait 0.1\nkey RightArrow\nwait 0.1\nkey LeftArrow\nwait 0.1\n"
                + "key UpArrow\nwait 0.1\nkey UpArrow\nwait 0.1\nkey UpArrow\nwait 0.7\n";
            // CompassMove off, so Right and Left turn and Up steps ahead.
            HostRun run = RunMaze(script, "CompassMove = false");
            Assert.Equal(new[]
            {
                "0 east, 1 north. Door right.", "East. Door.", "North. Open 14.",
                "0 east, 2 north.", "Lower Halls. 5 east, 5 north. Facing north.", "Wall.",
            }, Nav(run).Skip(1));
            HostRun terse = RunMaze(script, "CompassMove = false\nTerseSteps = true");
            // Terse speech drops the square. "0 east, 1 north. Door right." becomes "Door right.",
            // and "0 east, 2 north." becomes "Step."
            Assert.Equal(new[] { "Door right.", "East. Door.", "North. Open 14.", "Step." }, Nav(terse).Skip(1).Take(4));
        }

        // Job 14: a door that refuses the party is saved, said as removed, read at the next
        // start and left out of the list; walking through it forgets it.
        [Fact]
        public void LockedDoorIsSavedReadAgainAndForgottenWhenPassed()
        {
            // The party at 0,1 faces the code 4 edge and tries to step through it.
            HostRun run = RunMaze(Map + "edge 1 0 1 N 4\nparty 1 0 1 N\nwait 0.2\nkey UpArrow\nwait 1\n");
            string file = Path.Combine(run.GameRoot, "BepInEx", "config", "FiveOrdealsAccess_locked_doors.txt");
            Assert.Contains("Door removed from list, locked.", Nav(run));
            // One line per refused door.
            Assert.Equal(new[] { "x|1|0|1|0" }, File.ReadAllLines(file));

            // Again keeps the game folder, so the saved file is read at this start. The edge is
            // then set to code 2, the same code as the map's door, so the next step passes it.
            run.Again(Map + "edge 1 0 1 N 4\nparty 1 0 1 N\nwait 0.2\nkey Shift+PageDown\n"
                + "edge 1 0 1 N 2\nkey UpArrow\nwait 0.2\n");
            // From 0,1 the door on the east of 1,0 is 2 steps away, against 1 step from 0,0 in job
            // 11.
            Assert.Equal("Doors, 1. Door 1, east edge of 1 east 0 north, 2 steps, not visited.", Nav(run)[1]);
            Assert.Contains("Locked door passed, forgotten.", run.Output);
            // The file is left empty rather than deleted.
            Assert.Empty(File.ReadAllLines(file));
        }

        // Job 15: with CompassMove on, Right steps east while facing north; off, it turns.
        [Theory]
        [InlineData("CompassMove = true", "1 east, 0 north.")]
        [InlineData("CompassMove = false", "East. Open 1.")]
        public void CompassMoveStepsByCompassOrLeavesTheGameKeys(string setting, string said)
        {
            HostRun run = RunMaze(Map + "edge 1 0 0 E 0\nparty 1 0 0 N\nwait 0.2\nkey RightArrow\nwait 0.5\n", setting);
            Assert.Equal(new[] { said }, Nav(run).Skip(1));
        }
    }
}
