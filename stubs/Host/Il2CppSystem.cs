// Stand-in for Il2CppSystem (mscorlib as Il2CppInterop wraps it): Object, Type, Func and Nullable.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

/// <summary>Il2CppSystem.Object: base of the game's objects.</summary>
public class Object : Il2CppObjectBase
{
    public Object() { }
    public Object(IntPtr pointer) : base(pointer) { }
}

/// <summary>Il2CppSystem.Type: one instance per .NET type (see Il2CppType.Of).</summary>
public sealed class Type : Object
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Type, Type> All = new();

    private Type(System.Type type) => SystemType = type;

    /// <summary>The .NET type this one names.</summary>
    public System.Type SystemType { get; }

    /// <summary>The one Type for a .NET type.</summary>
    public static Type For(System.Type type) => All.GetOrAdd(type, t => new Type(t));
}

/// <summary>Il2CppSystem.Func: wraps a .NET Func; Target is the closure object behind it.</summary>
public sealed class Func<T, TResult> : Object
{
    private readonly System.Func<T, TResult> _f;

    public Func(System.Func<T, TResult> f) => _f = f;

    /// <summary>The object the delegate was made on, when it is an Il2CppSystem.Object.</summary>
    public Object? Target => _f.Target as Object;

    public TResult Invoke(T arg) => _f(arg);
}

/// <summary>Il2CppSystem.Nullable (a wrapped struct, so a class here): a value that may be unset.</summary>
public sealed class Nullable<T> : Object where T : struct
{
    public Nullable(T value) => Value = value;
    public T Value { get; }
}
