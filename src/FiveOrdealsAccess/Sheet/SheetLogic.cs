/*
 * Turns SheetSnap reads of the character sheet into spoken text. Summary gives the full sitting.
 * Choose compares the previous and current snapshots to pick silence, the summary or a short
 * change line, built with the same HpLine, AddStat and Join helpers. Section and the five section
 * readers serve browsing by index. IsBlank is the shared blank test for the whole namespace. No
 * state is kept, so the caller must hold on to the previous snapshot and pass it back to Choose.
 */
using System;
using System.Collections.Generic;

namespace FiveOrdealsAccess.Sheet
{
    // One read of the character sheet values.
    public sealed class SheetSnap
    {
        public string Name, Job, Race, Level, Hp, MaxHp, Status, Age, Gold, Exp, Next;
        public string Marks, Ac;
        public string Str, StrPlus, Iq, IqPlus, Pie, PiePlus, Vit, VitPlus, Agi, AgiPlus, Luck, LuckPlus;
        public string MainItem, MainSwing, MainDamage, SubItem, SubSwing, SubDamage;
        /// <summary>
        /// Items holds ten slots, and Inventory speaks index 9 as slot 0. The spell arrays hold
        /// seven levels, and AddSpells reads no more than seven.
        /// </summary>
        public string[] Items = new string[10];
        public string[] MageCur = new string[7], MageMax = new string[7];
        public string[] PriestCur = new string[7], PriestMax = new string[7];

        public bool HasCharacter
        {
            get { return !SheetLogic.IsBlank(Name); }
        }
    }

    // What to say when the open sheet gains or refreshes a character. The
    // summary is the whole sitting; the small line is one change afterwards.
    public static class SheetLogic
    {
        public const int SectionCount = 5;

        public static string Summary(SheetSnap s)
        {
            if (s == null || !s.HasCharacter)
                return null;
            List<string> p = new List<string>();
            p.Add(s.Name);
            Add(p, s.Job);
            Add(p, s.Race);
            if (!IsBlank(s.Level))
                p.Add("Level " + s.Level);
            string hp = HpLine(s);
            if (hp != null)
                p.Add(hp);
            // An "OK" status is left out of the summary, though Progress still speaks it.
            if (!IsBlank(s.Status) && !IsOk(s.Status))
                p.Add("Status " + s.Status);
            // Parts are joined with ". " and no final period, for example "Ann. Priest. Human.
            // Level 3. Hit points 5 of 12".
            return Join(p);
        }

        // 0 = nothing new to say, 1 = say the summary, 2 = say this small line.
        // Unknown or blank new values never count as the player's change.
        public static int Choose(SheetSnap prev, SheetSnap cur, out string small)
        {
            small = null;
            if (cur == null || !cur.HasCharacter)
                return 0;
            // The name comparison uses Same, which is exact and untrimmed, so a change of spacing
            // around the name also triggers a full summary.
            if (prev == null || !prev.HasCharacter || !Same(prev.Name, cur.Name))
                return 1;
            List<string> changes = new List<string>();
            // Note ignores a change to blank, so hit points that vanish from the sheet stay
            // unspoken.
            Note(changes, "Hit points", HpLine(prev), HpLine(cur));
            if (!IsBlank(cur.Status) && !Same(prev.Status, cur.Status))
                changes.Add(IsOk(cur.Status) ? "Status OK" : "Status " + cur.Status);
            NoteStat(changes, "Strength", prev.Str, prev.StrPlus, cur.Str, cur.StrPlus);
            NoteStat(changes, "IQ", prev.Iq, prev.IqPlus, cur.Iq, cur.IqPlus);
            NoteStat(changes, "Piety", prev.Pie, prev.PiePlus, cur.Pie, cur.PiePlus);
            NoteStat(changes, "Vitality", prev.Vit, prev.VitPlus, cur.Vit, cur.VitPlus);
            NoteStat(changes, "Agility", prev.Agi, prev.AgiPlus, cur.Agi, cur.AgiPlus);
            NoteStat(changes, "Luck", prev.Luck, prev.LuckPlus, cur.Luck, cur.LuckPlus);
            Note(changes, "Level", LevelLine(prev), LevelLine(cur));
            Note(changes, "Gold", GoldLine(prev), GoldLine(cur));
            if (changes.Count == 0)
                return 0;
            // Four or more changes at once are read as the summary instead. For example, a
            // level-up that changes hit points, Strength, Vitality and Level returns 1 with small
            // left null.
            if (changes.Count >= 4)
                return 1;
            small = Join(changes);
            return 2;
        }

