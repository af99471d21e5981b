/*
 * Reads the options screen aloud (ViewNo 1002 or 1003) once per frame from the plugin's late tick.
 * Poll asks Describe for a phrase for the cursor row and speaks it only after the phrase has held
 * steady for 0.05 seconds and differs from the last one spoken. Describe picks the right root
 * canvas child through FindRoot, then handles OK, Cancel and the nine tab buttons by their fixed
 * cursor numbers. Any other row is found by its cursor sprite and put together by DescribeRow.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FiveOrdealsAccess
{
    // The options screen (ViewNo 1002 normal / 1003 switch): a tab bar and the
    // rows of the visible tab. The cursor row is spoken through
    // <see cref="Describe"/> once it has stayed the same briefly; it joins the
    // row's label, its lit options, its sliders and its other texts.
    internal static class OptionsReader
    {
        /// <summary>
        /// Leaving the options views resets _lastView and _last, so coming back counts as a fresh
        /// entry.
        /// </summary>
        private static int _lastView = -1;
        private static string _last;
        private static string _pending;
        private static float _pendingSince;
        private static Transform _root;
        private static string _rootName;

        public static void Poll()
        {
            int viewNo;
            int activeWindow;
            if (!GameState.TryGet(out viewNo, out activeWindow)
                || (viewNo != 1002 && viewNo != 1003)) { _lastView = -1; _last = null; return; }

            float now = Plugin.SafeNow();
            if (viewNo != _lastView)
            {
                _lastView = viewNo;
                _last = null;
                _pending = null;
            }

            string text = Describe(viewNo);
            // A null or unchanged description clears the pending phrase, so the settle timer
            // restarts on the next change.
            if (text == null || text == _last) { _pending = null; return; }
            // A new phrase starts the settle wait, and nothing is spoken this frame. Every frame
            // where the phrase changes again restarts the wait.
            if (text != _pending)
            {
                _pending = text;
                _pendingSince = now;
                return;
            }
            // After 0.05 s with the same phrase, it is spoken. This keeps short in-between states
            // of the UI from being read.
            if (now - _pendingSince < 0.05f) return;

            // The first phrase after entering the screen is queued behind whatever is being said.
            // Later moves interrupt it.
            bool isReturn = _last == null;
            _last = text;
            _pending = null;
            Speech.Say(text, interrupt: !isReturn, log: $"Focus [options nowMenuButton={GameState.NowMenuButton}]: {text}", important: true);
            TextReader.NoteSpoken(text);
        }

        // The cursor row within the visible tab, as one phrase.
        private static string Describe(int viewNo)
        {
            // Cursor numbers 200 and 201 are OK and Cancel, and 0 to 8 are the tab buttons. Any
            // other non-negative value means a row inside the visible tab.
            int row = GameState.NowMenuButton;
            if (row < 0) return null;

            Transform root = FindRoot(viewNo == 1003 ? "OptionSwitch" : "Option");
            if (root == null) return null;

            if (row == 200) return LabelOf(root.Find("ButtonOK")) ?? "OK";
            if (row == 201) return LabelOf(root.Find("ButtonCancel")) ?? "Cancel";
            if (row >= 0 && row <= 8)
            {
                string tab = TabName(root.Find("Button" + (row + 1)));
                // Tab numbers are 1-based. Cursor 2 reads "Button3", for example "Sound tab, 3 of
                // 9", or "Tab 3 tab, 3 of 9" when the sprite gives no name.
                return (tab ?? "Tab " + (row + 1)) + " tab, " + (row + 1) + " of 9";
            }

            Transform group = FindCursorRow(root);
            if (group == null) return null;
            return DescribeRow(group);
        }

        // The bar buttons are sprite buttons; the sprite says which tab it is.
        private static string TabName(Transform tab)
        {
            if (tab == null) return null;
            Image image = tab.GetComponent<Image>();
            if (image == null || image.sprite == null) return null;
            // Example: a sprite "config_sound_on" loses its 7-character prefix to give "sound_on",
            // then everything from its last underscore to give "sound", which maps to "Sound". A
            // name with no underscore after the prefix is kept whole.
            string name = image.sprite.name;
            if (name.StartsWith("config_")) name = name.Substring(7);
            int cut = name.LastIndexOf('_');
            if (cut > 0) name = name.Substring(0, cut);
            string friendly;
            return TabNames.TryGetValue(name, out friendly) ? friendly : TextUtil.CleanObjectName(name);
        }

        // The row in an active menu group whose "check" image shows the cursor
        // sprite.
        private static Transform FindCursorRow(Transform root)
        {
            Sprite cursor = CursorSprite();
            if (cursor == null) return null;
            // Only direct children named MenuGroup... that are active are searched. Within each
            // group, the first active image named check... that shows the cursor sprite wins, and
            // its parent is the row.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform group = root.GetChild(i);
                if (!group.gameObject.activeInHierarchy || !group.name.StartsWith("MenuGroup")) continue;
                foreach (Image image in group.GetComponentsInChildren<Image>(false))
                    if (image.sprite == cursor && image.gameObject.name.StartsWith("check"))
                        return image.transform.parent;
            }
            return null;
        }

        /// <summary>
        /// NoInlining keeps the CommonMenu access in this method's own body rather than folded into
        /// FindCursorRow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Sprite CursorSprite()
        {
            CommonMenu cm = GameState.GetCommonMenu();
            return cm == null ? null : cm.CheckLineSprite;
        }

        // Everything on the line: the row's label (the first text named
        // "menu..."), the lit options, the sliders with their values, and,
        // when nothing is lit, the remaining texts.
        private static string DescribeRow(Transform row)
        {
            string label = null;
            string active = null;
            List<string> values = new List<string>();
            foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(false))
            {
                string clean = TextUtil.Clean(text.text);
                if (clean == null) continue;
                Transform parent = text.transform.parent;
                // A text sitting under a Button (other than the row itself) is a switch option.
                // Unlit options are dropped entirely; they are not added to the leftover values.
                if (parent != row && parent != null && parent.GetComponent<Button>() != null)
                {
                    // One of the switches: only options whose sprite ends in
                    // "_on" are lit; the others are ignored.
                    Image image = parent.GetComponent<Image>();
                    if (image != null && image.sprite != null
                        && image.sprite.name.EndsWith("_on", StringComparison.OrdinalIgnoreCase))
                        active = active == null ? clean : active + ", " + clean;
                }
                else if (label == null && text.gameObject.name.StartsWith("menu"))
                {
                    label = clean;
                }
                else
                {
                    values.Add(clean); // other texts on the row
                }
            }
            // The label falls back to the row's cleaned object name, then to "Row". Lit options
            // come next, then each active slider as ": value". The format "0.##" gives 0.75 as
            // "0.75", 1 as "1" and 0.333 as "0.33".
            StringBuilder sb = new StringBuilder(label ?? TextUtil.CleanObjectName(row.name) ?? "Row");
            if (active != null) sb.Append(": ").Append(active);
            foreach (Slider slider in row.GetComponentsInChildren<Slider>(false))
                sb.Append(": ").Append(slider.value.ToString("0.##"));
            // Leftover texts are added only when no switch option is lit, so a row like "Voice:
            // On" is not followed by its other captions.
            if (active == null)
                foreach (string value in values) sb.Append(", ").Append(value);
            return sb.ToString();
        }

        private static string LabelOf(Transform t)
        {
            if (t == null) return null;
            TMP_Text text = t.GetComponentInChildren<TMP_Text>(false);
            return text == null ? null : TextUtil.Clean(text.text);
        }

        private static Transform FindRoot(string name)
        {
            // The cached root is reused only while the same name is asked for and it is still
            // active. Otherwise every active root canvas is rescanned for a direct child of that
            // name.
            if (_root != null && _rootName == name
                && _root.gameObject.activeInHierarchy) return _root;
            _root = null;
            _rootName = name;
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (canvas == null || !canvas.isRootCanvas) continue;
                Transform t = canvas.transform.Find(name);
                if (t != null && t.gameObject.activeInHierarchy) return _root = t;
            }
            return null;
        }

        /// <summary>
        /// Maps the stem taken from the sprite name to the spoken tab name. Stems not listed go
        /// through TextUtil.CleanObjectName.
        /// </summary>
        private static readonly Dictionary<string, string> TabNames = new Dictionary<string, string>
        {
            { "language", "Language" },
            { "display", "Display" },
            { "sound", "Sound" },
            { "playmode", "Play mode" },
            { "controll", "Controls" },
            { "dungeondisplay", "Dungeon display" },
            { "dungeoneffect", "Dungeon effects" },
            { "hdui", "HD UI" },
            { "accessibility", "Accessibility" },
        };
    }
}
