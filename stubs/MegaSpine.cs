/*
 * Stand-in for the game's Spine bindings: wrappers over a SpineSprite node (stubs/SpineSprite.cs)
 * that the mod uses to queue animations and move bones.
 */
using System.Collections.Generic;
using Godot;

namespace MegaCrit.Sts2.Core.Bindings.MegaSpine;

public class MegaSprite(Node node)
{
    private readonly SpineSprite _sprite = node as SpineSprite;

    public MegaAnimationState GetAnimationState() => _sprite == null ? null : new(_sprite);
    public MegaSkeleton GetSkeleton() => _sprite == null ? null : new(_sprite);

    public void ConnectBeforeWorldTransformsChange(Callable callable) => _sprite.Connect("before_world_transforms_change", callable);
    public void ConnectWorldTransformsChanged(Callable callable) => _sprite.Connect("world_transforms_changed", callable);
}

public class MegaAnimationState(SpineSprite sprite)
{
    /// <summary>The track then holds just this entry.</summary>
    public MegaTrackEntry SetAnimation(string name, bool loop, int track)
    {
        sprite.Tracks.Remove(track);
        return AddAnimation(name, 0f, loop, track);
    }

    /// <summary>
    /// The delay argument is ignored in this stub, whereas Spine's AnimationState.AddAnimation uses
    /// it to set when the queued entry starts relative to the previous one on the track.
    /// </summary>
    public MegaTrackEntry AddAnimation(string name, float delay, bool loop, int track) =>
        Add(track, new SpineTrackEntry(name, loop, sprite.Animations.GetValueOrDefault(name)));

    public MegaTrackEntry AddEmptyAnimation(int track) => Add(track, new SpineTrackEntry(null, false, 0f));

    private MegaTrackEntry Add(int track, SpineTrackEntry entry)
    {
        if (!sprite.Tracks.TryGetValue(track, out var entries)) sprite.Tracks[track] = entries = new();
        entries.Add(entry);
        return new MegaTrackEntry(entry);
    }
}

public class MegaTrackEntry(SpineTrackEntry entry)
{
    public float GetAnimationEnd() => entry.Duration;
    public void SetMixDuration(float seconds) => entry.MixDuration = seconds;
}

public class MegaSkeleton(SpineSprite sprite)
{
    public MegaBone FindBone(string name) => sprite.Bones.TryGetValue(name, out var bone) ? new MegaBone(bone) : null;
}

public class MegaBone(GodotObject boundObject)
{
    public GodotObject BoundObject { get; } = boundObject;
}
