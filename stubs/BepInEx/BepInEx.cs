// Stand-in for BepInEx: the plug-in base class and attributes, and a chainloader that loads the
// plug-in DLLs of a folder and starts each plug-in class on its own GameObject.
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

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string dependencyGUID)
        {
            DependencyGUID = dependencyGUID;
        }
    }

    public class PluginInfo
    {
        /// <summary>The path of the DLL the plug-in was loaded from.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.loading;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo loading;

        /// <summary>
        /// Loads every plug-in DLL in the folder (an assembly already loaded in the process is used
        /// as it is) and starts each plug-in class, internal ones too.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                string assemblyName = AssemblyName.GetAssemblyName(dll).Name;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                               ?? Assembly.LoadFrom(dll);
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    loading = new PluginInfo { Location = dll };
                    plugins.Add((BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type));
                    loading = null;
                }
            }
            return plugins;
        }
    }
}
