// Stand-in for Il2CppInterop and the Il2CppSystem types that the IL2CPP game hands the plug-in.
// Here every object is a plain managed one and stands for its own native object.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long m_lastPointer;

        public Il2CppObjectBase() => Renew();

        // Wraps the native object at the pointer; a zero pointer stands for a new object.
        public Il2CppObjectBase(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) Renew();
            else Pointer = pointer;
        }

        public IntPtr Pointer { get; private set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        internal void Renew() => Pointer = new IntPtr(Interlocked.Increment(ref m_lastPointer));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : List<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(IEnumerable<T> items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed classes need no native twin here, so there is nothing to register.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        internal readonly System.Type m_type;

        internal Type(System.Type type) => m_type = type;
    }

    // A nullable value as IL2CPP passes one; the plug-in only ever passes the empty one.
    public struct Nullable<T> where T : struct { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
