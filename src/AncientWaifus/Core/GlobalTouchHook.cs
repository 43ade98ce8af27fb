/*
 * Turns Controls whose names start with Touch_Box_, placed beside a SpineSprite under a shared
 * parent, into press-and-drag interactions with that Spine character. As nodes enter the scene
 * tree, OnNodeAdded stores one TouchData per box, filled from the box's metadata. It also hooks
 * parents that hold a SpineSprite and such a box, so that their Intro plays and input on them is
 * blocked for a while. A GlobalInputCatcher node passes the input events it receives to
 * HandleGlobalInput, which picks the best box under the cursor on a left press, queues reaction
 * animations on track 1, and releases on button up or when the cursor leaves the box. Drag offsets
 * are eased and added to a named bone just before the skeleton's world transforms are computed,
 * then subtracted right after, so the bone's stored local position comes back to its value between
 * frames.
 */
using System;
using System.Collections.Generic;
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;

namespace AncientWaifus.Core;

public static class GlobalTouchHook
{
    /// <summary>
    /// Shared by the input handler and the Spine transform callbacks. Entries whose box was freed
    /// or left the tree are pruned at the start of each mouse button or motion event.
    /// </summary>
    public static List<TouchData> ActiveTouches = new();

    /// <summary>
    /// Instance ids of SpineSprite nodes whose transform signals are already connected, so
    /// RegisterSpriteHook connects each sprite only once.
    /// </summary>
    private static HashSet<ulong> _hookedSpriteIds = new();
    /// <summary>
    /// Instance ids of parent nodes still inside their Intro delay. PlayIntroAnimation adds them
    /// and its timer removes them; presses on boxes under these parents are skipped.
    /// </summary>
    private static readonly HashSet<ulong> _blockedRootIds = new();
    
    // 각 대상 SpineSprite 렌더링이 종료될 때까지의 시간 누적 추적기 (Echo 복사 방지)
    private static Dictionary<ulong, ulong> _spriteBlockUntilMsec = new();

    private const float IntroDurationSeconds = 2.0f; // 인트로 재생 + 여유 시간

    /// <summary>
    /// RegisterHook is deferred to idle time instead of running inside Initialize's caller.
    /// </summary>
    public static void Initialize()
    {
        GD.Print("[AncientWaifus Mod] GlobalTouchHook.Initialize() 호출됨");
        Callable.From(RegisterHook).CallDeferred();
    }

    private static void RegisterHook()
    {
        GD.Print("[AncientWaifus Mod] RegisterHook() 실행 시도...");
        // If the main loop is not a SceneTree, no hook or catcher is installed, and no input ever
        // reaches HandleGlobalInput.
        if (Engine.GetMainLoop() is SceneTree tree)
        {
            tree.NodeAdded += OnNodeAdded;
            
            var catcher = new GlobalInputCatcher();
            catcher.Name = "AncientWaifus_InputCatcher";
            // AddChild on the root is deferred, because Godot refuses to add children to a parent
            // that is still busy setting up its children.
            tree.Root.CallDeferred(Node.MethodName.AddChild, catcher);
            
            GD.Print("[AncientWaifus Mod] NodeAdded 훅 및 글로벌 인풋 캐처 등록 성공!");
        }
        else
        {
            GD.Print("[AncientWaifus Mod] SceneTree를 찾을 수 없어 훅 등록 실패!");
        }
    }

