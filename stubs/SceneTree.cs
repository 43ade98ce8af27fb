/*
 * Stand-in for the Godot engine's main loop (GodotSharp's MainLoop, SceneTree, SceneTreeTimer,
 * Window, Engine, Time, GD). The host creates the SceneTree and runs its frames with Frame(delta);
 * the root Window takes the host's input events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly Queue<Action> _deferred = new();

    public SceneTree(Vector2I windowSize)
    {
        Root = new Window { Name = "root", Size = windowSize };
        Root.Enter(this);
        Root.BecomeReady();
        Engine.MainLoop = this;
    }

    internal static SceneTree Current => (SceneTree)Engine.GetMainLoop();

    public Window Root { get; }

    public event Action<Node> NodeAdded;

    internal void RaiseNodeAdded(Node node) => NodeAdded?.Invoke(node);

    internal void Defer(Action call) => _deferred.Enqueue(call);

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>Runs one frame: the clock advances, every node processes, timers count down, then the deferred calls run.</summary>
    public void Frame(double delta)
    {
        Time.Seconds += delta;
        foreach (var node in Root.Subtree().ToList())
            if (node.IsInsideTree()) node._Process(delta);
        foreach (var timer in _timers.ToArray())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.EmitSignal(Timer.SignalName.Timeout);
        }
        while (_deferred.TryDequeue(out var call)) call();
    }
}

public class SceneTreeTimer : GodotObject
{
    public double TimeLeft { get; set; }
}

public class Window : Node
{
    private Vector2I _size;
    private Vector2 _mousePosition;

    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            EmitSignal("size_changed");
        }
    }

    public Vector2 GetMousePosition() => _mousePosition;

    /// <summary>A mouse event moves the mouse first; then every node in the tree gets _Input.</summary>
    public void PushInput(InputEvent @event)
    {
        if (@event is InputEventMouse mouse) _mousePosition = mouse.Position;
        foreach (var node in Subtree().ToList())
            if (node.IsInsideTree()) node._Input(@event);
    }
}

public static class Engine
{
    internal static MainLoop MainLoop;

    public static MainLoop GetMainLoop() => MainLoop;
}

public static class Time
{
    internal static double Seconds;

    public static ulong GetTicksMsec() => (ulong)(Seconds * 1000);
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
}
