/*
 * Sets sprite sortingOrder every LateUpdate from world Y, so objects lower on screen draw in
 * front. The order is baseOrder minus y times orderPerUnit, rounded; for example, 10 − 2.34 × 10 =
 * −13.4 rounds to −13. When applyToChildren is on, child SpriteRenderers gathered in Awake,
 * including inactive ones, each get the same formula from their own Y.
 */
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// Y-based sorting: lower on screen (smaller Y) renders in front.
    /// Attach to Player, Monster, Building, NPC.
    /// </summary>
    public class YSorter : MonoBehaviour
    {
        [Header("基础层级（不同类别设不同值）")]
        [Tooltip("地面=0，建筑=10，玩家=100，玩家头顶UI=200")]
        public int baseOrder = 10;

        [Header("排序强度")]
        [Tooltip("Y 每差多少单位，SortingOrder 差 1。越大区分越明显")]
        public float orderPerUnit = 10f;

        [Header("是否同时排序所有子物体")]
        [Tooltip("勾选后，会把所有子物体的 SpriteRenderer 一起按 Y 排序")]
        public bool applyToChildren = false;

        private SpriteRenderer selfRenderer;
        private SpriteRenderer[] childRenderers;

        void Awake()
        {
            selfRenderer = GetComponent<SpriteRenderer>();
            // Read only in Awake: toggling it later, or adding children afterwards, changes
            // nothing until the component wakes again.
            if (applyToChildren)
            {
                childRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            }
        }

        void LateUpdate()
        {
            // Y 越小（越下面）→ 计算出的值越大 → SortingOrder 越大 → 前面
            float calculated = baseOrder - transform.position.y * orderPerUnit;

            // 自身精灵
            if (selfRenderer != null)
            {
                selfRenderer.sortingOrder = Mathf.RoundToInt(calculated);
            }

            // 子物体精灵（独立排序，用自己的 Y）
            if (childRenderers != null)
            {
                foreach (var sr in childRenderers)
                {
                    // Skips the object's own renderer, which GetComponentsInChildren also returns,
                    // so it keeps the order based on its transform.
                    if (sr == selfRenderer) continue;
                    sr.sortingOrder = Mathf.RoundToInt(
                        baseOrder - sr.transform.position.y * orderPerUnit);
                }
            }
        }

        /// <summary>
        /// Unity calls this when the component is added or reset in the editor. A PlayerController
        /// or an Animator sets the order to 100; otherwise the field default of 10 stays.
        /// </summary>
        void Reset()
        {
            // 自动根据组件类型推断常见值（仅作参考）
            if (GetComponent<PlayerController>() != null)
                baseOrder = 100;
            else if (GetComponent<Animator>() != null)
                baseOrder = 100;
        }
    }
}
