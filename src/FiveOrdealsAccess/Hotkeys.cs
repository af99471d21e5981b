using UnityEngine;

namespace FiveOrdealsAccess
{
    // Plugin-level hotkeys, read in the plugin's tick:
    //   F12         - toggle continuous text reading (screen text changes)
    //   Ctrl+F12    - repeat the last utterance
    //   Ctrl+F11    - write a UI dump
    internal static class Hotkeys
    {
        // Which input path is live: BepInEx's UnityInput first, then the legacy
        // Input class. A path that throws is dropped for the next one.
        private enum Mode { BepInExUnityInput, LegacyInput, Disabled }

        /// <summary>
        /// Starts on BepInEx's UnityInput. Fail only ever moves the mode forward, to LegacyInput
        /// and then Disabled, and never back.
        /// </summary>
        private static Mode _mode = Mode.BepInExUnityInput;

        public static void Poll()
        {
            // Once both input paths have failed, nothing here runs, including the credits keys.
            if (_mode == Mode.Disabled) return;

            try { CreditsReader.HandleKeys(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Credits keys error: " + e.Message); }

            bool f12 = KeyDown(KeyCode.F12);
            bool f11 = KeyDown(KeyCode.F11);
            // Ctrl is read only on a frame where F11 or F12 went down.
            if (!f12 && !f11) return;

            bool ctrl = Key(KeyCode.LeftControl) || Key(KeyCode.RightControl);

            // If both keys go down in the same frame, F12 wins. F11 without Ctrl does nothing.
            if (f12)
            {
                if (ctrl) { Plugin.RepeatLast(); return; }
                Plugin.Instance?.ToggleReading();
            }
            else  // F11
            {
                if (ctrl) { UiDumper.WriteManual(); return; }
            }
        }

        public static bool KeyDown(KeyCode key)
        {
            // After a Fail the same key is tried again on the next path. The loop ends because
            // every Fail advances the mode, and Disabled yields false.
            while (_mode != Mode.Disabled)
            {
                try { return _mode == Mode.BepInExUnityInput ? UnityInputKeyDown(key) : Input.GetKeyDown(key); }
                catch (System.Exception e) { Fail(e); }
            }
            return false;
        }

        public static bool Key(KeyCode key)
        {
            while (_mode != Mode.Disabled)
            {
                try { return _mode == Mode.BepInExUnityInput ? UnityInputKey(key) : Input.GetKey(key); }
                catch (System.Exception e) { Fail(e); }
            }
            return false;
        }

        // BepInEx's input compatibility layer.
        private static bool UnityInputKeyDown(KeyCode key) { return BepInEx.UnityInput.Current.GetKeyDown(key); }
        private static bool UnityInputKey(KeyCode key) { return BepInEx.UnityInput.Current.GetKey(key); }

        private static void Fail(System.Exception e)
        {
            Mode was = _mode;
            // UnityInput falls back to legacy Input. A failure on legacy Input disables hotkeys.
            _mode = was == Mode.BepInExUnityInput ? Mode.LegacyInput : Mode.Disabled;
            Plugin.Log?.LogWarning($"Hotkey input via {was} failed ({e.GetType().Name}: {e.Message}); switching to {_mode}.");
        }
    }
}
