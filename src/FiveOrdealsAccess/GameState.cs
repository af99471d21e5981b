using System.Runtime.CompilerServices;
using UnityEngine;

namespace FiveOrdealsAccess;

// Direct reads of the game's screen state (GlovalSet, tag "gloval"): ViewNo identifies which
// screen we are on, MenuNum which row is focused.
internal static class GameState
{
    private static GlovalSet _gs;
    private static CommonMenu _cm;
    public static bool TryGet(out int viewNo, out int menuNum)
    {
        // Out values must be set before any return, so callers read 0 and 0 whenever this returns
        // false.
        viewNo = 0;
        menuNum = 0;
        if (_disabled)
        {
            return false;
        }
        try
        {
            return TryGetInner(out viewNo, out menuNum);
        }
        catch (System.Exception e)
        {
            // Set once and never cleared, so after one failed read TryGet, GetGs, MenuPage and
            // NowMenuButton report nothing for the rest of the session. GetCommonMenu does not
            // check this flag.
            _disabled = true;
            Plugin.Log.LogWarning("GlovalSet state unavailable, ViewNo/MenuNum tracking disabled: " + e.Message);
            return false;
        }
    }

    // Own method so a missing game member surfaces as an exception in the caller's try block.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryGetInner(out int viewNo, out int menuNum)
    {
        viewNo = 0;
        menuNum = 0;
        GlovalSet gs = GetGs();
        if (gs == null)
        {
            return false;
        }
        viewNo = gs.ViewNo;
        menuNum = gs.MenuNum;
        return true;
    }

    // Found on the "gloval" tag object. Looked up at most once a second until it shows up;
    // a destroyed instance compares equal to null, so a new one is picked up again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static GlovalSet GetGs()
    {
        if (_disabled)
        {
            return null;
        }
        if (_gs == null)
        {
            float now = Plugin.SafeNow();
            if (now < _nextFind)
            {
                return null;
            }
            // Set before the search, so a failed or throwing search also waits a full second.
            _nextFind = now + 1f;
            GameObject go = null;
            try
            {
                // Unity throws when the tag is not defined, which is treated the same as not
                // found.
                go = GameObject.FindGameObjectWithTag("gloval");
            }
            catch
            {
            }
            if (go == null)
            {
                return null;
            }
            // A tagged object without the component stays uncached and is retried after a second.
            _gs = go.GetComponent<GlovalSet>();
            if (_gs == null)
            {
                return null;
            }
            Plugin.Log.LogInfo("Found GlovalSet on " + go.name);
        }
        return _gs;
    }

    // The active CommonMenu, looked up again when the cached one is gone or disabled
    // (at most every half second while none exists).
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static CommonMenu GetCommonMenu()
    {
        if (_cm == null || !_cm.isActiveAndEnabled)
        {
            float now = Plugin.SafeNow();
            // The wait only applies when nothing is cached. A cached menu that is disabled is
            // looked up again on every call.
            if (_cm == null && now < _nextFindCm)
            {
                return null;
            }
            _nextFindCm = now + 0.5f;
            _cm = Object.FindFirstObjectByType<CommonMenu>(FindObjectsInactive.Exclude);
        }
        return _cm;
    }

    // Current menu page; -1 when there is no GlovalSet yet or it cannot be read.
    public static int MenuPage { get { try { return MenuPageInner(); } catch { return -1; } } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int MenuPageInner() { GlovalSet gs = GetGs(); return gs != null ? gs.MenuPage : -1; }

    // GlovalSet.nowMenuButton; -1 when there is no GlovalSet yet or it cannot be read.
    public static int NowMenuButton { get { try { return NowMenuButtonInner(); } catch { return -1; } } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int NowMenuButtonInner() { GlovalSet gs = GetGs(); return gs != null ? gs.nowMenuButton : -1; }

    // Earliest times for the next lookups, and the switch-off after a failed read.
    private static float _nextFind;
    private static float _nextFindCm;
    private static bool _disabled;
}
