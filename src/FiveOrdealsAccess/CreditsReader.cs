using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace FiveOrdealsAccess;

// The credits roll (ViewNo 889): reads every credit line under the Credits canvas, up and down
// through them, Escape or Backspace back to the title.
internal static class CreditsReader
{
    /// <summary>
    /// ViewNo value of the credits roll. FocusTracker also checks it, to leave the announcement to
    /// this class and to ignore MenuNum here.
    /// </summary>
    public const int CreditsView = 889;

    private static bool _active;
    public static bool Active => _active;

    // Everything the game lays down as one credit line: the title (job) part and, when the
    // object has a matching "<Name>R" twin, the name part beside it.
    private static readonly List<string> Lines = new List<string>();
    private static int _index = -1;
    /// <summary>
    /// -1 never equals a real page, so the first Poll on the credits screen always resets.
    /// </summary>
    private static int _lastPage = -1;
    /// <summary>
    /// -1 means no page announcement is pending.
    /// </summary>
    private static float _announceAt = -1f;
    private static bool _dirty = true;

    public static void MarkDirty()
    {
        _dirty = true;
    }

    // ViewNo changes the moment the roll ends and the title appears, so this doubles as the exit detector.
    public static void Poll()
    {
        bool onCredits = GameState.TryGet(out int view, out _) && view == CreditsView;
        if (!onCredits)
        {
            _active = false;
            _lastPage = -1;
            return;
        }

        float now = Plugin.SafeNow();
        int page = GameState.MenuPage;
        // Entering the roll or turning the page both reset the cursor and schedule a fresh
        // announcement.
        if (!_active || page != _lastPage)
        {
            _active = true;
            _lastPage = page;
            _dirty = true;
            _index = -1;
            _announceAt = now + 0.3f; // let the page's GameObjects come up first
        }

        // Lines are rebuilt only once the delay has passed, so the spoken count matches the page's
        // objects.
        if (_announceAt >= 0f && now >= _announceAt)
        {
            _announceAt = -1f;
            Rebuild();
            // Any page value of 0 or below counts as the first page.
            string how = page <= 0
                ? $"Credits, page 1 of 2, {Lines.Count} lines. Up and Down arrows read the lines. Enter, next page. Escape, back to title."
                : $"Credits, page 2 of 2, {Lines.Count} lines. Up and Down arrows read the lines. Enter or Escape, back to title.";
            Speech.Say(how, interrupt: true, log: $"Speak [credits]: {how}", outputLog: true);
        }
    }

    // Up/Down step through the lines, Home/End jump to the first/last one; Escape or Backspace
    // go back to the title. Control combinations are left alone.
    public static void HandleKeys()
    {
        if (!_active)
        {
            return;
        }

        // Keys held with Control are left to other handlers.
        if (Hotkeys.Key(KeyCode.LeftControl) || Hotkeys.Key(KeyCode.RightControl))
        {
            return;
        }

        if (Hotkeys.KeyDown(KeyCode.Escape) || Hotkeys.KeyDown(KeyCode.Backspace))
        {
            ReturnToTitle();
            return;
        }

        int move = 0;
        if (Hotkeys.KeyDown(KeyCode.DownArrow)) move = 1;
        else if (Hotkeys.KeyDown(KeyCode.UpArrow)) move = -1;
        else if (Hotkeys.KeyDown(KeyCode.Home)) move = -10000;
        else if (Hotkeys.KeyDown(KeyCode.End)) move = 10000;
        if (move == 0)
        {
            return;
        }

        if (_dirty)
        {
            Rebuild();
        }
        if (Lines.Count == 0)
        {
            Speech.Say("No credit lines found", interrupt: true, log: "Speak [credits]: no lines", outputLog: true);
            return;
        }

        int previous = _index;
        // An unread cursor (-1) on Down goes to 0. Everything else is clamped. With 12 lines, End
        // from 5 gives 10005, clamped to 11, and Home gives 0.
        _index = Mathf.Clamp(_index < 0 && move == 1 ? 0 : _index + move, 0, Lines.Count - 1);
        string text = Lines[_index];
        // The clamp held the cursor in place, so it is at an edge; the prefix tells the player why
        // the same line repeats.
        if (_index == previous)
        {
            text = (move > 0 ? "End. " : "Top. ") + text;
        }

        Speech.Say(text, interrupt: true, log: $"Speak [credits line {_index + 1}/{Lines.Count}]: {text}", outputLog: true);
    }

