using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FiveOrdealsAccess.Sheet
{
    /// <summary>
    /// Reads fights: the turn prompt, the enemy groups, the battle log and
    /// the results screen. Each one is held for a beat until it stops
    /// changing before it is spoken.
    /// </summary>
    public static class BattleBridge
    {
        /// <summary>
        /// Set from outside this file. MonsterRoot and MessageRoot are read only while their
        /// objects are active in the hierarchy; otherwise the readers return null.
        /// </summary>
        internal static Transform MonsterRoot, MessageRoot, BattleRoot, ResultsRoot;

        /// <summary>
        /// Every settle time is measured on Time.realtimeSinceStartup, so it counts real seconds
        /// whatever the game's time scale.
        /// </summary>
        private const float GroupSettle = 0.25f;      // sit-steady before the order is called
        private const float MessageSettle = 0.30f;    // hold a refreshing line
        private const float ResultsSettle = 0.30f;    // results text still writing in

        private static bool _inBattle;
        private static bool _groupsSpoken;
        private static string _groupsSnap;
        private static float _groupsAt;

        private static string _msgCur, _msgFirst;
        private static float _msgAt;
        private static bool _msgDone;
        private static string _msgLast;
        private static float _msgLastAt;

        private static bool _sawResults, _resultsDone;
        private static string _resultsSnap;
        private static float _resultsAt;

        // the turn plate
        private static Transform _buttons;
        /// <summary>
        /// Starts at 0, so the first tick on view 404 is always an arrival and speaks nothing.
        /// </summary>
        private static int _commandView;
        private static float _commandEnter;
        private static string _titleBase;
        private static string _titleWanted;
        private static float _titleAt;

        internal static void Tick()
        {
            int view = MazeBridge.CurrentView();
            float now = Time.realtimeSinceStartup;
            bool battle = BattleLogic.IsBattleView(view);
            bool results = BattleLogic.IsResultsView(view);

            // A new fight clears what the last one could leave behind. _msgDone starts true so an
            // empty log has nothing pending.
            if (battle && !_inBattle)
            {
                _inBattle = true;
                _groupsSpoken = false;
                _groupsSnap = null;
                _msgCur = null; _msgFirst = null; _msgDone = true;
                _msgLast = null;
                _sawResults = false;
                SheetPlugin.NavLog($"Battle reader: fight started at view {view}.");
            }
            else if (!battle && _inBattle)
            {
                // Flushed before _inBattle drops, so a log block that had not yet settled is still
                // spoken on the way out.
                FlushMessage();
                _inBattle = false;
                SheetPlugin.NavLog($"Battle reader: fight ended at view {view}.");
                // results is passed as well because _sawResults for this tick is only set further
                // down. _sawResults itself is cleared only when the next fight starts.
                if (BattleLogic.FledTo(view, results || _sawResults))
                    SheetPlugin.NavSay("You got away.", false);
            }

            // Runs on every view, not just in battle, so leaving view 404 always resets the plate
            // state.
            PollCommand(now, view);

            if (battle)
            {
                // enemy groups are only read from view 402 on
                if (view >= 402) PollGroups(now);
                PollMessage(now, view);
            }

            if (results)
            {
                _sawResults = true;
                PollResults(now);
            }
            else
            {
                // Clearing here lets the next results screen be read again. While the view stays
                // on results, _resultsDone holds and the screen is read once.
                _resultsDone = false;
                _resultsSnap = null;
            }
        }

        // ------------------------------------------------- turn plate --

        private static Transform ButtonPlate()
        {
            // The cached plate is reused only while it is active; otherwise it is looked up again.
            // GameObject.Find returns only active objects, so a hidden plate gives null.
            if (_buttons != null && _buttons.gameObject.activeInHierarchy) return _buttons;
            var g = GameObject.Find("CanvasComMenu3a(Clone)/BUTTON_ALL");
            _buttons = g != null ? g.transform : null;
            return _buttons;
        }

        private static void PollCommand(float now, int view)
        {
            if (view != 404)
            {
                _commandView = view;
                _titleBase = null;
                _titleWanted = null;
                return;
            }
            var p = ButtonPlate();
            if (p == null) return;
            string title = SheetPlugin.Field(p, "Title/Text");

            if (_commandView != 404)
            {
                // arriving at a turn. The plate is still pointed at the last
                // one, so adopt its title without speaking and wait for it
                // to change rather than announcing the stale turn.
                _commandView = 404;
                _commandEnter = now;
                _titleBase = title;
                _titleWanted = null;
                return;
            }
            // A blank title neither replaces the base nor starts the hold timer.
            if (SheetLogic.IsBlank(title)) return;

            // a switch to 404 can land before the commands fill in: the
            // first title there is often the previous turn's, called once
            // before its replacement appears. Recheck rather than call it.
            if (now - _commandEnter < 0.6f && title != _titleBase)
            {
                // For the first 0.6 seconds each new title is adopted silently, so the turn that
                // gets called is the one still showing after that window.
                _titleBase = title;
                return;
            }
            // An unchanged title also drops a pending candidate that flickered back to the old
            // one.
            if (title == _titleBase)
            {
                _titleWanted = null;
                return;
            }

            // the title often lands the frame before the commands it
            // introduces; hold the new one a beat so the call goes out whole
            if (title != _titleWanted)
            {
                // Each new candidate restarts the 0.2 second hold, so a title that keeps changing
                // is never spoken.
                _titleWanted = title;
                _titleAt = now;
                return;
            }
            if (now - _titleAt < 0.2f) return;

            // Adopted as the base before speaking so the same title is not called again on the
            // next tick.
            _titleBase = title;
            _titleWanted = null;
            // ButtonM0's text is appended when present: title "T" with detail "D" is spoken as "T.
            // D".
            string detail = SheetPlugin.Field(p, "ButtonM0/Text");
            SheetPlugin.NavSay(SheetLogic.IsBlank(detail) ? title : $"{title}. {detail}", true);
        }

        // ---------------------------------------------------- groups --

        private static string ReadGroups()
        {
            // Six slots, Text1..Text6 with counts TextNum1..TextNum6. Counts "3" and "" give
            // "Three Orcs. Bat."
            if (MonsterRoot == null || !MonsterRoot.gameObject.activeInHierarchy) return null;
            var groups = new List<string>();
            for (int i = 1; i <= 6; i++)
            {
                string desc = SheetPlugin.Field(MonsterRoot, $"Text{i}");
                string num = SheetPlugin.Field(MonsterRoot, $"TextNum{i}");
                string line = BattleLogic.GroupLine(desc, num);
                if (line != null) groups.Add(line);
            }
            if (groups.Count == 0) return null;
            return string.Join(". ", groups.ToArray()) + ".";
        }

        private static void PollGroups(float now)
        {
            // once per fight: the grid resets between fights, and this bridge
            // is not reloaded in between
            if (_groupsSpoken) return;
            string snap = ReadGroups();
            if (snap == null)
            {
                // With no groups on screen the snapshot is cleared, so the settle wait starts over
                // when they appear.
                _groupsSnap = null;
                return;
            }
            if (snap != _groupsSnap)
            {
                _groupsSnap = snap;
                _groupsAt = now;
                return;
            }
            // Spoken only after the same text has held for GroupSettle seconds.
            if (now - _groupsAt < GroupSettle) return;
            _groupsSpoken = true;
            SheetPlugin.NavSay(snap, false);
        }

        // --------------------------------------------------- message --

        private static string[] ReadMessageLines()
        {
            if (MessageRoot == null || !MessageRoot.gameObject.activeInHierarchy) return null;
            // Always six entries, blanks included; JoinMessage drops the blanks.
            var lines = new string[6];
            for (int i = 0; i < 6; i++)
                lines[i] = SheetPlugin.Field(MessageRoot, $"Text{i + 1}");
            return lines;
        }

        private static void PollMessage(float now, int view)
        {
            var lines = ReadMessageLines();
            string block = BattleLogic.JoinMessage(lines);

            // the first non-blank line doubles as a progress mark: when the
            // log moves on to a new exchange, it changes.
            string first = null;
            if (lines != null)
                for (int i = 0; i < lines.Length; i++)
                    if (!SheetLogic.IsBlank(lines[i])) { first = lines[i]; break; }

            if (block != _msgCur)
            {
                // the log moved on before the old block was read: read it now
                if (_msgCur != null && !_msgDone)
                {
                    // When lines were only added under the same first line, the block is still
                    // growing: it is not spoken, just timed again. When the log cleared or the
                    // first line changed, the old block is spoken now.
                    bool movedOn = block == null || first != _msgFirst;
                    if (movedOn) SpeakMessage(_msgCur, now);
                }
                _msgCur = block;
                _msgFirst = first;
                _msgAt = now;
                // A null block is marked done so nothing is pending.
                _msgDone = block == null;
                return;
            }

            if (block == null || _msgDone) return;
            if (now - _msgAt < MessageSettle) return;
            SpeakMessage(block, now);
            _msgDone = true;
        }

        private static void FlushMessage()
        {
            // The time is taken here because the flush runs outside PollMessage.
            if (_msgCur != null && !_msgDone) SpeakMessage(_msgCur, Time.realtimeSinceStartup);
            _msgDone = true;
            _msgCur = null;
            _msgFirst = null;
        }

        private static void SpeakMessage(string line, float now)
        {
            // Marked done even when the repeat check below drops the line.
            _msgDone = true;
            // the same line twice running is one reading
            if (line == _msgLast && now - _msgLastAt < 0.8f) return;
            _msgLast = line;
            _msgLastAt = now;
            SheetPlugin.NavSay(line, false);
        }

        // --------------------------------------------------- results --

        private static Transform ResultsPlate()
        {
            // A failed lookup leaves the old ResultsRoot in place, so ReadResults checks again
            // that the plate is active.
            if (ResultsRoot != null && ResultsRoot.gameObject.activeInHierarchy) return ResultsRoot;
            var g = GameObject.Find("CanvasComMenu3a(Clone)/CENTER_PLATE/FinishMain");
            if (g != null) ResultsRoot = g.transform;
            return ResultsRoot;
        }

        private static string ReadResults()
        {
            var r = ResultsPlate();
            if (r == null || !r.gameObject.activeInHierarchy) return null;

            // Index i stays aligned across names, experience and gold for ResultsLine.
            var names = new string[PartyLogic.Slots];
            var xp = new string[PartyLogic.Slots];
            var gold = new string[PartyLogic.Slots];
            for (int i = 0; i < PartyLogic.Slots; i++)
            {
                string n = (i + 1).ToString();
                names[i] = SheetPlugin.Field(r, $"MainBase/TextName{n}");
                xp[i] = SheetPlugin.Field(r, $"MainBase/TextExp{n}");
                gold[i] = SheetPlugin.Field(r, $"MainBase/TextGold{n}");
            }
            string lines = BattleLogic.ResultsLine(names, xp, gold);
            // With no named character there is no results text, and PollResults keeps waiting.
            if (lines == null) return null;

            // the haul text sits in TextGet1..6. Deduped: two children can
            // hold the same line, and a prize reads once.
            var found = new List<string>();
            for (int i = 1; i <= 6; i++)
            {
                string it = SheetPlugin.Field(r, $"MainBase/TextGet{i}");
                if (!SheetLogic.IsBlank(it) && !found.Contains(it)) found.Add(it);
            }

            // For example "Victory. Each gains 100 experience. Found Potion, Dagger."
            string s = "Victory. " + lines;
            if (found.Count > 0) s += " Found " + string.Join(", ", found.ToArray()) + ".";
            return s;
        }

        private static void PollResults(float now)
        {
            if (_resultsDone) return;
            string snap = ReadResults();
            // A blank read leaves the snapshot and its time untouched.
            if (snap == null) return;
            if (snap != _resultsSnap)
            {
                _resultsSnap = snap;
                _resultsAt = now;
                return;
            }
            if (now - _resultsAt < ResultsSettle) return;
            _resultsDone = true;
            SheetPlugin.NavSay(snap, false);
        }

        // ---------------------------------------------- player asks --

        internal static void SpeakEnemies()
        {
            string s = ReadGroups();
            // Reads the grid at once, without the settle wait. When the grid is empty, the reply
            // depends on whether the current view counts as battle.
            SheetPlugin.NavSay(s ?? ((BattleLogic.IsBattleView(MazeBridge.CurrentView())) ? "No enemies." : "No fight right now."), true);
        }

        internal static void SpeakPartyHp()
        {
            Transform root = null;
            if (BattleRoot != null && BattleRoot.gameObject.activeInHierarchy) root = BattleRoot;
            var rows = SheetPlugin.ReadPartyRows(root);
            string s = BattleLogic.PartyHpLine(rows);
            SheetPlugin.NavSay(s ?? "No party on screen.", true);
        }

        // ------------------------------------------ summary filter --

        /// <summary>
        /// During a fight the prompt carries the advance instruction
        /// "Push Any Button"; it is cut away and the rest kept. Returning
        /// null quiets the summary at a victory; the results reader owns
        /// that screen. Outside fights the text passes through unchanged.
        /// </summary>
        internal static string FilterSummary(int view, string text)
        {
            // The results check runs before the null check, so a results view always returns null.
            if (!BattleLogic.IsBattleView(view) && !BattleLogic.IsResultsView(view)) return text;
            if (BattleLogic.IsResultsView(view)) return null;
            if (text == null) return null;
            // "Push Any Button. The orc flees." becomes "The orc flees"; the trailing period is
            // trimmed too.
            string cleaned = text.Replace("Push Any Button", "").Trim().TrimStart('.', ' ').TrimEnd('.', ' ');
            // Text that held only the instruction returns null.
            if (cleaned.Length == 0) return null;
            return cleaned;
        }

        internal static void InstallSummaryFilter(Assembly main)
        {
            if (main == null) return;
            var type = main.GetType("FiveOrdealsAccess.FocusTracker");
            if (type == null) return;
            // The static field is found by name, public or not.
            var field = type.GetField("SummaryFilter",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null)
            {
                SheetPlugin.NavLog("Summary filter hook was not found.");
                return;
            }
            // Static field, so the target is null. FieldInfo.SetValue throws if the field's type
            // cannot take a Func<int, string, string>.
            field.SetValue(null, (Func<int, string, string>)FilterSummary);
            SheetPlugin.NavLog("Fight screens are handled by the battle reader.");
        }
    }
}
