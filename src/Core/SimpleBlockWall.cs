/*
 * Keeps one Transform out of a 2D box without using physics. Each LateUpdate it tests the position
 * against the BoxCollider2D's world bounds and, if inside, shifts it past the nearest edge by an
 * extra margin.
 */
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 劝退墙：玩家只要处在碰撞盒范围内，每帧都会被推到最近的那条边外（再留出 margin 的距离）。
    /// 不依赖物理碰撞（碰撞盒是否为 Is Trigger 都一样生效），在 LateUpdate 里按位置判断。
    /// 使用方法：挂在带 BoxCollider2D 的物体上；player 留空时自动查找场景里的 PlayerController。
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public class SimpleBlockWall : MonoBehaviour
    {
        [Header("要挡住的玩家")]
        public Transform player;
        [Tooltip("碰撞盒(Box Collider 2D)的边距留白，防止角色贴脸")]
        public float margin = 0.3f;

        private BoxCollider2D box;

        private void Awake()
        {
            box = GetComponent<BoxCollider2D>();
            if (player == null)
            {
                // 留空时用场景里的 PlayerController 所在物体
                PlayerController pc = FindFirstObjectByType<PlayerController>();
                if (pc != null) player = pc.transform;
            }
        }

        // 用 LateUpdate 确保在玩家移动脚本之后检测位置
        private void LateUpdate()
        {
            if (player == null || box == null) return;

            // bounds is the world-space axis-aligned box, so a rotated collider is tested as its
            // enclosing rectangle.
            Bounds b = box.bounds;
            Vector2 playerPos = (Vector2)player.position;

            // 玩家走进了碰撞盒 —— 无论经什么方式跑进来的，都立刻推出去
            if (b.Contains(playerPos))
            {
                float left = playerPos.x - b.min.x;
                float right = b.max.x - playerPos.x;
                float bottom = playerPos.y - b.min.y;
                float top = b.max.y - playerPos.y;

                // Example: a box with x from 0 to 4 and y from 0 to 2, player at (1, 1.5). The
                // distances are left 1, right 3, bottom 1.5, top 0.5, so top wins and the player
                // moves up 0.8, to y 2.3.
                float minD = Mathf.Min(left, right, bottom, top);

                Vector2 pushDir = Vector2.zero;
                // Exact ties resolve in the order left, right, bottom, top.
                if (minD == left)        pushDir = new Vector2(-(left + margin), 0);
                else if (minD == right)  pushDir = new Vector2(right + margin, 0);
                else if (minD == bottom) pushDir = new Vector2(0, -(bottom + margin));
                else                     pushDir = new Vector2(0, top + margin);

                // The Transform is moved directly, not through a Rigidbody2D.
                player.position += (Vector3)pushDir;
            }
        }

        private void OnDrawGizmos()
        {
            BoxCollider2D col = GetComponent<BoxCollider2D>();
            if (col == null) return;
            Gizmos.color = Color.red;
            // Draws the collider's local size around its world centre; transform scale and
            // rotation are not applied to the drawn box.
            Vector2 center = transform.TransformPoint(col.offset);
            Vector2 size = col.size;
            Gizmos.DrawWireCube(center, size);
        }
    }
}
