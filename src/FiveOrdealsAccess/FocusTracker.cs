using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FiveOrdealsAccess;

// Speaks the screen and the button the game ended up on. Poll() watches ViewNo/MenuNum and
// EventSystem.currentSelectedGameObject, and falls back to the MenuNum row when no selection
// speaks. Dedupes on the EventSystem object.
internal static class FocusTracker
{
    public static bool Enabled = true;

    // When the chosen index flips without a speakable focus label (scenario tiles, load slots).
    public static bool SpeakIndexFallback = true;

    /// <summary>
    /// int.MinValue never equals a real view, so the first Poll counts as a screen change and logs
    /// "?" as the old view.
    /// </summary>
    private static int _lastViewNo = int.MinValue;
    private static int _lastMenuNum = int.MinValue;
    /// <summary>
    /// 0 forces the next focused object to be spoken, even if it was spoken before.
    /// </summary>
    private static int _lastSelectedId;
    private static string _lastLabel;
    private static string _pendingLabel;
    private static float _pendingLabelSince;
    private static int _fallbackDueFrame = -1;
    /// <summary>
    /// -100 puts these times far in the past, so the first time checks always pass.
    /// </summary>
    private static float _headerTime = -100f;
    private static float _lastFallbackTime = -100f;
    private static float _lastLabelSpeak = -100f;

    // Screens that get only their name spoken on entry; every other screen gets a full
    // summary a moment after it turns.
    private static bool HasOwnHeader(int v) => v == 444 || v == CreditsReader.CreditsView || v == 1002 || v == 1003;

    // ViewNo -> screen name.
    private static readonly Dictionary<int, string> ScreenNames = new Dictionary<int, string>
    {
        { 444, "Title menu" }, { 700, "Scenario select" }, { 2, "Town" },
        { 1002, "Options" }, { 1003, "Options" },
    };

    // Names for title buttons that carry no text of their own.
    private static readonly Dictionary<string, string> TitleButtonFallback = new Dictionary<string, string>
    {
        { "Button0", "Start game" }, { "Button2", "Select scenario" }, { "Button3", "Options" },
        { "Button4", "Credits" }, { "Button5", "Quit" },
    };

    // When the current button last (re)appeared, so held arrow keys do not spam speech.
    public static float LastMoveTime = -100f;

    // Optional rewrite of a screen summary (ViewNo, summary). Returning null or empty speaks nothing.
    public static System.Func<int, string, string> SummaryFilter;

    // True between a screen change and the delayed summary of that screen.
    public static bool EntryPending;
    private static float _entryDue;
    // Give the new screen a moment to lay out before its summary is read.
    private const float EntryDelay = 0.15f;

