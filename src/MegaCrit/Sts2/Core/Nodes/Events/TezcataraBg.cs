/*
 * Plays the sprite's looping animation and, when the window is wider than 16:9, enlarges the
 * sprite and its touch boxes by how much wider it is. _Ready records the base scale, position and
 * touch-box rects. OnResized runs on every window size change and once, deferred, after setup; it
 * recomputes everything from those bases, so repeated resizes never compound.
 */
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using System.Collections.Generic;

namespace MegaCrit.Sts2.Core.Nodes.Events;

[ScriptPath("res://src/Core/Nodes/Events/TezcataraBg.cs")]
public partial class TezcataraBg : Control
{
    private Node2D? _spineSprite;
    private Vector2 _baseScale;
    private Vector2 _baseSpinePos;
    private float _baseRatio = 16f/9f;

    /// <summary>
    /// Set only when SpineSprite exists; without it OnResized returns early and touch boxes are
    /// never adjusted.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// Original position and size per touch box, used as the fixed base for every resize.
    /// </summary>
    private Dictionary<Control, Rect2> _baseTouchBoxRects = new Dictionary<Control, Rect2>();

    public override void _Ready()
    {
        _spineSprite = GetNodeOrNull<Node2D>("SpineSprite");
        if (_spineSprite is not null)
        {
            _baseScale = _spineSprite.Scale;
            _baseSpinePos = _spineSprite.Position;
            _initialized = true;
            
            MegaSprite megaSprite = new MegaSprite(_spineSprite);
            MegaAnimationState? animState = megaSprite.GetAnimationState();
            animState?.SetAnimation("animation", true, 0);
        }

        // 각 Touch_Box의 원래 위치와 크기를 기억해둡니다
        foreach (Node child in GetChildren())
        {
            if (child is Control touchBox && child.Name.ToString().StartsWith("Touch_Box_"))
            {
                // 전체화면 패스스루 노드(Anchor가 0,0,1,1인 것)는 건드리지 않음
                if (touchBox.AnchorRight == 1f && touchBox.AnchorBottom == 1f &&
                    touchBox.AnchorLeft == 0f && touchBox.AnchorTop == 0f)
                    continue;

                _baseTouchBoxRects[touchBox] = new Rect2(touchBox.Position, touchBox.Size);
            }
        }

        // Godot 엔진에게 창 크기가 변할 때마다 알려달라고 요청합니다. (Dynamic Resizeable Window 대응)
        GetTree().Root.Connect("size_changed", Callable.From(OnResized));
        
        // 초기 로딩 시점에도 한 번 실행합니다.
        Callable.From(OnResized).CallDeferred();
    }
    
    private void OnResized()
    {
        if (!_initialized || _spineSprite == null) return;

        var windowSize = GetWindow().Size;
        // A zero height would make the ratio below divide by zero, so such resizes are ignored.
        if (windowSize.Y == 0) return;

        float currentRatio = (float)windowSize.X / windowSize.Y;

        float scaleMult = 1f;

        if (currentRatio > _baseRatio)
        {
            // Example: a 2560x1080 window gives 2.370 / 1.778 ≈ 1.333, so the sprite grows by a
            // third.
            scaleMult = currentRatio / _baseRatio;

            _spineSprite.Scale = _baseScale * scaleMult;
            GD.Print($"[AncientWaifus Mod] 와이드 모니터 감지됨! 창 크기: {windowSize.X}x{windowSize.Y}, 배율: {scaleMult}");
        }
        else
        {
            _spineSprite.Scale = _baseScale;
        }

        // SpineSprite 위치는 원래 위치로 유지
        _spineSprite.Position = _baseSpinePos;

        // Touch_Box들의 크기와 SpineSprite 기준 상대 위치를 SpineSprite 확대 비율에 맞게 보정
        foreach (KeyValuePair<Control, Rect2> kvp in _baseTouchBoxRects)
        {
            Control touchBox = kvp.Key;
            Rect2 baseRect = kvp.Value;

            // Skips boxes freed after _Ready, since their entries stay in the dictionary.
            if (!GodotObject.IsInstanceValid(touchBox)) continue;

            // 크기는 SpineSprite 확대 비율에 맞춤
            touchBox.Size = baseRect.Size * scaleMult;

            // 위치는 SpineSprite 기준 상대좌표에 scaleMult 적용 (화면 내부 복귀)
            Vector2 relPos = baseRect.Position - _baseSpinePos;
            // Scales the offset from the sprite's base position, so a box 100 px right of it ends
            // up 133 px right at 1.333.
            touchBox.Position = _baseSpinePos + relPos * scaleMult;
        }
    }
}
