// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime and the Il2CppSystem types) that
// the game's managed wrappers sit on. A native object is played by a GCHandle to a stand-in object.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The native object: a new object gets a handle to itself; a wrapper shares another's.</summary>
        public IntPtr Pointer { get; }
        public Il2CppObjectBase() => Pointer = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        /// <summary>The native object that this wrapper stands for.</summary>
        protected T Native<T>() where T : class => (T)GCHandle.FromIntPtr(Pointer).Target;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T>(T[] items) where T : struct
    {
        public T[] Items { get; } = items;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Type(System.Type managed) : Object
    {
        public System.Type Managed { get; } = managed;
    }

    public sealed class Nullable<T>(T value) : Object where T : struct
    {
        public bool hasValue = true;
        public T value = value;
    }

    public sealed class Action(System.Action invoke) : Object
    {
        public void Invoke() => invoke();
        public static implicit operator Action(System.Action invoke) => new(invoke);
    }

    public sealed class Action<T>(System.Action<T> invoke) : Object
    {
        public void Invoke(T argument) => invoke(argument);
        public static implicit operator Action<T>(System.Action<T> invoke) => new(invoke);
    }
}
