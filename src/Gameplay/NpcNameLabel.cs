/*
 * Sets this object's TextMeshPro text and sorting order once, at Awake.
 */
using UnityEngine;
using TMPro;
using MMO.Core;

namespace MMO.Gameplay
{
    /// <summary>
    /// 给 NPC 头顶挂名字：名字留空就取父物体 NpcInteraction 的 NPC 名字，
    /// 再设到 TextMeshPro 上，并设置渲染层级。
    /// </summary>
    [RequireComponent(typeof(TextMeshPro))]
    public class NpcNameLabel : MonoBehaviour
    {
        [Tooltip("显示的名字。留空 = 自动取父物体 NpcInteraction 的 NPC 名字")]
        public string npcName = "";
        [Tooltip("渲染层级（越大越靠前）。9999 = 盖过游戏里一切图片")]
        public int sortingOrder = 9999;

        void Awake()
        {
            var t = GetComponent<TextMeshPro>();
            // An empty name is filled from the nearest NpcInteraction on this object or a parent.
            // If none is found, the label text stays empty.
            if (string.IsNullOrEmpty(npcName))
            {
                var npc = GetComponentInParent<NpcInteraction>();
                if (npc != null) npcName = npc.npcName;
            }
            if (t != null)
            {
                t.text = npcName;
                t.sortingOrder = sortingOrder;
            }
        }
    }
}
