// Stand-in for BepInEx 6 for IL2CPP (the loader): plug-in attributes, BasePlugin, Paths and the
// IL2CPP chainloader's table of loaded plug-ins.
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    /// <summary>Names a plug-in: its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>A plug-in another one needs.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string VersionRange) { }
    }

    /// <summary>Where BepInEx keeps its files; the host sets the root.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>A loaded plug-in.</summary>
    public sealed class PluginInfo;
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>Base of an IL2CPP plug-in: its Log, its Config, and components added to the frame loop.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = Metadata(GetType());
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Creates the component and hands it to the frame loop.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase => (T)(object)UnityEngine.FrameLoop.Add(typeof(T));

        internal static BepInPlugin Metadata(Type type) =>
            (BepInPlugin?)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{type} has no BepInPlugin attribute");
    }

    /// <summary>The chainloader: its table of loaded plug-ins by GUID.</summary>
    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Host: creates the plug-in, lists it under its GUID, then calls its Load.</summary>
        public T Load<T>() where T : BasePlugin, new()
        {
            var plugin = new T();
            Plugins[BasePlugin.Metadata(typeof(T)).GUID] = new PluginInfo();
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Makes log sources.</summary>
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    /// <summary>A named log source writing to the console.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
