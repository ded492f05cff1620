// Stand-in for Il2CppInterop and the Il2CppSystem classes it exposes. In the game every object
// wraps a native IL2CPP object; here there is no native side, so the wrappers are ordinary
// managed objects, casts are ordinary casts, and nothing is ever collected behind our back.
using System.Collections;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase() { }
        /// <summary>
        /// The pointer is dropped, so the object wraps nothing. In Il2CppInterop this constructor
        /// binds the wrapper to the native object at that address.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) { }

        /// <summary>True once the native object is gone; the stand-in has none to lose.</summary>
        public bool WasCollected => false;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => new(GetType());
    }

    public sealed class Type
    {
        private readonly System.Type _type;

        internal Type(System.Type type) => _type = type;

        public string Name => _type.Name;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>, ICopyable
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object ICopyable.CopyWith(Func<object, object> remap)
        {
            var copy = new List<T>();
            foreach (var item in _items) copy.Add((T)remap(item));
            return copy;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, ICopyable
    {
        private protected readonly T[] Items;

        private protected Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object ICopyable.CopyWith(Func<object, object> remap)
        {
            var items = Items.Select(i => (T)remap(i)).ToArray();
            return Activator.CreateInstance(GetType(), new object[] { items });
        }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        /// <summary>
        /// The stub keeps the caller's array itself, so a write through the wrapper or through the
        /// array shows in both. Il2CppInterop allocates a new native array and copies the items
        /// into it.
        /// </summary>
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }

        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new(items);
    }
}
