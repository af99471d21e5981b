using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    // Jobs 7 to 10: screens and focus, credits, name entry and options, through the host.
    public class ScreenTests
    {
        /// <summary>
        /// Name of the menu canvas object; the paths below start with it.
        /// </summary>
        private const string Menu = "CanvasComMenu(Clone)";

        private const string CreditLines =
            "text CanvasCredits/Credits/Job1 (TMP) = Director\n" +
            "text CanvasCredits/Credits/Job1R (TMP) = Taro Yamada\n" +
            "text CanvasCredits/Credits/Thanks (TMP) = Thank you\n" +
            "text CanvasCredits/Credits/ButtonNext/Label = Next\n";

        /// <summary>
        /// Gives the name field an InputField component.
        /// </summary>
        private const string NameField = "add " + Menu + "/BUTTON_ALL/mainInput2/InputField = InputField\n";

        // Job 7: the screen's summary, a new selection's label with its key, and the MenuNum row.
        [Fact]
        public void ScreenSummaryFocusAndMenuNumAreSpoken()
        {
            // The summary is built in this order: town, gold, the selected label with its key,
            // then the help text.
            HostRun run = HostRun.Run(
                "wait 0.5\nset ViewNo 2\n" +
                "text " + Menu + "/CENTER_PLATE/TownBar/T = Town of Ralka\n" +
                "text " + Menu + "/MAIN_PLATE/Gold = 120 gold\n" +
                "text " + Menu + "/CENTER_PLATE/selectMessage/Help = Where to?\n" +
                "text " + Menu + "/BUTTON_ALL/ButtonM0/L = Tavern\n" +
                "text " + Menu + "/BUTTON_ALL/Button0/K = 1\n" +
                "text " + Menu + "/BUTTON_ALL/ButtonM1/L = Shop\n" +
                "wait 0.5\nselect " + Menu + "/BUTTON_ALL/ButtonM0\nwait 0.2\n" +
                "select none\nset MenuNum 1\nwait 0.2\n",
                "[General]\nSpeakMenuHotkeys = true\n");
            Assert.Equal(
                new[] { "Title menu", "Town of Ralka. 120 gold. Tavern. Key, 1. Where to?", "Tavern. Key, 1", "Shop" },
                run.Spoken.Skip(1).Take(4));
        }

        // Job 8: the page announcement, a line with its name twin, Escape back to the title.
        [Fact]
        public void CreditsAnnounceReadAndLeave()
        {
            // ViewNo 889 is the credits screen. DownArrow reads Job1 and its Job1R twin as one
            // line.
            HostRun run = HostRun.Run("wait 0.5\n" + CreditLines + "set ViewNo 889\nwait 1\nkey DownArrow\nkey Escape\nwait 0.5\n");
            Assert.Equal(
                new[]
                {
                    "Credits, page 1 of 2, 2 lines. Up and Down arrows read the lines. Enter, next page. Escape, back to title.",
                    "Director: Taro Yamada", "Title menu",
                },
                run.Spoken.Skip(2).Take(3));
            // Escape leaves through the credits screen's leave button, whose name the host logs.
            Assert.Contains("CreditLeavButton", run.Output);
        }

        // Job 9: the intro, the field focused, typing echoed, Up reads the name, Escape cancels
        // through the screen's cancel command and the cursor goes to the new screen's row.
        [Fact]
        public void NameEntryTypesReadsAndCancels()
        {
            HostRun run = HostRun.Run(
                "wait 0.5\n" + NameField +
                "text " + Menu + "/BUTTON_ALL/ButtonM0/L = Training Grounds\n" +
                "set CanselButton 16\nset ViewNo 17\nwait 1\n" +
                "type Al\nkey UpArrow\nkey Escape\nwait 0.5\ntype x\n");
            string[] spoken = run.Spoken;
            // spoken[3] is the intro; only its start is checked.
            Assert.StartsWith("Type the name, up to 16 letters", spoken[3]);
            Assert.Equal(
                new[] { "Edit box, empty", "A", "l", "Name: Al", "Cancel", "Training Grounds" },
                spoken.Skip(4).Take(6));
            // The cancel command switches to the ViewNo held in CanselButton, 17 to 16.
            Assert.Contains("Screen ViewNo 17 -> 16", run.Output);
            // After Escape, "type x" finds no focused field, so the name screen has gone.
            Assert.Contains("host: no input field has the focus", run.Output);
        }

        // Job 10: a tab from its bar sprite, the cursor row with its slider, then OK.
        [Fact]
        public void OptionsTabRowAndOk()
        {
            // ReadTextChanges is off, so the texts set here are spoken only through the screen and
            // focus.
            HostRun run = HostRun.Run(
                "wait 0.5\n" +
                "add CanvasOption/Option/Button3 = Image config_sound_off\n" +
                "text CanvasOption/Option/ButtonOK/Label = OK\n" +
                "text CanvasOption/Option/MenuGroup3/Row1/menuText = Music volume\n" +
                "add CanvasOption/Option/MenuGroup3/Row1/check = Image CheckLine\n" +
                "add CanvasOption/Option/MenuGroup3/Row1/Slider = Slider 0.75\n" +
                "set nowMenuButton 2\nset ViewNo 1002\nwait 0.5\n" +
                "set nowMenuButton 10\nwait 0.5\nset nowMenuButton 200\nwait 0.5\n",
                "[General]\nReadTextChanges = false\n");
            // "3 of 9" comes from the Button3 tab and its config_sound_off sprite.
            Assert.Equal(
                new[] { "Options", "Sound tab, 3 of 9", "Music volume: 0.75", "OK" },
                run.Spoken.Skip(2).Take(4));
        }

        // A fight results screen's summary goes to the Sheet part's filter, which keeps it back.
        [Fact]
        public void SummaryFilterKeepsResultsScreenBack()
        {
            // ViewNo 316 is a fight results screen.
            HostRun run = HostRun.Run("wait 0.5\ntext " + Menu + "/MAIN_PLATE/Exp = 120 experience\nset ViewNo 316\nwait 0.5\n");
            Assert.Contains("Screen ViewNo 316: summary left to the filter", run.Output);
            // The summary text is held back and must never be spoken here.
            Assert.DoesNotContain("120 experience", run.Spoken);
        }

        // Credits ends ("Top.", "End.") and a page with no lines; the maze keys stay quiet here.
        [Theory]
        [InlineData(true, "key Home\nkey PageUp\nkey PageDown\nkey Delete\nkey UpArrow\n", "Top. Director: Taro Yamada")]
        [InlineData(true, "key End\nkey DownArrow\n", "End. Thank you")]
        [InlineData(false, "key DownArrow\n", "No credit lines found")]
        public void CreditsEndsAndEmptyPage(bool lines, string keys, string expected)
        {
            // Without credit lines only the empty Credits panel is shown.
            HostRun run = HostRun.Run("wait 0.5\n" + (lines ? CreditLines : "show CanvasCredits/Credits\n") + "set ViewNo 889\nwait 1\n" + keys);
            // Length - 2 skips the last spoken line and takes the one the keys produced.
            Assert.Equal(expected, run.Spoken[run.Spoken.Length - 2]);
            // The first case presses Home, PageUp, PageDown and Delete. They must not reach the
            // maze commands on this screen.
            Assert.DoesNotContain("Not in the maze.", run.Spoken);
        }

        // Echo forms: a space as a word, a deleted character, the last one deleted.
        [Theory]
        [InlineData("a b", 0, "a|space|b")]
        [InlineData("ab", 1, "a|b|Deleted b")]
        [InlineData("a", 1, "a|Deleted a. Name is empty")]
        public void NameEntryEchoForms(string typed, int deletes, string expected)
        {
            HostRun run = HostRun.Run(
                "wait 0.5\n" + NameField + "set ViewNo 17\nwait 1\ntype " + typed + "\n" +
                string.Concat(Enumerable.Repeat("key Backspace\n", deletes)));
            // Skip(4) passes the lines before the echoes; as many lines are compared as the
            // expected form has.
            Assert.Equal(expected.Split('|'), run.Spoken.Skip(4).Take(expected.Split('|').Length));
        }

        // A screen with no cancel command: Escape is logged and the screen stays.
        [Fact]
        public void NameEntryEscapeWithoutCancelCommandStays()
        {
            HostRun run = HostRun.Run("wait 0.5\n" + NameField + "set ViewNo 17\nwait 1\nkey Escape\nwait 0.5\ntype a\n");
            Assert.Contains("Name entry cancel: screen has no cancel command", run.Output);
            // Without a cancel command nothing is announced and the screen is not left.
            Assert.DoesNotContain("Cancel", run.Spoken);
            // Typing still echoes, so the field keeps the focus.
            Assert.Equal("a", run.Spoken[run.Spoken.Length - 2]);
        }

        // An options row: a lit switch is spoken alone; with nothing lit, the row's other texts.
        [Theory]
        [InlineData("button_on", "Voice: On")]
        [InlineData("button_off", "Voice, Normal")]
        public void OptionsRowLitOrNot(string onSprite, string expected)
        {
            // Two switches: On and Off, each a Button with an Image. onSprite decides whether On
            // is lit.
            const string Row = "CanvasOption/Option/MenuGroup1/Row2";
            HostRun run = HostRun.Run(
                "wait 0.5\n" +
                "text " + Row + "/menuText = Voice\n" +
                "add " + Row + "/check = Image CheckLine\n" +
                "text " + Row + "/Mode = Normal\n" +
                "text " + Row + "/On/T = On\nadd " + Row + "/On = Button\nadd " + Row + "/On = Image " + onSprite + "\n" +
                "text " + Row + "/Off/T = Off\nadd " + Row + "/Off = Button\nadd " + Row + "/Off = Image button_off\n" +
                "set nowMenuButton 11\nset ViewNo 1002\nwait 0.5\n",
                "[General]\nReadTextChanges = false\n");
            // A lit switch is spoken as "Voice: On". With none lit the row's texts are joined with
            // a comma, and the Off switch's label is not spoken.
            Assert.Equal(expected, run.Spoken[run.Spoken.Length - 2]);
        }

        // The MenuNum fallback is held back on the options and credits screens, whose MenuNum
        // stays latched from the button that opened them.
        [Theory]
        [InlineData(2, true)]
        [InlineData(1002, false)]
        [InlineData(889, false)]
        public void MenuNumFallbackOnlyOnUnlatchedScreens(int viewNo, bool spoken)
        {
            // MenuNum 5 is spoken as "Item 6", one-based.
            HostRun run = HostRun.Run("wait 0.5\nset ViewNo " + viewNo + "\nwait 0.5\nset MenuNum 5\nwait 0.5\n");
            Assert.Equal(spoken, run.Spoken.Contains("Item 6"));
        }

        // A selection's label: texts, toggle and slider values, "unavailable", edit boxes, the
        // title buttons' names, and object and sprite names when there is no text.
        [Theory]
        [InlineData("toggle", "Music, on")]
        [InlineData("slider", "Volume, 0.5")]
        [InlineData("locked", "Load, unavailable")]
        [InlineData("edit", "Edit box, Al")]
        [InlineData("title", "Credits")]
        [InlineData("icon", "Arrow Button, icon left")]
        public void SelectionLabels(string kind, string expected)
        {
            // A Button4 under a "Title" parent is read by its title button name. ArrowButton is
            // split into "Arrow Button", and the icon_left sprite is read as "icon left".
            var go = new GameObject(kind == "title" ? "Button4" : kind == "icon" ? "ArrowButton" : "Control");
            if (kind == "title") go.transform.SetParent(new GameObject("Title").transform);
            string label = kind == "toggle" ? "Music" : kind == "slider" ? "Volume" : kind == "locked" ? "Load" : null;
            if (label != null)
            {
                var text = new GameObject("Label");
                text.transform.SetParent(go.transform);
                text.AddComponent<TextMeshProUGUI>().text = label;
            }
            if (kind == "toggle") go.AddComponent<Toggle>().isOn = true;
            if (kind == "slider") go.AddComponent<Slider>().value = 0.5f;
            if (kind == "locked") go.AddComponent<Button>().interactable = false;
            if (kind == "edit") go.AddComponent<InputField>().text = "Al";
            if (kind == "icon") go.AddComponent<Image>().sprite = new Sprite { name = "icon_left" };
            // Only the label is checked; the out value is discarded.
            Assert.Equal(expected, FocusTracker.Describe(go, out _));
        }
    }
}
