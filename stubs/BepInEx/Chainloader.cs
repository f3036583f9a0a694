// Stand-in for BepInEx, the plug-in loader: its attributes, BaseUnityPlugin, logging to the console
// and BepInEx/LogOutput.log, and the Chainloader that creates each plug-in on its own GameObject,
// soft dependencies first. Also HarmonyX's UnpatchSelf, which BepInEx ships, handed on to
// Lib.Harmony. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        // BepInEx's folder lies in the folder the game is started from.
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32,
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        private static StreamWriter _output;
        private static readonly object Lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        // Every line logged by any source, as BepInEx's listeners get it.
        public static event EventHandler<LogEventArgs> AnyLogEvent;

        public event EventHandler<LogEventArgs> LogEvent;

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            lock (Lock)
            {
                Console.WriteLine(args);
                if (_output == null)
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    _output = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                }
                _output.WriteLine(args);
            }
            LogEvent?.Invoke(this, args);
            AnyLogEvent?.Invoke(this, args);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the plug-in classes of the given assemblies, or of BepInEx/plugins/*.dll when none is
        // given; a plug-in's dependencies that are there load before it.
        public static void Start(params Assembly[] assemblies)
        {
            if (assemblies.Length == 0)
            {
                Directory.CreateDirectory(Paths.PluginPath);
                assemblies = Directory.GetFiles(Paths.PluginPath, "*.dll").Select(Assembly.LoadFrom).ToArray();
            }
            var plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            foreach (var guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Load(guid, plugins);
        }

        private static void Load(string guid, Dictionary<string, Type> plugins)
        {
            if (PluginInfos.ContainsKey(guid) || !plugins.TryGetValue(guid, out var type))
                return;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                Load(dependency.DependencyGUID, plugins);
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var host = new GameObject(metadata.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            var plugin = (BaseUnityPlugin)host.AddComponent(type);
            PluginInfos[guid] = plugin.Info;
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX's call, which BepInEx ships; Lib.Harmony removes the same patches by its id.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
