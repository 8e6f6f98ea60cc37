// Stand-in for BepInEx: the plug-in base class, its attributes, paths and log source, and the
// coroutine wrapper. A host sets the paths before it loads the plug-in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid) => DependencyGUID = guid;
        public string DependencyGUID { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in imports this namespace; nothing in it is called.</summary>
    public class ConfigFile { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string source) => SourceName = source;
        public string SourceName { get; }
        /// <summary>Every message in order, as "Level: text".</summary>
        public List<string> Messages { get; } = new();
        private void Log(string level, object data) { Messages.Add(level + ": " + data); Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            foreach (BepInPlugin info in GetType().GetCustomAttributes(typeof(BepInPlugin), false)) Log = new ManualLogSource(info.Name);
            Log ??= new ManualLogSource(GetType().Name);
        }
        public ManualLogSource Log { get; }
        public abstract void Load();
        /// <summary>Adds the component to a new hidden object that survives scene loads.</summary>
        public T AddComponent<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator source) => new Wrapped(source);
        private sealed class Wrapped : Il2CppSystem.Collections.IEnumerator
        {
            private readonly System.Collections.IEnumerator inner;
            public Wrapped(System.Collections.IEnumerator inner) => this.inner = inner;
            public bool MoveNext() => inner.MoveNext();
            public object Current => inner.Current;
        }
    }
}
