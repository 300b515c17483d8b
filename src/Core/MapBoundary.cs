/*
 * Stores a world-space rectangle. Other code keeps points inside it by passing them to
 * ClampPosition, and the rectangle is drawn in the Scene view while the object is selected.
 */
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 地图边界：记录一块矩形范围（世界坐标），供外部把目标点钳在边界内；
    /// 选中时在 Scene 视图里画出边界框。
    /// </summary>
    public class MapBoundary : MonoBehaviour
    {
        [Header("边界范围（世界坐标）")]
        public Vector2 minBound = new Vector2(-20f, -20f);
        public Vector2 maxBound = new Vector2(20f, 20f);

        private void LateUpdate()
        {
        }

        /// <summary>把外部给出的目标点钳在边界内（别让玩家走出去）</summary>
        public Vector3 ClampPosition(Vector3 pos)
        {
            // Only x and y are clamped and z passes through. For example, (25, -3, 1) with the
            // default bounds becomes (20, -3, 1).
            pos.x = Mathf.Clamp(pos.x, minBound.x, maxBound.x);
            pos.y = Mathf.Clamp(pos.y, minBound.y, maxBound.y);
            return pos;
        }

        /// <summary>Scene 视图里画出边界框（编辑器辅助，游戏里看不见，只选中时画）</summary>
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.green;
            Vector3 center = (minBound + maxBound) / 2f;
            Vector3 size = maxBound - minBound;
            Gizmos.DrawWireCube(center, size);
        }
    }
}
