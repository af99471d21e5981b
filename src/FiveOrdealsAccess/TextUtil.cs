using System;
using System.Text;
using System.Text.RegularExpressions;

namespace FiveOrdealsAccess
{
    internal static class TextUtil
    {
        public static string Clean(string raw)
        {
            // Null or empty input gives null, never an empty string, and every later exit keeps
            // that rule.
            if (string.IsNullOrEmpty(raw)) return null;
            // Rich-text tags are replaced with a space (not merely removed) so the text on either
            // side of a tag boundary keeps a word gap; skipped when no tag can be present.
            string s = raw.IndexOf('<') >= 0 ? TagRegex.Replace(raw, " ") : raw;
            // String.Normalize throws on invalid code points such as a lone surrogate; the text is
            // then kept as it stands.
            try { s = s.Normalize(NormalizationForm.FormKC); } catch { }
            // \s does not match the zero-width space, a format character, so it becomes a space
            // here and is collapsed on the next line.
            s = s.Replace('\u00A0', ' ').Replace('\u200B', ' ').Replace('\u3000', ' ');
            s = WhitespaceRegex.Replace(s, " ").Trim();
            if (s.Length == 0) return null;

            bool hasLetterOrDigit = false;
            for (int i = 0; i < s.Length; i++) { if (char.IsLetterOrDigit(s[i])) { hasLetterOrDigit = true; break; } }
            // Text of only punctuation or symbols, such as "---", gives null.
            if (!hasLetterOrDigit) return null;

            // ALL-CAPS words of four or more letters are turned into capitalised words (three or
            // more when the text has no lowercase at all), so speech engines read them as words
            // instead of spelling them out.
            if (CapsWord3Regex.IsMatch(s))
            {
                // Any four-letter caps word also matches the three-letter pattern, so the check
                // above is enough for both. "GOBLIN AXE" has no lowercase and becomes "Goblin
                // Axe". In "Use the AXE", "AXE" stays as it is.
                bool noLower = true;
                for (int i = 0; i < s.Length; i++) { if (char.IsLower(s[i])) { noLower = false; break; } }
                Regex re = noLower ? CapsWord3Regex : CapsWordRegex;
                s = re.Replace(s, delegate (Match m) {
                    return m.Value.Substring(0, 1) + m.Value.Substring(1).ToLowerInvariant();
                });
            }
            // "*Note*" becomes "Note". Spaces inside the stars go too.
            if (s.Length > 2 && s[0] == '*' && s[s.Length - 1] == '*') s = s.Trim('*', ' ');
            return s;
        }

        public static string CleanObjectName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // "Button_OK(Clone)" becomes "Button OK".
            string s = name.Replace("(Clone)", "").Replace("(TMP)", "").Replace('_', ' ');
            // "ButtonM0" becomes "Button M0" here, then "Button M 0" on the next line.
            s = Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
            s = Regex.Replace(s, "(?<=[A-Za-z])(?=[0-9])", " ");
            return Clean(s);
        }

        /// <summary>
        /// A tag is up to 200 characters with no '&lt;' or '&gt;' inside, so a lone '&lt;' in plain
        /// text is left alone.
        /// </summary>
        private static readonly Regex TagRegex = new Regex("<[^<>]{1,200}>", RegexOptions.Compiled);
        private static readonly Regex WhitespaceRegex = new Regex("\\s+", RegexOptions.Compiled);
        private static readonly Regex CapsWordRegex = new Regex("\\b[A-Z]{4,}\\b", RegexOptions.Compiled);
        private static readonly Regex CapsWord3Regex = new Regex("\\b[A-Z]{3,}\\b", RegexOptions.Compiled);
    }
}
