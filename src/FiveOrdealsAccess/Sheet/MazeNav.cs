using System;
using System.Collections.Generic;
using System.Text;

namespace FiveOrdealsAccess.Sheet {
    // Pure map navigation, with no game or engine calls.
    //
    // The maze is a square where each corridor is wall, open, or door.
    public static class MazeNav {
        // What is in a corridor.
        public const int Open = 0;
        public const int Wall = 1;
        public const int Door = 2;

        // What sits on a square.
        public const int PlaceNone = 0;
        public const int PlaceStairsUp = 1;
        public const int PlaceStairsDown = 2;
        public const int PlaceSpring = 3;
        public const int PlaceElevator = 4;
        public const int PlaceChute = 5;
        public const int PlacePit = 6;
        public const int PlaceWarp = 7;
        public const int PlaceSign = 8;
        public const int PlaceTreasure = 9;
        public const int PlacePerson = 10;
        public const int PlaceFight = 11;
        public const int PlaceMessage = 12;
        public const int PlaceTrap = 13;
        /// <summary>
        /// PlaceKinds is one past the highest kind and sizes the per-kind flags in SideText; a new
        /// kind must stay below it.
        /// </summary>
        public const int PlaceKinds = 14;

        // Places takes everything; Doors lists the doors instead.
        public const int CategoryPlaces = 0;
        public const int CategoryDoors = 1;
        /// <summary>
        /// Categories run 0 to 12; CategoryName speaks any other number as the last one.
        /// </summary>
        public const int CategoryCount = 13;

        // When set, Japanese text is left out of speech.
        public static bool DropJapanese;
        // How many doors the Doors list shows.
        public static int DoorMode;
        public const int DoorsAll = 0;
        public const int DoorsNoDeadEnds = 1;
        public const int DoorsNewOnly = 2;
        /// <summary>
        /// SideLimit caps both the squares a door side may hold and the length of a short label
        /// line, so changing it moves both.
        /// </summary>
        const int SideLimit = 60;
        const int PocketSmall = 4;
        /// <summary>
        /// PocketExplored also caps the length of a spring name and of a line taken as a name.
        /// </summary>
        const int PocketExplored = 40;
        const int NameLimit = 90;

        // Tidy a raw edge code into Open, Wall or Door.
        public static int NormalizeEdge(int raw) {
            // Any code not listed here, zero and negatives included, reads as Open.
            return raw == 1 || raw == 6 || raw == 8 ? Wall : raw == 2 || raw == 3 || raw == 4 || raw == 5 || raw == 7 || raw == 9 ? Door : Open;
        }

        public static string CategoryName(int category) {
            switch (category) {
                case CategoryPlaces: return "Places";
                case CategoryDoors: return "Doors";
                case 2: return "Stairs";
                case 3: return "Springs";
                case 4: return "Signs";
                case 5: return "Treasure";
                case 6: return "People";
                case 7: return "Fights";
                case 8: return "Messages";
                case 9: return "Elevators";
                case 10: return "Chutes";
                case 11: return "Pits and traps";
                // Category 12 and any out-of-range number land here.
                default: return "Teleporters";
            }
        }

        // Does this kind of place belong in a category?
        public static bool InCategory(int category, int kind) {
            // Empty squares never match, so Collect never lists them. Doors and unknown categories
            // fall through to false.
            if (kind == PlaceNone) return false;
            if (category == CategoryPlaces) return true;
            if (category == 2) return kind == PlaceStairsUp || kind == PlaceStairsDown;
            if (category == 3) return kind == PlaceSpring;
            if (category == 4) return kind == PlaceSign;
            if (category == 5) return kind == PlaceTreasure;
            if (category == 6) return kind == PlacePerson;
            if (category == 7) return kind == PlaceFight;
            if (category == 8) return kind == PlaceMessage;
            if (category == 9) return kind == PlaceElevator;
            if (category == 10) return kind == PlaceChute;
            if (category == 11) return kind == PlacePit || kind == PlaceTrap;
            if (category == 12) return kind == PlaceWarp;
            return false;
        }

        static bool Among(int id, params int[] ids) {
            for (int a = 0; a < ids.Length; a++) if (ids[a] == id) return true;
            return false;
        }

        /// <summary>
        /// The first list holding the id wins, so an id added to two lists takes the earlier kind.
        /// Zero, negatives and unlisted ids give PlaceNone.
        /// </summary>
        public static int PlaceFrom(int eventId, bool upGraphic, bool downGraphic) {
            if (eventId <= 0) return PlaceNone;
            if (Among(eventId, 2, 10, 12, 130)) return PlaceStairsUp;
            if (Among(eventId, 3, 11, 13, 131)) return PlaceStairsDown;
            if (Among(eventId, 55, 208)) return PlaceSpring;
            if (eventId == 17) return PlaceElevator;
            if (Among(eventId, 16, 192)) return PlaceChute;
            if (Among(eventId, 41, 219)) return PlacePit;
            if (Among(eventId, 42, 43)) return PlaceTrap;
            if (Among(eventId, 14, 15, 18, 54, 134, 135, 143, 181, 223)) return PlaceWarp;
            if (Among(eventId, 6, 7, 187, 216)) return PlaceSign;
            if (Among(eventId, 29, 30, 31, 32, 33, 35, 37, 144, 145, 146, 165, 174, 175, 176, 182, 202, 203))
                return PlaceTreasure;
            if (Among(eventId, 60, 61, 62, 180, 185, 186, 193, 194, 195, 196, 197, 198, 199, 200, 210, 211, 215))
                return PlacePerson;
            if (Among(eventId, 46, 47, 48, 49, 50, 51, 53, 84, 120, 137, 140, 141, 142, 153, 154,
                177, 178, 179, 201, 205, 207, 227, 228))
                return PlaceFight;
            if (Among(eventId, 68, 127, 128, 136, 151, 166, 167, 168, 169, 170, 171, 172, 183, 184, 221))
                return PlaceMessage;
            return PlaceNone;
        }

