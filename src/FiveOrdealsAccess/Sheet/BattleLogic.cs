/*
 * Turns raw text from battle screens into spoken English lines. Count fields go through
 * ParseNumber, which uses -1 for "no number" and is shared by GroupLine and ResultsLine.
 * JoinMessage stitches gathered message rows into sentences. View numbers are sorted by plain
 * range checks, and FledTo relies on the caller tracking whether a results view was seen.
 * PartyHpLine borrows PartyLogic.Ailment, which calls back into IsCommandWord, so the word list
 * here also decides which party statuses get spoken.
 */
using System;
using System.Collections.Generic;

namespace FiveOrdealsAccess.Sheet
{
    // Battle reads: the enemy count, gathered lines, whether the fight ended,
    // party status for the default report and the closing battle summary.
    public static class BattleLogic
    {
        // An enemy group with the count beside it: a count of 0 is an empty
        // group and not spoken; a field without a number speaks the name alone.
        public static string GroupLine(string name, string countText)
        {
            if (SheetLogic.IsBlank(name))
                return null;
            // Two cases stay apart here: a field with no digits gives -1 and speaks the bare name,
            // while "0" gives 0 and drops the group. For example, name " Slime " with count "(12)"
            // parses to 12 and gives "12 Slime", and count "3" gives "Three Slime".
            int count = ParseNumber(countText);
            if (count == 0)
                return null;
            if (count < 0)
                return name.Trim();
            return NumberWord(count) + " " + name.Trim();
        }

        /// <summary>
        /// Values 0 to 9 become capitalised words taken from Words, so 3 gives "Three". Anything
        /// else, negatives included, falls through to digits, so 10 gives "10".
        /// </summary>
        public static string NumberWord(int n)
        {
            if (n >= 0 && n <= 9)
            {
                string w = Words[n];
                return Char.ToUpper(w[0]) + w.Substring(1);
            }
            return n.ToString();
        }

        // Leading digits of a count field; -1 when the field holds no number.
        public static int ParseNumber(string text)
        {
            if (string.IsNullOrEmpty(text))
                return -1;
            int i = 0;
            // Leading non-digits are skipped, so "x 3 left" reads 3, and a minus sign is skipped
            // too, so "-5" reads 5.
            while (i < text.Length && (text[i] < '0' || text[i] > '9'))
                i++;
            if (i >= text.Length)
                return -1;
            int v = 0;
            int d = 0;
            // At most six digits are read, which keeps the value at or below 999999 and inside int
            // range: "1234567" gives 123456. Digits after a gap are ignored, so "12 34" gives 12.
            while (i < text.Length && text[i] >= '0' && text[i] <= '9' && d < 6)
            {
                v = v * 10 + (text[i] - '0');
                i++;
                d++;
            }
            return v;
        }

