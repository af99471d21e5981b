/*
 * Builds spoken lines for the party plate and ranks how much a slot changed between two reads.
 * PartyRow holds the raw text for one slot, and its Blank follows Name alone. IsPlateLeaf checks
 * element names, RaceName and ClassName expand the three-letter codes, Line builds the full
 * sentence, and Change compares an earlier and a later read of one slot. Ailment is shared with
 * BattleLogic and depends on BattleLogic.IsCommandWord.
 */
using System;

namespace FiveOrdealsAccess.Sheet
{
    // One filled party slot; Blank when the slot shows no character.
    public sealed class PartyRow
    {
        public string Name, Race, Class, Hp, MaxHp, Status;
        public bool LevelUp;
        public bool Blank
        {
            get { return SheetLogic.IsBlank(Name); }
        }
    }

    // What the party plate says: names and classes arrive once, hit points
    // and ailments afterwards.
    public static class PartyLogic
    {
        public const int Slots = 6;

        public static bool IsPlateLeaf(string leaf)
        {
            if (string.IsNullOrEmpty(leaf))
                return false;
            string core = leaf;
            // The " (TMP)" suffix is stripped first, so "nowHp3 (TMP)" is checked as "nowHp3".
            if (core.EndsWith(" (TMP)"))
                core = core.Substring(0, core.Length - 6);
            int n = core.Length;
            while (n > 0 && core[n - 1] >= '0' && core[n - 1] <= '9')
                n--;
            // The leaf must end in digits and have a non-digit prefix. "name" with no digits and
            // "12" with no prefix both return false, while "nowHp3" reduces to "nowHp" and
            // matches.
            if (n == core.Length || n == 0)
                return false;
            core = core.Substring(0, n);
            return core == "num" || core == "name" || core == "race" || core == "align"
                || core == "class" || core == "ac" || core == "nowHp" || core == "hSt"
                || core == "maxHp" || core == "up" || core == "status";
        }

        public static string RaceName(string raw)
        {
            if (SheetLogic.IsBlank(raw))
                return null;
            string c = raw.Trim();
            // Codes match case-sensitively after trimming, and an unknown code is returned trimmed
            // as it stands.
            if (c == "Hum") return "Human";
            if (c == "Elf") return "Elf";
            if (c == "Dwa") return "Dwarf";
            if (c == "Gno") return "Gnome";
            if (c == "Hob") return "Hobbit";
            return c;
        }

        public static string ClassName(string raw)
        {
            if (SheetLogic.IsBlank(raw))
                return null;
            string c = raw.Trim();
            // Like RaceName, this matches exact trimmed codes and passes unknown ones through
            // unchanged.
            if (c == "Fig") return "Fighter";
            if (c == "Mag") return "Mage";
            if (c == "Pri") return "Priest";
            if (c == "Thi") return "Thief";
            if (c == "Bis") return "Bishop";
            if (c == "Sam") return "Samurai";
            if (c == "Lor") return "Lord";
            if (c == "Nin") return "Ninja";
            return c;
        }

        // "Mirabelle, Priest, Human, hit points 12 of 12."
        public static string Line(PartyRow r)
        {
            if (r == null || r.Blank)
                return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(r.Name.Trim());
            string cls = ClassName(r.Class);
            if (cls != null)
                sb.Append(", ").Append(cls);
            string race = RaceName(r.Race);
            if (race != null)
                sb.Append(", ").Append(race);
            // Max hit points are spoken only when the current value is present.
            if (!SheetLogic.IsBlank(r.Hp))
            {
                sb.Append(", hit points ").Append(r.Hp.Trim());
                if (!SheetLogic.IsBlank(r.MaxHp))
                    sb.Append(" of ").Append(r.MaxHp.Trim());
            }
            // Status goes through Ailment, so "OK" and command words add nothing to the line.
            string ailment = Ailment(r.Status);
            if (ailment != null)
                sb.Append(", ").Append(ailment.ToLower());
            if (r.LevelUp)
                sb.Append(", ready to level up");
            sb.Append('.');
            return sb.ToString();
        }

        // 0 = same, 1 = hit points only, 2 = identity, condition or level-up changed.
        public static int Change(PartyRow prev, PartyRow cur)
        {
            // A slot that has just emptied reports 0, so losing a character is not counted as a
            // change.
            if (cur == null || cur.Blank)
                return 0;
            if (prev == null || prev.Blank)
                return 2;
            if (!Eq(prev.Name, cur.Name) || !Eq(prev.Race, cur.Race) || !Eq(prev.Class, cur.Class))
                return 2;
            // Ailments are compared after normalising, so blank, "OK" and a command word all count
            // as the same. Identity, ailment and level-up are checked before hit points, so a row
            // where both change reports 2.
            if (!Eq(Ailment(prev.Status), Ailment(cur.Status)) || prev.LevelUp != cur.LevelUp)
                return 2;
            if (!Eq(prev.Hp, cur.Hp) || !Eq(prev.MaxHp, cur.MaxHp))
                return 1;
            return 0;
        }

        // OK status is no ailment; the user's command glyphs are not statuses.
        public static string Ailment(string status)
        {
            if (SheetLogic.IsBlank(status))
                return null;
            string c = status.Trim();
            // "OK" matches in any case. Any other non-command status is returned trimmed, with its
            // case kept.
            if (string.Equals(c, "OK", StringComparison.OrdinalIgnoreCase))
                return null;
            if (BattleLogic.IsCommandWord(c))
                return null;
            return c;
        }

        static bool Eq(string a, string b)
        {
            if (SheetLogic.IsBlank(a) && SheetLogic.IsBlank(b))
                return true;
            // Both sides are trimmed before an ordinal compare, so " 12" equals "12", and two
            // blanks count as equal.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);
        }
    }
}