    /// <summary>
    /// NodeAdded fires for every node entering the tree, so this runs often. The first branch
    /// registers boxes; the second prepares character roots. A Control whose own name starts with
    /// Touch_Box_ never reaches the second branch.
    /// </summary>
    private static void OnNodeAdded(Node node)
    {
        if (node is Control control && control.Name.ToString().StartsWith("Touch_Box_"))
        {
            string clickAnim = "Idle";
            string targetBone = "";
            bool isSingleAnim = false;
            bool isOneShot = false;
            bool isAbsoluteDrag = false;
            // Defaults used when a metadata key is absent; DragSpeed is the lerp fraction applied
            // on each transform callback.
            float maxDragRadius = 200.0f;
            float dragSpeed = 0.2f;
            
            // 메타 데이터 로드
            if (control.HasMeta("ClickAnim")) clickAnim = control.GetMeta("ClickAnim").AsString();
            if (control.HasMeta("TargetBone")) targetBone = control.GetMeta("TargetBone").AsString();
            if (control.HasMeta("IsSingleAnim")) isSingleAnim = control.GetMeta("IsSingleAnim").AsBool();
            if (control.HasMeta("IsOneShot")) isOneShot = control.GetMeta("IsOneShot").AsBool();
            if (control.HasMeta("IsAbsoluteDrag")) isAbsoluteDrag = control.GetMeta("IsAbsoluteDrag").AsBool();
            if (control.HasMeta("MaxDragRadius")) maxDragRadius = control.GetMeta("MaxDragRadius").AsSingle();
            if (control.HasMeta("DragSpeed")) dragSpeed = control.GetMeta("DragSpeed").AsSingle();

            // A new entry starts not holding, with every offset at zero; StartMousePos is set on
            // the first press.
            ActiveTouches.Add(new TouchData
            {
                Box = control,
                ClickAnim = clickAnim,
                IsHolding = false,
                TargetBoneName = targetBone,
                DragOffset = Vector2.Zero,
                TargetDragOffset = Vector2.Zero,
                AppliedOffsetX = 0,
                AppliedOffsetY = 0,
                IsSingleAnim = isSingleAnim,
                IsOneShot = isOneShot,
                IsAbsoluteDrag = isAbsoluteDrag,
                MaxDragRadius = maxDragRadius,
                DragSpeed = dragSpeed
            });
            GD.Print($"[AncientWaifus Mod] 자동 등록됨: {control.Name}, 매핑: {clickAnim}, 뼈타겟: {targetBone}, 단일(홀드): {isSingleAnim}, 단발(클릭): {isOneShot}, 절대시선: {isAbsoluteDrag}, 드래그속도: {dragSpeed}");
        }
        else if (node is Control rootNode && rootNode.HasNode("SpineSprite"))
        {
            bool hasTouchBox = false;
            // Only direct children are checked for the Touch_Box_ prefix.
            foreach (var child in rootNode.GetChildren())
            {
                if (child.Name.ToString().StartsWith("Touch_Box_"))
                {
                    hasTouchBox = true;
                    break;
                }
            }
            if (hasTouchBox)
            {
                GD.Print("[AncientWaifus Mod] 캐릭터 배경이 화면에 나타난 것을 감지했습니다!");
                
                // Intro 재생을 위한 핸들러 등록
                node.Connect(Node.SignalName.Ready, Callable.From(() => {
                    PlayIntroAnimation(node);
                }));
                
                // Both Ready and VisibilityChanged start the Intro, so the Intro plays again and
                // input is blocked again each time the root becomes visible.
                node.Connect(CanvasItem.SignalName.VisibilityChanged, Callable.From(() => {
                    if (node is CanvasItem canvas && canvas.Visible) {
                        PlayIntroAnimation(node);
                    }
                }));
            }
        }
    }

    /// <summary>
    /// Does nothing if the root has no SpineSprite child or the sprite has no animation state.
    /// Intro plays once on track 0 and looping Idle is queued after it, while touch reactions use
    /// track 1.
    /// </summary>
    private static void PlayIntroAnimation(Node rootNode)
    {
        var spineSpriteNode = rootNode.GetNodeOrNull("SpineSprite");
        if (spineSpriteNode == null) return;
        
        var spineSpriteObj = new MegaSprite(spineSpriteNode);
        var animState = spineSpriteObj.GetAnimationState();
        if (animState != null)
        {
            GD.Print("[AncientWaifus Mod] Intro 애니메이션 재생 명령 하달! (입력 차단 시작)");
            
            ulong rootId = rootNode.GetInstanceId();
            _blockedRootIds.Add(rootId);
            
            animState.SetAnimation("Intro", false, 0);
            animState.AddAnimation("Idle", 0f, true, 0);
            
            // Intro 에셋 길이에 상관없이 2.5초 고정 후 입력 복구
            float introDuration = 2.5f;
            GD.Print($"[AncientWaifus Mod] {introDuration:F2}s 후 입력 허용 예정");
            
            if (Engine.GetMainLoop() is SceneTree tree)
            {
                // CreateTimer arguments: processAlways is true, so the delay runs while the tree
                // is paused; processInPhysics and ignoreTimeScale are false, so it follows idle
                // frames and Engine.TimeScale.
                tree.CreateTimer(introDuration, true, false, false).Connect(Timer.SignalName.Timeout, Callable.From(() => 
                {
                    _blockedRootIds.Remove(rootId);
                    GD.Print("[AncientWaifus Mod] Intro 종료 딜레이 완료 — 입력 허용!");
                }));
            }
        }
    }