    public static void Poll()
    {
        if (!Enabled)
        {
            return;
        }

        int frame = Time.frameCount;
        float now = Plugin.SafeNow();
        string screenSummary = null;
        if (GameState.TryGet(out int viewNo, out int menuNum))
        {
            if (viewNo != _lastViewNo)
            {
                Plugin.Log.LogInfo($"Screen ViewNo {(_lastViewNo == int.MinValue ? "?" : _lastViewNo.ToString())} -> {viewNo} (MenuNum {menuNum})");
                _lastViewNo = viewNo;
                _lastMenuNum = menuNum;
                _lastSelectedId = 0; // re-announce whatever is focused after the transition
                _fallbackDueFrame = -1;
                if (HasOwnHeader(viewNo))
                {
                    // Only screens that speak their own header reach here; all others get the
                    // delayed summary instead.
                    ScreenNames.TryGetValue(viewNo, out screenSummary);
                    EntryPending = false;
                }
                else
                {
                    // Give the screen a beat, then speak its head text itself: screen name,
                    // title lines, and the focused control.
                    EntryPending = true;
                    _entryDue = now + EntryDelay;
                }

                UiDumper.Request("view" + viewNo, 1.5f);
            }
            else if (menuNum != _lastMenuNum)
            {
                // Same screen: the chosen button changed (scenario tile turns, load slots).
                Plugin.Log.LogInfo($"Cursor ViewNo {viewNo}: MenuNum {_lastMenuNum} -> {menuNum}");
                _lastMenuNum = menuNum;
                // If the EventSystem focus changes within these 3 frames, the speak below clears
                // _fallbackDueFrame and the index fallback is dropped.
                _fallbackDueFrame = frame + 3; // prefer the richer EventSystem speak if it lands
                LastMoveTime = now;
            }
        }

        if (screenSummary != null)
        {
            Speech.Say(screenSummary, interrupt: true, log: $"Speak [screen] ViewNo {viewNo}: {screenSummary}", outputLog: true);
            TextReader.NoteSpoken(screenSummary);
            _headerTime = now; // header wins over the focused label spoken a moment later
        }

        GameObject sel = null;
        try
        {
            EventSystem events = EventSystem.current;
            if (events != null)
            {
                sel = events.currentSelectedGameObject;
            }
        }
        catch
        {
            // EventSystem access issue, fall back to the MenuNum path
        }

        // Until the summary has been spoken, no focus label is spoken on its own. The summary
        // includes the focused control and records its id, so it is not read again on the next
        // frame.
        if (EntryPending)
        {
            if (now < _entryDue)
            {
                return;
            }
            EntryPending = false;
            SpeakScreenSummary(sel, now);
            return;
        }

        if (sel != null && sel.activeInHierarchy)
        {
            int id = sel.GetInstanceID();
            string label = Describe(sel, out string path);

            bool changed = id != _lastSelectedId;

            // A focused input field changes its label with every typed character: take the new
            // label silently so typing is never read back.
            bool editing = false;
            try
            {
                editing = sel.GetComponent<InputField>() != null;
            }
            catch
            {
            }
            // Taking the new label here means the relabel check below sees no change while typing.
            if (!changed && label != null && label != _lastLabel && editing)
            {
                _lastLabel = label;
            }

            // Catch-all for rebuilt-in-place controls: selection object unchanged but the
            // described label flipped. InputFields are exempt (handled above).
            bool relabeled = false;
            // Debounce for relabeled controls. The same new label must hold for 0.3 s, and at
            // least 1 s must have passed since the last label was spoken. For example, a flip
            // first seen at 10.0 is spoken at 10.3 if the last label was spoken before 9.3.
            if (!changed && label != null && label != _lastLabel)
            {
                if (label != _pendingLabel)
                {
                    _pendingLabel = label;
                    _pendingLabelSince = now;
                }
                else if (now - _pendingLabelSince >= 0.3f && now - _lastLabelSpeak >= 1.0f)
                {
                    // Two scans 0.3s apart agree; speak the later (possibly richer) one.
                    relabeled = true;
                }
            }

            if (changed || relabeled)
            {
                _pendingLabel = null;
                _lastLabelSpeak = now;
                _lastSelectedId = id;
                _lastLabel = label;
                _fallbackDueFrame = -1;
                LastMoveTime = now;
                if (!string.IsNullOrEmpty(label))
                {
                    // Within 0.5 s of a header or summary, the label is queued behind it rather
                    // than cutting it off.
                    bool headerDone = now - _headerTime > 0.5f;
                    Speech.Say(label, interrupt: headerDone, log: "Focus " + path + ": " + label + (changed ? "" : " (label changed)"), outputLog: true);
                    TextReader.NoteSpoken(label);
                }
                else
                {
                    Plugin.Log.LogInfo("Focus " + path + ": (no label)");
                }
            }
        }

        if (_fallbackDueFrame >= 0 && frame >= _fallbackDueFrame)
        {
            _fallbackDueFrame = -1;
            // Credits/Options screens keep a "latched" MenuNum from the entered button,
            // so raw MenuNum means nothing on those screens.
            bool latched = _lastViewNo == CreditsReader.CreditsView || _lastViewNo == 1002 || _lastViewNo == 1003;
            // Index fallbacks closer together than EntryDelay (0.15 s) are dropped, so a held key
            // does not stack them.
            if (SpeakIndexFallback && !latched && (now - _lastFallbackTime) > EntryDelay)
            {
                _lastFallbackTime = now;
                // The chain is: the ButtonM row label, then texts near the selection, then a
                // 1-based position. MenuNum 4 gives "Item 5".
                string label = MenuButtonLabel(_lastMenuNum) ?? NearCursorText() ?? "Item " + (_lastMenuNum + 1);
                Speech.Say(label, interrupt: true, log: string.Format("Focus [MenuNum only] ViewNo {0}: {1}", _lastViewNo, label), outputLog: true);
                TextReader.NoteSpoken(label);
            }
        }
    }

