// Stand-in for the plug-in loader (BepInEx), which isn't served: the attributes and base class that the
// plug-in uses, and the loading itself (PluginLoader), as the game does it when it starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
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
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        // The path of the plug-in's DLL.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set before Awake runs, from the DLL the loader was given.
        public PluginInfo Info { get; } = PluginLoader.loading;
    }

    public static class PluginLoader
    {
        internal static PluginInfo loading;

        // Loads the DLL at this path (a copy of a DLL already loaded resolves to the loaded one) and adds each
        // BaseUnityPlugin marked BepInPlugin to a GameObject of its own, so its Awake runs. Location is the path given.
        public static List<BaseUnityPlugin> Load(string dllPath)
        {
            dllPath = Path.GetFullPath(dllPath);
            string fullName = AssemblyName.GetAssemblyName(dllPath).FullName;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == fullName) ?? Assembly.LoadFrom(dllPath);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin)) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                loading = new PluginInfo { Location = dllPath };
                plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    // The loader's settings file; the plug-in only names the namespace.
    public class ConfigFile { }
}