        // Which field on a script's record is the message, or 0 when the command carries none.
        public static int MessageField(int eventId) {
            int kind = PlaceFrom(eventId, false, false);
            // Only signs, springs, messages and people can carry text; every other kind gives 0.
            if (kind != PlaceSign && kind != PlaceSpring && kind != PlaceMessage && kind != PlacePerson) return 0;
            // These ids get no field even inside those kinds.
            if (Among(eventId, 187, 216, 180, 186, 193, 194, 195, 196, 197, 198, 199, 200, 210, 211, 215, 62, 183, 184)) return 0;
            if (Among(eventId, 127, 128, 68, 60, 61, 185)) return 2;
            return 1;
        }

        // One line of a message squashed into plain speech.
        static string Squash(string text) {
            var speech = new StringBuilder();
            bool pendingSpace = false;
            foreach (char raw in text) {
                // Asterisks and reference marks are read as spaces.
                char c = raw == '*' || raw == '\uff0a' || raw == '\u203b' ? ' ' : raw;
                if (c == ' ' || c == '\t' || c == '\u3000') {
                    // A run of spaces collapses to one, and leading spaces vanish because nothing
                    // has been written yet.
                    pendingSpace = speech.Length > 0;
                    continue;
                }
                // No space goes before these marks, so "Go  , now" reads "Go, now".
                if (pendingSpace && c != ':' && c != ',' && c != '.' && c != '!') speech.Append(' ');
                pendingSpace = false;
                speech.Append(c);
            }
            return speech.ToString().Trim();
        }

        // A speech name, held to the limit on a word boundary.
        static string Cap(string text, int limit) {
            if (text == null || text.Length <= limit) return text;
            // Searches back from the limit for the last space.
            int cut = text.LastIndexOf(' ', limit);
            // With no space in the second half the cut falls hard at the limit: for a limit of 90,
            // a space at 30 gives a 90-letter cut mid-word, one at 70 gives a 70-letter cut.
            if (cut < limit / 2) cut = limit;
            return text.Substring(0, cut).TrimEnd(' ', ',', ':', ';');
        }

        // Every spoken line of a raw entry, markup and blank lines dropped.
        public static List<string> MessageLines(string raw) {
            var lines = new List<string>();
            // Null input gives an empty list, never null.
            if (raw == null) return lines;
            // Tags go before the split so a tag running over a line break is dropped whole;
            // carriage returns go too, so CRLF text splits cleanly.
            foreach (string part in StripTags(raw).Split('\n')) {
                string said = Squash(part);
                if (said.Length == 0 || (DropJapanese && JapaneseOnly(said))) continue;
                lines.Add(said);
            }
            return lines;
        }

        // A sign's text: every line of it, held to NameLimit on a word boundary.
        public static string SignText(string raw) {
            var lines = MessageLines(raw);
            if (lines.Count == 0) return null;
            // Joining lines can put a space before a colon that opened a line: "Beware" and ":
            // deep water" become "Beware: deep water".
            string label = string.Join(" ", lines.ToArray()).Replace(" :", ":").Trim();
            // A trailing colon is dropped, so "Notice:" reads "Notice".
            label = label.TrimEnd(':').Trim();
            // Under two letters gives null, and the caller says plain "Sign".
            return label.Length < 2 ? null : Cap(label, NameLimit);
        }

        // A spring's name: the first short line naming a spring, else the first short line about healing.
        public static string SpringText(string raw) {
            var lines = MessageLines(raw);
            string fallback = null;
            foreach (string part in lines) {
                string brief = part.TrimEnd('.', '!').Trim();
                string low = brief.ToLower();
                // Lines opening with "there" are passed over, so a sentence like "There is a
                // spring" is not taken as a name. Matching is on lower case.
                if (low.IndexOf("spring") >= 0 && !low.StartsWith("there") && brief.Length <= PocketExplored) return brief;
                // Only the first healing line is kept as the fallback.
                if (fallback == null && (low.IndexOf("heal") >= 0 || low.IndexOf("restore") >= 0) &&
                    brief.Length <= PocketExplored) fallback = brief;
            }
            // Null when no line fits, which also covers null input.
            return fallback;
        }

        // What a square or thing is, as speech: the kind and wherever it goes.
        public static string PlaceName(int kind, string label, string target) {
            // An empty target counts as none.
            string place = string.IsNullOrEmpty(target) ? null : target;
            switch (kind) {
                // "castle" matches what TargetText returns for floor 0.
                case PlaceStairsUp: return place == "castle" ? "Exit to castle" : place == null ? "Stairs up" : "Stairs up to " + place;
                case PlaceStairsDown: return place == null ? "Stairs down" : "Stairs down to " + place;
                case PlaceWarp: return place == null ? "Teleporter" : "Teleporter to " + place;
                // A spring name that already says "spring" is spoken as is, not prefixed.
                case PlaceSpring: { string spring = SpringText(label); return spring == null ? "Spring" : spring.ToLower().IndexOf("spring") >= 0 ? spring : "Spring: " + spring; }
                case PlaceSign: { string sign = SignText(label); return sign == null ? "Sign" : "Sign: " + sign; }
                // Messages take ShortLabel rather than SignText.
                case PlaceMessage: { string said = ShortLabel(label); return said == null ? "Message" : "Message: " + said; }
                case PlaceElevator: return "Elevator";
                case PlaceChute: return "Chute";
                case PlacePit: return "Pit";
                case PlaceTrap: return "Trap";
                case PlaceTreasure: return "Treasure";
                case PlacePerson: return "Person";
                case PlaceFight: return "Fixed fight";
                default: return "Place";
            }
        }