        // Arrows step the five sections: 0 = Attributes, 1 = Progress,
        // 2 = Equipment, 3 = Inventory, 4 = Spells.
        public static string Section(SheetSnap s, int index)
        {
            if (s == null || !s.HasCharacter)
                return "No character on the sheet.";
            // Negative indexes clamp to 0 and larger ones wrap, so 7 gives Equipment. Index 4
            // reaches the final Spells line.
            if (index < 0) index = 0;
            index = index % SectionCount;
            if (index == 0) return "Attributes. " + Attributes(s);
            if (index == 1) return "Progress. " + Progress(s);
            if (index == 2) return "Equipment. " + Equipment(s);
            if (index == 3) return "Inventory. " + Inventory(s);
            return "Spells. " + Spells(s);
        }

        /// <summary>
        /// Unlike Section, this and the other section readers take s without a null check, so
        /// callers must pass a snapshot.
        /// </summary>
        public static string Attributes(SheetSnap s)
        {
            List<string> p = new List<string>();
            AddStat(p, "Strength", s.Str, s.StrPlus);
            AddStat(p, "IQ", s.Iq, s.IqPlus);
            AddStat(p, "Piety", s.Pie, s.PiePlus);
            AddStat(p, "Vitality", s.Vit, s.VitPlus);
            AddStat(p, "Agility", s.Agi, s.AgiPlus);
            AddStat(p, "Luck", s.Luck, s.LuckPlus);
            return p.Count == 0 ? "No attributes." : Join(p);
        }

        public static string Progress(SheetSnap s)
        {
            List<string> p = new List<string>();
            if (!IsBlank(s.Age))
                p.Add("Age " + s.Age);
            if (!IsBlank(s.Level))
                p.Add("Level " + s.Level);
            if (!IsBlank(s.Exp))
                p.Add("Experience " + s.Exp);
            if (!IsBlank(s.Next))
                p.Add("Next level " + s.Next);
            if (!IsBlank(s.Gold))
                p.Add("Gold " + s.Gold);
            if (!IsBlank(s.Marks))
                p.Add("Marks " + s.Marks);
            if (!IsBlank(s.Ac))
                p.Add("Armor class " + s.Ac);
            string hp = HpLine(s);
            if (hp != null)
                p.Add(hp);
            if (!IsBlank(s.Status))
                p.Add("Status " + s.Status);
            return p.Count == 0 ? "Nothing to read." : Join(p);
        }

        public static string Equipment(SheetSnap s)
        {
            List<string> p = new List<string>();
            AddHand(p, "Main hand", s.MainItem, s.MainSwing, s.MainDamage);
            AddHand(p, "Off hand", s.SubItem, s.SubSwing, s.SubDamage);
            return p.Count == 0 ? "Nothing equipped." : Join(p);
        }

        public static string Inventory(SheetSnap s)
        {
            if (s.Items == null)
                return "Inventory empty.";
            List<string> p = new List<string>();
            for (int i = 0; i < s.Items.Length; i++)
                if (!IsBlank(s.Items[i]))
                {
                    // Indexes 0 to 8 are spoken as slots 1 to 9, and index 9 as slot 0.
                    int n = (i == 9 ? 0 : i + 1);
                    p.Add("Slot " + n + ", " + SpeakDamage(s.Items[i]));
                }
            return p.Count == 0 ? "Empty." : Join(p);
        }

        public static string Spells(SheetSnap s)
        {
            List<string> p = new List<string>();
            AddSpells(p, "Mage", s.MageCur, s.MageMax);
            AddSpells(p, "Priest", s.PriestCur, s.PriestMax);
            return p.Count == 0 ? "No spells." : Join(p);
        }

        static string HpLine(SheetSnap s)
        {
            if (s == null || IsBlank(s.Hp))
                return null;
            return IsBlank(s.MaxHp) ? "Hit points " + s.Hp : "Hit points " + s.Hp + " of " + s.MaxHp;
        }

        static string LevelLine(SheetSnap s)
        {
            if (s == null || IsBlank(s.Level))
                return null;
            return "Level " + s.Level;
        }

        static string GoldLine(SheetSnap s)
        {
            if (s == null || IsBlank(s.Gold))
                return null;
            return "Gold " + s.Gold;
        }

