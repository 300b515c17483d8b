/*
 * Moves the player to a clicked point or to a point set from code. Update handles left clicks:
 * once the UI and open-panel gates pass, ClickInteractDispatcher may claim the click, and only an
 * unclaimed click becomes a new target. FixedUpdate drives the Rigidbody2D toward that target each
 * physics tick, sliding along the first solid obstacle ahead. On arrival it snaps to the point and
 * clears the target. The nullable target is the shared movement state: IsMoving, MoveDirection and
 * the Animator's moving flag all read it. Facing is a quantized 8-direction vector that persists
 * after stopping.
 */
using UnityEngine;
using MMO.UI;

namespace MMO.Core
{
    /// <summary>
    /// 玩家控制器：挂在 Player 对象上。
    /// 鼠标点击地面 → 设置目标点 → FixedUpdate 驱动 Rigidbody2D.velocity 走过去。
    /// 到达目标点即停；移动中会把朝向同步给 Animator。
    ///
    /// 【移动设计】
    /// ① 物理驱动（Rigidbody2D.velocity）；
    /// ② 朝向在 FixedUpdate 里由当前位置到目标点的方向量化成 8 方向；
    /// ③ MoveDirection 派生自 targetPosition（有目标 = 移动中），而非当帧的 rb.velocity；
    /// ④ targetPosition：null = 不动 / 有值 = 移动中。
    /// 入口：点击（SetTargetFromMouse）+ 程序化目标（SetTarget / StopMoving，方便寻路 AI）。
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public class PlayerController : MonoBehaviour
    {
        [Header("移动设置")]
        public float moveSpeed = 5f;
        /// <summary>
        /// Arrival also triggers when the remaining distance is under one physics step, so any
        /// value below moveSpeed times fixedDeltaTime has no effect.
        /// </summary>
        public float stopDistance = 0.05f;   // 离目标点不超过这个距离即视为到达

        [Header("动画参数名")]
        public string moveXParam = "MoveX";
        public string moveYParam = "MoveY";
        public string isMovingParam = "IsMoving";

        [Header("=== 点击地面特效（可选）===")]
        [Tooltip("点地面时在点击处生成的特效预制体（挂 ClickEffect，播完自己销毁）。不拖 = 不出特效")]
        public GameObject clickEffectPrefab;
        [Tooltip("点在 NPC / 怪物（交互物）身上时也出特效吗？默认不出")]
        public bool clickEffectOnInteractable;

        private Rigidbody2D rb;
        private Animator animator;

        /// <summary>
        /// Set by a ground click or SetTarget; cleared by ArriveAtTarget and StopPhysics.
        /// </summary>
        private Vector2? targetPosition;                          // 当前目标（null = 不动）
        /// <summary>
        /// Updated only while moving, so it keeps the last facing after arrival. The player starts
        /// facing down.
        /// </summary>
        private Vector2 lastDirection = Vector2.down;             // 朝向缓存（默认面向下）

        /// <summary>
        /// Written into the click point's z, but only x and y reach targetPosition, so this affects
        /// only the click effect's spawn depth.
        /// </summary>
        public float clickZ;                                     // 点击点换算成世界坐标后的 Z（2D 游戏填 0）

        /// <summary>是否正在向目标移动（Animator 走/停的依据）</summary>
        public bool IsMoving => targetPosition.HasValue;

        /// <summary>当前移动方向（有目标时按朝目标点派生）</summary>
        public Vector2 MoveDirection =>
            targetPosition.HasValue ? (targetPosition.Value - (Vector2)transform.position).normalized : Vector2.zero;

        /// <summary>面朝方向</summary>
        public Vector2 FacingDirection => lastDirection;

        private void Awake()
        {
            rb = GetComponent<Rigidbody2D>();
            animator = GetComponent<Animator>();

            if (rb != null)
            {
                // Gravity is off and rotation frozen, so the body moves only by the velocity set
                // in FixedUpdate.
                rb.gravityScale = 0f;
                rb.freezeRotation = true;                        // 2D 不旋转
                rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;   // 防穿墙
                rb.interpolation = RigidbodyInterpolation2D.Interpolate;           // 渲染平滑
            }
        }

        void Update()
        {
            // Only the frame in which the left button goes down is handled; holding the button
            // does not re-target.
            if (Input.GetMouseButtonDown(0))
            {
                // 诊断：点击没反应时看控制台这一行。UI 挡住就停在这里不穿透。
                Debug.Log($"[点击] {DescribeClickState()}");
                // Over UI or with any listed panel open, the click is ignored entirely: no
                // dispatch, no target and no effect.
                if (!IsPointerOverUI()
                    && !NpcDialogPanel.IsOpen     // NPC 对话框打开时不让点击穿透设位移
                    && !TaskBoardPanel.IsOpen     // 村长任务面板开着也别让点击穿透去走
                    && !VillagerDialogPanel.IsOpen // 村长闲聊对话框开着也别穿透
                    && !StudentDialogPanel.IsOpen  // 学生对话开着也别穿透
                    && !QuizPanel.IsOpen          // 答题板开着也不让点击穿透走位
                    && !TeleportConfirmPanel.IsOpen  // 传送确认弹窗开着不让点击穿透走位
                    && !SkillPanel.IsOpen         // 技能面板开着不让点击穿透走位
                   )
                {
                    // An interactable under the pointer consumes the click before movement, so
                    // clicking an NPC does not also walk there.
                    if (ClickInteractDispatcher.TryDispatch(Input.mousePosition))
                    {
                        if (clickEffectOnInteractable) SpawnClickEffect();  // 开关开着才出交互点特效
                        return;
                    }
                    else
                    {
                        SetTargetFromMouse();
                        SpawnClickEffect();
                    }
                }
            }
            // Runs every frame whether or not a click happened, so the Animator parameters follow
            // the state that FixedUpdate changes.
            SyncAnimator();
        }

        void FixedUpdate()
        {
            if (targetPosition.HasValue && rb != null)
            {
                Vector2 pos = rb.position;
                Vector2 toTarget = targetPosition.Value - pos;
                float dist = toTarget.magnitude;

                // With moveSpeed 5 and Unity's default 0.02 s fixed step, step is 0.1. At 0.08
                // from the target, the player snaps there instead of overshooting.
                float step = moveSpeed * Time.fixedDeltaTime;    // 本帧能走的距离
                if (dist < step || dist <= stopDistance)
                {
                    // 【到达】
                    ArriveAtTarget();
                    return;
                }

                Vector2 dir = toTarget.normalized;
                // 【核心】沿障碍滑动：
                // CircleCastAll 向前扫，找第一个【非自身、非 Trigger】碰撞体，沿它的切线方向滑行
                Vector2 moveDir = dir;
                // Sweeps a circle of radius 0.25 up to 0.6 units ahead. These sizes are fixed here
                // and not read from the player's collider.
                RaycastHit2D[] hits = Physics2D.CircleCastAll(pos, 0.25f, dir, 0.6f);
                foreach (var hit in hits)
                {
                    // Hits on the player's own body and on triggers are skipped.
                    if (hit.rigidbody == rb) continue;   // 跳过自己
                    if (hit.collider.isTrigger) continue;           // Trigger 不是墙
                    // 去掉法线分量，沿障碍表面滑行
                    Vector2 proj = dir - hit.normal * Vector2.Dot(dir, hit.normal);
                    // A head-on hit leaves almost no tangent: dir (1, 0) on normal (-1, 0) gives
                    // (0, 0). That hit is skipped, and if no later hit qualifies the move keeps
                    // dir.
                    if (proj.sqrMagnitude < 1e-3f) continue;
                    // The tangent is flipped if it points away from the target.
                    if (Vector2.Dot(proj, toTarget) < 0) proj = -proj;
                    moveDir = proj.normalized;
                    // Only the first hit that gives a usable tangent steers the move.
                    break;
                }
                // Speed is always exactly moveSpeed, with no easing on start or arrival.
                rb.velocity = moveDir * moveSpeed;

                // 朝向用量化 8 方向
                if (Mathf.Abs(dir.x) > 0.01f || Mathf.Abs(dir.y) > 0.01f)
                    lastDirection = QuantizeTo8(dir);
            }
        }

        /// <summary>把任意方向向量贴到 8 方向
        /// 每条轴的符号由它自身大小决定</summary>
        private static Vector2 QuantizeTo8(Vector2 dir)
        {
            // For example, (0.9, 0.3) keeps only x because 0.3 < 0.383 and gives (1, 0), while
            // (0.7, -0.7) keeps both axes and gives (0.7071, -0.7071).
            float absX = Mathf.Abs(dir.x);
            float absY = Mathf.Abs(dir.y);

            // 每条轴：分量超过 sin(22.5°)≈0.383 判定为该轴有位 → 取自身符号
            float sx = absX > 0.383f ? Mathf.Sign(dir.x) : 0f;
            float sy = absY > 0.383f ? Mathf.Sign(dir.y) : 0f;

            bool hasX = sx != 0f;
            bool hasY = sy != 0f;
            if (hasX && hasY) return new Vector2(sx * 0.7071f, sy * 0.7071f); // 对角各 0.707
            if (hasX) return new Vector2(sx, 0f);
            if (hasY) return new Vector2(0f, sy);
            return Vector2.down; // 兜底：默认面朝下
        }

        /// <summary>到达目标：把位置精确设到目标点、清速度与状态——原地静止（动画靠 IsMoving=false 过渡）</summary>
        private void ArriveAtTarget()
        {
            if (rb == null) return;
            // Snaps to the target when one is set, otherwise to the current body position.
            Vector2 p = targetPosition is Vector2 t ? t : rb.position;
            rb.position = p;
            // The transform is set as well, keeping its z, so the snapped position applies to the
            // transform right away and not only to the body.
            transform.position = new Vector3(p.x, p.y, transform.position.z);
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            // 关一下再开插值，重置插值状态
            rb.interpolation = RigidbodyInterpolation2D.None;
            rb.interpolation = RigidbodyInterpolation2D.Interpolate;
            // Clearing the target last stops FixedUpdate's movement and makes IsMoving false.
            targetPosition = null;
        }

        /// <summary>立即停下：速度归零 + 清目标，动画立刻转静止</summary>
        private void StopPhysics()
        {
            // Unlike ArriveAtTarget, the body stays where it is instead of snapping to the target.
            if (rb != null) { rb.velocity = Vector2.zero; rb.angularVelocity = 0f; }
            targetPosition = null;         // IsMoving=false 立刻生效，动画下帧切 Idle
        }

        /// <summary>鼠标指针下面压着 UI 吗？（开背包/商店时点按钮区域，避免角色也被设去走）
        /// 委托给全游戏统一的 UIPointer.IsOverUI()。</summary>
        private bool IsPointerOverUI()
        {
            return UIPointer.IsOverUI();
        }

        /// <summary>点击点下有没有交互物（交给 ClickInteractDispatcher.TryDispatch 处理）</summary>
        private bool IsPointerOnInteractable()
        {
            return ClickInteractDispatcher.TryDispatch(Input.mousePosition);
        }

        /// <summary>诊断字符串：点击那刻关键读数 + UI 命中链</summary>
        private string DescribeClickState()
        {
            string world = "无相机";
            string nearby = "无";
            if (Camera.main != null)
            {
                Vector3 sp = Input.mousePosition;
                // Depth is the camera's distance from z = 0, which places the click on that plane.
                // SetTargetFromMouse and SpawnClickEffect use the same formula.
                sp.z = Mathf.Abs(Camera.main.transform.position.z);   // 深度 = 相机到 2D 平面的距离
                Vector3 wp = Camera.main.ScreenToWorldPoint(sp);
                world = $"({wp.x:F1},{wp.y:F1})";
                Collider2D[] hits = Physics2D.OverlapPointAll((Vector2)wp);
                if (hits != null && hits.Length > 0)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // Names at most the first six overlapping colliders and skips null entries.
                    for (int i = 0; i < hits.Length && i < 6; i++)
                    {
                        if (hits[i] == null) continue;
                        if (sb.Length > 0) sb.Append(" , ");
                        sb.Append(hits[i].gameObject.name);
                    }
                    if (sb.Length > 0) nearby = sb.ToString();
                }
            }
            string uiHits = UIPointer.DumpUIHits(Input.mousePosition);
            return $"屏幕({Input.mousePosition.x:F0},{Input.mousePosition.y:F0}) 世界{world} " +
                   $"| IsOverUI={UIPointer.IsOverUI()} | 附近碰撞体=[{nearby}] | " +
                   $"命中的UI=[{uiHits}]";
        }

