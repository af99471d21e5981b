using System;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FiveOrdealsAccess.Sheet
{
    /// <summary>
    /// The Sheet part's own plug-in: binds the maze settings, hands the
    /// battle reader the summary filter, and each frame drives the maze,
    /// battle, character sheet and party readers.
    /// </summary>
    [BepInPlugin(PluginGuid, "Five Ordeals Access Sheet", Plugin.PluginVersion)]
    public class SheetPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A distinct id from the main plug-in's, since each BepInPlugin needs its own; it is also
        /// handed to TryInstallCompass.
        /// </summary>
        public const string PluginGuid = Plugin.PluginGuid + ".sheet";

        // The party plate on screen outside fights.
        internal const string PartyPlatePath = "CanvasComMenu(Clone)/PARTY_PLATE";

        private static ManualLogSource _log;

        private void Awake()
        {
            _log = Logger;
            MazeBridge.CompassMove = Config.Bind("Maze", "CompassMove", true,
                "Arrow keys move north, east, south and west whatever way the party faces.").Value;
            MazeBridge.Terse = Config.Bind("Maze", "TerseSteps", false,
                "Steps leave out the square's position.").Value;
            BattleBridge.InstallSummaryFilter(typeof(SheetPlugin).Assembly);
            NavLog("Sheet readers ready.");
        }

        private void Update()
        {
            // Each reader has its own try, so one that throws leaves the others still running this
            // frame.
            try { MazeBridge.TryInstallCompass(PluginGuid); }
            catch (Exception e) { NavLog("Compass install error: " + e.Message); }
            try { MazeBridge.Poll(); }
            catch (Exception e) { NavLog("Maze reader error: " + e.Message); }
            // PointBattleRoots must come first, so Tick reads this frame's plates, or none outside
            // a fight.
            try { SheetReaders.PointBattleRoots(); BattleBridge.Tick(); SheetReaders.PollAsks(); }
            catch (Exception e) { NavLog("Battle reader error: " + e.Message); }
            try { SheetReaders.PollSheet(); }
            catch (Exception e) { NavLog("Sheet reader error: " + e.Message); }
            try { SheetReaders.PollParty(); }
            catch (Exception e) { NavLog("Party reader error: " + e.Message); }
        }

        internal static void NavLog(string line)
        {
            // Null-safe, since _log is only set in Awake.
            _log?.LogInfo(line);
        }

        // Kept as the last utterance, so Ctrl+F12 repeats it.
        internal static void NavSay(string line, bool interrupt)
        {
            Speech.Say(line, interrupt, log: "Speak [nav]: " + line, important: true);
        }

        // The cleaned text of the text component at path under root; null
        // when it is missing or hidden.
        internal static string Field(Transform root, string path)
        {
            return Read(root != null ? root.Find(path) : null);
        }

        private static string Read(Transform t)
        {
            if (t == null || !t.gameObject.activeInHierarchy) return null;
            TMP_Text tmp = t.GetComponent<TMP_Text>();
            // A TMP component that is present but disabled gives null without looking for a Text.
            if (tmp != null) return tmp.enabled ? TextUtil.Clean(tmp.text) : null;
            Text text = t.GetComponent<Text>();
            return text != null && text.enabled ? TextUtil.Clean(text.text) : null;
        }

        // Six slots read from the plate's leaves ("name1", "nowHp3 (TMP)", ...)
        // under root, or under the party plate on screen when root is null.
        internal static PartyRow[] ReadPartyRows(Transform root)
        {
            if (root == null) root = SheetReaders.Plate(PartyPlatePath);
            if (root == null) return null;
            var rows = new PartyRow[PartyLogic.Slots];
            for (int i = 0; i < rows.Length; i++) rows[i] = new PartyRow();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(false))
            {
                string leaf = t.name;
                if (!PartyLogic.IsPlateLeaf(leaf)) continue;
                // Drops the 6-character " (TMP)" suffix: "nowHp3 (TMP)" becomes "nowHp3".
                string core = leaf.EndsWith(" (TMP)") ? leaf.Substring(0, leaf.Length - 6) : leaf;
                int n = core.Length;
                while (core[n - 1] >= '0' && core[n - 1] <= '9') n--;
                int slot;
                // A leaf with no digits, or a slot outside 1 to Slots, is skipped.
                if (!int.TryParse(core.Substring(n), out slot) || slot < 1 || slot > rows.Length) continue;
                string value = Read(t);
                PartyRow row = rows[slot - 1];
                switch (core.Substring(0, n))
                {
                    case "name": row.Name = value; break;
                    case "race": row.Race = value; break;
                    case "class": row.Class = value; break;
                    case "nowHp": row.Hp = value; break;
                    case "maxHp": row.MaxHp = value; break;
                    case "status": row.Status = value; break;
                    // The level-up mark is a flag: any non-blank text sets it.
                    case "up": row.LevelUp = !SheetLogic.IsBlank(value); break;
                }
            }
            return rows;
        }
    }
}
