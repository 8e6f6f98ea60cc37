// Stand-in for Il2CppInterop and the Il2CppSystem types the plug-in calls: managed objects with a
// unique Pointer, boxed value types copied on array access, and delegates converted directly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long next = 0x10000;
        /// <summary>
        /// Pointer is only a rising counter value that keeps objects apart, not the address of any
        /// native object.
        /// </summary>
        public IntPtr Pointer { get; private set; } = NewPointer();
        private static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref next, 16);
        public Il2CppObjectBase() { }
        /// <summary>
        /// The pointer argument is ignored here, and the object still gets a fresh counter value of
        /// its own, while Il2CppInterop wraps the native object at the given pointer.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) { }
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => (T)(object)this;
        /// <summary>A field-by-field copy that is a new native object.</summary>
        protected internal Il2CppObjectBase Copy()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = NewPointer();
            return copy;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>An array whose boxed value-type elements are copied in and out, like a native struct array.</summary>
    public class Il2CppReferenceArray<T> : Il2CppObjectBase, IEnumerable<T> where T : class
    {
        private readonly T[] items;
        public Il2CppReferenceArray(long size) => items = new T[size];
        public Il2CppReferenceArray(T[] source) => items = source.Select(Value).ToArray();
        private static T Value(T item) => item is Il2CppSystem.ValueType boxed ? (T)(object)boxed.Copy() : item;
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int index] { get => Value(items[index]); set => items[index] = Value(value); }
        public IEnumerator<T> GetEnumerator() => items.Select(Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// Wraps the managed System.Type, where Il2CppInterop looks up the IL2CPP class that T
        /// stands for.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>
        /// Binds a delegate of type T to the same target and method with Delegate.CreateDelegate,
        /// so the signatures must match. Il2CppInterop instead builds a native IL2CPP delegate that
        /// calls the managed one.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate source) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), source.Target, source.Method);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
    /// <summary>Base of boxed value types; arrays hand out copies of them.</summary>
    public class ValueType : Object { }
    public sealed class Type : Object
    {
        public Type(System.Type type) => Managed = type;
        public System.Type Managed { get; }
    }
    public delegate void Action<T>(T obj);
    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);
    public class Tuple<T1, T2> : Object
    {
        public Tuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
    }
}

namespace Il2CppSystem.Collections
{
    public interface IEnumerator
    {
        bool MoveNext();
        object Current { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class IEnumerable<T> : Object, System.Collections.Generic.IEnumerable<T>
    {
        protected readonly System.Collections.Generic.List<T> items = new();
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class List<T> : IEnumerable<T>
    {
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
    }
}