    // Visible texts first; object or sprite names only when a control has no text at all.
    public static string Describe(GameObject go, out string path)
    {
        // The path is set before any lookup, so callers get it even when the result is null.
        path = UiDumper.PathOf(go.transform);

        List<string> parts = new List<string>();
        HashSet<string> labelSeen = new HashSet<string>();
        try
        {
            // TMP texts come first, then legacy Text. labelSeen drops a string already taken from
            // either kind.
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(false))
            {
                if (t == null || !t.isActiveAndEnabled)
                {
                    continue;
                }
                string txt = TextUtil.Clean(t.text);
                if (txt != null && labelSeen.Add(txt))
                {
                    parts.Add(txt);
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Describe TMP failed: " + e.Message);
        }

        // Legacy uGUI labels (e.g. quit-game dialog buttons).
        try
        {
            foreach (Text t in go.GetComponentsInChildren<Text>(false))
            {
                if (t == null || !t.isActiveAndEnabled)
                {
                    continue;
                }
                string txt = TextUtil.Clean(t.text);
                if (txt != null && labelSeen.Add(txt))
                {
                    parts.Add(txt);
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Describe Text failed: " + e.Message);
        }

        // Edit boxes are announced as such, with their current value.
        try
        {
            // An input field returns early, so texts, state words and the key hint collected so
            // far are not spoken for it.
            InputField nameBox = go.GetComponent<InputField>();
            if (nameBox != null)
            {
                string value = nameBox.text;
                return string.IsNullOrEmpty(value) ? "Edit box, empty" : "Edit box, " + value;
            }
        }
        catch
        {
        }

        // Object and sprite names are used only when no text was found.
        if (parts.Count == 0)
        {
            string name = null;
            Transform parent = go.transform.parent;
            if (parent != null && parent.name == "Title" && TitleButtonFallback.TryGetValue(go.name, out string titleButton))
            {
                name = titleButton;
            }
            if (name == null)
            {
                // Icon buttons carry no text at all: name them after the sprite too.
                string iconName = null;
                try
                {
                    Image icon = go.GetComponent<Image>();
                    if (icon != null && icon.sprite != null)
                    {
                        iconName = TextUtil.CleanObjectName(icon.sprite.name);
                    }
                }
                catch
                {
                }
                // Object name first, then the sprite name, whichever of them is readable.
                string cleanedGo = TextUtil.CleanObjectName(go.name);
                // Both readable gives "object, sprite". Otherwise whichever one is readable is
                // used, and neither adds nothing.
                name = iconName ?? cleanedGo;
                if (iconName != null && cleanedGo != null)
                {
                    name = cleanedGo + ", " + iconName;
                }
            }
            if (name != null)
            {
                parts.Add(name);
            }
        }

        try
        {
            // State words are added after the label, even when the control has text.
            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null)
            {
                parts.Add(toggle.isOn ? "on" : "off");
            }
            Slider slider = go.GetComponent<Slider>();
            if (slider != null)
            {
                parts.Add(slider.value.ToString("0.##"));
            }
            Selectable sel = go.GetComponent<Selectable>();
            if (sel != null && !sel.IsInteractable())
            {
                parts.Add("unavailable");
            }
        }
        catch
        {
        }

        // Null tells callers there is nothing to speak for this object.
        if (parts.Count == 0)
        {
            return null;
        }
        StringBuilder sb = new StringBuilder();
        foreach (string p in parts)
        {
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }
            sb.Append(p);
        }
        // The key reading follows the label, for example "Start game. Key, 1".
        string hotkey = HotkeyFor(go);
        if (hotkey != null)
        {
            sb.Append(". Key, ").Append(hotkey);
        }
        return sb.ToString();
    }

    // Root transform of the game's CommonMenu.
    private static Transform CanvasRoot()
    {
        try
        {
            CommonMenu cm = GameState.GetCommonMenu();
            return cm != null ? cm.transform : null;
        }
        catch
        {
        }
        return null;
    }

    // Reads active, visible texts under a GameObject (deduped, capped), optionally skipping any
    // subtree under a child with the given name. The cap is an absolute size of the list.
    private static void AddTexts(
        Transform t, List<string> into, HashSet<string> seen, int max, string skipChildName = null)
    {
        // An inactive root adds nothing, even if it holds texts.
        if (t == null || !t.gameObject.activeInHierarchy)
        {
            return;
        }
        try
        {
            foreach (TMP_Text text in t.GetComponentsInChildren<TMP_Text>(false))
            {
                // max is compared with the whole list, so callers pass parts.Count + n to allow n
                // more entries. TMP and legacy texts share the same cap.
                if (into.Count >= max)
                {
                    break;
                }
                if (text == null || !text.isActiveAndEnabled)
                {
                    continue;
                }
                if (skipChildName != null && IsUnder(text.transform, t, skipChildName))
                {
                    continue;
                }
                string cleaned = TextUtil.Clean(text.text);
                if (cleaned != null && seen.Add(cleaned))
                {
                    into.Add(cleaned);
                }
            }
            foreach (Text text in t.GetComponentsInChildren<Text>(false))
            {
                if (into.Count >= max)
                {
                    break;
                }
                if (text == null || !text.isActiveAndEnabled)
                {
                    continue;
                }
                if (skipChildName != null && IsUnder(text.transform, t, skipChildName))
                {
                    continue;
                }
                string cleaned = TextUtil.Clean(text.text);
                if (cleaned != null && seen.Add(cleaned))
                {
                    into.Add(cleaned);
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Summary text read failed: " + e.Message);
        }
    }

    private static bool IsUnder(Transform x, Transform root, string name)
    {
        // The walk starts at x itself and stops before root, so root's own name is never matched.
        for (Transform t = x; t != null && t != root; t = t.parent)
        {
            if (t.name == name)
            {
                return true;
            }
        }
        return false;
    }

    // Speaks "header, body, focused control, footer" when the game enters a screen not in
    // HasOwnHeader. A text is taken once per screen, header area first so the title leads.
    private static void SpeakScreenSummary(GameObject sel, float now)
    {
        List<string> parts = new List<string>();
        HashSet<string> seenTexts = new HashSet<string>();
        string path = "?";
        string label = null;
        try
        {
            Transform root = CanvasRoot();
            List<string> header = new List<string>();
            if (root != null)
            {
                // The caps are absolute. TownBar gives up to 2 texts, TitleMain fills the header
                // to 3, and the Title row fills it to 4. With two TownBar texts, TitleMain adds at
                // most one.
                AddTexts(root.Find("CENTER_PLATE/TownBar"), header, seenTexts, 2);
                AddTexts(root.Find("CENTER_PLATE/selectMessage/TitleMain"), header, seenTexts, 3);
                AddTexts(root.Find("BUTTON_ALL/Title"), header, seenTexts, 4);
            }
            // No visible header text: name the screen from its ViewNo.
            if (header.Count == 0 && ScreenNames.TryGetValue(_lastViewNo, out string fallbackHeader) && seenTexts.Add(fallbackHeader))
            {
                header.Add(fallbackHeader);
            }
            parts.AddRange(header);

            if (root != null)
            {
                // Up to 8 body texts are added after the header.
                AddTexts(root.Find("MAIN_PLATE"), parts, seenTexts, parts.Count + 8);
            }

            if (sel != null && sel.activeInHierarchy)
            {
                label = Describe(sel, out path);
                // Recording the id stops the next Poll from speaking this control again on its
                // own.
                _lastSelectedId = sel.GetInstanceID();
            }
            else
            {
                // Nothing selected: MenuNum still names the row the game means.
                _lastSelectedId = 0;
                label = MenuButtonLabel(_lastMenuNum);
                path = "[MenuNum " + _lastMenuNum + "]";
            }
            // Poll compares later labels with this one to detect a control relabeled in place.
            _lastLabel = label;
            // The focused label is skipped if the same text was already read in the header or
            // body.
            if (!string.IsNullOrEmpty(label) && seenTexts.Add(label))
            {
                parts.Add(label);
            }

            if (root != null)
            {
                // The rest of the message area, without the title already read above.
                AddTexts(root.Find("CENTER_PLATE/selectMessage"), parts, seenTexts, parts.Count + 3, "TitleMain");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Screen summary failed: " + e.Message);
        }

        _fallbackDueFrame = -1; // this speak counts as the speak for the new screen
        LastMoveTime = now;

        if (parts.Count == 0)
        {
            Plugin.Log.LogInfo($"Screen ViewNo {_lastViewNo}: nothing to read");
            return;
        }

        StringBuilder sb = new StringBuilder();
        foreach (string part in parts)
        {
            if (sb.Length > 0)
            {
                // A part that ends in punctuation is followed by a space only; otherwise ". " is
                // added. "Town" and "Gold 100" become "Town. Gold 100", and "Ready?" and "Yes"
                // become "Ready? Yes".
                sb.Append(char.IsPunctuation(sb[sb.Length - 1]) ? " " : ". ");
            }
            sb.Append(part);
            TextReader.NoteSpoken(part);
        }

        string message = sb.ToString();
        // Cut to 1500 characters before the filter sees it.
        if (message.Length > 1500)
        {
            message = message.Substring(0, 1500);
        }

        if (SummaryFilter != null)
        {
            try
            {
                // If the filter throws, the assignment never happens and the unfiltered message is
                // spoken.
                message = SummaryFilter.Invoke(_lastViewNo, message);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Summary filter failed: " + e.Message);
            }
            // When the filter returns nothing, _headerTime is not updated, so the next focus label
            // may interrupt.
            if (string.IsNullOrEmpty(message))
            {
                Plugin.Log.LogInfo(string.Format("Screen ViewNo {0}: summary left to the filter", _lastViewNo));
                return;
            }
        }

        Speech.Say(message, interrupt: true, log: string.Format("Speak [screen] ViewNo {0}: {1} (focus {2})", _lastViewNo, message, path), outputLog: true);
        _headerTime = now;
    }

    // Label of CommonMenu's ButtonM<n> row entry, or null when there is no such row.
    private static string MenuButtonLabel(int menuNum)
    {
        // Only rows ButtonM0 to ButtonM11 are looked up.
        if (menuNum < 0 || menuNum > 11)
        {
            return null;
        }
        try
        {
            Transform root = CanvasRoot();
            Transform button = root != null ? root.Find("BUTTON_ALL/ButtonM" + menuNum) : null;
            if (button == null || !button.gameObject.activeInHierarchy)
            {
                return null;
            }
            return Describe(button.gameObject, out _);
        }
        catch
        {
            return null;
        }
    }

    // Fallback for grid/list screens whose cursor lives outside CommonMenu: up to two containers
    // up, a few texts only, and only when it says something.
    private static string NearCursorText()
    {
        try
        {
            EventSystem events = EventSystem.current;
            GameObject sel = events != null ? events.currentSelectedGameObject : null;
            if (sel == null)
            {
                return null;
            }
            Transform t = sel.transform.parent;
            // The parent and then the grandparent are checked. The first one with any text wins,
            // and the selection's own texts are not read.
            for (int i = 0; i < 2 && t != null; i++, t = t.parent)
            {
                List<string> parts = new List<string>();
                AddTexts(t, parts, new HashSet<string>(), 3);
                if (parts.Count > 0)
                {
                    return string.Join(", ", parts.ToArray());
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public static bool SpeakHotkeys = true;

    // Rows with a matching key icon get the key reading appended, so the label itself says it:
    // "Start the game, Key, 1".
    private static string HotkeyFor(GameObject go)
    {
        if (!SpeakHotkeys)
        {
            return null;
        }
        try
        {
            if (!go.name.StartsWith("ButtonM", System.StringComparison.Ordinal))
            {
                return null;
            }
            Transform parent = go.transform.parent;
            if (parent == null || parent.name != "BUTTON_ALL")
            {
                return null;
            }
            // "ButtonM" is 7 characters, so ButtonM3 pairs with the icon object Button3.
            Transform icon = parent.Find("Button" + go.name.Substring(7));
            if (icon == null || !icon.gameObject.activeInHierarchy)
            {
                return null;
            }
            foreach (TMP_Text t in icon.GetComponentsInChildren<TMP_Text>(false))
            {
                if (t == null || !t.isActiveAndEnabled)
                {
                    continue;
                }
                string key = TextUtil.Clean(t.text);
                // Only short texts count as a key reading; longer texts in the icon are passed
                // over.
                if (key != null && key.Length <= 3)
                {
                    return key; // "1", "2"
                }
            }
        }
        catch
        {
        }
        return null;
    }
}
