/*
 * Copies the configured sortingOrder onto this object's Renderer when the object wakes and
 * whenever the value is edited in the Inspector. Does nothing if there is no Renderer.
 */
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 给地图上的 TextMeshPro（如"国王"）用：让它的渲染顺序始终高于
    /// 地砖（Order=1）和建筑（Order=10），确保文字永远不被遮挡。
    /// </summary>
    public class WorldTextSorter : MonoBehaviour
    {
        [Tooltip("渲染排序值，越大越靠前。地砖=1、建筑=10、玩家=100；文字给 1000 永远最前")]
        public int sortingOrder = 1000;

        void Awake()
        {
            Renderer rend = GetComponent<Renderer>();
            if (rend != null)
                rend.sortingOrder = sortingOrder;
        }

        void OnValidate()
        {
            // 编辑器里改值时实时生效，方便调试
            Renderer rend = GetComponent<Renderer>();
            if (rend != null)
                rend.sortingOrder = sortingOrder;
        }
    }
}
