// Stand-in for Il2CppInterop's Il2CppObjectBase: the managed wrapper around a native IL2CPP object.
// Here there is no native object; each wrapper gets its own stable made-up Pointer.
namespace Il2CppInterop.Runtime.InteropTypes;

/// <summary>Base of every wrapped IL2CPP object.</summary>
public class Il2CppObjectBase
{
    private static long _lastPointer;

    /// <summary>Gives the object a new pointer of its own.</summary>
    public Il2CppObjectBase() : this(IntPtr.Zero) { }

    /// <summary>Keeps the pointer given, or makes one when it is zero.</summary>
    public Il2CppObjectBase(IntPtr pointer) =>
        Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Increment(ref _lastPointer) * 16);

    /// <summary>The object's pointer, the same for its whole life.</summary>
    public IntPtr Pointer { get; }

    /// <summary>This object as T, or null when it is not one.</summary>
    public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
}
