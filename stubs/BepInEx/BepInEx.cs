// Stand-in for BepInEx 5: the plug-in base class and attribute, the paths, the input layer and
// the loader (Chainloader) that creates each [BepInPlugin] class of an assembly on a GameObject.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    // The game folder and BepInEx's folders inside it.
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }

        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    // BepInEx's input layer; here it reads Unity's legacy Input.
    public static class UnityInput
    {
        private sealed class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) { return Input.GetKey(key); }
            public bool GetKeyDown(KeyCode key) { return Input.GetKeyDown(key); }
        }

        public static IInputSystem Current { get; } = new LegacyInput();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each [BepInPlugin] class of the assembly, on a GameObject of its own.
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            // Only the given assembly is searched, with no folder scan and no dependency ordering,
            // unlike BepInEx's Chainloader, which loads plug-ins from the plugins folder and sorts
            // them by their declared dependencies.
            var log = new ManualLogSource("BepInEx");
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t =>
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    var go = new GameObject(meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    return (BaseUnityPlugin)go.AddComponent(t);
                })
                .ToArray();
        }
    }
}
