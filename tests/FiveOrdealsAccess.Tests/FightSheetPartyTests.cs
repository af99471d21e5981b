/*
 * Tests the fight, party plate and character sheet readers in two ways. Some facts drive the host
 * with a script of label texts, ViewNo values, waits and keys, then compare what the nav speaker
 * said. The theories call the BattleLogic, SheetLogic and PartyLogic helpers directly with small
 * inputs. In a script, a text line sets one text object by its path, as "text path = value", and
 * each script ends with an empty entry so the joined text ends with a newline.
 */
using System.Linq;
using FiveOrdealsAccess.Sheet;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    public class FightSheetPartyTests
    {
        /// <summary>
        /// Path prefixes for the plates: the fight plates sit under CanvasComMenu3a(Clone), while
        /// the party and status plates sit under CanvasComMenu(Clone).
        /// </summary>
        private const string Monsters = "text CanvasComMenu3a(Clone)/MONSTER_PLATE/";
        private const string Messages = "text CanvasComMenu3a(Clone)/MESSAGE_PLATE/";
        private const string Buttons = "text CanvasComMenu3a(Clone)/BUTTON_ALL/";
        private const string Results = "text CanvasComMenu3a(Clone)/CENTER_PLATE/FinishMain/MainBase/";
        private const string Party = "text CanvasComMenu(Clone)/PARTY_PLATE/";
        private const string Sheet = "text CanvasComMenu(Clone)/STATUS_PLATE/";

        // What the Sheet part said, in order.
        private static string[] Nav(HostRun run)
        {
            // Keeps only lines carrying the nav mark and cuts each after it, so screen lines and
            // Tolk lines drop out.
            const string mark = "Speak [nav]: ";
            return run.Lines.Where(l => l.Contains(mark)).Select(l => l.Substring(l.IndexOf(mark) + mark.Length)).ToArray();
        }

        // Job 16: groups once from 402, the settled turn title with its first command, the log as
        // it moves on, the results, "You got away." after a second fight, fight summaries filtered.
        [Fact]
        public void FightIsReadFromGroupsToResultsAndFlight()
        {
            // Kobolds with count 2 become "Two Kobolds" and Slime with no count stays bare. The
            // 404 title "Kobolds appear" is never said; "Aldo's turn" is said with its first
            // command. The two message lines join with a comma because the second starts in lower
            // case. Both members have equal shares, and the two Daggers are said once. Clearing
            // Text1 and showing 401 then 200 with no results gives "You got away."
            HostRun run = HostRun.Run(string.Join("\n",
                "wait 0.5",
                "text CanvasComMenu(Clone)/CENTER_PLATE/selectMessage/TitleMain = Kobolds appear! Push Any Button",
                Monsters + "Text1 = Kobolds", Monsters + "TextNum1 = 2", Monsters + "Text2 = Slime",
                "set ViewNo 401", "wait 0.5",
                "set ViewNo 402", "wait 0.5",
                Buttons + "Title/Text = Kobolds appear", "set ViewNo 404", "wait 1",
                Buttons + "Title/Text = Aldo's turn", Buttons + "ButtonM0/Text = Fight", "wait 0.5",
                Messages + "Text1 = Aldo swings at a Kobold", Messages + "Text2 = and hits for 5 damage.",
                "set ViewNo 405", "wait 0.5",
                Messages + "Text1 = The Kobold dies!", Messages + "Text2 =", "wait 0.5",
                Results + "TextName1 = Aldo", Results + "TextExp1 = 50", Results + "TextGold1 = 10",
                Results + "TextName2 = Bea", Results + "TextExp2 = 50", Results + "TextGold2 = 10",
                Results + "TextGet1 = Dagger", Results + "TextGet2 = Dagger",
                "set ViewNo 316", "wait 1",
                "set ViewNo 200", "wait 0.5",
                Messages + "Text1 =", "set ViewNo 401", "wait 0.5",
                "set ViewNo 200", "wait 0.5", ""));
            Assert.Equal(new[]
            {
                "Two Kobolds. Slime.",
                "Aldo's turn. Fight",
                "Aldo swings at a Kobold, and hits for 5 damage.",
                "The Kobold dies!",
                "Victory. Each gains 50 experience and 10 gold. Found Dagger.",
                "You got away.",
            }, Nav(run));
            // Only the start of the screen line is matched, up to "(focus". The title's "Push Any
            // Button" tail is not in it.
            Assert.Contains("Speak [screen] ViewNo 401: Kobolds appear! (focus", run.Output);
            // ViewNo 316 is left to the filter, so the results are said only once, from the result
            // labels.
            Assert.Contains("Screen ViewNo 316: summary left to the filter", run.Output);
        }

        // Job 17: F9 and F10 outside a fight, in a fight with nothing up, and with the plates up.
        [Fact]
        public void F9SaysEnemiesAndF10SaysPartyHitPoints()
        {
            // Before ViewNo 401, F9 and F10 report no fight and no party; at 401 with empty
            // plates, F9 says "No enemies." F10 reads the party plate under CanvasComMenu3a, and
            // the status "Poisoned" is said in lower case at the end.
            HostRun run = HostRun.Run(string.Join("\n",
                "wait 0.5", "key F9", "key F10",
                "set ViewNo 401", "wait 0.2", "key F9",
                Monsters + "Text1 = Kobolds", Monsters + "TextNum1 = 3",
                "text CanvasComMenu3a(Clone)/PARTY_PLATE/name1 = Aldo",
                "text CanvasComMenu3a(Clone)/PARTY_PLATE/nowHp1 = 7",
                "text CanvasComMenu3a(Clone)/PARTY_PLATE/maxHp1 = 12",
                "text CanvasComMenu3a(Clone)/PARTY_PLATE/status1 = Poisoned",
                "key F9", "key F10", ""));
            Assert.Equal(new[]
            {
                "No fight right now.", "No party on screen.", "No enemies.",
                "Three Kobolds.", "Aldo, hit points 7 of 12, poisoned.",
            }, Nav(run));
        }

        // Job 18: the summary when a character comes up, Up and Down stepping the sections with
        // wrapping, a short line for a change, the summary again for another character.
        [Fact]
        public void SheetSpeaksSummarySectionsAndChanges()
        {
            // The first read gives the summary. Up from the summary wraps to the last section,
            // Spells, and the four Downs then wrap to Attributes, Progress, Equipment and
            // Inventory. A gold change alone gives the short "Gold 80", and a new name gives the
            // full summary again. "+1" is read as "plus 1" and "1-8" as "1 to 8".
            HostRun run = HostRun.Run(string.Join("\n",
                "wait 0.5",
                Sheet + "Name = Aldo", Sheet + "Class = Fighter", Sheet + "Race = Dwarf", Sheet + "Level = 3",
                Sheet + "NowHp = 10", Sheet + "MaxHp = 12", Sheet + "Status = OK", Sheet + "Gold = 120",
                Sheet + "Str = 15", Sheet + "StrPlus = +1", Sheet + "MainItem = Long Sword", Sheet + "MainDamage = 1-8",
                Sheet + "Item1 = Dagger", Sheet + "PriestCur1 = 2", Sheet + "PriestMax1 = 3",
                "wait 0.5", "key UpArrow", "key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow",
                Sheet + "Gold = 80", "wait 0.5",
                Sheet + "Name = Bea", "wait 0.5", ""));
            Assert.Equal(new[]
            {
                "Aldo. Fighter. Dwarf. Level 3. Hit points 10 of 12",
                "Spells. Priest level 1, 2 of 3",
                "Attributes. Strength 15 plus 1",
                "Progress. Level 3. Gold 120. Hit points 10 of 12. Status OK",
                "Equipment. Main hand, Long Sword, damage 1 to 8",
                "Inventory. Slot 1, Dagger",
                "Gold 80",
                "Bea. Fighter. Dwarf. Level 3. Hit points 10 of 12",
            }, Nav(run));
        }

        // Job 19: members arriving in one utterance, then hit points alone, then a whole line for
        // an ailment.
        [Fact]
        public void PartyPlateSpeaksArrivalsAndChanges()
        {
            // The two rows that arrive together are said as one utterance, and the short class and
            // race codes are read in full. A hit point change alone gives the short line. A new
            // status repeats Bea's whole row with the ailment added.
            HostRun run = HostRun.Run(string.Join("\n",
                "wait 0.5",
                Party + "name1 = Aldo", Party + "class1 = Fig", Party + "race1 = Dwa",
                Party + "nowHp1 = 12", Party + "maxHp1 = 12", Party + "status1 = OK",
                Party + "name2 = Bea", Party + "class2 = Pri", Party + "race2 = Hum",
                Party + "nowHp2 = 8", Party + "maxHp2 = 9", "wait 0.5",
                Party + "nowHp1 = 10", "wait 0.5",
                Party + "status2 = Poisoned", "wait 0.5", ""));
            Assert.Equal(new[]
            {
                "Aldo, Fighter, Dwarf, hit points 12 of 12. Bea, Priest, Human, hit points 8 of 9.",
                "Aldo, hit points 10 of 12.",
                "Bea, Priest, Human, hit points 8 of 9, poisoned.",
            }, Nav(run));
            // The arrival line must also reach Tolk as one whole string, not row by row.
            Assert.Contains("Aldo, Fighter, Dwarf, hit points 12 of 12. Bea, Priest, Human, hit points 8 of 9.", run.Spoken);
        }

        /// <summary>
        /// Counts are traced: 2 and "x2" give "Two", 12 stays in digits, and a blank count leaves
        /// the trimmed name alone. A count of 0 or a blank name gives null.
        /// </summary>
        [Theory]
        [InlineData("Kobolds", "2", "Two Kobolds")]
        [InlineData("Kobolds", "x2", "Two Kobolds")]
        [InlineData("Bats", "12", "12 Bats")]
        [InlineData(" Slime ", "", "Slime")]
        [InlineData("Orc", "0", null)]
        [InlineData(" ", "3", null)]
        public void GroupLineCountsTheGroup(string name, string count, string expected)
        {
            Assert.Equal(expected, BattleLogic.GroupLine(name, count));
        }

        /// <summary>
        /// Lines are joined with "|". A lower-case continuation joins with a comma, and a
        /// capitalised line after one without a stop gets a period. Blank lines are skipped and a
        /// final stop is added; all-blank input gives null.
        /// </summary>
        [Theory]
        [InlineData("Aldo swings|and hits.", "Aldo swings, and hits.")]
        [InlineData("Aldo swings|The Kobold dies!", "Aldo swings. The Kobold dies!")]
        [InlineData("| |Aldo waits", "Aldo waits.")]
        [InlineData("| ", null)]
        public void JoinMessageJoinsContinuationsAndKeepsSentences(string lines, string expected)
        {
            Assert.Equal(expected, BattleLogic.JoinMessage(lines.Split('|')));
        }

        /// <summary>
        /// Names, experience and gold are parallel arrays. Equal shares for all give "Each", equal
        /// experience groups names with "each", and zero gold is left out. All zeros for one member
        /// give "gains nothing", and for everyone "No experience or gold." Blank names give null
        /// whatever the amounts.
        /// </summary>
        [Theory]
        [InlineData("Aldo,Bea", "50,50", "10,10", "Each gains 50 experience and 10 gold.")]
        [InlineData("Aldo", "50", "0", "Aldo gains 50 experience.")]
        [InlineData("Aldo,Bea,Cid", "50,50,0", "0,0,10", "Aldo and Bea gain 50 experience each. Cid gains 10 gold.")]
        [InlineData("Aldo,Bea", "50,0", "0,0", "Aldo gains 50 experience. Bea gains nothing.")]
        [InlineData("Aldo,Bea", "0,0", "0,0", "No experience or gold.")]
        [InlineData(",", "5,5", "5,5", null)]
        public void ResultsLineGroupsEqualShares(string names, string exp, string gold, string expected)
        {
            Assert.Equal(expected, BattleLogic.ResultsLine(names.Split(','), exp.Split(','), gold.Split(',')));
        }

        /// <summary>
        /// Matching trims the text and ignores case ("parry"), and "Cast Halito" counts as a
        /// command. A status word or empty text does not.
        /// </summary>
        [Theory]
        [InlineData("Fight", true)]
        [InlineData(" parry ", true)]
        [InlineData("Cast Halito", true)]
        [InlineData("Poisoned", false)]
        [InlineData("", false)]
        public void IsCommandWordKnowsBattleCommands(string text, bool expected)
        {
            Assert.Equal(expected, BattleLogic.IsCommandWord(text));
        }

        /// <summary>
        /// MaxHp is fixed at 12, so only the given fields differ between two snapshots.
        /// </summary>
        private static SheetSnap Snap(string name, string hp, string status, string gold, string level)
        {
            return new SheetSnap { Name = name, Hp = hp, MaxHp = "12", Status = status, Gold = gold, Level = level };
        }

        /// <summary>
        /// The last read is always Aldo at 12 hit points, OK, 120 gold, level 3. Here 0 means
        /// silent, 1 the summary and 2 a short line listing the changes in hit points, status and
        /// gold. A level change or a new name gives 1 with no line, and a snapshot with blank
        /// fields or an empty name gives 0.
        /// </summary>
        [Theory]
        [InlineData("Aldo", "12", "OK", "120", "3", 0, null)]
        [InlineData("Aldo", "5", "OK", "120", "3", 2, "Hit points 5 of 12")]
        [InlineData("Aldo", "5", "Poisoned", "80", "3", 2, "Hit points 5 of 12. Status Poisoned. Gold 80")]
        [InlineData("Aldo", "5", "Poisoned", "80", "4", 1, null)]
        [InlineData("Aldo", null, " ", null, null, 0, null)]
        [InlineData("Bea", "12", "OK", "120", "3", 1, null)]
        [InlineData("", "5", "OK", "120", "3", 0, null)]
        public void ChooseWeighsChangesAgainstTheLastRead(string name, string hp, string status, string gold, string level, int expected, string small)
        {
            int choice = SheetLogic.Choose(Snap("Aldo", "12", "OK", "120", "3"), Snap(name, hp, status, gold, level), out string line);
            Assert.Equal(expected, choice);
            Assert.Equal(small, line);
        }

        [Fact]
        public void ChooseGivesTheSummaryForAFirstRead()
        {
            // With no last read, any named character gets the summary.
            Assert.Equal(1, SheetLogic.Choose(null, Snap("Aldo", "12", "OK", "120", "3"), out _));
        }

        /// <summary>
        /// The previous row is Aldo, Fig, 12 of 12, OK. A hit point drop alone gives 1. A new
        /// ailment, a level-up, or a class change together with a hit point change gives 2. A
        /// status that is a command word such as "Fight" counts as no change, and a row with an
        /// empty name gives 0.
        /// </summary>
        [Theory]
        [InlineData("Aldo", "Fig", "12", "OK", false, 0)]
        [InlineData("Aldo", "Fig", "8", "OK", false, 1)]
        [InlineData("Aldo", "Fig", "12", "Poisoned", false, 2)]
        [InlineData("Aldo", "Fig", "12", "Fight", false, 0)]
        [InlineData("Aldo", "Fig", "12", "OK", true, 2)]
        [InlineData("Aldo", "Sam", "8", "OK", false, 2)]
        [InlineData("", "Fig", "12", "OK", false, 0)]
        public void ChangeTellsHitPointsFromIdentity(string name, string cls, string hp, string status, bool up, int expected)
        {
            var prev = new PartyRow { Name = "Aldo", Class = "Fig", Race = "Hum", Hp = "12", MaxHp = "12", Status = "OK" };
            var cur = new PartyRow { Name = name, Class = cls, Race = "Hum", Hp = hp, MaxHp = "12", Status = status, LevelUp = up };
            Assert.Equal(expected, PartyLogic.Change(prev, cur));
            // With no previous row, a non-blank row is said whole (2) and a Blank one not at all
            // (0).
            Assert.Equal(cur.Blank ? 0 : 2, PartyLogic.Change(null, cur));
        }

        /// <summary>
        /// The status is trimmed. "ok" in any case, command words and blank text all give null, so
        /// none of them is said as an ailment.
        /// </summary>
        [Theory]
        [InlineData(" Poisoned ", "Poisoned")]
        [InlineData("ok", null)]
        [InlineData("Parry", null)]
        [InlineData(" ", null)]
        public void AilmentLeavesOutOkAndCommands(string status, string expected)
        {
            Assert.Equal(expected, PartyLogic.Ailment(status));
        }
    }
}
