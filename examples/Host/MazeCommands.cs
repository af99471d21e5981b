// The host's maze: builds the game's maze objects and lays out a map from commands. See the
// README's maze section for the commands.
using System;
using UnityEngine;

namespace Host
{
    public static class MazeCommands
    {
        /// <summary>
        /// Set by Build; Run reads both fields, so Build has to run before any maze command or Run
        /// throws a NullReferenceException.
        /// </summary>
        private static MapTools _map;
        private static MessageSet _messages;

        // The maze objects: the map, the auto-map, the message books, the maze screen, and the
        // event texts CommonMenu holds, sharing the map's mazeSet.
        public static void Build()
        {
            _map = new GameObject("MapTools").AddComponent<MapTools>();
            new GameObject("EventTools").AddComponent<EventTools>();
            _messages = new GameObject("MessageSet").AddComponent<MessageSet>();
            new GameObject("MenuView").AddComponent<MenuView>();
            MasTools mas = new GameObject("MasTools").AddComponent<MasTools>();
            // FindObjectOfType skips inactive objects, so this needs an active CommonMenu;
            // Program.BuildScene adds one before it calls Build.
            mas.mazeSet = _map.mazeSet;
            ((CommonMenu)UnityEngine.Object.FindObjectOfType(typeof(CommonMenu))).masTools = mas;
        }

        // One maze command; false when the verb is not one.
        public static bool Run(string verb, string path, string value)
        {
            // Path fields are split on spaces with empty ones dropped, so double spaces are
            // harmless; a command with too few fields throws IndexOutOfRangeException, which
            // Program.Main catches and prints.
            string[] a = path.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "floor":
                    _map.mazeSet.Sizes[Int(a[0])] = Int(a[1]);
                    // The value holds the NamesE text, then optionally " | " and the NamesJ text:
                    // "A | B" sets NamesE to A and NamesJ to B, a plain "A" leaves NamesJ as it
                    // was, and no value at all sets NamesE to an empty string.
                    string[] names = (value ?? "").Split(new[] { " | " }, StringSplitOptions.None);
                    _map.mazeSet.NamesE[Int(a[0])] = names[0];
                    if (names.Length > 1) _map.mazeSet.NamesJ[Int(a[0])] = names[1];
                    return true;
                case "edge":
                    // Path fields two and three are passed swapped, and the direction goes through
                    // Dir: "edge 1 4 7 e 2" calls SetSide(1, 7, 4, 1, 2); a direction of "2" also
                    // gives 2, while a two-letter direction such as "NE" falls through to Int and
                    // throws.
                    _map.SetSide(Int(a[0]), Int(a[2]), Int(a[1]), Dir(a[3]), Int(a[4]));
                    return true;
                case "event":
                    MapTools.Square at = _map.At(Int(a[0]), Int(a[2]), Int(a[1]));
                    at.EventId = Int(a[3]);
                    // Each missing field after the event id resets to 0 rather than keeping the
                    // square's old value.
                    at.No1 = a.Length > 4 ? Int(a[4]) : 0;
                    at.No2 = a.Length > 5 ? Int(a[5]) : 0;
                    at.No3 = a.Length > 6 ? Int(a[6]) : 0;
                    at.Flag = a.Length > 7 ? Int(a[7]) : 0;
                    return true;
                case "flag":
                    // The two path fields are passed in reverse: "flag 3 9" calls SetFlag(9, 3).
                    _map.SetFlag(Int(a[1]), Int(a[0]));
                    return true;
                case "dark":
                    _map.At(Int(a[0]), Int(a[2]), Int(a[1])).Dark = true;
                    return true;
                case "book":
                    bool japanese = a.Length > 1 && a[1] == "jp";
                    string[] lines = (value ?? "").Split('\n');
                    // At most 16 lines are stored, eight to a group: the tenth line (i = 9) goes
                    // to key (japanese, first field, 1, 1). Further lines are dropped, and keys
                    // for absent lines keep their old text.
                    for (int i = 0; i < lines.Length && i < 16; i++)
                        _messages.Lines[MessageSet.Key(japanese, Int(a[0]), i / 8, i % 8)] = lines[i];
                    return true;
                case "party":
                    GlovalSet gs = GlovalSet.FromTag();
                    gs.PartyNowMap = Int(a[0]);
                    gs.PartyNowX = Int(a[1]);
                    gs.PartyNowY = Int(a[2]);
                    gs.PartyNowMuki = Dir(a[3]);
                    gs.MazeSetUp = true;
                    gs.ViewNo = 200;
                    return true;
                default:
                    return false;
            }
        }

        private static int Int(string s) { return int.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

        // N, E, S, W or 0 to 3.
        private static int Dir(string s) { int at = "NESW".IndexOf(s.ToUpperInvariant()); return at >= 0 && s.Length == 1 ? at : Int(s); }
    }
}
