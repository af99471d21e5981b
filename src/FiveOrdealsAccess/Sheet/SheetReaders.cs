/*
 * Turns the game's character sheet and party plate into speech each frame, and points the battle
 * reader at the fight's plates; SheetPlugin.Update calls PointBattleRoots before
 * BattleBridge.Tick, then PollAsks, PollSheet and PollParty. The sheet and party readers share one
 * pattern: a key string built from the read restarts a timer whenever it changes, and only after
 * it has held for Settle seconds is the read compared with what was last spoken. After that
 * settled read the timer is set to float.MaxValue, so nothing more is spoken until the key changes
 * again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FiveOrdealsAccess.Sheet
{
    /// <summary>
    /// What SheetPlugin drives each frame besides the maze: points the
    /// battle reader at the fight's plates, answers F9 and F10, reads the
    /// character sheet and the party plate.
    /// </summary>
    internal static class SheetReaders
    {
        // The fight's plates under the battle canvas.
        internal const string MonsterPlatePath = "CanvasComMenu3a(Clone)/MONSTER_PLATE";
        internal const string MessagePlatePath = "CanvasComMenu3a(Clone)/MESSAGE_PLATE";
        internal const string BattlePartyPlatePath = "CanvasComMenu3a(Clone)/PARTY_PLATE";

        // The character sheet panel.
        internal const string SheetPanelPath = "CanvasComMenu(Clone)/STATUS_PLATE";

        /// <summary>
        /// Seconds of real time; realtimeSinceStartup ignores time scale, so the wait runs even
        /// while game time is paused.
        /// </summary>
        private const float Settle = 0.2f;    // a plate still filling in

        private static SheetSnap _sheetSpoken;
        private static string _sheetKey;
        private static float _sheetAt;
        /// <summary>
        /// -1 means no section chosen, so the next arrow press starts at one end.
        /// </summary>
        private static int _section = -1;

        /// <summary>
        /// Null until the first settled read, so every slot is first compared against null.
        /// </summary>
        private static PartyRow[] _partySpoken;
        private static string _partyKey;
        private static float _partyAt;

        // Before BattleBridge.Tick: the plates while a fight view is up,
        // none outside.
        internal static void PointBattleRoots()
        {
            // Outside a fight view all three roots are cleared, whether or not the plates still
            // exist.
            bool fight = BattleLogic.IsBattleView(MazeBridge.CurrentView());
            BattleBridge.MonsterRoot = fight ? Plate(MonsterPlatePath) : null;
            BattleBridge.MessageRoot = fight ? Plate(MessagePlatePath) : null;
            BattleBridge.BattleRoot = fight ? Plate(BattlePartyPlatePath) : null;
        }

        internal static Transform Plate(string path)
        {
            // GameObject.Find returns only active objects, so a hidden plate reads as null like a
            // missing one.
            GameObject g = GameObject.Find(path);
            return g != null ? g.transform : null;
        }

        internal static void PollAsks()
        {
            if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.F9)) BattleBridge.SpeakEnemies();
            if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.F10)) BattleBridge.SpeakPartyHp();
        }

        // ---------------------------------------------------- sheet --

        internal static void PollSheet()
        {
            Transform panel = Plate(SheetPanelPath);
            // Closing the panel forgets the spoken sheet and the section, so reopening it starts
            // from nothing spoken.
            if (panel == null)
            {
                _sheetSpoken = null;
                _sheetKey = null;
                _section = -1;
                return;
            }
            // Keys are read before the settle check, so arrows still move between sections while
            // the sheet fills in; the section is spoken from this frame's read.
            bool down = BepInEx.UnityInput.Current.GetKeyDown(KeyCode.DownArrow);
            bool up = BepInEx.UnityInput.Current.GetKeyDown(KeyCode.UpArrow);

            SheetSnap snap = ReadSheet(panel);
            string key = SnapKey(snap);
            float now = Time.realtimeSinceStartup;
            if (key != _sheetKey)
            {
                // A changed key only restarts the wait; nothing is spoken on this frame.
                _sheetKey = key;
                _sheetAt = now;
            }
            else if (now - _sheetAt >= Settle)
            {
                // the settled read; blank values never replace what was said
                string small;
                // Choice 0 says nothing and keeps the old spoken snapshot, 1 speaks the full
                // summary, 2 speaks the short line in small.
                int choice = SheetLogic.Choose(_sheetSpoken, snap, out small);
                if (choice != 0) _sheetSpoken = snap;
                if (choice == 1)
                {
                    // A new summary clears the section, so the next arrow press begins again at
                    // one end.
                    _section = -1;
                    SheetPlugin.NavSay(SheetLogic.Summary(snap), true);
                }
                else if (choice == 2) SheetPlugin.NavSay(small, false);
                _sheetAt = float.MaxValue;
            }

            if (!down && !up) return;
            // With N sections, down from N-1 gives (N-1+1) % N = 0 and up from 0 gives (0+N-1) % N
            // = N-1; adding N-1 rather than subtracting 1 keeps the value non-negative.
            if (_section < 0) _section = down ? 0 : SheetLogic.SectionCount - 1;
            else _section = (_section + (down ? 1 : SheetLogic.SectionCount - 1)) % SheetLogic.SectionCount;
            SheetPlugin.NavSay(SheetLogic.Section(snap, _section), true);
        }

        // The sheet's leaves ("Name", "Str", "Item1".., "MageCur1"..) under the panel.
        internal static SheetSnap ReadSheet(Transform panel)
        {
            // Each Field is null when its leaf is missing, hidden or disabled, so a half-built
            // panel gives a snapshot with nulls.
            var s = new SheetSnap
            {
                Name = SheetPlugin.Field(panel, "Name"),
                Job = SheetPlugin.Field(panel, "Class"),
                Race = SheetPlugin.Field(panel, "Race"),
                Level = SheetPlugin.Field(panel, "Level"),
                Hp = SheetPlugin.Field(panel, "NowHp"),
                MaxHp = SheetPlugin.Field(panel, "MaxHp"),
                Status = SheetPlugin.Field(panel, "Status"),
                Age = SheetPlugin.Field(panel, "Age"),
                Gold = SheetPlugin.Field(panel, "Gold"),
                Exp = SheetPlugin.Field(panel, "Exp"),
                Next = SheetPlugin.Field(panel, "Next"),
                Marks = SheetPlugin.Field(panel, "Marks"),
                Ac = SheetPlugin.Field(panel, "AC"),
                Str = SheetPlugin.Field(panel, "Str"),
                StrPlus = SheetPlugin.Field(panel, "StrPlus"),
                Iq = SheetPlugin.Field(panel, "Iq"),
                IqPlus = SheetPlugin.Field(panel, "IqPlus"),
                Pie = SheetPlugin.Field(panel, "Pie"),
                PiePlus = SheetPlugin.Field(panel, "PiePlus"),
                Vit = SheetPlugin.Field(panel, "Vit"),
                VitPlus = SheetPlugin.Field(panel, "VitPlus"),
                Agi = SheetPlugin.Field(panel, "Agi"),
                AgiPlus = SheetPlugin.Field(panel, "AgiPlus"),
                Luck = SheetPlugin.Field(panel, "Luck"),
                LuckPlus = SheetPlugin.Field(panel, "LuckPlus"),
                MainItem = SheetPlugin.Field(panel, "MainItem"),
                MainSwing = SheetPlugin.Field(panel, "MainSwing"),
                MainDamage = SheetPlugin.Field(panel, "MainDamage"),
                SubItem = SheetPlugin.Field(panel, "SubItem"),
                SubSwing = SheetPlugin.Field(panel, "SubSwing"),
                SubDamage = SheetPlugin.Field(panel, "SubDamage"),
            };
            // Leaf names count from 1, so Items[0] reads "Item1".
            for (int i = 0; i < s.Items.Length; i++)
                s.Items[i] = SheetPlugin.Field(panel, "Item" + (i + 1));
            // MageMax, PriestCur and PriestMax are filled up to MageCur's length, so they must be
            // at least as long.
            for (int i = 0; i < s.MageCur.Length; i++)
            {
                string n = (i + 1).ToString();
                s.MageCur[i] = SheetPlugin.Field(panel, "MageCur" + n);
                s.MageMax[i] = SheetPlugin.Field(panel, "MageMax" + n);
                s.PriestCur[i] = SheetPlugin.Field(panel, "PriestCur" + n);
                s.PriestMax[i] = SheetPlugin.Field(panel, "PriestMax" + n);
            }
            return s;
        }

        private static string SnapKey(SheetSnap s)
        {
            // Only these fields make the key; a change only in age, experience, marks, AC, items,
            // weapons or spell slots does not restart the settle wait.
            var parts = new List<string>
            {
                s.Name, s.Job, s.Race, s.Level, s.Hp, s.MaxHp, s.Status, s.Gold,
                s.Str, s.StrPlus, s.Iq, s.IqPlus, s.Pie, s.PiePlus,
                s.Vit, s.VitPlus, s.Agi, s.AgiPlus, s.Luck, s.LuckPlus,
            };
            // string.Join writes null as empty, so a missing field and a blank one give the same
            // key.
            return string.Join("|", parts.ToArray());
        }

        // ---------------------------------------------------- party --

        internal static void PollParty()
        {
            PartyRow[] rows = SheetPlugin.ReadPartyRows(null);
            // With no party plate on screen the last spoken rows are kept.
            if (rows == null) return;
            var parts = new List<string>();
            foreach (PartyRow r in rows)
                parts.Add(string.Join("|", new[] { r.Name, r.Race, r.Class, r.Hp, r.MaxHp, r.Status, r.LevelUp ? "up" : "" }));
            // One line per slot, fields joined by "|", the level-up mark as "up" or empty.
            string key = string.Join("\n", parts.ToArray());
            float now = Time.realtimeSinceStartup;
            if (key != _partyKey)
            {
                _partyKey = key;
                _partyAt = now;
                return;
            }
            if (now - _partyAt < Settle) return;
            // Set before speaking, so a settled party is spoken once until its key changes.
            _partyAt = float.MaxValue;

            var lines = new List<string>();
            for (int i = 0; i < rows.Length; i++)
            {
                // Change 2 speaks the slot's whole line, 1 only its HP; any other value adds
                // nothing.
                int change = PartyLogic.Change(_partySpoken != null ? _partySpoken[i] : null, rows[i]);
                if (change == 2) lines.Add(PartyLogic.Line(rows[i]));
                else if (change == 1) lines.Add(BattleLogic.PartyHpLine(new[] { rows[i] }));
            }
            _partySpoken = rows;
            // All changed slots go out as one utterance that does not interrupt.
            if (lines.Count > 0) SheetPlugin.NavSay(string.Join(" ", lines.ToArray()), false);
        }
    }
}
