// Stand-in for BepInEx's plug-in base class and its attributes: the plug-in's log and settings come from its BepInPlugin.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Kept as given, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private static readonly List<BaseUnityPlugin> s_created = new List<BaseUnityPlugin>();

        internal BepInPlugin Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(Info.Name);
            // Starts empty, with nothing read from or saved to the .cfg file that BepInEx keeps
            // for each plug-in.
            Config = new ConfigFile();
            s_created.Add(this);
        }

        // The plug-ins that still live, for the stand-ins that act on every plug-in's settings.
        internal static List<BaseUnityPlugin> Live()
        {
            s_created.RemoveAll(p => p == null);
            return new List<BaseUnityPlugin>(s_created);
        }
    }
}
