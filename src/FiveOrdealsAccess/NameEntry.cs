using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FiveOrdealsAccess
{
    // Name entry screen.
    //
    // The name entry screen (ViewNo 17 create, 32 rename) is a Unity InputField.
    // Two parts:
    //   - announce the text (with echo) and read the field on demand;
    //   - while the entry screen is showing, keep that field the event system
    //     selected object and the field focused.
    internal static class NameEntry
    {
        /// <summary>
        /// This path is looked up under CommonMenu's transform.
        /// </summary>
        private const string FieldPath = "BUTTON_ALL/mainInput2/InputField";

        public static bool Enabled = true;

        /// <summary>
        /// Once found, FindField returns this cache. A destroyed Unity object compares equal to
        /// null, so the lookup then runs again.
        /// </summary>
        private static InputField _field;
        private static float _nextFind;
        private static bool _active;
        /// <summary>
        /// -1 matches no view, so the next Poll treats the screen as newly entered.
        /// </summary>
        private static int _activeView = -1;
        private static string _lastText;
        private static bool _escArmed;
        // Echo is held off for half a second after Escape is pressed.
        private static float _suppressEchoUntil;

        // While the entry screen is shown but the field is not focused, the
        // field is put back after this time.
        private static float _unfocusedSince = -1f;

        // The intro waits until the focus tracker has nothing pending.
        private static bool _introPending;
        // One-shot: after the field is activated, the caret is moved to the end
        // of the text once the field has focus.
        private static bool _moveEndPending;

        public static bool Active => _active;

        public static void Poll()
        {
            if (!Enabled) return;
            float now = Plugin.SafeNow();

            int viewNo;
            int windowNo;
            if (!GameState.TryGet(out viewNo, out windowNo))
            {
                Deactivate();
                return;
            }

            InputField field = FindField(now);
            if (field == null || !field.isActiveAndEnabled || !field.gameObject.activeInHierarchy)
            {
                Deactivate();
                return;
            }

            // Entering the screen, or switching between views 17 and 32, reseeds the text and
            // queues the intro again. Text already in the field is therefore not echoed.
            if (!_active || _activeView != viewNo)
            {
                _active = true;
                _activeView = viewNo;
                _lastText = field.text ?? "";
                _escArmed = false;
                _unfocusedSince = -1f;
                _introPending = true;
                Plugin.Log.LogInfo($"Name entry active on ViewNo {viewNo} (text '{_lastText}')");
            }

            // Announce the prompt once per entry of the screen, once the focus
            // tracker is done. Pending text is dropped first.
            if (_introPending && !FocusTracker.EntryPending)
            {
                _introPending = false;
                // The field can be live on other views, but only 17 and 32 get an intro.
                if (viewNo == 17 || viewNo == 32)
                {
                    TextReader.ClearPending();
                    string intro = viewNo == 17
                        ? "Type the name, up to 16 letters, then press Enter. Then press Enter on OK to create the character. Up arrow reads the name. Escape goes back to the Training Grounds."
                        : "Type the new name, then press Enter, then Enter on OK. Up arrow reads the name.";
                    Speech.Say(intro, interrupt: false, log: $"Speak [name entry] ViewNo {viewNo}: {intro}", important: true);
                }
            }

            // Echo changes while the field is focused.
            string text = field.text ?? "";
            // _lastText advances even when nothing is spoken. A change made while unfocused, or
            // within 0.5 s of Escape, is never spoken later as part of a diff.
            if (text != _lastText)
            {
                string prev = _lastText;
                _lastText = text;
                if (now >= _suppressEchoUntil && field.isFocused)
                    Echo(prev, text);
                else
                    Plugin.Log.LogInfo($"Name entry text '{prev}' -> '{text}' (not echoed, focused={field.isFocused})");
            }

            // Freshly activated: move the caret to the end of the text.
            if (_moveEndPending && field.isFocused)
            {
                _moveEndPending = false;
                // Exceptions are ignored here. The flag is already cleared, so the move is not
                // retried.
                try { field.MoveTextEnd(false); } catch { }
            }

            // Text changes above are still tracked while another window is up. Only the read keys,
            // refocus and Escape below are skipped.
            if (windowNo != 0)
            {
                // Another window is up: leave it alone.
                _unfocusedSince = -1f;
                _escArmed = false;
                return;
            }

            // Up or Down reads the name.
            if (Hotkeys.KeyDown(KeyCode.UpArrow) || Hotkeys.KeyDown(KeyCode.DownArrow))
            {
                string read = text.Length == 0 ? "Name is empty" : $"Name: {text}";
                Speech.Say(read, interrupt: true, log: $"Speak [name entry] {read}", important: true);
            }

            // Refocus applies only to views 17 and 32. Any focused frame, or another view, resets
            // the timer.
            if ((viewNo == 17 || viewNo == 32) && !field.isFocused)
            {
                if (_unfocusedSince < 0f)
                {
                    _unfocusedSince = now;
                }
                else if (now - _unfocusedSince > 0.3f)
                {
                    // Setting the start 1 s ahead makes the next attempt wait about 1.3 s. For
                    // example, activating at t=10.0 sets 11.0, so the next try comes once now
                    // passes 11.3.
                    _unfocusedSince = now + 1f;
                    try
                    {
                        var es = EventSystem.current;
                        if (es != null && es.currentSelectedGameObject != field.gameObject)
                            es.SetSelectedGameObject(field.gameObject);
                        field.ActivateInputField();
                        // The caret move waits until the field reports focus, in a later Poll.
                        _moveEndPending = true;
                        Plugin.Log.LogInfo($"Name entry: activated input field on ViewNo {viewNo}");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Name entry: activate failed: " + ex.Message);
                    }
                }
            }
            else
            {
                _unfocusedSince = -1f;
            }

            // Escape goes back a screen. It is acted on when released, and only
            // after a press seen on this screen.
            if (viewNo == 17)
            {
                // The press is read through Hotkeys, but the release is read straight from legacy
                // Input. A failing read counts as not released.
                if (Hotkeys.KeyDown(KeyCode.Escape))
                {
                    // Text changes in the next 0.5 s are still tracked but not spoken.
                    _escArmed = true;
                    _suppressEchoUntil = now + 0.5f;
                }
                bool released = false;
                try { released = UnityEngine.Input.GetKeyUp(KeyCode.Escape); } catch { }
                if (_escArmed && released)
                {
                    _escArmed = false;
                    CancelNameEntry(viewNo);
                }
            }
        }

        // One utterance for what changed: the added run alone when the text only
        // grew at the end (the common case while typing), "deleted ..." when it
        // only shrank, the whole text otherwise.
        private static void Echo(string prev, string text)
        {
            string say;
            // Prefixes are compared ordinally. For example, "Ann" to "Anna" says "a", "Anna" to
            // "An" says "Deleted na", and "Ann" to "Ben" says "Name: Ben".
            if (text.Length > prev.Length && text.StartsWith(prev, StringComparison.Ordinal))
                say = Spell(text.Substring(prev.Length));
            else if (text.Length < prev.Length && prev.StartsWith(text, StringComparison.Ordinal))
                say = text.Length == 0 ? "Deleted " + Spell(prev) + ". Name is empty" : "Deleted " + Spell(prev.Substring(text.Length));
            else
                say = text.Length == 0 ? "Name is empty" : "Name: " + text;
            Speech.Say(say, interrupt: true, log: $"Speak [name entry] '{prev}' -> '{text}': {say}", important: true);
        }

        // A space is spoken as a word, not rendered as nothing.
        private static string Spell(string added) => added.Length == 1 ? (added[0] == ' ' ? "space" : added) : added;

        // Runs the screen's cancel command through the game's menu, then
        // refreshes the main window and the cursor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CancelNameEntry(int viewNo)
        {
            try
            {
                CommonMenu cm = GameState.GetCommonMenu();
                var main = GameObject.FindGameObjectWithTag("Main");
                menulist ml = main != null ? main.GetComponent<menulist>() : null;
                if (cm == null || ml == null)
                {
                    Plugin.Log.LogWarning("Name entry cancel: CommonMenu/menulist not found");
                    return;
                }
                // -1 means the screen has no cancel command.
                int command = ml.getCanselButton();
                if (command == -1)
                {
                    Plugin.Log.LogInfo("Name entry cancel: screen has no cancel command");
                    return;
                }
                Speech.Say("Cancel", interrupt: true, log: $"Speak [name entry] Escape on ViewNo {viewNo}: cancel command {command}", important: true);
                cm.onEnterMenuButton(command);
                // The window is read again after the cancel command has run. It is 0 when the
                // state can't be read.
                int nextWin = GameState.TryGet(out _, out int w) ? w : 0;
                // Each reflective call logs and swallows its own failure, so the second call still
                // runs.
                InvokePrivate(cm, "setChangeMainWindow", nextWin);
                InvokePrivate(cm, "setCursolSet", nextWin);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Name entry cancel failed: " + e.Message);
            }
        }

        private static void InvokePrivate(CommonMenu cm, string name, int arg)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(CommonMenu), name, new Type[] { typeof(int) });
                if (m == null)
                {
                    Plugin.Log.LogWarning("Name entry cancel: CommonMenu." + name + " not found");
                    return;
                }
                m.Invoke(cm, new object[] { arg });
            }
            catch (Exception e)
            {
                // Invoke wraps the target's exception, so the inner message is logged when there
                // is one.
                Plugin.Log.LogWarning("Name entry cancel: " + name + " failed: " + (e.InnerException ?? e).Message);
            }
        }

        // The lookup runs at most twice a second and stops once the field
        // exists.
        private static InputField FindField(float now)
        {
            if (_field != null) return _field;
            // For example, a miss at t=3.0 blocks the next lookup until t=3.5.
            if (now < _nextFind) return null;
            _nextFind = now + 0.5f;
            try
            {
                CommonMenu cm = GameState.GetCommonMenu();
                Transform t = cm != null ? cm.transform.Find(FieldPath) : null;
                if (t != null) _field = t.GetComponent<InputField>();
            }
            catch
            {
                _field = null;
            }
            return _field;
        }

        /// <summary>
        /// _field stays cached. _lastText and _moveEndPending are left as they are; _lastText is
        /// reseeded on the next activation.
        /// </summary>
        private static void Deactivate()
        {
            if (_active) Plugin.Log.LogInfo("Name entry inactive");
            _active = false;
            _activeView = -1;
            _escArmed = false;
            _unfocusedSince = -1f;
            _introPending = false;
        }
    }
}