        /// <summary>把鼠标屏幕点击点转换成世界坐标，存为目标点</summary>
        private void SetTargetFromMouse()
        {
            Vector3 mouse = Input.mousePosition;
            // Same screen-to-world conversion as SpawnClickEffect, so the walk target and the
            // effect land on the same point.
            mouse.z = Mathf.Abs(Camera.main.transform.position.z);
            Vector3 wp = Camera.main.ScreenToWorldPoint(mouse);
            wp.z = clickZ;
            // Replaces any current target, whether it came from an earlier click or from
            // SetTarget.
            targetPosition = new Vector2(wp.x, wp.y);
        }

        /// <summary>点击处生成特效预制体（挂 ClickEffect 的）；没配预制体就啥也不做。
        /// 位置=屏幕点击点转世界坐标（和 SetTargetFromMouse 同一坐标系，特效刷在你点的地方）</summary>
        private void SpawnClickEffect()
        {
            // With no prefab or no main camera, nothing is spawned and no error is raised.
            if (clickEffectPrefab == null || Camera.main == null) return;
            Vector3 mouse = Input.mousePosition;
            mouse.z = Mathf.Abs(Camera.main.transform.position.z);
            Vector3 wp = Camera.main.ScreenToWorldPoint(mouse);
            wp.z = clickZ;
            Instantiate(clickEffectPrefab, wp, Quaternion.identity);
        }

