// Stand-in for Il2CppInterop.Runtime: Il2CppType, DelegateSupport, Il2CppStructArray, and the IL2CPP
// look-ups, which answer "none" (IntPtr.Zero) since there is no IL2CPP runtime here.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>The Il2CppSystem.Type of a wrapped type.</summary>
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.For(typeof(T));
    }

    /// <summary>Turns a .NET delegate into the wrapped delegate type (made from it by its constructor).</summary>
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase =>
            (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), @delegate)!;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array of structs: a .NET array here.</summary>
    public class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size) => _items = new T[size];

        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>IL2CPP's native look-ups; with no IL2CPP runtime here, every one answers "none".</summary>
    public static class IL2CPP
    {
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName) => IntPtr.Zero;
        public static uint il2cpp_field_get_offset(IntPtr field) => 0;
        public static int il2cpp_array_element_size(IntPtr arrayClass) => 0;
        public static IntPtr il2cpp_class_get_element_class(IntPtr klass) => IntPtr.Zero;
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => IntPtr.Zero;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The native class of a wrapped type; none here.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => IntPtr.Zero;
    }
}