        // The short word for a kind of place, without its label.
        public static string KindWord(int kind, string target) {
            // Stairs keep their destination; labelled kinds give the bare word; the rest fall
            // through to PlaceName without label or target.
            return kind == PlaceStairsUp || kind == PlaceStairsDown ? PlaceName(kind, null, target) : kind == PlaceSpring ? "Spring" : kind == PlaceSign ? "Sign" : kind == PlaceMessage ? "Message" : kind == PlaceWarp ? "Teleporter" : PlaceName(kind, null, null);
        }

        // The name of one found spot; a door is named by its number.
        public static string PointName(MazePoint point) {
            if (point == null) return "Nothing";
            // A number of 0 or less is spoken as plain "Door".
            if (point.DoorDir >= 0) return point.Number > 0 ? "Door " + point.Number : "Door";
            // A stored name comes first; otherwise it is rebuilt without a target.
            return string.IsNullOrEmpty(point.Name) ? PlaceName(point.Kind, point.Label, null) : point.Name;
        }

        // The first line that looks like a name, otherwise the first usable line, markup stripped.
        public static string ShortLabel(string raw) {
            if (raw == null) return null;
            string cleaned = StripTags(raw);
            string chosen = null, named = null;
            int start = 0;
            // Running to Length inclusive handles a last line with no trailing newline.
            for (int i = 0; i <= cleaned.Length; i++) {
                if (i < cleaned.Length && cleaned[i] != '\n') continue;
                string line = OneLine(cleaned, start, i);
                start = i + 1;
                if (line == null) continue;
                if (chosen == null) chosen = line;
                if (named == null && LooksNamed(line)) named = line;
            }
            // A line that looks like a name beats the first usable line.
            return named ?? chosen;
        }

        // Everything between angle brackets is dropped, and so are carriage returns.
        static string StripTags(string raw) {
            var text = new StringBuilder();
            bool inMarkup = false;
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                // Markup does not nest, and a '<' with no '>' drops the rest of the text; a stray
                // '>' is dropped as well.
                if (c == '<') inMarkup = true;
                else if (c == '>') inMarkup = false;
                else if (!inMarkup && c != '\r') text.Append(c);
            }
            return text.ToString();
        }

        static string OneLine(string cleaned, int start, int end) {
            // Empty ranges from consecutive newlines give null.
            if (end <= start) return null;
            string line = cleaned.Substring(start, end - start).Trim();
            // A line is cut at its first full stop when that stop comes early enough.
            int stop = line.IndexOf('.');
            // A stop at index 0 or 1, or past SideLimit, does not cut: "Healing spring. Drink"
            // becomes "Healing spring".
            if (stop > 1 && stop <= SideLimit) {
                string lead = line.Substring(0, stop).Trim();
                // When the part before the stop is junk the whole line is dropped, not just that
                // part.
                if (IsJunk(lead)) return null;
                line = lead;
            }
            // Anything still longer than SideLimit is cut hard at 60 letters, not on a word
            // boundary.
            if (line.Length > SideLimit) line = line.Substring(0, SideLimit).Trim();
            if (IsJunk(line)) return null;
            if (DropJapanese && JapaneseOnly(line)) return null;
            return line;
        }