    // Goes through the same CommonMenu method the game's own credits button uses, so the screen
    // change runs through the game's normal flow.
    private static void ReturnToTitle()
    {
        try
        {
            if (ReturnToTitleInner())
            {
                Plugin.Log.LogInfo("Credits: Escape -> CommonMenu.CreditLeavButton() (MenuPage forced to 1) -> title");
                _active = false;
            }
            else
            {
                // CreditLeavButton needs CommonMenu to be alive; tell the player how to leave instead.
                Speech.Say("Could not return. Press Enter twice instead.", interrupt: true, log: "Speak [credits]: CommonMenu not found", outputLog: true);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Credits return failed: " + e);
            Speech.Say("Could not return. Press Enter twice instead.", interrupt: true, log: null, outputLog: true);
        }
    }

    // Own method so a missing game member surfaces as an exception in the caller's try block.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ReturnToTitleInner()
    {
        GlovalSet gs = GameState.GetGs();
        CommonMenu cm = GameState.GetCommonMenu();
        // Rechecked here because the view may already have left the credits by the time the key is
        // handled.
        if (gs == null || cm == null || gs.ViewNo != CreditsView)
        {
            return false;
        }
        // 1 is the second page, where the spoken hint says Enter also returns to the title. It is
        // set before the leave call whatever page is showing.
        gs.MenuPage = 1;
        cm.CreditLeavButton();
        return true;
    }

    private static void Rebuild()
    {
        // Cleared first, so an empty result is not rebuilt on every key press; only MarkDirty or a
        // page change starts a new scan.
        _dirty = false;
        Lines.Clear();
        Transform page = FindCreditsRoot();
        if (page == null)
        {
            return;
        }

        // Holds name twins already taken into a line, so the loop does not read them again as
        // lines of their own.
        HashSet<TMP_Text> used = new HashSet<TMP_Text>();
        foreach (TMP_Text text in page.GetComponentsInChildren<TMP_Text>(false))
        {
            if (text == null || used.Contains(text) || !text.isActiveAndEnabled)
            {
                continue;
            }
            used.Add(text);

            string name = text.gameObject.name;
            bool isButton = text.transform.parent != null && text.transform.parent.name.StartsWith("Button");
            if (isButton)
            {
                continue; // the page buttons say "Next" / "Back"
            }

            string job = TextUtil.Clean(text.text);
            string nameText = null;
            // " (TMP)" is 6 characters. "Staff3 (TMP)" becomes "Staff3", and its twin is looked up
            // as "Staff3R (TMP)".
            string baseName = name.EndsWith(" (TMP)") ? name.Substring(0, name.Length - 6) : name;
            // An object whose base name ends in R is itself a twin. It is read alone only if no
            // title object claimed it first.
            if (!baseName.EndsWith("R") && text.transform.parent != null)
            {
                Transform twin = text.transform.parent.Find(baseName + "R (TMP)");
                TMP_Text nameTmp = twin != null ? twin.GetComponent<TMP_Text>() : null;
                if (nameTmp != null && nameTmp.isActiveAndEnabled)
                {
                    used.Add(nameTmp);
                    nameText = TextUtil.Clean(nameTmp.text);
                }
            }
            // Both parts give "job: name", one part is read alone, and neither part adds no line.
            string line = job != null && nameText != null ? job + ": " + nameText : job ?? nameText;
            if (line != null)
            {
                Lines.Add(line);
            }
        }
        Plugin.Log.LogInfo($"Credits page {GameState.MenuPage + 1}: {Lines.Count} lines");
    }

    private static Transform FindCreditsRoot()
    {
        // Only active root canvases are searched; the first one with an active "Credits" child is
        // used.
        Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int c = 0; c < canvases.Length; c++)
        {
            Canvas canvas = canvases[c];
            if (canvas == null || !canvas.isRootCanvas)
            {
                continue;
            }
            Transform found = canvas.transform.Find("Credits");
            if (found != null && found.gameObject.activeInHierarchy)
            {
                return found;
            }
        }
        return null;
    }
}
