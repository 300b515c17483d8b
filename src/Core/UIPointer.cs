/*
 * Answers whether the pointer (first touch or mouse) is over UI, using the current EventSystem.
 * IsOverUI checks each live touch by finger id, then the default pointer, then falls back to a
 * direct raycast at ScreenPosition through RaycastUIAt. DumpUIHits lists the names of hit objects
 * for debugging. Both raycast helpers clear and refill the one static result list, so its contents
 * only hold until the next call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MMO.Core
{
    public static class UIPointer
    {
        public static Vector2 ScreenPosition
        {
            get
            {
                // While any touch exists, the first touch's position is used and the mouse is
                // ignored.
                if (Input.touchCount > 0)
                    return Input.GetTouch(0).position;
                return Input.mousePosition;
            }
        }

        public static bool IsOverUI()
        {
            EventSystem es = EventSystem.current;
            // With no EventSystem in the scene, nothing counts as UI.
            if (es == null) return false;

            if (Input.touchCount > 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    // Touches that are lifting or cancelled are skipped, so a finger leaving a
                    // button does not still count as over UI.
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                        continue;
                    if (es.IsPointerOverGameObject(t.fingerId))
                        return true;
                }
            }

            if (es.IsPointerOverGameObject())
                return true;

            // The last resort is a direct raycast at the current pointer position. A first touch
            // that is lifting or cancelled is not raycast, for the same reason as in the loop.
            if (Input.touchCount > 0 &&
                (Input.GetTouch(0).phase == TouchPhase.Ended || Input.GetTouch(0).phase == TouchPhase.Canceled))
                return false;
            return RaycastUIAt(ScreenPosition);
        }

        /// <summary>对指定屏幕点做 UI Raycast，比单纯 EventSystem 更直接（调试/兜底）</summary>
        public static bool RaycastUIAt(Vector2 screenPos)
        {
            EventSystem es = EventSystem.current;
            if (es == null)
                return false;

            raycastCache.Clear();
            var data = new PointerEventData(es) { position = screenPos };
            es.RaycastAll(data, raycastCache);
            // Counts a hit on any raycast target, so any UI element under the point returns true.
            return raycastCache.Count > 0;
        }

        public static string DumpUIHits(Vector2 screenPos)
        {
            EventSystem es = EventSystem.current;
            if (es == null)
                return "无EventSystem";

            raycastCache.Clear();
            var data = new PointerEventData(es) { position = screenPos };
            es.RaycastAll(data, raycastCache);
            if (raycastCache.Count == 0)
                return "无UI命中";

            var sb = new System.Text.StringBuilder();
            // Lists at most the first six hits, in the order RaycastAll returned them, separated
            // by " , ".
            for (int i = 0; i < raycastCache.Count && i < 6; i++)
            {
                if (i > 0)
                    sb.Append(" , ");
                sb.Append(raycastCache[i].gameObject.name);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Allocated once with room for 8 results and reused by both raycast helpers to avoid a new
        /// list per call.
        /// </summary>
        private static readonly List<RaycastResult> raycastCache = new List<RaycastResult>(8);
    }
}
