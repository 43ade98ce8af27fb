/*
 * Stand-in for the Spine runtime's SpineSprite node. The scene gives it its animations with their
 * durations and its bones with their local x and y. It keeps each track's entries in order and
 * plays none of them; every frame it raises before_world_transforms_change, sets each bone's
 * world position from its local one, then raises world_transforms_changed.
 */
using System.Collections.Generic;
using Godot;

public class SpineSprite : Node2D
{
    public Dictionary<string, float> Animations { get; } = new();
    public Dictionary<string, SpineBone> Bones { get; } = new();
    public Dictionary<int, List<SpineTrackEntry>> Tracks { get; } = new();

    public override void _Process(double delta)
    {
        EmitSignal("before_world_transforms_change", this);
        foreach (var bone in Bones.Values) bone.WorldPosition = new(bone.X, bone.Y);
        EmitSignal("world_transforms_changed", this);
    }
}

public class SpineBone(float x, float y) : GodotObject
{
    public float X = x, Y = y;
    public Vector2 WorldPosition;

    public float GetX() => X;
    public float GetY() => Y;
    public void SetX(float value) => X = value;
    public void SetY(float value) => Y = value;
}

/// <summary>An entry of a track; Animation is null for an empty entry.</summary>
public class SpineTrackEntry(string animation, bool loop, float duration)
{
    public string Animation = animation;
    public bool Loop = loop;
    public float Duration = duration;
    public float? MixDuration;
}
