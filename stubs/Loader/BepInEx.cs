// Stand-in for the BepInEx plug-in loader: the plug-in attributes, the base class with its log,
// and the Chainloader, which adds the plug-ins made for the game's process to one manager object
// (their Awake runs) and can destroy them again (their OnDestroy runs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine("[Info : " + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error : " + SourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The process the stand-in game runs as.</summary>
        public const string GameProcess = "valheim.exe";

        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Starts every plug-in in the assemblies that is made for the game's process.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract
                    && type.GetCustomAttribute<BepInPlugin>() != null
                    && type.GetCustomAttributes<BepInProcess>().Any(p => string.Equals(p.ProcessName, GameProcess, StringComparison.OrdinalIgnoreCase)))
                {
                    Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                }
            }
        }

        /// <summary>Destroys every loaded plug-in.</summary>
        public static void Unload()
        {
            foreach (BaseUnityPlugin plugin in Plugins) UnityEngine.Object.Destroy(plugin);
            Plugins.Clear();
        }
    }
}
