// Stand-in for BepInEx.Core and BepInEx.Unity.IL2CPP (not the real assemblies): the BepInPlugin
// attribute, Paths and the IL2CPP BasePlugin.
// HOST-FACING: set BepInEx.Paths.ConfigPath before constructing the plug-in; the BasePlugin
// constructor opens "<ConfigPath>/<GUID>.cfg" (GUID from [BepInPlugin]) as Config and makes a
// ManualLogSource named after the plug-in as Log. BasePlugin.ManagerObject is the shared,
// scene-surviving GameObject that AddComponent puts components on.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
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

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject _manager;

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;

        public static GameObject ManagerObject
        {
            get
            {
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                    _manager.hideFlags |= HideFlags.HideAndDontSave;
                }
                return _manager;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>()) ClassInjector.RegisterTypeInIl2Cpp<T>();
            return ManagerObject.AddComponent<T>();
        }
    }
}
