// Stand-in for Il2CppInterop.Runtime and Il2CppSystem (the bridge between the game's IL2CPP code
// and managed mods, which can't be had here). Here every object is already managed, so casts,
// types, delegates, lists and arrays are the plain .NET ones underneath.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size) { _items = new T[size]; }

        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}

namespace Il2CppSystem
{
    public delegate void Action();

    public class Type
    {
        public Type(global::System.Type systemType) { SystemType = systemType; }

        public global::System.Type SystemType { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : global::System.Collections.Generic.List<T> { }
}