        static void AddStat(List<string> parts, string label, string value, string plus)
        {
            if (IsBlank(value))
                return;
            string s = label + " " + value;
            // A bonus of "0", or a lone "+" or "-", counts as none. "+2" gives "Strength 15 plus
            // 2".
            if (!IsBlank(plus) && plus != "0" && plus != "+" && plus != "-")
                s = s + " plus " + plus.TrimStart('+');
            parts.Add(s);
        }

        static void NoteStat(List<string> changes, string label, string oldV, string oldP, string newV, string newP)
        {
            // Either the value or its bonus changing counts as a change, but a new value that is
            // blank is never spoken.
            if (Same(oldV, newV) && Same(oldP, newP))
                return;
            if (IsBlank(newV))
                return;
            List<string> one = new List<string>();
            AddStat(one, label, newV, newP);
            if (one.Count > 0)
                changes.Add(one[0]);
        }

        static void AddHand(List<string> parts, string label, string item, string swing, string damage)
        {
            // A hand is spoken when it has an item or a damage figure. Swings are spoken only when
            // they are something other than "1".
            if (IsBlank(item) && IsBlank(damage))
                return;
            string s = label;
            if (!IsBlank(item))
                s = s + ", " + item;
            if (!IsBlank(damage))
                s = s + ", damage " + SpeakDamage(damage);
            if (!IsBlank(swing) && swing != "1")
                s = s + ", swings " + swing;
            parts.Add(s);
        }

        static void AddSpells(List<string> parts, string school, string[] cur, string[] max)
        {
            if (cur == null && max == null)
                return;
            // IsZero treats blank as zero, so a level is skipped when both figures are blank or
            // zero. Cur "0" with max "3" gives "Mage level 1, 0 of 3", and a missing max gives
            // just the current count.
            for (int i = 0; i < 7; i++)
            {
                string c = cur != null && i < cur.Length ? cur[i] : null;
                string m = max != null && i < max.Length ? max[i] : null;
                if (IsZero(c) && IsZero(m))
                    continue;
                if (IsBlank(c) && IsBlank(m))
                    continue;
                if (IsBlank(m) || IsZero(m))
                    parts.Add(school + " level " + (i + 1) + ", " + (c ?? "0"));
                else
                    parts.Add(school + " level " + (i + 1) + ", " + (IsBlank(c) ? "0" : c) + " of " + m);
            }
        }

        // Damage strings name a range with a hyphen; speak it as one.
        public static string SpeakDamage(string raw)
        {
            if (raw == null)
                return null;
            // The spaced form is replaced first, so "1 - 8" becomes "1 to 8" rather than gaining
            // doubled spaces, and "2-6" becomes "2 to 6". Every hyphen is replaced, including any
            // inside a name.
            return raw.Replace(" - ", " to ").Replace("-", " to ");
        }

        static void Note(List<string> changes, string label, string oldLine, string newLine)
        {
            // A change is recorded only when the new line exists and differs from the old one.
            if (newLine == null || Same(oldLine, newLine))
                return;
            changes.Add(newLine);
        }

        static void Add(List<string> parts, string value)
        {
            if (!IsBlank(value))
                parts.Add(value);
        }

        static string Join(List<string> parts)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                // Parts are separated by ". " with no trailing period, and an empty list yields an
                // empty string.
                if (sb.Length > 0)
                    sb.Append(". ");
                sb.Append(parts[i]);
            }
            return sb.ToString();
        }

        static bool IsOk(string status)
        {
            return status != null && string.Equals(status.Trim(), "OK", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsZero(string value)
        {
            if (IsBlank(value))
                return true;
            string c = value.Trim();
            // Blank, "0" and "0 %" all count as zero.
            return c == "0" || c == "0 %";
        }

        public static bool IsBlank(string value)
        {
            // Null, empty and whitespace-only strings all count as blank.
            if (string.IsNullOrEmpty(value))
                return true;
            for (int i = 0; i < value.Length; i++)
                if (!char.IsWhiteSpace(value[i]))
                    return false;
            return true;
        }

        static bool Same(string a, string b)
        {
            if (IsBlank(a) && IsBlank(b))
                return true;
            // Apart from the case where both are blank, the compare is exact and untrimmed, so
            // "12" and "12 " differ.
            return string.Equals(a ?? "", b ?? "", StringComparison.Ordinal);
        }
    }
}
