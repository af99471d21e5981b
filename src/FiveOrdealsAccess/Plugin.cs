/*
 * Entry point of the BepInEx plugin. Awake binds the config values and copies them into the static
 * readers, starts the chosen speech output, and patches text components through Harmony, retrying
 * for up to three minutes. It also creates a hidden pump object, so that Update and LateUpdate
 * reach Tick and LateTick from two sources. A frame-number guard makes each tick run once per
 * frame. Tick handles hotkeys, patch retries and the text reader. LateTick runs the screen readers
 * after the game's own frame work, each in its own try, so one failing reader does not stop the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FiveOrdealsAccess
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.veldazo.fiveordealsaccess";
        public const string PluginName = "Five Ordeals Access";
        public const string PluginVersion = "0.5.3";

        /// <summary>
        /// Set first in Awake. Other classes log through it, so it is null until the plugin has
        /// started.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private Harmony _harmony;
        /// <summary>
        /// Kept so the F12 toggle can write the new state back into the config entry.
        /// </summary>
        private ConfigEntry<bool> _cfgReadText;

        // Frame guards: the plugin and the pump both drive the ticks, and each
        // tick runs at most once per frame.
        private static int _lastTickFrame = -1;
        /// <summary>
        /// Separate from the Tick guard, so Update and LateUpdate in the same frame do not block
        /// each other.
        /// </summary>
        private static int _lastLateTickFrame = -1;
        // Patching is retried every few seconds for three minutes after startup.
        private static float _nextPatchRetry;
        private static float _patchRetryDeadline;

        private void Awake()
        {
            // Instance and Log are assigned before anything else, because every later step and the
            // hotkey handler depend on them.
            Instance = this;
            Log = Logger;
            Log.LogInfo(PluginName + " " + PluginVersion + " starting");
            LogEnvironment();

            // One try covers the whole startup. A throw at any step skips everything after it,
            // including patching and the pump.
            try
            {
                _cfgReadText = Config.Bind("General", "ReadTextChanges", true,
                    "Speak on-screen text when it changes (toggle in game with F12).");
                var cfgShown = Config.Bind("General", "ReadTextWhenShown", false,
                    "Also speak text components when they become visible (OnEnable). Can be chatty; takes effect after restart.");
                var cfgSkipDup = Config.Bind("General", "SkipConsecutiveDuplicates", true,
                    "Do not speak a line that is identical to the previously spoken line.");
                var cfgSuppress = Config.Bind("Timing", "RepeatSuppressSeconds", 0.5f,
                    "Ignore a string if the same string was seen within this many seconds.");
                var cfgSettle = Config.Bind("Timing", "SettleSeconds", 0.1f,
                    "Wait until a text component has stopped changing for this long before reading it (collapses typewriter effects and bursts).");
                var cfgBurst = Config.Bind("Timing", "BurstGapSeconds", 0.30f,
                    "Speech within this many seconds of the previous utterance is queued instead of interrupting.");
                var cfgLogFiltered = Config.Bind("Debug", "LogFilteredText", false,
                    "Also log text that was seen but not spoken (inactive, duplicate, noisy...). Useful for development.");
                var cfgFocus = Config.Bind("General", "ReadSelectedItem", true,
                    "Speak the selected menu item (EventSystem selection) whenever it changes.");
                var cfgIndexFallback = Config.Bind("General", "SpeakMenuIndexFallback", true,
                    "If the game's menu cursor (GlovalSet.MenuNum) moves but no UI selection changes, read the menu button for that position (or 'Item N' if there is none).");
                var cfgHotkeys = Config.Bind("General", "SpeakMenuHotkeys", false,
                    "After a menu item, say its shortcut key letter shown by the game (e.g. 'Candidate's Tavern, key R').");
                var cfgUiDump = Config.Bind("Debug", "AutoUiDumps", true,
                    "Automatically write UI dumps to BepInEx/FiveOrdealsAccess_dumps (newest 20 kept) after scene loads, new canvases and screen changes.");
                TextReader.Enabled = _cfgReadText.Value;
                TextReader.SkipConsecutiveDuplicates = cfgSkipDup.Value;
                // Negative timing values from the config are clamped to zero.
                TextReader.RepeatSuppressSeconds = Mathf.Max(0f, cfgSuppress.Value);
                TextReader.SettleSeconds = Mathf.Max(0f, cfgSettle.Value);
                TextReader.BurstGapSeconds = Mathf.Max(0f, cfgBurst.Value);
                TextReader.LogFiltered = cfgLogFiltered.Value;
                // Init runs after the fields above are set.
                TextReader.Init(Log);
                FocusTracker.Enabled = cfgFocus.Value;
                FocusTracker.SpeakIndexFallback = cfgIndexFallback.Value;
                FocusTracker.SpeakHotkeys = cfgHotkeys.Value;
                UiDumper.AutoDumps = cfgUiDump.Value;
                UiDumper.Init();

                // Candidate folders for the Tolk output: game root, plugin folder, then current
                // directory. Each is added in its own try, so one failing lookup does not drop the
                // others.
                var roots = new List<string>();
                try { roots.Add(BepInEx.Paths.GameRootPath); } catch { }
                try { roots.Add(Path.GetDirectoryName(Info.Location)); } catch { }
                try { roots.Add(Environment.CurrentDirectory); } catch { }

                // Tolk is the default and speaks through the player's Windows
                // screen reader. SpeechDispatcher sends speech over TCP (SSIP) to
                // speech-dispatcher, for Linux Proton hosts. There is no fallback.
                var cfgOut = Config.Bind("Speech", "SpeechOutput", "Tolk",
                    new ConfigDescription(
                        "Tolk uses NVDA or another Windows screen reader. SpeechDispatcher sends speech to speech-dispatcher over TCP (SSIP), for Linux Proton hosts. No fallback.",
                        new AcceptableValueList<string>("Tolk", "SpeechDispatcher")));
                var cfgHost = Config.Bind("Speech", "SpeechHost", "127.0.0.1",
                    "speech-dispatcher host, used when SpeechOutput is SpeechDispatcher.");
                var cfgPort = Config.Bind("Speech", "SpeechPort", 6560,
                    "speech-dispatcher TCP port, used when SpeechOutput is SpeechDispatcher.");
                // The comparison ignores case. Any value other than SpeechDispatcher selects Tolk.
                if (string.Equals(cfgOut.Value, "SpeechDispatcher", StringComparison.OrdinalIgnoreCase))
                {
                    ScreenReader.InitSpeechDispatcher(Log, cfgHost.Value, cfgPort.Value);
                }
                else
                {
                    Log.LogInfo("Speech output: Tolk");
                    ScreenReader.Init(Log, roots);
                }

                // Spoken after the speech output is initialised, so the startup message has a
                // backend to go to.
                Say("Five Ordeals Access.");
                // Long enough to cover loading the patch assemblies and the first scene.
                TextReader.HoldInterrupts(5f);

                _harmony = new Harmony(PluginGuid);
                TextHooks.Init(_harmony, Log, cfgShown.Value);
                // First patch attempt at startup. Later attempts come from Tick.
                TextHooks.TryPatchAll(true);
                float now = SafeNow();
                // Example: startup at now = 10 gives a first retry at 12, then one every 5 s,
                // until 190.
                _nextPatchRetry = now + 2f;
                _patchRetryDeadline = now + 180f;

                CreatePump();
                RegisterQuitHandler();
            }
            catch (Exception e)
            {
                Log.LogError("Startup failed: " + e);
            }
        }

        // Logs the Unity version, process bitness, CLR version and game root.
        private void LogEnvironment()
        {
            try
            {
                // A pointer size of 8 bytes means a 64-bit process.
                Log.LogInfo("Unity " + Application.unityVersion + ", process " + (IntPtr.Size == 8 ? "64" : "32") + "-bit, "
                    + $"CLR {Environment.Version}, game root {Paths.GameRootPath}");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not log environment: " + e.Message);
            }
        }

        // Extra driver for polling: keeps running if MonoBehaviour.Update is not
        // invoked for this plugin.
        private void CreatePump()
        {
            try
            {
                // DontDestroyOnLoad and HideAndDontSave keep the pump alive across scene loads and
                // out of the scene hierarchy.
                var go = new GameObject("FiveOrdealsAccess_Pump");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<Pump>();
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not create pump object (plugin Update will be used): " + e.Message);
            }
        }

        // Application.quitting is referenced only in a separate method, so a
        // failure to resolve it is caught here.
        private void RegisterQuitHandler()
        {
            try { RegisterQuitHandlerInner(); }
            catch (Exception e) { Log.LogInfo("Application.quitting unavailable: " + e.Message); }
        }

        private static void RegisterQuitHandlerInner()
        {
            // Closes the screen reader output when the game quits.
            Application.quitting += () => ScreenReader.Shutdown();
        }

        /// <summary>
        /// Same entry point the pump uses. The frame guard inside Tick stops a double run.
        /// </summary>
        private void Update() { Tick(); }

        // After the game's own Update and UI events of the frame: the focus and
        // screen reads see the game's final state and its input.
        private void LateUpdate() { LateTick(); }

        // At most once per frame: both the plugin and the pump call this.
        internal static void LateTick()
        {
            int frame;
            // If the frame count cannot be read, the whole tick is skipped for this call.
            try { frame = Time.frameCount; } catch { return; }
            if (frame == _lastLateTickFrame) return;
            _lastLateTickFrame = frame;
            // FocusTracker runs before NameEntry, so NameEntry sees this frame's EntryPending
            // state before it speaks its intro.
            try { FocusTracker.Poll(); }
            catch (Exception e) { Log.LogWarning("Focus tracker error: " + e.Message); }
            try { NameEntry.Poll(); }
            catch (Exception e) { Log.LogWarning("Name entry error: " + e.Message); }
            try { CreditsReader.Poll(); }
            catch (Exception e) { Log.LogWarning("Credits reader error: " + e.Message); }
            try { OptionsReader.Poll(); }
            catch (Exception e) { Log.LogWarning("Options reader error: " + e.Message); }
            try { UiDumper.Tick(); }
            catch (Exception e) { Log.LogWarning("UI dumper error: " + e.Message); }
        }

        /// <summary>
        /// Falls back to 0 if Unity's clock cannot be read.
        /// </summary>
        internal static float SafeNow()
        {
            try { return Time.realtimeSinceStartup; } catch { return 0f; }
        }

        internal static void Tick()
        {
            // At most once per frame: both the plugin and the pump call this.
            int frame;
            try { frame = Time.frameCount; } catch { return; }
            if (frame == _lastTickFrame) return;
            _lastTickFrame = frame;

            try { Hotkeys.Poll(); }
            catch (Exception e) { Log.LogWarning("Hotkey error: " + e.Message); }

            try
            {
                float now = SafeNow();
                // Retries stop once every patch has succeeded or three minutes have passed,
                // whichever comes first.
                if (!TextHooks.AllDone && now < _patchRetryDeadline)
                {
                    // A newly loaded assembly triggers a retry at once. Otherwise the 5-second
                    // timer decides.
                    if (TextHooks.AssemblyLoadedSinceLastTry || now >= _nextPatchRetry)
                    {
                        // The timer is moved before the attempt, so an attempt that throws still
                        // waits 5 s before the next one.
                        _nextPatchRetry = now + 5f;
                        TextHooks.TryPatchAll(false);
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Patch retry error: " + e.Message); }

            try { TextReader.Tick(); }
            catch (Exception e) { Log.LogWarning("Text reader error: " + e.Message); }
        }

        // The plugin's own messages, logged as system speech.
        internal static void Say(string text, bool interrupt = true)
        {
            // Unlike RepeatLast and the screen readers, this passes no important flag.
            Speech.Say(text, interrupt, log: "Speak [system]: " + text);
        }

        internal void ToggleReading()
        {
            TextReader.Enabled = !TextReader.Enabled;
            // Drops text the reader had queued before the switch.
            TextReader.ClearPending();
            // The config write sits in its own try, so a failure there does not stop the spoken
            // confirmation.
            try { if (_cfgReadText != null) _cfgReadText.Value = TextReader.Enabled; } catch { }
            Say(TextReader.Enabled ? "Text reading on" : "Text reading off");
        }

        internal static void RepeatLast()
        {
            // Repeats Speech's last utterance with interrupt, or says there is nothing to repeat
            // when it is null or empty.
            string last = Speech.LastUtterance;
            if (string.IsNullOrEmpty(last)) { Say("Nothing to repeat"); return; }
            Speech.Say(last, interrupt: true, log: "Speak [repeat]: " + last, important: true);
        }
    }
}
