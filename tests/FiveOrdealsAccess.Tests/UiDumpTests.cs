using System.IO;
using System.Linq;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    public class UiDumpTests
    {
        // Job 6: Ctrl+F11 writes a dump at once and says so; the scene load, a new root canvas
        // and a screen change each lead to a dump of their own.
        [Fact]
        public void ManualAndAutomaticDumps()
        {
            HostRun run = HostRun.Run("key Ctrl+F11\nwait 3\ntext NewRoot/T = Some text\nwait 2\nset ViewNo 5\nwait 3\n");
            Assert.Equal("UI dump written", run.Spoken[1]);
            // Names carry a four-digit counter, and the asserts rely on name order following it.
            string[] files = Directory.GetFiles(Path.Combine(run.GameRoot, "BepInEx", "FiveOrdealsAccess_dumps")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(4, files.Length);
            Assert.EndsWith("-0001-manual.txt", files[0]);
            Assert.Contains("scene_Title", files[1]);
            // Dump 0002 is the scene load.
            Assert.EndsWith("-0003-canvas_NewRoot.txt", files[2]);
            Assert.EndsWith("-0004-view5.txt", files[3]);
            string manual = File.ReadAllText(Path.Combine(run.GameRoot, "BepInEx", "FiveOrdealsAccess_dumps", files[0]));
            Assert.Contains("CanvasComMenu(Clone) [Transform, Canvas, CommonMenu]", manual);
        }

        // Only the newest 20 dumps stay.
        [Fact]
        public void NewestTwentyStay()
        {
            // The 23 manual dumps and the scene-load dump make 24. Keeping 20 removes 0001 to
            // 0004.
            HostRun run = HostRun.Run(string.Concat(Enumerable.Repeat("key Ctrl+F11\n", 23)));
            string[] files = Directory.GetFiles(Path.Combine(run.GameRoot, "BepInEx", "FiveOrdealsAccess_dumps")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(20, files.Length);
            Assert.Contains("-0005-manual", files[0]);
            Assert.Contains("-0024-", files[19]);
        }
    }
}
