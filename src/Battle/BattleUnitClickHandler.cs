/*
 * Makes a battle unit clickable and highlights it on hover. BattleSceneController adds this
 * component next to a SpriteRenderer and a BoxCollider2D, then calls Init; until Init runs, clicks
 * are ignored and nothing is highlighted. Each frame, Update refits the collider to the current
 * sprite frame. It then shows a tinted child renderer that copies that frame, but only while the
 * pointer is over the collider and the unit is a legal target. A click that is not over UI is
 * passed to BattleManager.OnUnitClicked along with the entity.
 */
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// 战斗单位点击处理：靠碰撞体 + OnMouseDown() 选目标。
    ///
    /// 谁用：
    ///   - 敌方怪物：活着时可点，玩家点它选攻击目标
    ///   - 玩家自己：选目标状态下可点
    ///
    /// 视觉反馈：
    ///   鼠标悬停 + 当前合法时，单位上叠一张半透明亮色副本。
    /// </summary>
    public class BattleUnitClickHandler : MonoBehaviour
    {
        /// <summary>
        /// SyncHighlight caps the alpha at 0.6, so a value of 0.8 set here is drawn at 0.6.
        /// </summary>
        [Tooltip("悬停高亮颜色（和 NPC 同款：叠在原图上的半透明亮黄色）。Alpha 控制高亮强弱：0.3 微亮、0.45 明显（代码里封顶 0.6，避免完全盖住立绘）")]
        public Color highlightColor = new Color(1f, 0.93f, 0.55f, 0.45f);
        [Tooltip("勾选后：每帧把碰撞体对齐当前动画帧的精灵显示区域（角色是动画驱动的，图每帧在换，必须跟着换）。关掉就完全不动你手调的碰撞体")]
        public bool autoFitCollider = true;

        private BattleManager battle;
        private BattleEntity self;
        private SpriteRenderer sr;          // 本体（被点击的那张）
        private BoxCollider2D col;
        private Sprite lastFitSprite;       // 上次对齐碰撞体用的那帧
        private SpriteRenderer highlightRenderer;   // 动态创建的高亮副本（叠在本体上）
        /// <summary>
        /// Unity only raises the mouse enter and exit events because a collider is present on this
        /// object.
        /// </summary>
        private bool hovering;              // 鼠标现在悬停在自己的碰撞体上（OnMouseEnter/Exit 维护）

        /// <summary>绑定战斗逻辑和对应的战斗单位</summary>
        public void Init(BattleManager battleManager, BattleEntity entity)
        {
            battle = battleManager;
            self = entity;
            sr = GetComponent<SpriteRenderer>();
            col = GetComponent<BoxCollider2D>();
        }

        /// <summary>鼠标开始悬停到碰撞体上</summary>
        private void OnMouseEnter() { hovering = true; }

        /// <summary>鼠标离开碰撞体</summary>
        private void OnMouseExit() { hovering = false; }

        /// <summary>禁用时隐藏高亮</summary>
        private void OnDisable()
        {
            if (highlightRenderer != null) highlightRenderer.enabled = false;
        }

        /// <summary>每帧：对齐动画帧的碰撞体 + 悬停高亮</summary>
        private void Update()
        {
            SyncCollider();
            bool show = hovering && CanHighlight();
            // The child renderer is created on the first frame a highlight is actually needed, so
            // units that are never hovered never get one.
            if (show) SyncHighlight();   // 只在"要显示"的那一帧建/换高亮
            if (highlightRenderer != null) highlightRenderer.enabled = show;
        }

        // ================================================================
        //  悬停高亮
        //   - 所有合法目标（敌人 / 选敌状态下的玩家）都叠亮色副本
        //   - 本体不动，只叠一张动态创建的副本（复制当前帧图片，跟着动画变）
        // ================================================================

        /// <summary>当前状态下，这个单位是不是合法目标</summary>
        private bool CanHighlight()
        {
            if (self == null || sr == null) return false;
            if (IsPointerOverUI()) return false;

            if (self.side == BattleSide.Enemy)
                return self.IsAlive;                    // 敌方只要活着就能点
            return battle != null && battle.IsSelectingTarget;   // 玩家：选目标状态下才算
        }

        /// <summary>让碰撞体和"当前动画帧的实际显示区域"一致</summary>
        private void SyncCollider()
        {
            if (!autoFitCollider || col == null || sr == null) return;
            // Refits only when the frame changes, so a held frame costs no collider writes.
            if (sr.sprite == null || sr.sprite == lastFitSprite) return;

            lastFitSprite = sr.sprite;
            // Sprite bounds are in the object's local space, the same space as the collider's
            // offset and size, so the transform's scale applies to both.
            Bounds b = sr.sprite.bounds;                // local 空间
            col.offset = b.center;
            col.size = b.size;
        }

        /// <summary>鼠标当前是不是落在 UI 上（点按钮时不能透传到战斗单位）</summary>
        private static bool IsPointerOverUI() => MMO.Core.UIPointer.IsOverUI();

        /// <summary>保证高亮副本的图片 = 本体正在显示的那一帧</summary>
        private void SyncHighlight()
        {
            if (sr.sprite == null) return;

            if (highlightRenderer == null)
                highlightRenderer = CreateHighlightLayer();

            highlightRenderer.sprite = sr.sprite;
            highlightRenderer.flipX = sr.flipX;
            highlightRenderer.flipY = sr.flipY;

            // Alpha 封顶 0.6，不小心拉高也不会把原图盖住
            Color c = highlightColor;
            c.a = Mathf.Min(c.a, 0.6f);
            highlightRenderer.color = c;
        }

        /// <summary>高亮副本：挂在本体下，layer/sortingLayer 对齐、order + 1，不碰本体</summary>
        private SpriteRenderer CreateHighlightLayer()
        {
            GameObject go = new GameObject("Highlight");
            // Passing false keeps the local position zero, so the copy sits exactly on the body
            // and moves with it.
            go.transform.SetParent(sr.transform, false);          // 跟着本体走
            go.transform.localPosition = Vector3.zero;
            go.transform.localScale = Vector3.one;
            go.layer = sr.gameObject.layer;

            SpriteRenderer hl = go.AddComponent<SpriteRenderer>();
            hl.sortingLayerID = sr.sortingLayerID;
            // One order above the body, so the tint draws on top of it within the same sorting
            // layer.
            hl.sortingOrder = sr.sortingOrder + 1;
            hl.enabled = false;         // 默认隐藏，没人悬停时不显示
            return hl;
        }

        private void OnMouseDown()
        {
            // Clicks that arrive before Init has run are ignored.
            if (battle == null || self == null) return;
            // 玩家正在点 UI 时不处理，避免点击透传
            if (IsPointerOverUI()) return;
            battle.OnUnitClicked(self);
        }
    }
}