        // ====== 程序化目标入口（方便寻路 AI 调用）======

        /// <summary>程序化设置目标点（寻路 AI 用）</summary>
        public void SetTarget(Vector2 worldPosition)
        {
            // The point is used as given, with no MapBoundary clamping or reachability check.
            // Movement starts on the next FixedUpdate.
            targetPosition = worldPosition;
        }

        /// <summary>程序化停止移动</summary>
        public void StopMoving()
        {
            // Stops in place immediately instead of snapping to the target.
            StopPhysics();
        }

        /// <summary>把当前移动状态 + 朝向同步给 Animator 参数（参数不存在则跳过，避免报错）</summary>
        private void SyncAnimator()
        {
            if (animator == null) return;
            // Each parameter is set only if the controller declares it, so a controller missing
            // one of them still receives the others.
            if (HasParam(isMovingParam)) animator.SetBool(isMovingParam, IsMoving);
            if (HasParam(moveXParam)) animator.SetFloat(moveXParam, lastDirection.x);
            if (HasParam(moveYParam)) animator.SetFloat(moveYParam, lastDirection.y);
        }

        /// <summary>
        /// Linear scan of animator.parameters by exact name, run for each of the three names every
        /// frame.
        /// </summary>
        private bool HasParam(string name)
        {
            if (animator == null) return false;
            foreach (AnimatorControllerParameter p in animator.parameters)
                if (p.name == name) return true;
            return false;
        }
    }
}
