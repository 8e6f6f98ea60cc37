// Stand-in for the UnityEngine core: objects with Unity's null test, a game-object hierarchy with
// components, cloning, messages (Awake-free OnEnable/OnDisable/Start/Update/OnDestroy), coroutines,
// time and logging. Engine.Step runs one frame; there is no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> live = new();
        internal bool destroyed;
        private string objectName = "";
        public Object() => live.Add(this);
        public Object(IntPtr pointer) : this() { }
        public virtual string name { get => objectName; set => objectName = value; }
        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => a is null || b is null ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destruction happens at once in this stub, with OnDisable and OnDestroy sent during the
        /// call; Unity delays the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component c && c.gameObject)
            {
                c.gameObject.components.Remove(c);
                if (c is Behaviour b && b.wasActive) Messages.Send(b, "OnDisable");
                Messages.Send(c, "OnDestroy");
                c.destroyed = true;
            }
            else target.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component c ? c.gameObject : original as GameObject;
            // Only game objects and components can be cloned here; Unity's Instantiate also copies
            // other objects such as materials.
            if (source == null) throw new ArgumentException("Only game objects and components can be cloned.");
            var map = new Dictionary<Object, Object>();
            var clone = source.CloneTree(map);
            foreach (var copy in map.Values.OfType<Component>()) Remap(copy, map);
            clone.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        private static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            for (var type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(copy) is Object value && map.TryGetValue(value, out var replaced)) field.SetValue(copy, replaced);
        }

        public static T FindObjectOfType<T>() where T : Object =>
            live.OfType<T>().FirstOrDefault(o => o && (o is not Component c || c.gameObject.activeInHierarchy));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Il2CppSystem.Type[] types)
        {
            this.name = name;
            bool rect = types.Any(t => t.Managed == typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t.Managed))) AddComponent(type.Managed);
        }
        private GameObject(bool _) { }
        public int layer { get; set; }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; Messages.Refresh(this); }

        private void Attach(Component c) { c.owner = this; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// No Awake message is sent here; Unity calls Awake on a new behaviour before OnEnable.
        /// </summary>
        public Component AddComponent(System.Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes);
            var c = (Component)(ctor != null ? ctor.Invoke(null) : Activator.CreateInstance(type, IntPtr.Zero));
            Attach(c);
            Messages.Refresh(this);
            return c;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentsInChildren<T>(includeInactive);

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(false) { name = name, layer = layer, active = active };
            map[this] = copy;
            foreach (var c in components)
            {
                var cc = (Component)c.Copy();
                live.Add(cc);
                if (cc is Behaviour b) b.wasActive = false;
                if (cc is MonoBehaviour m) m.started = false;
                if (cc is Transform t) { t.children = new List<Transform>(); t.parentTransform = null; }
                map[c] = cc;
                copy.Attach(cc);
            }
            foreach (var child in transform.children.ToList())
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            var parent = transform.parent;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var b in components.OfType<Behaviour>().Where(b => b.wasActive).ToList()) { b.wasActive = false; Messages.Send(b, "OnDisable"); }
            foreach (var m in components.OfType<MonoBehaviour>().ToList()) Messages.Send(m, "OnDestroy");
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            if (parent) parent.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set => owner.name = value; }
        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        internal Transform parentTransform;
        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// worldPositionStays is ignored because this stub keeps no positions; Unity uses it to
        /// keep or reset the world transform.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            Messages.Refresh(gameObject);
        }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
                if ((current = current.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return current;
        }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Clamp(index, 0, parentTransform.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
    }

    /// <summary>Keeps anchored position and size; offsets and rect derive from them as in Unity.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var offset = value - offsetMin; sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var offset = value - offsetMax; sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
        }
        public Rect rect
        {
            get
            {
                var size = parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta : sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool wasActive;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get => isEnabled; set { isEnabled = value; if (gameObject) Messages.Refresh(gameObject); } }
        public bool isActiveAndEnabled => isEnabled && gameObject && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine { internal Il2CppSystem.Collections.IEnumerator routine; }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new();
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>Runs the routine up to its first yield now, then one step a frame.</summary>
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            // Each yielded value, WaitForSeconds included, waits exactly one frame here; Unity
            // honours the yield instruction.
            if (routine.MoveNext()) coroutines.Add(c);
            return c;
        }
    }

    /// <summary>Sends Unity's messages to behaviours by name, as the engine does.</summary>
    internal static class Messages
    {
        internal static void Send(Component target, string message)
        {
            for (var type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, System.Type.EmptyTypes);
                if (method != null) { method.Invoke(target, null); return; }
            }
        }
        internal static void Refresh(GameObject root)
        {
            if (root == null || root.destroyed) return;
            foreach (var b in root.GetComponentsInChildren<Behaviour>(true))
            {
                bool now = b.isActiveAndEnabled;
                if (now == b.wasActive) continue;
                b.wasActive = now;
                if (b is MonoBehaviour) Send(b, now ? "OnEnable" : "OnDisable");
            }
        }
    }

    /// <summary>The stand-in's game loop: one call is one frame.</summary>
    public static class Engine
    {
        public static void Step(float seconds = 1f / 60f)
        {
            Object.live.RemoveAll(o => o.destroyed);
            Time.frameCount++;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            var behaviours = Object.live.OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToList();
            foreach (var m in behaviours.Where(m => !m.started)) { m.started = true; Messages.Send(m, "Start"); }
            foreach (var m in behaviours.Where(m => m.isActiveAndEnabled)) Messages.Send(m, "Update");
            foreach (var m in Object.live.OfType<MonoBehaviour>().Where(m => m.coroutines.Count > 0).ToList())
                foreach (var c in m.coroutines.ToList())
                    if (!m || !c.routine.MoveNext()) m.coroutines.Remove(c);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; } = 1;
        /// <summary>
        /// Both clocks start at a fixed 10 seconds and advance only by the amount passed to
        /// Engine.Step; in Unity, realtimeSinceStartup follows the real clock.
        /// </summary>
        public static float unscaledTime { get; internal set; } = 10f;
        public static float realtimeSinceStartup { get; internal set; } = 10f;
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        /// <summary>
        /// For a negative t the C# remainder stays negative, so the result can fall outside 0 to
        /// length; Unity wraps t with Repeat first.
        /// </summary>
        public static float PingPong(float t, float length) { t %= length * 2; return length - Math.Abs(t - length); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Handlers always receive an empty stack trace here, where Unity supplies one.
        /// </summary>
        internal static void Log(object message, LogType type) { Console.WriteLine($"[{type}] {message}"); logMessageReceived?.Invoke(message?.ToString(), "", type); }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogWarning(object message) => Application.Log(message, LogType.Warning);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => o).ToArray();
    }

    public class Material : Object { }
    public class Texture2D : Object { }
    public enum SpritePackingRotation { None, Any }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
        public SpritePackingRotation packingRotation { get; set; }
        public float pixelsPerUnit { get; set; } = 100;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Pivot, extrude and meshType are ignored in this stub; a Unity sprite keeps its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new() { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int zero => new(0, 0);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new(0, 0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The plug-in imports this namespace; nothing in it is called.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The plug-in imports this namespace; nothing in it is called.</summary>
    public class EventSystem { }
}
