/*
 * Tests the mod's touch boxes, click interactors and window scaling end to end through the
 * example's Game helpers, which push mouse events to the root window and advance frames of a
 * sixtieth of a second. The constructor runs a frame after adding the scene, so _Ready has run and
 * the bones have world positions before a test starts. Assertions read track 0 (intro and
 * interactors) and track 1 (boxes) as Game.Track strings, and bone world positions, which change
 * only on frames. Presses on boxes are ignored during the intro, so most tests first wait 2.6
 * seconds.
 */
using System;
using System.Linq;
using AncientWaifus.Core;
using Godot;
using MegaCrit.Sts2.Core.Nodes.Events;
using Xunit;

/// <summary>
/// Each test starts the mod on a new tree as the game does, adds the example's scene and drives it
/// through the root window's input, its size, the scene's visibility and frames. GlobalTouchHook
/// keeps its state in statics, so the tests run one at a time and take their scene out at the end.
/// </summary>
public class JobTests : IDisposable
{
    private readonly SceneTree _tree = Game.Start();
    private readonly TezcataraBg _scene = Game.BuildScene();
    private readonly SpineSprite _sprite;

    public JobTests()
    {
        _tree.Root.AddChild(_scene);
        _tree.Frame(Game.FrameSeconds);
        _sprite = _scene.GetNodeOrNull<SpineSprite>("SpineSprite");
    }

    public void Dispose() => _tree.Root.RemoveChild(_scene);

    private Control Box(string name) => _scene.GetNodeOrNull<Control>(name);
    private void Press(float x, float y) => Game.Button(_tree, true, x, y);
    private void Release(float x, float y) => Game.Button(_tree, false, x, y);
    private void Move(float x, float y) => Game.Move(_tree, x, y);
    private void Wait(double seconds) => Game.Wait(_tree, seconds);
    private string Track(int track) => Game.Track(_sprite, track);

    private void AssertBoneAt(string bone, float x, float y)
    {
        Vector2 world = _sprite.Bones[bone].WorldPosition;
        Assert.Equal(x, world.X, 0.05f);
        Assert.Equal(y, world.Y, 0.05f);
    }

    [Fact]
    public void ModLoadPutsTheCatcherUnderTheRootAndRegistersLaterBoxes()
    {
        Assert.IsType<GlobalInputCatcher>(_tree.Root.GetNodeOrNull("AncientWaifus_InputCatcher"));

        // This box joins after the scene is in the tree; its unset metas show the defaults: no
        // bone, no one-shot or absolute drag, radius 200, speed 0.2.
        var box = new Control { Name = "Touch_Box_Late" };
        box.SetMeta("ClickAnim", "Wave");
        box.SetMeta("IsSingleAnim", true);
        _scene.AddChild(box);

        var touch = GlobalTouchHook.ActiveTouches.Single(t => t.Box == box);
        Assert.Equal(("Wave", "", true, false, false, 200f, 0.2f),
            (touch.ClickAnim, touch.TargetBoneName, touch.IsSingleAnim, touch.IsOneShot, touch.IsAbsoluteDrag, touch.MaxDragRadius, touch.DragSpeed));
    }

    [Fact]
    public void IntroPlaysOnReadyAndOnShowAndBlocksPressesFor2Point5Seconds()
    {
        Assert.Equal("Intro, Idle loop", Track(0));
        // At 2.4 seconds a press on the screen box leaves track 1 empty; 0.2 seconds later, past
        // 2.5, it plays Poke after the zero-length Dummy.
        Wait(2.4);
        Press(100, 100);
        Assert.Equal("", Track(1));
        Wait(0.2);
        Press(100, 100);
        Assert.Equal("Dummy, Poke, empty mix 0.3", Track(1));

        // (1700, 900) lies in the click interactor, 1600 to 1900 by 800 to 1050, so track 0 gets
        // Wave then Idle.
        Press(1700, 900);
        Assert.Equal("Wave, Idle loop", Track(0));
        Wait(1);
        _scene.Visible = false;
        _scene.Visible = true;
        Assert.Equal("Intro, Idle loop", Track(0));
        // Hiding then showing restarts the intro, so this press on the head box is blocked and
        // track 1 still holds the earlier Poke.
        Press(900, 160);
        Assert.Equal("Dummy, Poke, empty mix 0.3", Track(1));
        Wait(2.6);
        Press(900, 160);
        Assert.Equal("Dummy, Head, empty mix 0.3", Track(1));
    }

    [Fact]
    public void OneShotBoxPlaysOnceAndIgnoresPressesUntilItsEndPlusMix()
    {
        Wait(2.6);
        Press(900, 160);
        Assert.Equal("Dummy, Head, empty mix 0.3", Track(1));
        Press(100, 100);
        // Head lasts 0.8 seconds plus 0.3 of mix, 1.1 in all: the press at 1.0 is ignored, the one
        // at 1.2 plays Poke.
        Wait(1);
        Press(100, 100);
        Assert.Equal("Dummy, Head, empty mix 0.3", Track(1));
        Wait(0.2);
        Press(100, 100);
        Assert.Equal("Dummy, Poke, empty mix 0.3", Track(1));
    }

