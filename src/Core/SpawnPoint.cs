/*
 * Marks a scene position with editor gizmos drawn at its Transform: a wire sphere plus an upward
 * line at all times, and a larger sphere when the object is selected. It has no runtime behaviour
 * of its own.
 */
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 传送落地点标记：挂在场景里的物体上，用它的位置标出落地点。
    /// 编辑器 Scene 视图里画一个圆圈和一条竖线标出位置，选中时再画一个大一点的圈。
    /// </summary>
    public class SpawnPoint : MonoBehaviour
    {
        [Header("Scene 视图显示（只影响编辑器，不影响游戏）")]
        [Tooltip("圆圈颜色")]
        public Color gizmoColor = new Color(0f, 1f, 1f, 0.9f);
        [Tooltip("圆圈半径（世界单位）")]
        public float gizmoRadius = 0.5f;
        
        
        void OnDrawGizmos()
        {
            Gizmos.color = gizmoColor;
            Gizmos.DrawWireSphere(transform.position, gizmoRadius);
            // The line is twice the radius long, so with the default 0.5 it reaches one unit above
            // the point.
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * gizmoRadius * 2f);
        }

        // 选中时画粗一点，方便在场景里看清楚哪个是它
        void OnDrawGizmosSelected()
        {
            Gizmos.color = gizmoColor;
            // The radius is scaled by 1.3, giving 0.65 with the default.
            Gizmos.DrawWireSphere(transform.position, gizmoRadius * 1.3f);
        }
    }
}
