using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace FiveOrdealsAccess
{
    /// <summary>Speaks a menu's text components once they change while the menu is open.
    /// Covers explanation pages, help pages, the tutorial, and Fuwafuwa's messages — behavioural
    /// text that no layer could otherwise reach. Body only: a component's sibling label is never
    /// folded in.</summary>
    internal static class TextReader
    {
        /// <summary>
        /// At most 40 distinct items go into one utterance.
        /// </summary>
        private const int MaxItemsPerUtterance = 40;
        private const int MaxUtteranceChars = 2000;
        private const float NoiseWindowSeconds = 5f;
        /// <summary>
        /// More than 6 counted changes within 5 seconds mute a component for 15. With the window
        /// opened at 0 s, a 7th change at 4.5 s mutes it until 19.5 s.
        /// </summary>
        private const int NoiseMaxChangesPerWindow = 6;
        private const float NoiseMuteSeconds = 15f;

        public static bool Enabled = true;
        public static bool SkipConsecutiveDuplicates = true;
        public static bool LogFiltered = false;

        // Window within which the same text, from any component, is not spoken again.
        public static float RepeatSuppressSeconds = 0.5f;

        // A pending change is spoken once its component has been quiet for SettleSeconds,
        // or at the latest one second after it was first caught.
        public static float SettleSeconds = 0.1f;
        /// <summary>
        /// Speech only interrupts when more than this many seconds have passed since the last
        /// utterance.
        /// </summary>
        public static float BurstGapSeconds = 0.3f;

        private static readonly object Lock = new object();
        /// <summary>
        /// Keyed by instance id: one entry per component, however often it changes.
        /// </summary>
        private static readonly Dictionary<int, PendingEntry> Pending = new Dictionary<int, PendingEntry>();
        // Last raw text seen per component instance, so a repaint with unchanged text stays silent.
        private static readonly Dictionary<int, string> LastRawByInstance = new Dictionary<int, string>();
        // Last time each distinct cleaned string was spoken (any component); capped.
        private static readonly Dictionary<string, float> LastSeenByText = new Dictionary<string, float>();
        // Per-component counter of how often its text changed within a window; components that
        // change faster than a human-readable interval (animated gauges, countdowns, …) get muted
        // briefly so we never announce several arbitrary "states" per second.
        private sealed class NoiseInfo
        {
            public float WindowStart;
            public int Count;
            public float MutedUntil;
            // The focus move whose free pass this component already used.
            public float FreePassMove = -1f;
        }
        private static readonly Dictionary<int, NoiseInfo> Noise = new Dictionary<int, NoiseInfo>();

        private sealed class PendingEntry
        {
            public Component Comp;
            public float FirstSeen;
            public float LastChange;
            public bool FromEnable;
            public long Order;
        }

        // Text component type → its 'text' getter, cached.
        private static readonly Dictionary<Type, PropertyInfo> TextGetterCache = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Set far in the past, so the first Now Loading line is spoken.
        /// </summary>
        private static float _lastNowLoadingTime = -1000f;

        public static void Init(ManualLogSource log)
        {
            _log = log;
        }

        // The interrupt grace deadline; 0 = none.
        private static float _noInterruptUntil;

        // Text spoken before the deadline queues behind current speech instead of interrupting it.
        public static void HoldInterrupts(float seconds)
        {
            _noInterruptUntil = Now() + seconds;
            // Also stamps Speech.LastTime, so the burst-gap check holds back interrupts as well.
            Speech.LastTime = Now();
        }

        private static float Now()
        {
            try { return Time.realtimeSinceStartup; }
            catch { return 0f; }
        }

        public static void Enqueue(object instance, bool fromEnable)
        {
            if (!Enabled || instance == null) return;
            Component comp = instance as Component;
            // The object cast skips Unity's null overload, so only a non-Component is rejected
            // here; destroyed components are dropped in Evaluate.
            if ((object)comp == null) return;
            int id;
            try { id = comp.GetInstanceID(); } catch { return; }
            float now = Now();
            // Pending is shared with Tick, and both touch it only under Lock.
            lock (Lock)
            {
                PendingEntry e;
                // A component already waiting only refreshes its timestamp, never re-queues.
                if (Pending.TryGetValue(id, out e))
                {
                    e.LastChange = now;
                    // Once an entry is caught by OnEnable it stays marked that way, which later
                    // bypasses the unchanged-text check.
                    e.FromEnable |= fromEnable;
                    return;
                }
                // Order records the order of catching, since the dictionary does not keep it.
                Pending[id] = new PendingEntry { Comp = comp, FirstSeen = now, LastChange = now, FromEnable = fromEnable, Order = _orderCounter++ };
            }
        }

        public static void ClearPending()
        {
            lock (Lock)
            {
                Pending.Clear();
            }
        }

        // Speaks every pending component whose text has settled, in the order they were caught.
        public static void Tick()
        {
            if (!Enabled)
            {
                lock (Lock)
                {
                    if (Pending.Count > 0) Pending.Clear();
                }
                return;
            }
            float now = Now();
            // While a focus entry is pending nothing is spoken. Entries wait and, once past their
            // one-second cap, all come out together.
            if (FocusTracker.EntryPending) return;
            List<PendingEntry> ready = null;
            lock (Lock)
            {
                if (Pending.Count == 0) return;
                List<int> readyIds = null;
                foreach (KeyValuePair<int, PendingEntry> kv in Pending)
                {
                    // A component rewritten every 0.05 s never stays quiet for 0.1 s, so it is
                    // spoken 1 s after it was first caught.
                    if (now - kv.Value.LastChange >= SettleSeconds || now - kv.Value.FirstSeen >= 1f)
                    {
                        if (ready == null) ready = new List<PendingEntry>();
                        ready.Add(kv.Value);
                        if (readyIds == null) readyIds = new List<int>();
                        readyIds.Add(kv.Key);
                    }
                }
                if (readyIds != null)
                {
                    // Removed before evaluation, so a change during evaluation starts a fresh
                    // entry.
                    foreach (int id in readyIds) Pending.Remove(id);
                }
            }
            if (ready == null) return;
            ready.Sort(delegate (PendingEntry a, PendingEntry b) { return a.Order.CompareTo(b.Order); });
            List<string> items = new List<string>();
            HashSet<string> itemSeen = new HashSet<string>();
            foreach (PendingEntry entry in ready)
            {
                try
                {
                    string clean = Evaluate(entry, now);
                    // The same text from several components is said once per utterance.
                    if (clean != null && itemSeen.Add(clean))
                    {
                        items.Add(clean);
                        if (items.Count >= MaxItemsPerUtterance) break;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning("Error reading text component: " + ex.Message);
                }
            }
            if (items.Count == 0) return;
            string joined = Join(items);
            // Interrupts only after the grace deadline, and only when the last speech is more than
            // BurstGapSeconds old.
            bool interrupt = now >= _noInterruptUntil && now - Speech.LastTime > BurstGapSeconds;
            Speech.Say(joined, interrupt, "Spoken [text]: " + joined, true);
            // Caches are pruned only after something was spoken.
            PruneCaches();
        }

        // Returns the cleaned candidate text worth announcing, or null to skip. Runs on the game's
        // main loop (Unity main thread), so reading text and building strings is safe.
        private static string Evaluate(PendingEntry entry, float now)
        {
            Component comp = entry.Comp;
            // Unity's null test is also true for a destroyed component.
            if (comp == null) return null;
            int id = comp.GetInstanceID();
            string msg = entry.FromEnable ? "shown" : "changed";
            string pathCache = null;

            // Hidden components keep repainting their text; visibility is the filter, and
            // chatty to log, so skips are silent unless LogFiltered.
            bool visible;
            try
            {
                visible = comp.gameObject.activeInHierarchy;
                Behaviour behaviour = comp as Behaviour;
                if (visible && behaviour != null) visible = behaviour.isActiveAndEnabled;
            }
            catch { visible = true; }
            string raw = ReadText(comp);
            if (!visible)
            {
                if (LogFiltered) _log.LogInfo("[filtered inactive] " + Path(comp, ref pathCache) + ": " + raw);
                // Forgetting the last text means the same text is spoken again when it reappears.
                LastRawByInstance.Remove(id);
                return null;
            }

            string clean = Clean(raw);
            if (clean == null)
            {
                // Recorded so that a return to the earlier text after a blank counts as a change.
                LastRawByInstance[id] = raw ?? string.Empty;
                return null;
            }

            string fullPath = Path(comp, ref pathCache);

            // The credits list is read by CreditsReader instead.
            if (fullPath.IndexOf("/Credits/", StringComparison.Ordinal) >= 0)
            {
                CreditsReader.MarkDirty();
                if (LogFiltered) _log.LogInfo("[filtered credits] " + fullPath + ": " + clean);
                return null;
            }

            // Buttons, the name input field, title buttons and option menu groups are never spoken
            // from here.
            if (fullPath.IndexOf("/BUTTON_ALL/Button", StringComparison.Ordinal) >= 0 || fullPath.IndexOf("/BUTTON_ALL/MazeAllButton", StringComparison.Ordinal) >= 0 || fullPath.IndexOf("/mainInput2/InputField/", StringComparison.Ordinal) >= 0 || fullPath.IndexOf("/Title/Button", StringComparison.Ordinal) >= 0 || fullPath.IndexOf("/Option/MenuGroup", StringComparison.Ordinal) >= 0 || fullPath.IndexOf("/OptionSwitch/MenuGroup", StringComparison.Ordinal) >= 0)
            {
                if (LogFiltered) _log.LogInfo("[filtered menu item] " + fullPath + ": " + clean);
                return null;
            }

            // Loading screens: comment lines are never spoken, and "Now Loading…" at most
            // once a minute.
            if (fullPath.IndexOf("NowLoading", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (comp.gameObject.name.IndexOf("comment", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (LogFiltered) _log.LogInfo("[filtered loading comment] " + fullPath + ": " + clean);
                    return null;
                }
                if (clean.StartsWith("Now Loading", StringComparison.OrdinalIgnoreCase))
                {
                    // "Now Loading" is said at most once per 60 seconds.
                    if (now - _lastNowLoadingTime < 60f) return null;
                    _lastNowLoadingTime = now;
                }
            }

            string lastRaw;
            // Skipped for enable events, so a panel shown again is spoken even when its text is
            // the same.
            if (!entry.FromEnable && LastRawByInstance.TryGetValue(id, out lastRaw) && lastRaw == raw)
            {
                if (LogFiltered) _log.LogInfo("[filtered unchanged] " + Path(comp, ref pathCache) + ": " + clean);
                return null;
            }
            LastRawByInstance[id] = raw;

            float lastSeenTime;
            bool recentlySpoken = LastSeenByText.TryGetValue(clean, out lastSeenTime) && (now - lastSeenTime) < RepeatSuppressSeconds;
            // Record unconditionally so a string seen several times in one quiet period counts as one.
            LastSeenByText[clean] = now;
            if (recentlySpoken)
            {
                if (LogFiltered) _log.LogInfo(string.Format("[filtered repeat<{0}s] {1}: {2}", RepeatSuppressSeconds, Path(comp, ref pathCache), clean));
                return null;
            }

            // _lastSpokenItem carries over between ticks, so the last item of one utterance blocks
            // the same text from leading the next.
            if (SkipConsecutiveDuplicates && clean == _lastSpokenItem)
            {
                if (LogFiltered) _log.LogInfo("[filtered consecutive duplicate] " + Path(comp, ref pathCache) + ": " + clean);
                return null;
            }

            NoiseInfo noise;
            // A component's first counted change opens its noise window.
            if (!Noise.TryGetValue(id, out noise)) { noise = new NoiseInfo(); noise.WindowStart = now; Noise[id] = noise; }

            // Within a second of a focus move, each component gets one change spoken past the
            // noise gauge.
            bool freePass = now - FocusTracker.LastMoveTime < 1f && noise.FreePassMove != FocusTracker.LastMoveTime;
            // A free pass neither waits for a mute to end nor adds to the count.
            if (freePass)
            {
                noise.FreePassMove = FocusTracker.LastMoveTime;
                _lastSpokenItem = clean;
                _log.LogInfo("Candidate [" + msg + ", cursor] " + Path(comp, ref pathCache) + " (" + comp.GetType().Name + "): " + clean);
                return clean;
            }
            if (now < noise.MutedUntil)
            {
                if (LogFiltered) _log.LogInfo("[filtered noisy] " + Path(comp, ref pathCache) + ": " + clean);
                return null;
            }

            // Too many changes within the window mute the component for a while.
            if (now - noise.WindowStart > NoiseWindowSeconds) { noise.WindowStart = now; noise.Count = 0; }
            // A window older than 5 seconds restarts with this change.
            noise.Count++;
            if (noise.Count > NoiseMaxChangesPerWindow)
            {
                noise.MutedUntil = now + NoiseMuteSeconds;
                // The count restarts, so the component is judged afresh once the mute ends.
                noise.Count = 0;
                _log.LogInfo(string.Format("Muting noisy text component for {0}s: {1}", NoiseMuteSeconds, Path(comp, ref pathCache)));
                return null;
            }

            _lastSpokenItem = clean;
            _log.LogInfo("Candidate [" + msg + "] " + Path(comp, ref pathCache) + " (" + comp.GetType().Name + "): " + clean);
            return clean;
        }


        private static string ReadText(Component comp)
        {
            Type compType = comp.GetType();
            PropertyInfo getter;
            if (!TextGetterCache.TryGetValue(compType, out getter))
            {
                // Walk up the type hierarchy for a readable public string 'text' property.
                getter = null;
                for (Type t = compType; t != null && getter == null; t = t.BaseType)
                {
                    try
                    {
                        getter = t.GetProperty("text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        // A non-string or unreadable property keeps the walk going up to the base
                        // type.
                        if (getter != null && (getter.PropertyType != typeof(string) || !getter.CanRead)) getter = null;
                    }
                    catch { getter = null; }
                }
                // Misses are cached too, so the warning is logged once per type.
                TextGetterCache[compType] = getter;
                if (getter == null) _log.LogWarning("No readable 'text' property on " + compType.FullName);
            }
            if (getter == null) return null;
            try { return getter.GetValue(comp, null) as string; }
            catch (Exception ex)
            {
                if (LogFiltered) _log.LogWarning("Reading text of " + compType.Name + " failed: " + ex.Message);
                return null;
            }
        }

        // Cleanup shim for other callers; canonical cleaning lives in TextUtil.
        public static string Clean(string raw) { return TextUtil.Clean(raw); }

        private static string Join(List<string> items)
        {
            // Items are joined into one utterance, separated by sentence breaks.
            if (items.Count == 1) return Truncate(items[0]);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
            {
                if (sb.Length > 0)
                {
                    char last = sb[sb.Length - 1];
                    // No extra period is added after punctuation: "Yes" then "No" gives "Yes. No",
                    // while "Done!" then "Next" gives "Done! Next".
                    sb.Append(char.IsPunctuation(last) ? " " : ". ");
                }
                sb.Append(items[i]);
                // Stops once the limit is reached; Truncate then trims the last item.
                if (sb.Length >= MaxUtteranceChars) break;
            }
            return Truncate(sb.ToString());
        }

        private static string Truncate(string s)
        {
            // Cuts at exactly 2000 characters, mid-word if need be.
            return s.Length <= MaxUtteranceChars ? s : s.Substring(0, MaxUtteranceChars);
        }

        private static string Path(Component comp, ref string cached)
        {
            // Built once per evaluation and reused by every log line.
            if (cached != null) return cached;
            try
            {
                // Up to six levels of the transform hierarchy, root first.
                List<string> parts = new List<string>();
                Transform walk = comp.transform;
                // Covers the component and at most five ancestors. Higher parents are left out, so
                // the path filters match a partial path.
                for (int i = 0; walk != null && i < 6; i++, walk = walk.parent)
                    parts.Add(walk.name);
                parts.Reverse();
                cached = string.Join("/", parts.ToArray());
            }
            catch { cached = "?"; }
            return cached;
        }

        // Announced without a settle round trip (Fuwafuwa) — keep the dedup window current.
        public static void NoteSpoken(string clean)
        {
            if (string.IsNullOrEmpty(clean)) return;
            // Stamping the time lets the repeat window and the duplicate check catch this text
            // when a component shows it next.
            LastSeenByText[clean] = Now();
            _lastSpokenItem = clean;
        }

        private static void PruneCaches()
        {
            // A cache over its cap is cleared whole, not trimmed.
            if (LastSeenByText.Count > 2000) LastSeenByText.Clear();
            if (LastRawByInstance.Count > 5000) LastRawByInstance.Clear();
            if (Noise.Count > 5000) Noise.Clear();
        }

        private static ManualLogSource _log;
        private static long _orderCounter;
        private static string _lastSpokenItem;
    }

}
