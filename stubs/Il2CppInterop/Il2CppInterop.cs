// Stand-in for Il2CppInterop (the bridge between managed plugins and an IL2CPP game): only the members that src/
// calls. Nothing here talks to a native runtime; objects and arrays are plain managed ones.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every object of the game's runtime; the pointer stands for the native object.</summary>
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) { _items = items; }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Managed types made known to the game's runtime; only these can be added as components.</summary>
        public static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
