/*
 * Installs Harmony postfixes on the text-setting members of Unity UI Text and TextMeshPro, so each
 * text change, and optionally each enable, passes the component to TextReader.Enqueue. Init
 * records the targets and subscribes to assembly loads. Callers then call TryPatchAll, which looks
 * up each unfinished target type among loaded assemblies, optionally forces its assembly to load
 * once, and patches it through PatchType and TryPatch. A target is marked done after patching or
 * after an error, and the Patched set keeps any method from receiving the postfix twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;

namespace FiveOrdealsAccess
{
    /// <summary>
    /// Hooks the text setters and text methods of Unity UI and TextMeshPro
    /// components and hands each changed component to TextReader.
    ///
    /// The target assemblies may be loaded after this plugin initialises, so
    /// TryPatchAll can be called repeatedly until every target is done.
    /// </summary>
    internal static class TextHooks
    {
        /// <summary>
        /// One hook request: the type to find, the assembly to force-load for it, the members to
        /// patch and the label used in logs. IsOnEnable picks OnEnablePostfix over
        /// TextChangedPostfix.
        /// </summary>
        private sealed class Target
        {
            public string TypeName, AssemblyName;
            public string[] Properties, Methods;
            public string Source;
            public bool IsOnEnable;
            /// <summary>
            /// Done is set after any attempt that found the type, whether it succeeded or threw, so
            /// a broken target is not retried. LoadAttempted limits forced loading to once per
            /// target.
            /// </summary>
            public bool Done, LoadAttempted;
        }

        private static HarmonyLib.Harmony _harmony;
        private static ManualLogSource _log;
        private static readonly List<Target> Targets = new List<Target>();
        /// <summary>
        /// Records methods already patched across all targets and calls, so repeated TryPatchAll
        /// calls add no second postfix.
        /// </summary>
        private static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>();

        public static bool AllDone
        {
            // All returns true for an empty list, so before Init this already reports done.
            get { return Targets.All(t => t.Done); }
        }

        /// <summary>
        /// Set from the AssemblyLoad handler, possibly on another thread, hence volatile; cleared
        /// at the start of each TryPatchAll.
        /// </summary>
        private static volatile bool _assemblyLoadedSinceLastTry;
        public static bool AssemblyLoadedSinceLastTry { get { return _assemblyLoadedSinceLastTry; } }

        public static void Init(HarmonyLib.Harmony harmony, ManualLogSource log, bool hookOnEnable)
        {
            _harmony = harmony;
            _log = log;

            // UI.Text is hooked only through its property, so no method names are listed.
            Targets.Add(new Target
            {
                TypeName = "UnityEngine.UI.Text",
                AssemblyName = "UnityEngine.UI",
                Source = "UI.Text",
                Properties = new[] { "text" },
                Methods = new string[0],
            });
            Targets.Add(new Target
            {
                TypeName = "TMPro.TMP_Text",
                AssemblyName = "Unity.TextMeshPro",
                Source = "TMP",
                Properties = new[] { "text" },
                Methods = new[] { "SetText", "SetCharArray" },
            });

            // Optional OnEnable hooks, so text is also reported when a
            // component becomes visible.
            if (hookOnEnable)
            {
                // PatchType looks up OnEnable with DeclaredOnly, so each concrete type has to be
                // listed on its own.
                foreach (var e in new[]
                         {
                             new { T = "UnityEngine.UI.Text", A = "UnityEngine.UI", S = "UI.Text/OnEnable" },
                             new { T = "TMPro.TextMeshProUGUI", A = "Unity.TextMeshPro", S = "TMP/OnEnable" },
                             new { T = "TMPro.TextMeshPro", A = "Unity.TextMeshPro", S = "TMP/OnEnable" }
                         })
                {
                    Targets.Add(new Target
                    {
                        TypeName = e.T,
                        AssemblyName = e.A,
                        Source = e.S,
                        IsOnEnable = true,
                        Properties = new string[0],
                        Methods = new[] { "OnEnable" },
                    });
                }
            }

            try
            {
                // The handler only raises a flag; patching still waits until the caller next calls
                // TryPatchAll.
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
                {
                    _assemblyLoadedSinceLastTry = true;
                };
            }
            catch (Exception ex) { _log.LogWarning("Could not subscribe to AssemblyLoad: " + ex.Message); }
        }

        /// <summary>
        /// Patches every target whose type is currently loaded. May be called
        /// repeatedly until AllDone.
        ///
        /// When allowForceLoad is set and a type is missing, its assembly is
        /// loaded by name once and the type is looked up again.
        /// </summary>
        public static void TryPatchAll(bool allowForceLoad)
        {
            // Cleared before the scan, so a load that happens during this pass still leaves the
            // flag set for the next check.
            _assemblyLoadedSinceLastTry = false;

            foreach (Target target in Targets)
            {
                if (target.Done) continue;
                try
                {
                    Type type = FindType(target.TypeName);

                    if (type == null && allowForceLoad && !target.LoadAttempted)
                    {
                        target.LoadAttempted = true;
                        try
                        {
                            // Loads the assembly by simple name. A failure only defers the hook,
                            // and the type is searched again either way.
                            Assembly.Load(target.AssemblyName);
                            _log.LogInfo("Loaded assembly " + target.AssemblyName + " to look for " + target.TypeName);
                        }
                        catch (Exception) { _log.LogInfo("Assembly " + target.AssemblyName + " not present (yet); " + target.TypeName + " hook deferred."); }
                        type = FindType(target.TypeName);
                    }

                    // A type that is still missing leaves the target undone, so a later call can
                    // try again, though without another forced load.
                    if (type == null) continue;

                    int patched = PatchType(type, target);
                    // Done is set even when zero members were patched, for example when no setter
                    // was found.
                    target.Done = true;
                    _log.LogInfo(string.Format("Hooked {0} method(s) on {1} [{2}] for {3}", patched, type.FullName, type.Assembly.GetName().Name, target.Source));
                }
                catch (Exception ex)
                {
                    target.Done = true;
                    _log.LogError(string.Format("Failed to hook {0}: {1}", target.TypeName, ex));
                }
            }
        }

        /// <summary>
        /// Returns the first match in load order; assemblies that throw during lookup are skipped.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        private static int PatchType(Type type, Target target)
        {
            int count = 0;
            var postfix = new HarmonyMethod(typeof(TextHooks).GetMethod(
                target.IsOnEnable ? nameof(OnEnablePostfix) : nameof(TextChangedPostfix),
                BindingFlags.Static | BindingFlags.NonPublic));

            // setter of the string properties (exact name match, string type)
            foreach (string propName in target.Properties)
            {
                PropertyInfo prop = null;
                MethodInfo setter = null;
                try
                {
                    // Walks up the base types because the property may be declared on an ancestor.
                    // DeclaredOnly at each level means the nearest string-typed declaration with a
                    // setter wins, and the walk stops as soon as one is found.
                    for (Type t = type; t != null && setter == null; t = t.BaseType)
                    {
                        prop = t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                .FirstOrDefault(x => x.Name == propName && x.PropertyType == typeof(string));
                        // GetSetMethod(true) also returns a non-public setter.
                        if (prop != null) setter = prop.GetSetMethod(true);
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning("Looking up " + type.FullName + "." + propName + " failed: " + ex.Message);
                }

                if (setter == null)
                {
                    _log.LogWarning(type.FullName + "." + propName + " setter not found");
                    continue;
                }
                if (TryPatch(setter, postfix)) count++;
            }

            // every concrete, non-generic overload of the named methods
            foreach (string methodName in target.Methods)
            {
                MethodInfo[] methods;
                try
                {
                    // Only overloads declared on this exact type are taken; inherited ones are
                    // not.
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                .Where(m => m.Name == methodName).ToArray();
                }
                catch (Exception ex)
                {
                    _log.LogWarning("Looking up " + type.FullName + "." + methodName + " failed: " + ex.Message);
                    continue;
                }

                if (methods.Length == 0)
                {
                    _log.LogInfo(type.FullName + "." + methodName + " not present (fine)");
                    continue;
                }

                foreach (MethodInfo m in methods)
                {
                    // Abstract and open generic methods cannot take a patch, so they are skipped.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    if (TryPatch(m, postfix)) count++;
                }
            }

            return count;
        }

        private static bool TryPatch(MethodInfo method, HarmonyMethod postfix)
        {
            // Methods that are already patched return false so they are not counted again.
            if (Patched.Contains(method)) return false;
            try
            {
                _harmony.Patch(method, postfix: postfix);
                Patched.Add(method);
                // Parameter type names are logged to tell overloads apart.
                string argList = string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name).ToArray());
                _log.LogInfo("  patched " + method.DeclaringType?.FullName + "." + method.Name + "(" + argList + ")");
                return true;
            }
            catch (Exception ex)
            {
                _log.LogError("  failed to patch " + method.DeclaringType?.FullName + "." + method.Name + ": " + ex.Message);
                return false;
            }
        }

        private static void TextChangedPostfix(object __instance)
        {
            // Harmony fills __instance with the component. Exceptions are swallowed so that a
            // failure in reading cannot break the game's text assignment.
            try { TextReader.Enqueue(__instance, false); } catch { }
        }

        private static void OnEnablePostfix(object __instance)
        {
            // The true flag marks the call as coming from OnEnable rather than from a text change.
            try { TextReader.Enqueue(__instance, true); } catch { }
        }
    }
}
