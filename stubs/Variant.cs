/*
 * Stand-in for the Godot engine's value types (GodotSharp's Variant, Callable, StringName,
 * NodePath, Vector2, Vector2I, Rect2), input events and script attributes, in plain C#.
 */
using System;

namespace Godot;

public readonly struct Variant
{
    private readonly object _value;

    internal Variant(object value) => _value = value;

    public static implicit operator Variant(string value) => new(value);
    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(GodotObject value) => new(value);

    public string AsString() => _value?.ToString() ?? "";
    public bool AsBool() => Convert.ToBoolean(_value);
    public float AsSingle() => Convert.ToSingle(_value);
    public int AsInt32() => Convert.ToInt32(_value);

    internal object To(Type type) => _value == null || type.IsInstanceOfType(_value) ? _value : Convert.ChangeType(_value, type);
}

public readonly struct Callable
{
    private readonly Action<Variant[]> _call;

    private Callable(Action<Variant[]> call) => _call = call;

    public static Callable From(Action action) => new(_ => action());
    public static Callable From<T>(Action<T> action) => new(args => action((T)args[0].To(typeof(T))));

    public void Call(params Variant[] args) => _call(args);
    public void CallDeferred(params Variant[] args)
    {
        var call = _call;
        SceneTree.Current.Defer(() => call(args));
    }
}

/// <summary>
/// Neither this nor NodePath defines Equals or ==, so two instances with the same text are unequal,
/// unlike GodotSharp, where they compare by content; the stubs compare through ToString.
/// </summary>
public sealed class StringName(string name)
{
    public static implicit operator StringName(string name) => new(name);
    public override string ToString() => name;
}

public sealed class NodePath(string path)
{
    public static implicit operator NodePath(string path) => new(path);
    public bool IsEmpty => string.IsNullOrEmpty(path);
    public override string ToString() => path;
}

public record struct Vector2(float X, float Y)
{
    public static readonly Vector2 Zero = new(0, 0);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);

    public float LengthSquared() => X * X + Y * Y;
    public float Length() => MathF.Sqrt(LengthSquared());
    public Vector2 Normalized() => Length() == 0 ? this : this / Length();
    public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
}

public record struct Vector2I(int X, int Y);

public record struct Rect2(Vector2 Position, Vector2 Size)
{
    /// <summary>Top and left edges are inside, bottom and right edges outside.</summary>
    public bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
}

public enum MouseButton { Left = 1 }

public class InputEvent { }

public class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse { }

public enum PropertyHint { None, NodePathValidTypes }

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Class)]
public class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { }
}