        // True when a line holds Japanese letters and no Latin ones.
        public static bool JapaneseOnly(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            bool has = false;
            foreach (char c in text) {
                // One Latin letter settles it, so mixed lines are kept. Digits and punctuation
                // alone give false.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return false;
                // Kana, CJK ideographs and halfwidth katakana count as Japanese.
                if ((c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u9FFF') ||
                    (c >= '\uFF66' && c <= '\uFF9F')) has = true;
            }
            return has;
        }

        // True when a line names nothing worth hearing: empty, shorter than two letters, a
        // prompt with a question mark, or a lone reply like "いいえ".
        static bool IsJunk(string text) {
            if (text == null) return true;
            // Trailing marks, the fullwidth question mark included, are trimmed before the length
            // test.
            string brief = text.Trim().TrimEnd('.', '!', '?', '\uff1f').Trim();
            if (brief.Length < 2) return true;
            // A question mark anywhere marks a prompt.
            if (brief.IndexOf('?') >= 0 || brief.IndexOf('\uff1f') >= 0) return true;
            if (brief == "\u3044\u3044\u3048" || brief == "\u306F\u3044") return true;  // いいえ はい
            if (brief.IndexOf("\u57ce\u585e\u90fd\u5e02\u306b\u623b\u308a\u307e\u3059\u304b") >= 0) return true;  // 城塞都市に戻りますか
            // The English replies are matched exactly after lowering, apart from the castle
            // prefix.
            string low = brief.ToLower();
            return low == "no" || low == "yes" || low == "ok" || low == "ouch" ||
                low == "an encounter" || low == "follow it" || low == "stairs leading up" ||
                low == "stairs leading down" || low.StartsWith("return to the castle");
        }

        // A line compact enough to be a name rather than a whole sentence.
        static bool LooksNamed(string text) {
            // Words are matched as substrings of the lowered line.
            return text.Length <= PocketExplored && (text.ToLower().IndexOf("spring") >= 0 ||
                text.ToLower().IndexOf("stair") >= 0 || text.ToLower().IndexOf("elevator") >= 0 ||
                text.ToLower().IndexOf("chute") >= 0 || text.ToLower().IndexOf("pit") >= 0 ||
                text.ToLower().IndexOf("warp") >= 0);
        }

        public static int Wrap(int value, int size) {
            // A size of 0 or less gives 0.
            if (size <= 0) return 0;
            int w = value % size;
            // C# % keeps the dividend's sign, so Wrap(-1, 20) is -1 + 20 = 19; the map wraps at
            // every edge.
            return w < 0 ? w + size : w;
        }

        public static int NeighborX(int x, int dir, int size) {
            // Directions run clockwise from north: 0 north, 1 east, 2 south, 3 west. East adds to
            // x; any other dir leaves x alone.
            return dir == 1 ? Wrap(x + 1, size) : dir == 3 ? Wrap(x - 1, size) : x;
        }

        public static int NeighborY(int y, int dir, int size) {
            // North adds to y and south takes from it.
            return dir == 0 ? Wrap(y + 1, size) : dir == 2 ? Wrap(y - 1, size) : y;
        }

        // Turns to make so that a player facing `facing` ends up facing `want`:
        // 0 = ahead, 1 = turn right, 2 = turn around, 3 = turn left.
        public static int CompassAction(int facing, int want) {
            // The second modulo keeps the result in 0..3: facing west (3) and wanting north (0)
            // gives (-3 + 4) % 4 = 1, a right turn.
            return ((want - facing) % 4 + 4) % 4;
        }

        // A direction code as a facing: 1 and 101 are north, 4 east, 2 south, 3 west; -1 otherwise.
        public static int CompassDirFromCode(int code) {
            return code == 1 || code == 101 ? 0 : code == 4 ? 1 : code == 2 ? 2 : code == 3 ? 3 : -1;
        }

        // The views the compass applies to.
        public static bool CompassView(int view) {
            return view == 200 || view == 201 || view == 203 || view == 208;
        }

        public static string FaceName(int dir) {
            // Any value outside 0..2 is spoken as west.
            return dir == 0 ? "north" : dir == 1 ? "east" : dir == 2 ? "south" : "west";
        }

        public static MazePoint[] Collect(IMaze maze, int fromX, int fromY, int category) {
            // fromX and fromY must lie inside the map, as they index the flood arrays directly.
            int size = maze.Size;
            // Doors skip this flood because each door measures itself from its nearer side.
            int[] distance = category == CategoryDoors ? null : Flood(maze, fromX, fromY, -1, -1, -1, null, 0);
            var found = new List<MazePoint>();
            int door = 0;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    if (category == CategoryDoors) {
                        // Every door is counted in raster order, whether or not it is listed,
                        // so the number and speech agree about which one they mean.
                        for (int dir = 0; dir < 2; dir++) {
                            // Only north and east edges are looked at, so each shared edge is
                            // counted once, from the square to its south or west.
                            if (NormalizeKind(maze, x, y, dir) != Door) continue;
                            door++;
                            if (!IsListedDoor(maze, x, y, dir)) continue;
                            MazePoint point = Make(maze, CategoryDoors, x, y, dir, DoorDistance(maze, fromX, fromY, x, y, dir), PlaceNone);
                            point.Number = door;
                            found.Add(point);
                        }
                        continue;
                    }
                    int place = maze.Place(x, y);
                    if (!InCategory(category, place)) continue;
                    // Unreachable squares carry -1 here.
                    found.Add(Make(maze, category, x, y, -1, distance[y * size + x], place));
                }
            }
            // Sorting by row, column, kind, then door side keeps the raster order the numbers were
            // given in.
            found.Sort(ComparePoints);
            // Total counts every door, listed or not, so listed numbers can skip.
            if (category == CategoryDoors) foreach (MazePoint p in found) p.Total = door;
            return found.ToArray();
        }

        // Words for how far away something is.
        public static string StepsWord(int distance) {
            if (distance == 0) return "here";
            if (distance == 1) return "1 step";
            // Negative distances mean unreachable.
            return distance > 1 ? distance + " steps" : "no open path";
        }

        // One list line: the name, where it is, how far, and whether it was visited.
        public static string ItemLine(MazePoint point, int index, int count) {
            // A count of 0 or less speaks "None." whatever the point.
            if (point == null || count <= 0) return "None.";
            var speech = new StringBuilder();
            if (point.DoorDir >= 0) {
                speech.Append(PointName(point)).Append(", ");
                // Direction 1 is the east edge and 0 the north edge, as Collect lists only those
                // two.
                speech.Append(point.DoorDir == 1 ? "east" : "north").Append(" edge of ");
                speech.Append(point.X).Append(" east ").Append(point.Y).Append(" north");
            } else {
                speech.Append(PointName(point)).Append(", ").Append(SquareSpeech(point.X, point.Y));
            }
            speech.Append(", ").Append(StepsWord(point.Distance));
            // In new-only mode every listed door is new, so the visited word is left out there.
            bool counted = point.DoorDir >= 0 && DoorMode == DoorsNewOnly;
            // Nothing about visits is said when there is no exploration data.
            if (point.VisitedKnown && !point.Visited && !counted) speech.Append(", not visited");
            speech.Append('.');
            return speech.ToString();
        }

        // Where a square is, in easts and norths.
        public static string SquareSpeech(int x, int y) {
            return x + " east, " + y + " north";
        }

        // Home: what the item is and how to get from the player's square to it, as speech.
        public static string Home(IMaze maze, int x, int y, int facing, MazePoint point, int index, int count) {
            if (point == null) return "Nothing selected.";
            string route = Route(maze, x, y, point);
            string said = PointName(point) + ", " + route + ".";
            // Detail is only there once Fill has run.
            return string.IsNullOrEmpty(point.Detail) ? said : said + " " + point.Detail;
        }

        // Fills in a door's detail once.
        public static void Fill(IMaze maze, MazePoint point) {
            // Non-doors and doors already filled are skipped. A door whose detail comes out null
            // is worked out again on the next call.
            if (point == null || point.DoorDir < 0 || point.Detail != null) return;
            point.Detail = DoorDetail(maze, point.X, point.Y, point.DoorDir);
        }

        // What is down each side of a door: a short count when one side is a dead end that
        // can only be reached through that door.
        public static string DoorDetail(IMaze maze, int x, int y, int doorDir) {
            int size = maze.Size;
            int sx = NeighborX(x, doorDir, size);
            int sy = NeighborY(y, doorDir, size);
            // The far side is walked from the square across the door, aiming at the door's own
            // square; the near side the other way.
            string farSide = SideText(maze, sx, sy, x, y, x, y, doorDir);
            string nearSide = SideText(maze, x, y, sx, sy, x, y, doorDir);
            // Only directions 0 and 1 are expected, so the sides are east and west or north and
            // south.
            string first = doorDir == 1 ? "East" : "North";
            string second = doorDir == 1 ? "West" : "South";
            var sides = new List<string>();
            if (farSide != null) sides.Add(first + " side is " + farSide + ".");
            if (nearSide != null) sides.Add(second + " side is " + nearSide + ".");
            return sides.Count == 0 ? null : string.Join(" ", sides.ToArray());
        }

        // Where a destination is, as speech: the castle, a square on this floor, or another floor.
        public static string TargetText(string floorName, int targetFloor, int tx, int ty, int thisFloor) {
            // Floor 0 is the castle.
            if (targetFloor == 0) return "castle";
            // On the same floor the square itself is the destination.
            if (targetFloor == thisFloor) return SquareSpeech(tx, ty);
            string floor = floorName == null ? "" : floorName.Trim();
            // With DropJapanese on, a Japanese-only name gives way to "floor N".
            if (floor.Length > 0 && DropJapanese && JapaneseOnly(floor)) floor = "";
            return floor.Length > 0 ? floor : "floor " + targetFloor;
        }

        // One side of a door, walked from the start square without crossing the door. Null when
        // the walk grows past SideLimit or reaches the target square on the other side.
        static string SideText(IMaze maze, int startX, int startY, int targetX, int targetY,
                               int doorX, int doorY, int doorDir) {
            int size = maze.Size;
            int backDir = (doorDir + 2) % 4;
            int offX = NeighborX(doorX, doorDir, size);
            int offY = NeighborY(doorY, doorDir, size);
            var seen = new bool[size * size];
            var queue = new Queue<int>();
            seen[startY * size + startX] = true;
            queue.Enqueue(startY * size + startX);
            int count = 0;
            var things = new bool[PlaceKinds];
            while (queue.Count > 0) {
                int at = queue.Dequeue();
                // The start counts as one; more than SideLimit squares is too big for a pocket.
                if (++count > SideLimit) return null;
                int x = at % size, y = at / size;
                int there = maze.Place(x, y);
                // The range test keeps unknown place values out of the flag array.
                if (there > PlaceNone && there < things.Length) things[there] = true;
                for (int dir = 0; dir < 4; dir++) {
                    // The door edge is skipped from both of its squares, so the walk never crosses
                    // it.
                    if (x == doorX && y == doorY && dir == doorDir) continue;
                    if (x == offX && y == offY && dir == backDir) continue;
                    // Other doors are passable; only walls stop the walk.
                    if (NormalizeKind(maze, x, y, dir) == Wall) continue;
                    int nx = NeighborX(x, dir, size), ny = NeighborY(y, dir, size);
                    int next = ny * size + nx;
                    if (seen[next]) continue;
                    seen[next] = true;
                    queue.Enqueue(next);
                }
            }
            // Reaching the target means the side loops round to the other one and is no dead end.
            if (seen[targetY * size + targetX]) return null;
            // Reads like "a dead end, 3 squares, with stairs up and a spring".
            string text = "a dead end, " + (count == 1 ? "1 square" : count + " squares");
            var found = new List<string>();
            for (int k = 1; k < things.Length; k++) {
                if (!things[k]) continue;
                string spoken = KindWord(k, null).ToLower();
                // Stairs and treasure take no article.
                found.Add(k == PlaceStairsUp || k == PlaceStairsDown || k == PlaceTreasure ? spoken : "a " + spoken);
            }
            if (found.Count > 0) text += ", with " + string.Join(" and ", found.ToArray());
            return text;
        }

        // A shortest connected path from the player's square to the item, as speech.
        public static string Route(IMaze maze, int x, int y, MazePoint point) {
            int destX = point.X, destY = point.Y;
            int doorDir = -1, doorX = -1, doorY = -1, doorFace = -1;
            if (point.DoorDir >= 0) {
                // Picks whichever side of the door is nearer, and the facing toward the door from
                // there.
                DoorApproach(maze, x, y, point.X, point.Y, point.DoorDir, null, 0,
                    out destX, out destY, out doorFace, out int reach);
                if (reach < 0) return "no open path";
                doorX = point.X; doorY = point.Y; doorDir = point.DoorDir;
            } else if (point.Distance < 0) {
                return "no open path";
            }
            // The door edge is blocked so the route stops in front of the door rather than passing
            // through.
            var dirs = PathDirs(maze, x, y, destX, destY, doorX, doorY, doorDir);
            if (dirs == null) return "no open path";
            string legs = Legs(dirs);
            // An empty path means the player already stands there. A full one reads like "3 steps,
            // 2 north then 1 east, door to the north".
            string said = dirs.Count == 0 ? "here" : StepsWord(dirs.Count) + ", " + legs;
            if (doorFace >= 0) said += ", door to the " + FaceName(doorFace);
            return said;
        }

        // Runs of the same direction joined for speech: 0,0,1 reads "2 north then 1 east".
        public static string Legs(List<int> dirs) {
            var parts = new List<string>();
            for (int i = 0; i < dirs.Count;) {
                int d = dirs[i], count = 0;
                while (i < dirs.Count && dirs[i] == d) { count++; i++; }
                parts.Add(count + " " + FaceName(d));
            }
            // Empty input gives an empty string.
            return string.Join(" then ", parts.ToArray());
        }

        // One direction from a square, as speech: what is there first, then how far it reaches straight on.
        public static string RunText(IMaze maze, int x, int y, int dir, bool full) {
            int first = NormalizeKind(maze, x, y, dir);
            if (first == Wall) return "wall";
            if (first == Door) return "door";
            int cx = x, cy = y, steps = 0, kind = Open;
            // The loop is capped at the map size, since a fully open line on a wrapping map would
            // never end; it then reads plain "open".
            for (int i = 0; i < maze.Size; i++) {
                int wall = NormalizeKind(maze, cx, cy, dir);
                if (wall != Open) { kind = wall; break; }
                cx = NeighborX(cx, dir, maze.Size);
                cy = NeighborY(cy, dir, maze.Size);
                steps++;
            }
            if (kind == Open) return "open";
            // The number counts open edges before the first door or wall; with full it reads like
            // "open 2 then door".
            string said = "open " + steps;
            if (full) said += kind == Door ? " then door" : " then wall";
            return said;
        }

        static string Upper(string text) {
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
        }

        // The facing word and then the run ahead, left and right, led by a dark notice.
        public static string Ahead(IMaze maze, int x, int y, int facing) {
            var s = new StringBuilder();
            if (maze.Dark(x, y)) s.Append("Dark. ");
            s.Append("Facing ").Append(FaceName(facing)).Append(". ");
            s.Append("Ahead ").Append(RunText(maze, x, y, facing, true)).Append(". ");
            // Left is three clockwise turns, right is one.
            s.Append("Left ").Append(RunText(maze, x, y, (facing + 3) % 4, false)).Append(". ");
            s.Append("Right ").Append(RunText(maze, x, y, (facing + 1) % 4, false)).Append('.');
            return s.ToString();
        }

        // Arrow left or right: the new facing word and what is ahead from there.
        public static string TurnSpeech(IMaze maze, int x, int y, int facing) {
            return Upper(FaceName(facing)) + ". " + Upper(RunText(maze, x, y, facing, false)) + ".";
        }

        // Which sides have a door, "door left" and so on; null when neither does.
        public static string SideDoors(IMaze maze, int x, int y, int facing) {
            bool left = NormalizeKind(maze, x, y, (facing + 3) % 4) == Door;
            bool right = NormalizeKind(maze, x, y, (facing + 1) % 4) == Door;
            if (left && right) return "doors left and right";
            if (left) return "door left";
            if (right) return "door right";
            return null;
        }

        // A step says the square (unless terse), what stands on it, and any door at the sides;
        // "Step." when there is nothing to say.
        public static string StepSpeech(IMaze maze, int x, int y, int facing, bool terse) {
            var parts = new List<string>();
            if (!terse) parts.Add(SquareSpeech(x, y));
            int place = maze.Place(x, y);
            if (place != PlaceNone) parts.Add(KindWord(place, maze.Target(x, y)));
            string doors = SideDoors(maze, x, y, facing);
            if (doors != null) parts.Add(Upper(doors));
            // Parts are joined with full stops, like "3 east, 5 north. Stairs up. Door left."
            return parts.Count == 0 ? "Step." : string.Join(". ", parts.ToArray()) + '.';
        }

        // The square the player is standing on and what stands there.
        public static string SquareLine(IMaze maze, int x, int y) {
            string said = SquareSpeech(x, y) + '.';
            int place = maze.Place(x, y);
            return place == PlaceNone ? said + " Nothing here." : said + ' ' + PlaceName(place, maze.Label(x, y), maze.Target(x, y)) + '.';
        }

        // The floor announcement: the floor's name, the square, and which way the party faces.
        // Without a usable name the floor number is spoken.
        public static string FloorArrival(string floorName, int floor, int x, int y, int facing) {
            string name = floorName == null ? "" : floorName.Trim();
            if (name.Length > 0 && DropJapanese && JapaneseOnly(name)) name = "";
            if (name.Length == 0) name = "Floor " + floor;
            return name + ". " + SquareSpeech(x, y) + ". Facing " + FaceName(facing) + '.';
        }

        static MazePoint Make(IMaze maze, int category, int x, int y, int doorDir, int distance, int kind) {
            var point = new MazePoint();
            point.Category = category;
            point.Kind = kind;
            point.X = x;
            point.Y = y;
            point.DoorDir = doorDir;
            point.Distance = distance;
            // Without exploration data Visited stays false and ItemLine stays quiet about it.
            point.VisitedKnown = maze.HasExplored;
            if (doorDir >= 0) {
                // A door borders two squares; it counts as visited only when both are.
                if (point.VisitedKnown) {
                    int ox = NeighborX(x, doorDir, maze.Size);
                    int oy = NeighborY(y, doorDir, maze.Size);
                    point.Visited = maze.Explored(x, y) && maze.Explored(ox, oy);
                }
            } else {
                if (point.VisitedKnown) point.Visited = maze.Explored(x, y);
                // Only non-doors carry a label and name; PointName names doors by number.
                point.Label = maze.Label(x, y);
                point.Name = PlaceName(kind, point.Label, maze.Target(x, y));
            }
            return point;
        }

        static int ComparePoints(MazePoint a, MazePoint b) {
            // The same order Collect gave door numbers in: row, then column, then direction.
            if (a.Y != b.Y) return a.Y.CompareTo(b.Y);
            if (a.X != b.X) return a.X.CompareTo(b.X);
            if (a.Kind != b.Kind) return a.Kind.CompareTo(b.Kind);
            return a.DoorDir.CompareTo(b.DoorDir);
        }

        // How far away a door is, measured to the square it opens from.
        static int DoorDistance(IMaze maze, int fromX, int fromY, int doorX, int doorY, int doorDir) {
            DoorApproach(maze, fromX, fromY, doorX, doorY, doorDir, null, 0,
                out _, out _, out _, out int reach);
            // -1 when neither side of the door can be reached.
            return reach;
        }

        public static int[] WalkActions(IMaze maze, int x, int y, int facing, MazePoint point) {
            return WalkActions(maze, x, y, facing, point, null, 0);
        }

        // The key actions that walk from the player's square to a picked item: 0 steps forward,
        // 1 to 3 turn. Closed walls handed in are not crossed.
        public static int[] WalkActions(IMaze maze, int x, int y, int facing, MazePoint point,
                                        int[] closed, int closedCount) {
            if (point == null || maze == null) return null;
            int destX = point.X, destY = point.Y, doorDir = -1, doorX = -1, doorY = -1, doorFace = -1;
            if (point.DoorDir >= 0) {
                DoorApproach(maze, x, y, point.X, point.Y, point.DoorDir, closed, closedCount,
                    out destX, out destY, out int stand, out int reach);
                if (reach < 0) return null;
                doorX = point.X; doorY = point.Y; doorDir = point.DoorDir;
                doorFace = stand;
            } else if (point.Distance < 0) {
                return null;
            }
            var dirs = PathDirs(maze, x, y, destX, destY, doorX, doorY, doorDir, closed, closedCount);
            if (dirs == null) return null;
            var steps = new List<int>();
            int facingNow = facing;
            foreach (int dir in dirs) {
                // Clockwise quarter turns, matching CompassAction: from facing north along 1,1,0
                // the actions are 1,0,0,3,0.
                int turn = (dir - facingNow + 4) % 4;
                if (turn != 0) steps.Add(turn);
                steps.Add(0);
                facingNow = dir;
            }
            // The walk ends facing the door without stepping through it.
            if (doorFace >= 0) {
                int turn = (doorFace - facingNow + 4) % 4;
                if (turn != 0) steps.Add(turn);
            }
            // Empty when the player already stands in place facing the right way; null earlier
            // when no path exists.
            return steps.ToArray();
        }

        static int NormalizeKind(IMaze maze, int x, int y, int dir) {
            return NormalizeEdge(maze.Edge(x, y, dir));
        }

        // Whether a door should be counted in the list at all, by the door mode.
        public static bool IsListedDoor(IMaze maze, int x, int y, int doorDir) {
            int size = maze.Size;
            // A refusal on either side hides the door.
            if (maze.Refused(x, y, doorDir)) return false;
            int ox = NeighborX(x, doorDir, size), oy = NeighborY(y, doorDir, size);
            if (maze.Refused(ox, oy, (doorDir + 2) % 4)) return false;
            // Without exploration data this test passes every door.
            if (DoorMode == DoorsNewOnly && maze.HasExplored) {
                bool a = maze.Explored(x, y), b = maze.Explored(ox, oy);
                if (a == b) return false;  // both sides visited or neither: not a new way through
            }
            // Both NoDeadEnds and NewOnly also hide dead-end doors.
            return DoorMode == DoorsAll || !DeadEndDoor(maze, x, y, doorDir);
        }

        // True when the far side of a door is a small pocket with nothing on it: every square
        // explored once the walk passes PocketSmall squares, never more than PocketExplored.
        static bool DeadEndDoor(IMaze maze, int x, int y, int doorDir) {
            int size = maze.Size;
            int startX = NeighborX(x, doorDir, size), startY = NeighborY(y, doorDir, size);
            int backDir = (doorDir + 2) % 4;
            var seen = new bool[size * size];
            var queue = new Queue<int>();
            int first = startY * size + startX;
            seen[first] = true;
            queue.Enqueue(first);
            int count = 0;
            bool anyPlace = false;
            bool allKnown = maze.HasExplored;
            while (queue.Count > 0) {
                int at = queue.Dequeue();
                ++count;
                int sx = at % size, sy = at / size;
                // Places are noted before the limits, so the square that trips a limit still
                // counts.
                if (maze.Place(sx, sy) != PlaceNone) anyPlace = true;
                if (allKnown && !maze.Explored(sx, sy)) allKnown = false;
                if (count > PocketExplored) return false;
                // Up to PocketSmall squares a pocket may be unexplored; past that every square
                // seen must be explored, and past PocketExplored the side is too big. Without
                // exploration data any pocket over four squares fails.
                if (count > PocketSmall && !allKnown) return false;
                for (int dir = 0; dir < 4; dir++) {
                    // Only the door edge back from the start square is skipped.
                    if (sx == startX && sy == startY && dir == backDir) continue;
                    if (NormalizeKind(maze, sx, sy, dir) == Wall) continue;
                    int nx = NeighborX(sx, dir, size), ny = NeighborY(sy, dir, size);
                    int next = ny * size + nx;
                    if (seen[next]) continue;
                    seen[next] = true;
                    queue.Enqueue(next);
                }
            }
            // Any place in the pocket keeps the door listed.
            return !anyPlace;
        }

        static void DoorApproach(IMaze maze, int fromX, int fromY, int doorX, int doorY, int doorDir,
                                  int[] closed, int closedCount,
                                  out int standX, out int standY, out int faceDir, out int distance) {
            int size = maze.Size;
            // The door edge is blocked so each side's distance is reached without crossing it.
            int[] reach = Flood(maze, fromX, fromY, doorX, doorY, doorDir, closed, closedCount);
            int offX = NeighborX(doorX, doorDir, size), offY = NeighborY(doorY, doorDir, size);
            int straight = reach[doorY * size + doorX];
            int beyond = reach[offY * size + offX];
            // The far square wins only when reachable and strictly nearer, or when the near one
            // cannot be reached; ties go to the door's own square. Facing is reversed there to
            // look back at the door.
            if ((straight < 0 || (beyond >= 0 && beyond < straight)) && beyond >= 0) {
                standX = offX; standY = offY; faceDir = (doorDir + 2) % 4; distance = beyond;
            } else {
                standX = doorX; standY = doorY; faceDir = doorDir; distance = straight;
            }
        }

        // Open-edge walk from the player's square, leaving out the blocked edge, closed walls and
        // refused edges; -1 where it cannot reach.
        static int[] Flood(IMaze maze, int fromX, int fromY, int blockX, int blockY, int blockDir,
                           int[] closed, int closedCount) {
            int size = maze.Size;
            var reach = new int[size * size];
            for (int i = 0; i < reach.Length; i++) reach[i] = -1;
            var queue = new Queue<int>();
            int at = fromY * size + fromX;
            reach[at] = 0;
            queue.Enqueue(at);
            while (queue.Count > 0) {
                int index = queue.Dequeue();
                int x = index % size, y = index / size;
                for (int dir = 0; dir < 4; dir++) {
                    // Breadth-first order gives the fewest steps; doors are crossed like open
                    // edges.
                    if (NormalizeKind(maze, x, y, dir) == Wall) continue;
                    if (IsBlocked(maze, x, y, dir, blockX, blockY, blockDir)) continue;
                    if (IsClosed(x, y, dir, size, closed, closedCount)) continue;
                    // Refused is checked only from the square being left.
                    if (maze.Refused(x, y, dir)) continue;
                    int nx = NeighborX(x, dir, size), ny = NeighborY(y, dir, size);
                    int next = ny * size + nx;
                    if (reach[next] >= 0) continue;
                    reach[next] = reach[index] + 1;
                    queue.Enqueue(next);
                }
            }
            return reach;
        }

        // The blocked test, both sides of one wall.
        static bool IsBlocked(IMaze maze, int x, int y, int dir, int blockX, int blockY, int blockDir) {
            // A negative blockDir means nothing is blocked, as Collect passes -1.
            if (blockDir < 0) return false;
            if (x == blockX && y == blockY && dir == blockDir) return true;
            // The same edge from the neighbour: blocking (2,3) east also blocks (3,3) west.
            int ox = NeighborX(blockX, blockDir, maze.Size), oy = NeighborY(blockY, blockDir, maze.Size);
            int back = (blockDir + 2) % 4;
            return x == ox && y == oy && dir == back;
        }

        // Key encoding for closed walls ((y*size + x)*4 + dir) and the membership
        // test against a list handed in from outside.
        static bool IsClosed(int x, int y, int dir, int size, int[] closed, int count) {
            if (closed == null || count <= 0) return false;
            // With size 20, square (2,3) facing east is (3*20 + 2)*4 + 1 = 249. Only this side's
            // key is checked, so a wall closed both ways needs both keys listed.
            int key = (y * size + x) * 4 + (dir & 3);
            for (int i = 0; i < count; i++) if (closed[i] == key) return true;
            return false;
        }

        static List<int> PathDirs(IMaze maze, int fromX, int fromY, int toX, int toY,
                                   int blockX, int blockY, int blockDir) {
            return PathDirs(maze, fromX, fromY, toX, toY, blockX, blockY, blockDir, null, 0);
        }

        static List<int> PathDirs(IMaze maze, int fromX, int fromY, int toX, int toY,
                                   int blockX, int blockY, int blockDir, int[] closed, int closedCount) {
            int size = maze.Size;
            var prev = new int[size * size];
            var prevDir = new int[size * size];
            for (int i = 0; i < prev.Length; i++) { prev[i] = -1; prevDir[i] = -1; }
            var queue = new Queue<int>();
            int start = fromY * size + fromX, goal = toY * size + toX;
            var visited = new bool[size * size];
            visited[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0) {
                int index = queue.Dequeue();
                // Stops once the goal is dequeued; its path is fixed by then.
                if (index == goal) break;
                int x = index % size, y = index / size;
                // Same order and rules as Flood, so the path length matches the flood distance.
                for (int dir = 0; dir < 4; dir++) {
                    if (NormalizeKind(maze, x, y, dir) == Wall) continue;
                    if (IsBlocked(maze, x, y, dir, blockX, blockY, blockDir)) continue;
                    if (IsClosed(x, y, dir, size, closed, closedCount)) continue;
                    if (maze.Refused(x, y, dir)) continue;
                    int nx = NeighborX(x, dir, size), ny = NeighborY(y, dir, size);
                    int next = ny * size + nx;
                    if (visited[next]) continue;
                    visited[next] = true;
                    prev[next] = index;
                    prevDir[next] = dir;
                    queue.Enqueue(next);
                }
            }
            // Start equal to goal gives an empty list, not null.
            if (start != goal && !visited[goal]) return null;
            var dirs = new List<int>();
            // Walks back from the goal through the recorded parents, then reverses.
            for (int index = goal; index != start; index = prev[index]) dirs.Add(prevDir[index]);
            dirs.Reverse();
            return dirs;
        }
    }
}