    [Fact]
    public void StartLoopEndBoxLoopsWhileHeldAndEndsOnRelease()
    {
        Wait(2.6);
        Press(680, 620);
        Assert.Equal("Dummy, Hand_Start, Hand_Loop loop", Track(1));
        Release(680, 620);
        Assert.Equal("Hand_End, empty mix 0.3", Track(1));
    }

    [Fact]
    public void SingleBoxLoopsItsAnimationUntilRelease()
    {
        Wait(2.6);
        // (960, 240) lies in both the head and the eyes box; eyes wins with priority 2 over 1.
        Press(960, 240);
        Assert.Equal("Dummy, Look loop", Track(1));
        Release(960, 240);
        Assert.Equal("Dummy, Look loop, empty mix 0.3", Track(1));
    }

    [Fact]
    public void RelativeDragMovesTheBoneWithinItsRadiusAndEasesBack()
    {
        Wait(2.6);
        Press(680, 620);
        Move(740, 640);
        Wait(0.5);
        AssertBoneAt("hand", -258, 76);
        // The drag moves only the world position; the bone's X and Y keep their scene values.
        Assert.Equal((-250f, 100f), (_sprite.Bones["hand"].X, _sprite.Bones["hand"].Y));
        Release(740, 640);
        Wait(1);
        AssertBoneAt("hand", -250, 100);

        Press(565, 505);
        Move(795, 735);
        Wait(0.5);
        // A drag of (230, 230) is clamped: the offset from (-250, 100) is (-70.71, -70.71), of
        // length 100, the box's MaxDragRadius.
        AssertBoneAt("hand", -320.71f, 29.29f);
        // Leaving the box ends the hold as a release would.
        Move(900, 900);
        Assert.Equal("Hand_End, empty mix 0.3", Track(1));
        Wait(1);
        AssertBoneAt("hand", -250, 100);
    }

    [Fact]
    public void AbsoluteDragFollowsTheCursorFromTheBoxCentreWithinItsRadius()
    {
        Wait(2.6);
        Press(960, 240);
        Move(1010, 270);
        Wait(1);
        // The offset from the eyes' base (0, -320) is (-10.29, -17.15), whose length is 20, the
        // box's MaxDragRadius.
        AssertBoneAt("eyes", -10.29f, -337.15f);
    }

    [Fact]
    public void WideWindowScalesTheSpriteAndBoxesFromTheirBases()
    {
        Control head = Box("Touch_Box_Head"), eyes = Box("Touch_Box_Eyes");
        eyes.Free();
        _tree.Root.Size = new(2560, 1080);
        // 2560 by 1080 gives the larger ratio, 2560 / 1920 = 4/3; the head's 860 × 4/3 − 320 =
        // 826.67 and 140 × 4/3 − 180 = 6.67 show the scaled scene centred as well.
        Assert.Equal(4f / 3, _sprite.Scale.X, 0.001f);
        Assert.Equal(826.67f, head.Position.X, 0.01f);
        Assert.Equal(6.67f, head.Position.Y, 0.01f);
        Assert.Equal(266.67f, head.Size.X, 0.01f);
        Assert.Equal(new Vector2(1920, 1080), Box("Touch_Box_Screen").Size);
        // The freed eyes box is no longer moved with the others.
        Assert.Equal(new Vector2(900, 200), eyes.Position);

        // A height of 0 still keeps the 4/3 width ratio.
        _tree.Root.Size = new(2560, 0);
        Assert.Equal(4f / 3, _sprite.Scale.X, 0.001f);
        _tree.Root.Size = new(1920, 1080);
        Assert.Equal((new Vector2(1, 1), new Vector2(860, 140), new Vector2(200, 200)), (_sprite.Scale, head.Position, head.Size));
    }

    [Fact]
    public void ClickInteractorsPlayOnceOrLoopWhileHeld()
    {
        // During the intro the screen box ignores this press, and track 0 keeps the intro.
        Press(1000, 500);
        Assert.Equal("Intro, Idle loop", Track(0));
        Press(1700, 900);
        Assert.Equal("Wave, Idle loop", Track(0));
        // (100, 900) is in the hold interactor, 20 to 320 by 800 to 1050; the later release, far
        // from it, still ends the loop.
        Press(100, 900);
        Assert.Equal("Spin loop", Track(0));
        Release(1000, 500);
        Assert.Equal("Idle loop", Track(0));
    }

    [Fact]
    public void PressGoesToTheVisibleBoxOfHighestZIndexThenPriority()
    {
        Wait(2.6);
        // ZIndex 1 puts the head box above the eyes box despite its lower priority.
        Box("Touch_Box_Head").ZIndex = 1;
        Press(960, 240);
        Assert.Equal("Dummy, Head, empty mix 0.3", Track(1));
        Release(960, 240);
        Wait(1.2);

        Box("Touch_Box_Head").Visible = false;
        Press(960, 240);
        Assert.Equal("Dummy, Look loop", Track(1));
        Release(960, 240);
        Wait(0.4);

        Box("Touch_Box_Screen").Visible = false;
        // (1500, 100) lies only in the hidden screen box, so track 1 stays as the eyes' release
        // left it.
        Press(1500, 100);
        Assert.Equal("Dummy, Look loop, empty mix 0.3", Track(1));
    }
}