    /// <summary>
    /// 모드의 글로벌 _Input 핸들러에서 호출되는 중앙 집중식 입력 처리 함수
    /// </summary>
    public static void HandleGlobalInput(InputEvent @event)
    {
        // Only the left button is handled; other buttons pass through without effect.
        if (@event is InputEventMouseButton mouseEvent && mouseEvent.ButtonIndex == MouseButton.Left)
        {
            ActiveTouches.RemoveAll(t => !GodotObject.IsInstanceValid(t.Box) || !t.Box.IsInsideTree());
            
            if (mouseEvent.Pressed)
            {
                TouchData bestTouch = null;
                // Priority is Priority metadata plus ZIndex times 100: ZIndex 1 with Priority 5
                // gives 105 and beats ZIndex 0 with Priority 50. Because the comparison is strict,
                // on a tie the earlier entry in ActiveTouches wins.
                int maxPriority = int.MinValue;
                MegaAnimationState bestAnimState = null;
                Node bestSpineSpriteNode = null;

                foreach (var touch in ActiveTouches)
                {
                    var box = touch.Box;
                    // Only the box's own Visible flag is checked here.
                    if (!GodotObject.IsInstanceValid(box) || !box.Visible) continue;
                    
                    var rootNode = box.GetParentOrNull<Node>();
                    if (rootNode == null || _blockedRootIds.Contains(rootNode.GetInstanceId())) continue; // Intro 재생 중이면 스킵!
                    
                    var spineSpriteNode = rootNode.GetNodeOrNull("SpineSprite");
                    if (spineSpriteNode == null) continue;

                    ulong spriteId = spineSpriteNode.GetInstanceId();
                    Vector2 localMousePos = box.GetLocalMousePosition();
                    Rect2 rect = new Rect2(Vector2.Zero, box.Size);
                    
                    // The hit test uses box-local coordinates against a rectangle from zero to
                    // Size; a box that is already holding is not picked again.
                    if (rect.HasPoint(localMousePos) && !touch.IsHolding)
                    {
                        // 재생 중인 반응 애니메이션이 끝날 때까지 에코 필터
                        if (_spriteBlockUntilMsec.ContainsKey(spriteId) && Time.GetTicksMsec() < _spriteBlockUntilMsec[spriteId])
                            continue;

                        // 우선순위 계산: Z-Index 가중치 (100) + Priority 메타데이터
                        int metaPriority = box.HasMeta("Priority") ? box.GetMeta("Priority").AsInt32() : 0;
                        int priority = metaPriority + (box.ZIndex * 100);
                        if (priority > maxPriority)
                        {
                            maxPriority = priority;
                            bestTouch = touch;
                            bestSpineSpriteNode = spineSpriteNode;
                            var spine = new MegaSprite(spineSpriteNode);
                            bestAnimState = spine.GetAnimationState();
                        }
                    }
                }
                
                // If the winning sprite had no animation state, the press does nothing.
                if (bestTouch != null && bestAnimState != null && bestSpineSpriteNode != null)
                {
                    // Transform hooks are connected lazily, on the first successful press on each
                    // sprite.
                    RegisterSpriteHook(bestSpineSpriteNode);

                    bestTouch.IsHolding = true;
                    // 글러벌 마우스 좌표계로 초기 터치 위치 캡처
                    Vector2 startMousePos = bestTouch.Box.GetGlobalMousePosition();
                    bestTouch.StartMousePos = startMousePos;
                    
                    if (bestTouch.IsAbsoluteDrag)
                    {
                        // 드래그 스페이스의 중심 좌표계(글로벌) 구하기
                        Vector2 boxGlobalCenter = bestTouch.Box.GlobalPosition + bestTouch.Box.Size/2f;
                        Vector2 delta = startMousePos - boxGlobalCenter;
                        // Example: cursor 100 px right of and 50 px above the box centre gives
                        // delta (100, -50), so the target is (40, -20), about 44.7 long and under
                        // the default 200 radius.
                        bestTouch.TargetDragOffset = delta * 0.4f;
                        
                        if (bestTouch.TargetDragOffset.Length() > bestTouch.MaxDragRadius)
                        {
                            bestTouch.TargetDragOffset = bestTouch.TargetDragOffset.Normalized() * bestTouch.MaxDragRadius;
                        }
                    }
                    else
                    {
                        bestTouch.TargetDragOffset = Vector2.Zero;
                    }
                    
                    // The eased offset restarts from zero and moves toward the target in the
                    // transform callback.
                    bestTouch.DragOffset = Vector2.Zero;

                    // IsOneShot is checked before IsSingleAnim, so a box with both flags plays one
                    // shot.
                    if (bestTouch.IsOneShot)
                    {
                        GD.Print($"[AncientWaifus Mod] {bestTouch.Box.Name} 글로벌 클릭 (우선순위: {maxPriority})! 애니메이션: Dummy -> {bestTouch.ClickAnim} (단발성)");
                        // Track 1 is first set to an animation named Dummy, with the reaction
                        // queued after it at delay 0.
                        bestAnimState.SetAnimation("Dummy", false, 1);
                        var clickEntry = bestAnimState.AddAnimation(bestTouch.ClickAnim, 0f, false, 1);
                        if (clickEntry != null)
                        {
                            float animEnd = clickEntry.GetAnimationEnd();
                            var emptyEntry = bestAnimState.AddEmptyAnimation(1);
                            if (emptyEntry != null) emptyEntry.SetMixDuration(0.3f);
                            
                            // Example: an animation ending at 1.2 s plus the 0.3 s mix blocks
                            // further presses on this sprite for 1500 ms.
                            ulong endMsec = Time.GetTicksMsec() + (ulong)((animEnd + 0.3f) * 1000f);
                            ulong bestSpriteId = bestSpineSpriteNode.GetInstanceId();
                            _spriteBlockUntilMsec[bestSpriteId] = endMsec;
                        }
                    }
                    else if (bestTouch.IsSingleAnim)
                    {
                        GD.Print($"[AncientWaifus Mod] {bestTouch.Box.Name} 글로벌 클릭 (우선순위: {maxPriority})! 애니메이션: Dummy -> {bestTouch.ClickAnim} (단일/홀드)");
                        bestAnimState.SetAnimation("Dummy", false, 1);
                        bestAnimState.AddAnimation(bestTouch.ClickAnim, 0f, true, 1);
                    }
                    else
                    {
                        GD.Print($"[AncientWaifus Mod] {bestTouch.Box.Name} 글로벌 클릭 (우선순위: {maxPriority})! 애니메이션: Dummy -> {bestTouch.ClickAnim}_Start -> Loop");
                        bestAnimState.SetAnimation("Dummy", false, 1);
                        bestAnimState.AddAnimation(bestTouch.ClickAnim + "_Start", 0f, false, 1);
                        bestAnimState.AddAnimation(bestTouch.ClickAnim + "_Loop", 0f, true, 1);
                    }
                }
            }
            else // 마우스 버튼 뗌
            {
                // Button up releases every holding touch, whichever box the cursor is over.
                foreach (var touch in ActiveTouches)
                {
                    if (touch.IsHolding)
                    {
                        var box = touch.Box;
                        if (!GodotObject.IsInstanceValid(box)) continue;
                        
                        var rootNode = box.GetParentOrNull<Node>();
                        if (rootNode == null) continue;
                        
                        Node spineSpriteNode = rootNode.GetNodeOrNull("SpineSprite");
                        if (spineSpriteNode == null) continue;

                        var spineSpriteObj = new MegaSprite(spineSpriteNode);
                        var animState = spineSpriteObj.GetAnimationState();
                        
                        if (animState != null)
                        {
                            ReleaseTouch(touch, animState, box, spineSpriteNode);
                        }
                    }
                }
            }
        }
        else if (@event is InputEventMouseMotion)
        {
            // Pruned again, since motion events can arrive without a button event in between.
            ActiveTouches.RemoveAll(t => !GodotObject.IsInstanceValid(t.Box) || !t.Box.IsInsideTree());
            
            foreach (var touch in ActiveTouches)
            {
                if (!touch.IsHolding) continue;

                var box = touch.Box;
                // 드래그 중 마우스가 캐릭터 밖으로 벗어났는지 확인
                Vector2 localMousePos = box.GetLocalMousePosition();
                Rect2 rect = new Rect2(Vector2.Zero, box.Size);
                bool isMouseInside = rect.HasPoint(localMousePos);

                if (touch.IsAbsoluteDrag)
                {
                    // 캐릭터 중심점으로부터 마우스 커서의 '절대적 방향' 계산 (시선 추적용)
                    Vector2 boxGlobalCenter = box.GlobalPosition + box.Size / 2f;
                    Vector2 cursorGlobal = box.GetGlobalMousePosition();
                    Vector2 delta = cursorGlobal - boxGlobalCenter;
                    touch.TargetDragOffset = delta * 0.4f;
                }
                else
                {
                    // 오른손 좌표계 -> 스파인 뼈대 로컬 좌표계:
                    // 화면상 위/아래(Y+/Y- = localOffsetY) -> 뼈의 Y축으로 할당
                    // 화면상 좌/우(X+/X- = localOffsetX) -> 뼈의 X축으로 할당
                    // 우하단(+X, -Y) 드래그 시 -> 뼈의 Y는 -offset.x, X는 -offset.y이므로 
                    // 시각적으로 모델의 시선은 항상 마우스 커서가 가리키는 쪽으로 트랙킹됩니다.
                    Vector2 deltaPos = box.GetGlobalMousePosition() - touch.StartMousePos;
                    
                    // Relative mode measures from the press point: a 300 px drag to the right
                    // gives a target of (120, 0).
                    touch.TargetDragOffset = deltaPos * 0.4f; // 최저감도 0.4 적용
                }
                
                // Both modes are clamped to MaxDragRadius: (300, 400), length 500, becomes (0.6,
                // 0.8) times 200, which is (120, 160).
                if (touch.TargetDragOffset.Length() > touch.MaxDragRadius)
                {
                    touch.TargetDragOffset = touch.TargetDragOffset.Normalized() * touch.MaxDragRadius;
                }

                // Leaving the box releases it at once. IsHolding becomes false, so later motion
                // ignores this box until a new press.
                if (!isMouseInside)
                {
                    // 캐릭터 바깥으로 벗어났다면 즉시 릴리즈 (드래그 오버랩 릴레이)
                    var rootNode = box.GetParentOrNull<Node>();
                    if (rootNode != null)
                    {
                        Node spineSpriteNode = rootNode.GetNodeOrNull("SpineSprite");
                        if (spineSpriteNode != null)
                        {
                            var spineSpriteObj = new MegaSprite(spineSpriteNode);
                            var animState = spineSpriteObj.GetAnimationState();
                            if (animState != null)
                            {
                                ReleaseTouch(touch, animState, box, spineSpriteNode);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// DragOffset is left as it is; the transform callback eases it back to zero at half of
    /// DragSpeed once IsHolding is false.
    /// </summary>
    private static void ReleaseTouch(TouchData touch, MegaAnimationState animState, Control box, Node spineSpriteNode)
    {
        touch.IsHolding = false;
        
        // 릴리즈 즉시 드래그 타겟 오프셋을 0으로 초기화하여 스프링 오차 잔상 원천 차단
        touch.TargetDragOffset = Vector2.Zero;
        
        // One-shot boxes change no track on release; their block time was already set when
        // pressed.
        if (touch.IsOneShot)
        {
            // Echo 필터는 클릭 시 이미 애니메이션 길이만큼 가설정됨
        }
        else
        {
            float mixDur = 0.3f;
            MegaTrackEntry? releaseEntry = null;
            
            if (touch.IsSingleAnim)
            {
                GD.Print($"[AncientWaifus Mod] {box.Name} 터치 종료! 애니메이션: {touch.ClickAnim} 해제 -> 트랙 비우기");
            }
            else
            {
                GD.Print($"[AncientWaifus Mod] {box.Name} 터치 종료! 애니메이션: {touch.ClickAnim}_End -> 트랙 비우기");
                // 다단계 애니메이션의 End 모션 재생
                releaseEntry = animState.SetAnimation(touch.ClickAnim + "_End", false, 1);
            }
            
            // The empty animation queued on track 1 mixes out over 0.3 s, so track 0's Intro or
            // Idle shows again.
            var emptyEntry = animState.AddEmptyAnimation(1);
            if (emptyEntry != null)
            {
                emptyEntry.SetMixDuration(mixDur);
            }
            
            ulong spriteId = spineSpriteNode.GetInstanceId();
            ulong endMsec = 0;
            // Example: an _End animation ending at 0.8 s blocks presses for 1100 ms; a
            // single-animation release blocks for only the 300 ms mix.
            if (releaseEntry != null)
            {
                float animDuration = releaseEntry.GetAnimationEnd();
                endMsec = Time.GetTicksMsec() + (ulong)((animDuration + mixDur) * 1000f);
            }
            else
            {
                endMsec = Time.GetTicksMsec() + (ulong)(mixDur * 1000f);
            }
            
            _spriteBlockUntilMsec[spriteId] = endMsec;
        }
    }

    /// <summary>
    /// Connects two transform callbacks to one SpineSprite. The first adds each matching touch's
    /// offset to its bone, and the second subtracts what was added.
    /// </summary>
    private static void RegisterSpriteHook(Node spineSpriteNode)
    {
        ulong spriteId = spineSpriteNode.GetInstanceId();
        if (_hookedSpriteIds.Contains(spriteId)) return;
        _hookedSpriteIds.Add(spriteId);
        GD.Print($"[AncientWaifus Mod] 스파인 렌더링 훅 등록됨: {spineSpriteNode.Name}");

        var megaSprite = new MegaSprite(spineSpriteNode);
        
        // Only touches whose box's parent owns this exact SpineSprite and that name a target bone
        // take part.
        megaSprite.ConnectBeforeWorldTransformsChange(Callable.From<Node>((Node spriteObj) => {
            if (!GodotObject.IsInstanceValid(spriteObj)) return;
            var skeleton = new MegaSprite(spriteObj).GetSkeleton();
            if (skeleton == null) return;
            
            foreach (var touch in ActiveTouches)
            {
                if (touch.Box == null || !GodotObject.IsInstanceValid(touch.Box) || !touch.Box.IsInsideTree()) continue;
                var rootNode = touch.Box.GetParentOrNull<Node>();
                if (rootNode == null || rootNode.GetNodeOrNull("SpineSprite") != spriteObj) continue;
                
                if (string.IsNullOrEmpty(touch.TargetBoneName)) continue;

                // Example with DragSpeed 0.2 and a target of 100 on one axis: 20, 36, 48.8, and so
                // on toward 100. On release the fraction is 0.1 toward zero.
                if (touch.IsHolding)
                    touch.DragOffset = touch.DragOffset.Lerp(touch.TargetDragOffset, touch.DragSpeed);
                else
                    touch.DragOffset = touch.DragOffset.Lerp(Vector2.Zero, touch.DragSpeed * 0.5f);

                // A squared length of 0.01 equals a length of 0.1; below that the bone is left
                // untouched and AppliedOffset stays at zero.
                if (touch.DragOffset.LengthSquared() > 0.01f)
                {
                    var bone = skeleton.FindBone(touch.TargetBoneName);
                    if (bone != null)
                    {
                        var boundObj = bone.BoundObject;
                        if (boundObj != null && GodotObject.IsInstanceValid(boundObj))
                        {
                            float curX = boundObj.Call("get_x").AsSingle();
                            float curY = boundObj.Call("get_y").AsSingle();
                            
                            // 뼈의 X에는 -offset.Y, Y에는 -offset.X 적용
                            touch.AppliedOffsetX = -touch.DragOffset.Y;
                            // The axes are swapped and negated: DragOffset (40, -20) moves the
                            // bone's x by +20 and y by -40.
                            touch.AppliedOffsetY = -touch.DragOffset.X;
                            
                            boundObj.Call("set_x", curX + touch.AppliedOffsetX);
                            boundObj.Call("set_y", curY + touch.AppliedOffsetY);
                        }
                    }
                }
            }
        }));

        // Runs after world transforms are computed, so the rendered pose keeps the offset while
        // the bone's local x and y are restored for the next frame.
        megaSprite.ConnectWorldTransformsChanged(Callable.From<Node>((Node spriteObj) => {
            if (!GodotObject.IsInstanceValid(spriteObj)) return;
            var skeleton = new MegaSprite(spriteObj).GetSkeleton();
            if (skeleton == null) return;
            
            foreach (var touch in ActiveTouches)
            {
                // Touches that added nothing this frame are skipped, including those below the 0.1
                // threshold.
                if (touch.AppliedOffsetX == 0 && touch.AppliedOffsetY == 0) continue;
                if (touch.Box == null || !GodotObject.IsInstanceValid(touch.Box) || !touch.Box.IsInsideTree()) continue;
                var rootNode = touch.Box.GetParentOrNull<Node>();
                if (rootNode == null || rootNode.GetNodeOrNull("SpineSprite") != spriteObj) continue;
                
                var bone = skeleton.FindBone(touch.TargetBoneName);
                if (bone != null)
                {
                    var boundObj = bone.BoundObject;
                    if (boundObj != null && GodotObject.IsInstanceValid(boundObj))
                    {
                        float curX = boundObj.Call("get_x").AsSingle();
                        float curY = boundObj.Call("get_y").AsSingle();
                        boundObj.Call("set_x", curX - touch.AppliedOffsetX);
                        boundObj.Call("set_y", curY - touch.AppliedOffsetY);
                    }
                }
                // Cleared so the next frame's before-callback starts from a clean state.
                touch.AppliedOffsetX = 0;
                touch.AppliedOffsetY = 0;
            }
        }));
    }

    /// <summary>
    /// A mutable reference type; the same instance is updated by input handling and by the
    /// transform callbacks.
    /// </summary>
    public class TouchData
    {
        public Control Box;
        public string ClickAnim;
        /// <summary>
        /// Set on a successful press and cleared only in ReleaseTouch.
        /// </summary>
        public bool IsHolding;
        public string TargetBoneName;
        /// <summary>
        /// Global mouse position at the press, the origin for relative drags.
        /// </summary>
        public Vector2 StartMousePos;
        /// <summary>
        /// Eased offset in screen axes, moved toward TargetDragOffset on each transform callback.
        /// </summary>
        public Vector2 DragOffset;
        public Vector2 TargetDragOffset;
        /// <summary>
        /// Bone-space amounts added before the world transform update and subtracted after it;
        /// nonzero only between those two callbacks.
        /// </summary>
        public float AppliedOffsetX;
        public float AppliedOffsetY;
        public bool IsSingleAnim; // 누르고 있는 동안 Loop 유지
        public bool IsOneShot; // 클릭 순간 단발성 재생 후 트랙 비우기
        public bool IsAbsoluteDrag; // 캐릭터 중심 기준 절대적 방향 추적 (시선 트래킹용)
        /// <summary>
        /// Upper bound on the length of TargetDragOffset.
        /// </summary>
        public float MaxDragRadius;
        public float DragSpeed;
    }
}

public partial class GlobalInputCatcher : Node
{
    /// <summary>
    /// Does not mark the event handled, so other nodes still receive it.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        GlobalTouchHook.HandleGlobalInput(@event);
    }
}
