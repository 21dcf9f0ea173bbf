// Stand-in for BepInEx (the IL2CPP plugin loader): the attributes, paths, log source and plugin
// base that AddEvents uses, and the loader's one call that loads a plugin from a game folder.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = string.Empty;
        public static string PluginPath { get; internal set; } = string.Empty;
    }

    public sealed class PluginInfo
    {
        public object Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogMessage(object data) => Write("Message", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx's ManualLogSource raises a log event
        /// that its registered listeners write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }

        public abstract void Load();
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>The loader's work: sets the paths for the game folder, then creates and loads each plugin of the assembly.</summary>
        public void LoadPlugins(string gameFolder, Assembly assembly)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            // Plugins load in type order, BepInDependency is not checked, and an exception from
            // Load propagates; BepInEx's chainloader orders plugins by dependency, skips one
            // missing a hard dependency and logs a failed load.
            foreach (var type in assembly.GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BasePlugin).IsAssignableFrom(type))
                {
                    continue;
                }

                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Log = new ManualLogSource(metadata.Name);
                Plugins[metadata.GUID] = new PluginInfo { Instance = plugin };
                plugin.Load();
            }
        }
    }
}
