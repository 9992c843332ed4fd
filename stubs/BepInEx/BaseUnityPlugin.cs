// Stand-in for the loader (BepInEx): the plug-in base class, its attributes, its log and its folders.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile config;
        ManualLogSource logger;

        public BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        /// <summary>
        /// Without a BepInPlugin attribute, this stub falls back to the type name for the log and
        /// the config file, unlike BepInEx, which refuses to create such a plug-in.
        /// </summary>
        public ManualLogSource Logger => logger ??= new ManualLogSource(Info?.Name ?? GetType().Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().Name) + ".cfg"), true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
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

    /// <summary>The loader's folders, all under one root that the host sets.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.Combine(root, "BepInEx");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes straight to the console, unlike BepInEx, which passes each message to
        /// its registered log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + " : " + SourceName + "] " + data);
    }
}
