using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace FiveOrdealsAccess
{
    // Writes text dumps of the live UI to BepInEx/FiveOrdealsAccess_dumps: every active object's
    // path with its components and texts. Ctrl+F11 writes one at once; with AutoDumps on, scene
    // loads, new root canvases and screen changes schedule one. The newest 20 files are kept.
    internal static class UiDumper
    {
        private const int Keep = 20;

        public static bool AutoDumps = true;

        private static readonly HashSet<int> KnownCanvases = new HashSet<int>();
        private static string _reason;
        /// <summary>
        /// -1 means no dump is scheduled.
        /// </summary>
        private static float _due = -1f;
        private static float _nextCanvasScan;
        private static int _count;

        public static void Init()
        {
            // The two-second delay lets a new scene build its UI before the dump.
            try { SceneManager.sceneLoaded += (scene, mode) => Request("scene " + scene.name, 2f); }
            catch (Exception e) { Plugin.Log.LogWarning("Scene load events unavailable: " + e.Message); }
        }

        // Schedules an automatic dump; a later request moves it on, so a burst of changes
        // gives one dump, named after all of them, once things settle.
        public static void Request(string reason, float seconds)
        {
            if (!AutoDumps) return;
            // While a dump is pending, reasons pile up, e.g. "scene Main, canvas Menu".
            _reason = _due >= 0f ? _reason + ", " + reason : reason;
            // The deadline is reset to now plus this request's delay, so a shorter later request
            // can bring it forward.
            _due = Plugin.SafeNow() + seconds;
        }

        public static void Tick()
        {
            if (!AutoDumps) return;
            float now = Plugin.SafeNow();
            // New root canvases, looked for at most every half second: the scan covers the scene.
            if (now >= _nextCanvasScan)
            {
                _nextCanvasScan = now + 0.5f;
                foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    // An instance ID is added once and never removed, so a canvas that is hidden
                    // and shown again schedules no second dump.
                    if (canvas != null && canvas.isRootCanvas && KnownCanvases.Add(canvas.GetInstanceID()))
                        Request("canvas " + canvas.name, 1f);
                }
            }
            if (_due >= 0f && now >= _due)
            {
                // The schedule is cleared before writing, so a failing write is not retried every
                // frame.
                _due = -1f;
                Write(_reason);
            }
        }

        public static void WriteManual()
        {
            Plugin.Say(Write("manual") != null ? "UI dump written" : "UI dump failed");
        }

        // Root first: "Canvas/BUTTON_ALL/ButtonM0".
        public static string PathOf(Transform t)
        {
            List<string> parts = new List<string>();
            for (; t != null; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        private static string Write(string reason)
        {
            try
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "FiveOrdealsAccess_dumps");
                Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder();
                sb.Append("UI dump (").Append(reason).Append("), frame ").Append(Time.frameCount).Append('\n');
                // Inactive objects are left out, and roots are taken as objects with no parent.
                // Dump then walks each tree once.
                foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (t.parent == null) Dump(t, sb);
                }
                // Every character that is not a letter or digit becomes '_', e.g. "scene Main"
                // becomes "scene_Main".
                string safe = new string(reason.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
                // The four-digit counter keeps two dumps in the same second apart and in order.
                string file = Path.Combine(dir, string.Format("{0:yyyyMMdd-HHmmss}-{1:D4}-{2}.txt", DateTime.Now, ++_count, safe));
                File.WriteAllText(file, sb.ToString());
                Plugin.Log.LogInfo("UI dump (" + reason + ") written: " + file);

                // Newest first; everything past the newest 20 goes.
                foreach (FileInfo old in new DirectoryInfo(dir).GetFiles("*.txt")
                             .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name).Skip(Keep))
                    old.Delete();
                return file;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("UI dump failed: " + e.Message);
                return null;
            }
        }

        // One line per active object: its path, its components and its text.
        private static void Dump(Transform t, StringBuilder sb)
        {
            // An inactive object's whole subtree is skipped, since its children are not active in
            // the hierarchy either.
            if (!t.gameObject.activeInHierarchy) return;
            sb.Append(PathOf(t)).Append(" [");
            sb.Append(string.Join(", ", t.GetComponents<Component>().Select(c => c.GetType().Name).ToArray())).Append(']');
            string text = null;
            TMP_Text tmp = t.GetComponent<TMP_Text>();
            Text legacy = t.GetComponent<Text>();
            InputField field = t.GetComponent<InputField>();
            // When an object has more than one text component, TMP text wins, then legacy Text,
            // then InputField.
            if (tmp != null) text = tmp.text;
            else if (legacy != null) text = legacy.text;
            else if (field != null) text = field.text;
            // Newlines are escaped so each object stays on one line. An empty text still shows as
            // "".
            if (text != null) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            sb.Append('\n');
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), sb);
        }
    }
}
