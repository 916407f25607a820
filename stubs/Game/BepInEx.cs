// Stand-in for the BepInEx loader's plug-in API (its IL2CPP build): the plug-in attribute, the base
// class and the log, which writes to the console.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) => m_source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{m_source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public abstract void Load();

        // The loader keeps a plug-in's components on an object of its own that outlives scene loads.
        public T AddComponent<T>() where T : Component
        {
            var holder = new GameObject(GetType().Name);
            Object.DontDestroyOnLoad(holder);
            return holder.AddComponent<T>();
        }
    }
}
