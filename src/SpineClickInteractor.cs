/*
 * Plays Spine animations on a linked sprite in response to left mouse button events over this
 * control's global rectangle. In ClickOnce mode a press plays the click animation and then returns
 * to idle; in HoldToLoop mode a press starts the click animation, and the next release anywhere
 * restores idle. The target node is looked up and wrapped anew for each event.
 */
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;

public partial class SpineClickInteractor : Control
{
    [Export(PropertyHint.NodePathValidTypes, "SpineSprite")]
    public NodePath TargetSpineSprite 
    { 
        get; 
        set; 
    }

    public enum InteractionMode { ClickOnce, HoldToLoop }

    [Export] public InteractionMode Mode { get; set; } = InteractionMode.ClickOnce;
    [Export] public string ClickAnimationName { get; set; } = "idle";
    /// <summary>
    /// With both names defaulting to "idle", a click changes nothing visible until the inspector
    /// sets a different click animation.
    /// </summary>
    [Export] public string IdleAnimationName { get; set; } = "idle";

    /// <summary>
    /// Set only by a HoldToLoop press over the control, so a release that began elsewhere leaves
    /// the animation untouched.
    /// </summary>
    private bool _isHolding = false;

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouseEvent && mouseEvent.ButtonIndex == MouseButton.Left)
        {
            // Computed for releases too, but the HoldToLoop release branch ignores it.
            bool isMouseOver = GetGlobalRect().HasPoint(GetGlobalMousePosition());

            // With no path set, every mouse event is ignored and the hold flag stays unchanged.
            if (TargetSpineSprite != null && !TargetSpineSprite.IsEmpty)
            {
                Node targetNode = GetNode(TargetSpineSprite);
                
                if (targetNode != null)
                {
                    MegaSprite spine = new MegaSprite(targetNode);
                    MegaAnimationState animState = spine.GetAnimationState();
                    
                    if (animState != null)
                    {
                        if (Mode == InteractionMode.ClickOnce)
                        {
                            if (mouseEvent.Pressed && isMouseOver)
                            {
                                animState.SetAnimation(ClickAnimationName, false, 0);
                                // Queued on track 0 with zero delay, so idle follows once the
                                // click animation ends.
                                animState.AddAnimation(IdleAnimationName, 0f, true, 0);
                            }
                        }
                        else if (Mode == InteractionMode.HoldToLoop)
                        {
                            if (mouseEvent.Pressed && isMouseOver)
                            {
                                _isHolding = true;
                                animState.SetAnimation(ClickAnimationName, true, 0);
                            }
                            // Check if we were holding, and then released anywhere on screen
                            else if (!mouseEvent.Pressed && _isHolding)
                            {
                                _isHolding = false;
                                animState.SetAnimation(IdleAnimationName, true, 0);
                            }
                        }
                    }
                }
            }
        }
    }
}
