using System.IO;
using System.Linq;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    public class TextReadingTests
    {
        // Job 4: texts changed through the setter, SetText, SetCharArray and a legacy Text are
        // spoken once they settle, together in one line; a change within the settle time is not.
        [Fact]
        public void ChangedTextsAreSpokenTogetherOnceSettled()
        {
            // "Fir" is replaced 0.05 s later, within the settle time, so only "First" is spoken.
            HostRun run = HostRun.Run("wait 6\nsettext A/One = Fir\nwait 0.05\nsettext A/One = First\nsetchars A/Two = Second\n"
                + "uitext A/Three = Third\ntext A/Four = <b>Fourth</b>\nwait 0.5\n");
            Assert.Equal("First. Second. Third. Fourth", run.Spoken[2]);
            // The start line, the screen, the joined line and the unload line.
            Assert.Equal(4, run.Spoken.Length);
        }

        // Job 5: Ctrl+F12 says there is nothing to repeat before anything was kept; F12 turns
        // reading off, says so and writes it to the .cfg file, which the next start obeys;
        // Ctrl+F12 then repeats the last kept line, not the plug-in's own.
        [Fact]
        public void F12TogglesReadingAndCtrlF12Repeats()
        {
            // The first Ctrl+F12 comes before anything was kept. After F12, "Unread" is not
            // spoken, and the repeat gives "Title menu", not "Text reading off".
            HostRun run = HostRun.Run("key Ctrl+F12\nwait 6\nkey F12\ntext P/T = Unread\nwait 0.5\nkey Ctrl+F12\n");
            Assert.Equal(new[] { "Five Ordeals Access.", "Nothing to repeat", "Title menu", "Text reading off", "Title menu", "unloaded" }, run.Spoken);
            Assert.Contains("ReadTextChanges = false", File.ReadAllText(run.ConfigFile));

            // Again reuses the same game folder, so the saved false holds and "Still unread" stays
            // silent.
            run.Again("wait 6\ntext P/T = Still unread\nwait 0.5\nkey F12\ntext P/T = Read again\nwait 0.5\n");
            Assert.Equal(new[] { "Five Ordeals Access.", "Title menu", "Text reading on", "Read again", "unloaded" }, run.Spoken);
            Assert.Contains("ReadTextChanges = true", File.ReadAllText(run.ConfigFile));
        }

        // Held back: hidden components, the credits list, menu item paths, loading comments, a
        // second "Now Loading", an unchanged repaint and the same string within RepeatSuppressSeconds.
        [Fact]
        public void NoiseIsHeldBack()
        {
            HostRun run = HostRun.Run("wait 6\nhide H\ntext H/T = Hidden text\ntext Menu/Credits/List/T = Credit line\n"
                + "text Menu/BUTTON_ALL/Button1/T = Menu item\ntext Load/NowLoading/comment = Tip of the day\n"
                + "text Load/NowLoading/Label = Now Loading\nwait 0.5\ntext Load/NowLoading/Label = Loaded\nwait 0.5\n"
                + "text Load/NowLoading/Label = Now Loading\ntext Msg/T = Hello\nwait 0.5\n"
                + "text Msg/T = Hello\ntext Other/T = Second\nwait 1\ntext Third/T = Hello\nwait 0.5\n",
                "[Timing]\nRepeatSuppressSeconds = 5\n");
            // The second "Now Loading" and both later "Hello"s are held. The last "Hello" comes
            // from another component 1.5 s later, inside the 5 s.
            Assert.Equal(new[] { "Five Ordeals Access.", "Title menu", "Now Loading", "Loaded", "Hello", "Second", "unloaded" }, run.Spoken);
        }

        // With ReadTextWhenShown a text that becomes visible is spoken; without it, not.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ShownTextIsSpokenWhenAskedFor(bool shown)
        {
            HostRun run = HostRun.Run("wait 6\nhide P\ntext P/T = Shown now\nwait 1\nshow P\nwait 0.5\n",
                "[General]\nReadTextWhenShown = " + (shown ? "true" : "false") + "\n");
            Assert.Equal(shown, run.Spoken.Contains("Shown now"));
        }

        // A component changing more than six times in five seconds is muted for 15 seconds.
        [Fact]
        public void NoisyComponentIsMuted()
        {
            // Eight changes come 0.5 s apart. The seventh, about 3 s in, trips the mute. "Early"
            // falls about 6 s into the mute and "Late" about 1 s after it ends.
            string script = "wait 6\n" + string.Concat(Enumerable.Range(1, 8).Select(i => "text G/Count = " + i + "\nwait 0.5\n"))
                + "wait 5\ntext G/Count = Early\nwait 10\ntext G/Count = Late\nwait 0.5\n";
            HostRun run = HostRun.Run(script);
            // Skip(2) passes the start line and "Title menu".
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "Late" }, run.Spoken.Skip(2).Take(7));
            Assert.Contains("Muting noisy text component for 15s: G/Count", run.Output);
        }

        // TextUtil.Clean: tags become word gaps, spaces fold, compatibility forms are normalised,
        // capitals become words, starred text loses its stars, text without letters or digits is dropped.
        [Theory]
        [InlineData("<b>Bold</b>text", "Bold text")]
        [InlineData("  one\n\ttwo\u00A0three\u3000four\u200B ", "one two three four")]
        [InlineData("\uFF21\uFF11 \uFB01ne", "A1 fine")]
        [InlineData("ATTACK the ORC", "Attack the ORC")]
        [InlineData("THE ORC", "The Orc")]
        [InlineData("HP MP", "HP MP")]
        [InlineData("*Note*", "Note")]
        [InlineData("3 < 5", "3 < 5")]
        [InlineData("- - -", null)]
        [InlineData("<color=red></color>", null)]
        [InlineData("", null)]
        public void CleanForms(string raw, string expected)
        {
            // A null result means the text is dropped rather than spoken.
            Assert.Equal(expected, TextUtil.Clean(raw));
        }
    }
}