        // Rows gathered in index order, blanks dropped. A line starting in
        // lower case continues the sentence and is joined with a comma; a
        // separate sentence keeps its period.
        public static string JoinMessage(string[] lines)
        {
            if (lines == null)
                return null;
            string message = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i];
                if (SheetLogic.IsBlank(t))
                    continue;
                t = t.Trim();
                // After the blank check and Trim, t is never empty, so t[0] is safe. A lower-case
                // start swaps the previous trailing period or comma for ", ", so "The ogre
                // swings." followed by "and misses" gives "The ogre swings, and misses."
                if (message == null)
                    message = t;
                else if (char.IsLower(t[0]))
                    message = message.TrimEnd('.', ',', ' ') + ", " + t;
                else
                {
                    // A period is added only when the text does not already end in . ! or ?, so
                    // "Ogre attacks" followed by "Alice is hit" gives "Ogre attacks. Alice is
                    // hit."
                    if (!EndsSentence(message))
                        message += ".";
                    message = message + " " + t;
                }
            }
            if (message == null)
                return null;
            // Every non-null result ends in sentence punctuation, even when only one row was
            // gathered.
            if (!EndsSentence(message))
                message += ".";
            return message;
        }

        static bool EndsSentence(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            char c = text[text.Length - 1];
            return c == '.' || c == '!' || c == '?';
        }

        // Command glyphs: battle words that must never read as an ailment.
        public static bool IsCommandWord(string text)
        {
            if (SheetLogic.IsBlank(text))
                return false;
            // The check ignores case and surrounding whitespace. Whole words must match exactly,
            // and the prefixes below also catch forms like "Cast fire".
            string c = text.Trim().ToLower();
            if (c == "fight" || c == "parry" || c == "run" || c == "escape" || c == "flee"
                || c == "item" || c == "use" || c == "spell" || c == "cast" || c == "attack"
                || c == "defend" || c == "hide" || c == "disarm" || c == "dispel")
                return true;
            if (c.StartsWith("cast ") || c.StartsWith("use ") || c.StartsWith("spell "))
                return true;
            return false;
        }

        // Back on view 200 without having seen the results: the party fled.
        public static bool FledTo(int view, bool sawResults)
        {
            // Only the current view is checked here, so the caller must set sawResults when a
            // results view appears and reset it for the next battle.
            return view == 200 && !sawResults;
        }

        public static bool IsBattleView(int view)
        {
            // Battle views are 206 or any value from 401 to 443 inclusive.
            return view == 206 || (view >= 401 && view <= 443);
        }

        public static bool IsResultsView(int view)
        {
            return view == 316 || view == 318;
        }

        // Experience and gold per character from the results panel, grouped
        // by who gained the same amounts.
        public static string ResultsLine(string[] names, string[] exp, string[] gold)
        {
            if (names == null)
                return null;
            List<string> amounts = new List<string>();
            List<List<string>> who = new List<List<string>>();
            int named = 0;
            for (int i = 0; i < names.Length; i++)
            {
                if (SheetLogic.IsBlank(names[i]))
                    continue;
                // A missing, short or null exp or gold array turns ParseNumber's -1 into 0, so a
                // named character with no figures counts as gaining nothing.
                int x = Math.Max(0, ParseNumber(exp != null && i < exp.Length ? exp[i] : null));
                int g = Math.Max(0, ParseNumber(gold != null && i < gold.Length ? gold[i] : null));
                // Characters with equal amounts share the key "exp|gold". Groups keep the order of
                // first appearance, so with Ann and Bo at 100/10 and Cy at 50/0, the result is
                // "Ann and Bo gain 100 experience and 10 gold each. Cy gains 50 experience."
                string key = x + "|" + g;
                int at = amounts.IndexOf(key);
                if (at < 0)
                {
                    amounts.Add(key);
                    who.Add(new List<string>());
                    at = amounts.Count - 1;
                }
                who[at].Add(names[i].Trim());
                named++;
            }
            if (named == 0)
                return null;
            List<string> outputs = new List<string>();
            for (int i = 0; i < amounts.Count; i++)
            {
                // Keys are built only from non-negative ints above, so splitting and parsing them
                // back cannot fail.
                string[] p = amounts[i].Split('|');
                int x = int.Parse(p[0]);
                int g = int.Parse(p[1]);
                // If everyone shares one group, the subject is "Each", or the single name when
                // only one character is listed. "Each" takes "gains" and leaves out the trailing
                // "each".
                string subject = amounts.Count == 1 ? (named > 1 ? "Each" : who[i][0]) : NameList(who[i]);
                if (x == 0 && g == 0)
                {
                    // A single all-zero group, whether it holds one name or many, is reported as
                    // "No experience or gold".
                    outputs.Add(amounts.Count == 1 ? "No experience or gold" : subject + (who[i].Count == 1 ? " gains nothing" : " gain nothing"));
                    continue;
                }
                List<string> got = new List<string>();
                if (x > 0)
                    got.Add(x + " experience");
                if (g > 0)
                    got.Add(g + " gold");
                string gets = string.Join(" and ", got.ToArray());
                string verb = who[i].Count == 1 || subject == "Each" ? "gains" : "gain";
                if (amounts.Count > 1 && who[i].Count > 1)
                    gets += " each";
                outputs.Add(subject + " " + verb + " " + gets);
            }
            return string.Join(". ", outputs.ToArray()) + ".";
        }

        /// <summary>
        /// Names are joined with commas and a final "and", so three names give "A, B and C".
        /// </summary>
        static string NameList(List<string> names)
        {
            if (names.Count == 1)
                return names[0];
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < names.Count; i++)
            {
                if (i > 0)
                    sb.Append(i == names.Count - 1 ? " and " : ", ");
                sb.Append(names[i]);
            }
            return sb.ToString();
        }

        // Closing battle summary: each character's hit points and ailment.
        public static string PartyHpLine(PartyRow[] rows)
        {
            if (rows == null)
                return null;
            List<string> p = new List<string>();
            for (int i = 0; i < rows.Length; i++)
            {
                PartyRow r = rows[i];
                // A blank row is skipped before Name is used, so the Trim below never meets a null
                // Name.
                if (r == null || r.Blank)
                    continue;
                // Only name, hit points and ailment are spoken here, with no race, class or
                // level-up as in PartyLogic.Line. For example: "Ann, hit points 5 of 12,
                // poisoned."
                string line = r.Name.Trim();
                if (!SheetLogic.IsBlank(r.Hp))
                {
                    line = line + ", hit points " + r.Hp.Trim();
                    if (!SheetLogic.IsBlank(r.MaxHp))
                        line = line + " of " + r.MaxHp.Trim();
                }
                string ailment = PartyLogic.Ailment(r.Status);
                if (ailment != null)
                    line = line + ", " + ailment.ToLower();
                p.Add(line);
            }
            return p.Count == 0 ? null : string.Join(". ", p.ToArray()) + ".";
        }

        /// <summary>
        /// NumberWord indexes this table directly, so it must hold exactly the words for 0 through
        /// 9 in order.
        /// </summary>
        static readonly string[] Words =
        {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"
        };
    }
}
