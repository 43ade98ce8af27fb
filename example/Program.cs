/*
 * Does the game's part, on the stand-ins of stubs/: creates the scene tree, loads the mod as the
 * game does at start-up, builds the mod's scene and feeds it commands from standard input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Godot;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Nodes.Events;

public static class Game
{
    /// <summary>
    /// One frame lasts a sixtieth of a second; Wait turns seconds into a count of these, and each
    /// Frame advances the stub clock by one.
    /// </summary>
    public const double FrameSeconds = 1 / 60.0;

    /// <summary>Creates the tree, calls each [ModInitializer] method of the mod, then runs a frame.</summary>
    public static SceneTree Start()
    {
        // The root window matches the scene's 1920 by 1080 base size, so only a resize command
        // makes the two differ.
        var tree = new SceneTree(new Vector2I(1920, 1080));
        // Every type of the mod assembly is checked; for each one carrying the attribute, the
        // static method it names is looked up, public or not, and invoked with no arguments.
        foreach (var type in Assembly.Load("AncientWaifus").GetTypes())
            if (type.GetCustomAttribute<ModInitializerAttribute>() is { } initializer)
                type.GetMethod(initializer.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // The tree is built first because its constructor makes it the main loop; this frame then
        // runs whatever the initializers queued with CallDeferred, before any scene exists.
        tree.Frame(FrameSeconds);
        return tree;
    }

    public static TezcataraBg BuildScene()
    {
        // The scene is as large as the window, so its children's positions are in window pixels.
        var scene = new TezcataraBg { Name = "TezcataraBg", Size = new(1920, 1080) };
        // Animation values are durations in seconds, which the animation state copies into each
        // queued entry (a name not listed gets 0); bone values are local x and y, turned into
        // world positions only when a frame runs the sprite's _Process.
        scene.AddChild(new SpineSprite
        {
            Name = "SpineSprite",
            Position = new(960, 540),
            Animations =
            {
                ["animation"] = 2f, ["Intro"] = 1.5f, ["Idle"] = 2f, ["Dummy"] = 0f, ["Poke"] = 0.5f, ["Head"] = 0.8f, ["Look"] = 1f,
                ["Hand_Start"] = 0.4f, ["Hand_Loop"] = 1f, ["Hand_End"] = 0.6f, ["Wave"] = 1.2f, ["Spin"] = 1f,
            },
            Bones = { ["head"] = new(0, -300), ["eyes"] = new(0, -320), ["hand"] = new(-250, 100) },
        });
        // The full-screen box has the lowest priority, so any other box covering the same point is
        // chosen over it.
        var screen = Box("Touch_Box_Screen", 0, 0, 1920, 1080, ("ClickAnim", "Poke"), ("IsOneShot", true), ("Priority", -1));
        // The stub Control only stores these anchors; nothing recomputes the box from them.
        screen.AnchorRight = screen.AnchorBottom = 1;
        scene.AddChild(screen);
        // Head and eyes overlap: a press at (960, 240) lies in both, and the tests expect the eyes
        // box, of priority 2, to win.
        scene.AddChild(Box("Touch_Box_Head", 860, 140, 200, 200, ("ClickAnim", "Head"), ("IsOneShot", true), ("TargetBone", "head"), ("Priority", 1)));
        scene.AddChild(Box("Touch_Box_Eyes", 900, 200, 120, 80, ("ClickAnim", "Look"), ("IsSingleAnim", true), ("IsAbsoluteDrag", true),
            ("TargetBone", "eyes"), ("MaxDragRadius", 20f), ("Priority", 2)));
        scene.AddChild(Box("Touch_Box_Hand", 560, 500, 240, 240, ("ClickAnim", "Hand"), ("TargetBone", "hand"), ("MaxDragRadius", 100f), ("DragSpeed", 0.5f)));
        // TargetSpineSprite is a path relative to the interactor, so ".." climbs to the scene and
        // then finds its sibling sprite by name.
        scene.AddChild(new SpineClickInteractor
        {
            Name = "ClickInteractor", Position = new(1600, 800), Size = new(300, 250), TargetSpineSprite = "../SpineSprite",
            Mode = SpineClickInteractor.InteractionMode.ClickOnce, ClickAnimationName = "Wave", IdleAnimationName = "Idle",
        });
        scene.AddChild(new SpineClickInteractor
        {
            Name = "HoldInteractor", Position = new(20, 800), Size = new(300, 250), TargetSpineSprite = "../SpineSprite",
            Mode = SpineClickInteractor.InteractionMode.HoldToLoop, ClickAnimationName = "Spin", IdleAnimationName = "Idle",
        });
        return scene;
    }

    private static Control Box(string name, float x, float y, float width, float height, params (string Name, Variant Value)[] meta)
    {
        var box = new Control { Name = name, Position = new(x, y), Size = new(width, height) };
        // Each name and value pair becomes a meta entry on the box; a key given twice keeps the
        // later value, since SetMeta overwrites.
        foreach (var (key, value) in meta) box.SetMeta(key, value);
        return box;
    }

    /// <summary>
    /// PushInput sets the window's mouse position from the event before any node's _Input runs, so
    /// handlers reading the mouse see this point.
    /// </summary>
    public static void Button(SceneTree tree, bool pressed, float x, float y) =>
        tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = new(x, y) });

    public static void Move(SceneTree tree, float x, float y) => tree.Root.PushInput(new InputEventMouseMotion { Position = new(x, y) });

    public static void Wait(SceneTree tree, double seconds)
    {
        // The frame count is the rounded quotient, evaluated on each pass: 2.6 seconds gives 156
        // frames, while half a frame or less gives none.
        for (int frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++) tree.Frame(FrameSeconds);
    }

    /// <summary>A track's entries in order: name (or "empty"), "loop", and the mix where set.</summary>
    public static string Track(SpineSprite sprite, int track) =>
        !sprite.Tracks.TryGetValue(track, out var entries) ? "" : string.Join(", ", entries.Select(entry =>
            (entry.Animation ?? "empty") + (entry.Loop ? " loop" : "") + (entry.MixDuration is float mix ? $" mix {mix}" : "")));

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: -320.7107 prints as -320.711 and 1 as 1.
    /// </summary>
    private static string Point(Vector2 v) => $"({v.X:0.###}, {v.Y:0.###})";

    private static void PrintState(TezcataraBg scene)
    {
        var sprite = scene.GetNodeOrNull<SpineSprite>("SpineSprite");
        // The root's children include any node the mod put there at start-up as well as this
        // scene.
        Console.WriteLine("root: " + string.Join(", ", scene.GetParentOrNull<Node>().GetChildren().Select(child => child.Name)));
        Console.WriteLine($"sprite position {Point(sprite.Position)} scale {Point(sprite.Scale)}");
        foreach (int track in sprite.Tracks.Keys.Order()) Console.WriteLine($"track {track}: {Track(sprite, track)}");
        foreach (var (name, bone) in sprite.Bones) Console.WriteLine($"bone {name} {Point(bone.WorldPosition)}");
        // Only Control children whose name starts with Touch_Box_ are listed, so the two
        // interactors are left out.
        foreach (var box in scene.GetChildren().OfType<Control>().Where(child => child.Name.ToString().StartsWith("Touch_Box_")))
            Console.WriteLine($"{box.Name} {Point(box.Position)} size {Point(box.Size)}");
    }

    public static void Main()
    {
        // Invariant culture makes float.TryParse accept "0.5" and mix durations print with a dot,
        // whatever the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var tree = Start();
        var scene = BuildScene();
        tree.Root.AddChild(scene);
        // Adding to the root already ran _Ready, since the root is in the tree; this frame then
        // runs the scene's first _Process, sets the bones' world positions and runs deferred
        // calls.
        tree.Frame(FrameSeconds);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // Runs of spaces give no empty words, so a blank line yields an empty array.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A word that is not a finite number leaves the switch a count of -1: "wait x" is then
            // not understood, as is "press 10 20 30" with its count of 3.
            float[] n = words.Skip(1).Select(word => float.TryParse(word, out float number) ? number : float.NaN).ToArray();
            switch ((words.FirstOrDefault(), n.All(float.IsFinite) ? n.Length : -1))
            {
                case ("quit", 0): return;
                case ("press" or "release", 2): Button(tree, words[0] == "press", n[0], n[1]); break;
                case ("move", 2): Move(tree, n[0], n[1]); break;
                // Sizes are truncated to integers; the window raises size_changed only when the
                // size actually differs.
                case ("resize", 2): tree.Root.Size = new((int)n[0], (int)n[1]); break;
                // Setting Visible to its current value raises no visibility_changed, so a second
                // hide does nothing.
                case ("hide", 0): scene.Visible = false; break;
                case ("show", 0): scene.Visible = true; break;
                case ("wait", 1): Wait(tree, n[0]); break;
                case ("state", 0): PrintState(scene); break;
                // A blank line is skipped without a message.
                case (null, _): break;
                default: Console.WriteLine($"not understood: '{line}' (press|move|release X Y, resize W H, hide, show, wait S, state, quit)"); break;
            }
        }
    }
}
