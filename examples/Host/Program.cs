// The host: does what the game and BepInEx do for the plug-in and no more. It points the BepInEx
// paths at a game folder, builds the stand-in game's objects, loads the plug-ins, and runs frames
// while it reads commands from standard input, one a line. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// One Sprite per name, created on first request, so CommonMenu's cursor sprite and any
        /// Image given the name CheckLine hold the same object.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        private static GlovalSet _gloval;

        public static int Main(string[] args)
        {
            // The game root is the first argument, or "game" under the current directory. It has
            // to be set before LoadPlugins, because each plug-in's constructor builds its
            // ConfigFile under Paths.ConfigPath.
            Paths.SetGameRoot(args.Length > 0 ? args[0] : "game");
            // Plug-ins are created before BuildScene, so any Awake or OnEnable they have runs
            // before the game's objects exist.
            Chainloader.LoadPlugins(typeof(FiveOrdealsAccess.Plugin).Assembly);
            BuildScene();
            SceneManager.LoadScene("Title");

            string line;
            // Everything from '#' on is a comment, so a value cannot contain '#'. "key Return  #
            // confirm" runs "key Return", and blank or comment-only lines are skipped.
            while ((line = Console.In.ReadLine()) != null)
            {
                int hash = line.IndexOf('#');
                string command = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
                if (command.Length == 0) continue;
                try { Run(command); }
                catch (Exception e) { Console.WriteLine("host: " + command + ": " + e.Message); }
            }
            // When input ends, 60 more frames run before Quit raises Application.quitting.
            Engine.Run(1f);
            Engine.Quit();
            return 0;
        }

        // The game's standing objects: its global state, the menu list, the event system and
        // the menu canvas with CommonMenu (its cursor line sprite is the sprite named CheckLine),
        // on the title screen.
        private static void BuildScene()
        {
            var gloval = new GameObject("GlovalSet") { tag = "gloval" };
            _gloval = gloval.AddComponent<GlovalSet>();
            _gloval.ViewNo = 444;
            new GameObject("Main") { tag = "Main" }.AddComponent<menulist>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            // Ensure makes this root canvas if it does not exist yet; CommonMenu must be on it
            // before MazeCommands.Build, which looks CommonMenu up.
            Ensure("CanvasComMenu(Clone)").gameObject.AddComponent<CommonMenu>().CheckLineSprite = SpriteNamed("CheckLine");
            MazeCommands.Build();
        }

        private static void Run(string command)
        {
            string verb = command.Split(' ')[0];
            string rest = command.Substring(verb.Length).Trim();
            string path = rest, value = null;
            // " = " splits path from value. A rest ending in " =" gives an empty value: for "A/B
            // =", eq is 3, path is "A/B" and Substring(Math.Min(5, 6)) is empty. With neither
            // form, value stays null.
            int eq = rest.IndexOf(" = ", StringComparison.Ordinal);
            if (eq < 0 && rest.EndsWith(" =")) eq = rest.Length - 2;
            if (eq >= 0)
            {
                path = rest.Substring(0, eq).Trim();
                // A backslash followed by n in the value becomes a newline, which the book command
                // splits into lines.
                value = rest.Substring(Math.Min(rest.Length, eq + 3)).Replace("\\n", "\n");
            }
            switch (verb)
            {
                case "wait": Engine.Run(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "key": Press(rest); break;
                case "type": TypeText(rest); break;
                case "set": Set(rest); break;
                case "text": EnsureComponent(path, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = value; break;
                case "uitext": EnsureComponent(path, typeof(Text)).GetComponent<Text>().text = value; break;
                // add needs a value, as in "add Menu/Start = Button"; without " = " value is null
                // and Split throws, which Main reports.
                case "add": Add(path, value.Split(' ')); break;
                case "show": Ensure(path).gameObject.SetActive(true); break;
                case "hide": Ensure(path).gameObject.SetActive(false); break;
                case "select": EventSystem.current.SetSelectedGameObject(rest == "none" ? null : Ensure(rest).gameObject); break;
                // Other verbs go to ReadingCommands, then MazeCommands; only when both return
                // false is the command unknown.
                default: if (!ReadingCommands.Run(verb, path, value) && !MazeCommands.Run(verb, path, value)) Console.WriteLine("host: unknown command: " + command); break;
            }
        }

        // One frame with the key (and its modifiers) down, then one with everything up.
        private static void Press(string chord)
        {
            // "Ctrl+Shift+F5" holds LeftControl, LeftShift and F5. Other names parse
            // case-insensitively as KeyCode names, and an unknown one throws ArgumentException.
            var keys = new List<KeyCode>();
            foreach (string part in chord.Split('+'))
            {
                if (part == "Ctrl") keys.Add(KeyCode.LeftControl);
                else if (part == "Shift") keys.Add(KeyCode.LeftShift);
                else keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), part, true));
            }
            Engine.Step(keys.ToArray());
            // The empty frame releases the keys, so GetKeyUp fires and the next press of the same
            // key counts as GetKeyDown again.
            Engine.Step();
        }

        // A character a frame into the focused input field.
        private static void TypeText(string text)
        {
            GameObject sel = EventSystem.current.currentSelectedGameObject;
            InputField field = sel != null ? sel.GetComponent<InputField>() : null;
            if (field == null || !field.isFocused)
            {
                Console.WriteLine("host: no input field has the focus");
                return;
            }
            foreach (char c in text)
            {
                field.text += c;
                Engine.Step();
            }
        }

        private static void Set(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, 2);
            // The name is looked up as a public field of GlovalSet first and of menulist second;
            // if neither has it, f is null and SetValue throws, which Main reports.
            FieldInfo f = typeof(GlovalSet).GetField(parts[0]);
            object target = _gloval;
            if (f == null)
            {
                f = typeof(menulist).GetField(parts[0]);
                target = GameObject.FindGameObjectWithTag("Main").GetComponent<menulist>();
            }
            string raw = parts.Length > 1 ? parts[1] : "";
            // Strings take the rest of the line verbatim, spaces included. Other types go through
            // Convert with the invariant culture, so a fractional value needs a point, as in 1.5,
            // not a comma.
            f.SetValue(target, f.FieldType == typeof(string) ? raw : Convert.ChangeType(raw, f.FieldType, CultureInfo.InvariantCulture));
        }

        private static void Add(string path, string[] arg)
        {
            switch (arg[0])
            {
                case "Button": EnsureComponent(path, typeof(Button)); break;
                case "InputField": EnsureComponent(path, typeof(InputField)); break;
                case "Image": ((Image)EnsureComponent(path, typeof(Image))).sprite = SpriteNamed(arg[1]); break;
                // Toggle and Slider read a second word: "Toggle on" turns the toggle on and any
                // other word turns it off. Image takes a sprite name.
                case "Toggle": ((Toggle)EnsureComponent(path, typeof(Toggle))).isOn = arg[1] == "on"; break;
                case "Slider": ((Slider)EnsureComponent(path, typeof(Slider))).value = float.Parse(arg[1], CultureInfo.InvariantCulture); break;
                default: Console.WriteLine("host: unknown component: " + arg[0]); break;
            }
        }

        // The one Sprite object of that name.
        internal static Sprite SpriteNamed(string name)
        {
            if (!Sprites.TryGetValue(name, out Sprite sprite)) Sprites[name] = sprite = new Sprite { name = name };
            return sprite;
        }

        internal static Component EnsureComponent(string path, Type type)
        {
            GameObject go = Ensure(path).gameObject;
            // An existing component of the type or a subclass is reused, so text and then settext
            // on one path share one TextMeshProUGUI; only if none exists is one added.
            return go.transform.GetComponents<Component>().FirstOrDefault(type.IsInstanceOfType) ?? go.AddComponent(type);
        }

        // The object at "Root/Child/Leaf", made along the path; a new root object gets a Canvas.
        internal static Transform Ensure(string path)
        {
            string[] names = path.Split('/');
            // Roots are searched with inactive ones included, so show can reach a hidden root;
            // with two roots of one name, the first found wins.
            Transform at = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(t => t.parent == null && t.name == names[0]);
            if (at == null)
            {
                at = new GameObject(names[0]).transform;
                at.gameObject.AddComponent<Canvas>();
            }
            foreach (string name in names.Skip(1))
            {
                Transform child = at.Find(name);
                if (child == null)
                {
                    child = new GameObject(name).transform;
                    child.SetParent(at);
                }
                at = child;
            }
            return at;
        }
    }
}
