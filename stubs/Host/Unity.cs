// Stand-in for UnityEngine: MonoBehaviour, a frame loop the host steps (calling each component's
// Update), Time that advances with it, Input that answers the keys and mouse buttons the host sets,
// Vector2Int and KeyCode.
using System.Reflection;

namespace UnityEngine;

/// <summary>A component; the frame loop calls its (private) Update once a frame.</summary>
public class MonoBehaviour : Il2CppSystem.Object
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

/// <summary>The frame loop: components added, stepped by the host.</summary>
public static class FrameLoop
{
    private static readonly List<(MonoBehaviour Component, MethodInfo? Update)> _components = new();

    /// <summary>The components the loop updates, in the order they were added.</summary>
    public static IReadOnlyList<MonoBehaviour> Components => _components.ConvertAll(c => c.Component);

    /// <summary>Creates a component of the type through its pointer constructor and adds it to the loop.</summary>
    public static MonoBehaviour Add(Type type)
    {
        var component = (MonoBehaviour)Activator.CreateInstance(type, IntPtr.Zero)!;
        _components.Add((component, type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)));
        return component;
    }

    /// <summary>Runs one frame: advances Time, calls every Update, then clears this frame's key presses.</summary>
    public static void Step(float seconds = 1f / 60f)
    {
        Time.frameCount++;
        Time.unscaledTime += seconds;
        foreach (var (component, update) in _components.ToArray())
        {
            update?.Invoke(component, null);
        }
        Input.EndFrame();
    }
}

/// <summary>Frame count and unscaled time, advanced by FrameLoop.Step.</summary>
public static class Time
{
    public static int frameCount { get; internal set; }
    public static float unscaledTime { get; internal set; }
}

/// <summary>Keys and mouse buttons as the host sets them; a press counts as "down" until the next frame ends.</summary>
public static class Input
{
    private static readonly HashSet<KeyCode> Held = new(), Pressed = new();
    private static readonly HashSet<int> HeldButtons = new(), PressedButtons = new();

    /// <summary>Host: holds or releases a key.</summary>
    public static void SetKey(KeyCode key, bool down)
    {
        if (down && Held.Add(key)) Pressed.Add(key);
        if (!down) Held.Remove(key);
    }

    /// <summary>Host: holds or releases a mouse button (0 left, 1 right).</summary>
    public static void SetMouseButton(int button, bool down)
    {
        if (down && HeldButtons.Add(button)) PressedButtons.Add(button);
        if (!down) HeldButtons.Remove(button);
    }

    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    public static bool GetMouseButtonDown(int button) => PressedButtons.Contains(button);

    internal static void EndFrame()
    {
        Pressed.Clear();
        PressedButtons.Clear();
    }
}

/// <summary>The keys src and the game read.</summary>
public enum KeyCode
{
    Escape = 27,
    Alpha1 = 49,
    RightShift = 303,
    LeftShift = 304,
    RightControl = 305,
    LeftControl = 306,
}

/// <summary>An integer 2D point, compared by value.</summary>
public struct Vector2Int : IEquatable<Vector2Int>
{
    public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    public int x;
    public int y;
    public bool Equals(Vector2Int other) => x == other.x && y == other.y;
    public override bool Equals(object? obj) => obj is Vector2Int other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2Int a, Vector2Int b) => a.Equals(b);
    public static bool operator !=(Vector2Int a, Vector2Int b) => !a.Equals(b);
}
