// Stand-in for BepInEx: the plugin base class with its logger, the plugin attributes and the loader's plugin table.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; } public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion); }
    }
    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } public BaseUnityPlugin Instance { get; internal set; } }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BepInEx.Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new BepInEx.Logging.ManualLogSource(meta?.Name ?? GetType().Name);
        }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Lines go straight to World.Report, which prints them; BepInEx instead hands them to its
        /// registered log listeners, such as the console and the log file.
        /// </summary>
        void Log(string level, object data) => World.Report($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); }
}
