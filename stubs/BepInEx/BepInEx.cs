// Stand-in for the BepInEx mod loader (not served by any registry here): plug-in attributes, the
// base plug-in class, the Chainloader that loads the plug-in assemblies of a folder in dependency
// order, the config file and the log sources. It also adds the two HarmonyX members that the
// plug-in uses: [HarmonyWrapSafe] only marks a patch, and PatchAll(Type) hands on to Lib.Harmony.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        internal Type Type;
    }

    public static class Paths
    {
        /// <summary>
        /// Rooted at the process's current directory, whereas BepInEx roots it at its own install
        /// folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // With no [BepInPlugin] on the class this throws NullReferenceException; BepInEx
            // checks for the attribute and throws InvalidOperationException instead.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads every plug-in class of the assemblies in a folder, dependencies first; a plug-in
        /// whose hard dependency is missing is skipped. Each is added to the manager object, so its
        /// Awake runs.
        /// </summary>
        public static void LoadPlugins(string folder)
        {
            var found = new Dictionary<string, PluginInfo>();
            // Only the folder's top level is searched; BepInEx also loads plug-ins from its
            // subfolders.
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileLoadException)
                {
                    continue;
                }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    found[metadata.GUID] = new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                        Type = type,
                    };
                }
            }

            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loading = new HashSet<string>();
            void Load(PluginInfo info)
            {
                string guid = info.Metadata.GUID;
                if (PluginInfos.ContainsKey(guid) || !loading.Add(guid)) return;
                foreach (var dependency in info.Dependencies)
                {
                    if (found.TryGetValue(dependency.DependencyGUID, out var other)) Load(other);
                    else if (!PluginInfos.ContainsKey(dependency.DependencyGUID) && (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        Console.WriteLine($"[Error:BepInEx] Could not load [{info.Metadata.Name}] because it has missing dependencies: {dependency.DependencyGUID}");
                        return;
                    }
                }
                Console.WriteLine($"[Info:BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                PluginInfos[guid] = info;
                ManagerObject.AddComponent(info.Type);
            }
            foreach (var info in found.Values.ToArray()) Load(info);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console with no level filter; BepInEx hands each message to
            // its registered log listeners.
            if (!Logger.Sources.Contains(this)) return;
            string line = $"[{level}:{SourceName}] {data}";
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's marker for a patch whose exceptions are caught; Lib.Harmony has no such
    /// attribute, so here it only marks the patch.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute { }

    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's PatchAll(Type): patches the one class, through Lib.Harmony.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
