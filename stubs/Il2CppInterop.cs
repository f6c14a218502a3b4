// Stand-in for Il2CppInterop, the bridge between managed plugins and the game's IL2CPP runtime.
// Off IL2CPP there is nothing to bridge: types need no registering, delegates are re-bound as
// managed delegates and an Il2CppStructArray wraps a plain array.
using System;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>The same target and method, as a delegate of type T.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { } // no IL2CPP runtime to register with
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] items;
        public Il2CppStructArray(long size) => items = new T[size];
        /// <summary>The wrapped array itself, so writes through it fill this one.</summary>
        public static implicit operator T[](Il2CppStructArray<T> array) => array?.items;
    }
}
