using UnityEngine;
using MMO.Gameplay;  // VillagerNPC / StudentNPC / CookNPC / TeleporterNPC / InstanceTreasureBox …

namespace MMO.Core
{
    /// <summary>
    /// 地图点击分流：左键点下时问一声「点到的是不是可交互的东西」。
    /// 是（NPC、老鼠、宝箱……）→ 返回 true，角色不往那儿走；不是 → 返回 false，角色照常走过去。
    ///
    /// 【注意】这里只负责判断，不负责触发：那些脚本自己靠 OnMouseDown 收点击，
    /// 引擎已经给它们发过一次了，这里再调一次就会弹两次框。
    /// </summary>
    public static class ClickInteractDispatcher
    {
        public static bool TryDispatch(Vector2 screenPosition)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;

            // Same conversion as PlayerController: depth is the camera's distance to the z = 0
            // plane, and only x and y are tested.
            Vector3 sp = screenPosition;
            sp.z = Mathf.Abs(cam.transform.position.z);
            Vector3 wp = cam.ScreenToWorldPoint(sp);

            Collider2D[] hits = Physics2D.OverlapPointAll((Vector2)wp);
            if (hits == null) return false;
            foreach (Collider2D hit in hits)
            {
                if (hit != null && IsInteractable(hit)) return true;
            }
            return false;
        }

        /// <summary>
        /// 碰撞体（或它的父物体）上挂着会响应点击的脚本吗。
        /// HandlesClick 为 false 的 NPC 脚本不接管点击，除非同一物体上还有 NpcInteraction。
        /// </summary>
        static bool IsInteractable(Collider2D hit)
        {
            if (hit.GetComponentInParent<NpcInteraction>() != null) return true;

            VillagerNPC villager = hit.GetComponentInParent<VillagerNPC>();
            if (villager != null && villager.HandlesClick) return true;
            StudentNPC student = hit.GetComponentInParent<StudentNPC>();
            if (student != null && student.HandlesClick) return true;
            CookNPC cook = hit.GetComponentInParent<CookNPC>();
            if (cook != null && cook.HandlesClick) return true;
            TeleporterNPC tele = hit.GetComponentInParent<TeleporterNPC>();
            if (tele != null && tele.HandlesClick) return true;
            RandomTeleporterNPC randomTele = hit.GetComponentInParent<RandomTeleporterNPC>();
            if (randomTele != null && randomTele.HandlesClick) return true;
            CookTaskRat rat = hit.GetComponentInParent<CookTaskRat>();
            if (rat != null && rat.HandlesClick) return true;
            WordFillNPC word = hit.GetComponentInParent<WordFillNPC>();
            if (word != null && word.HandlesClick) return true;
            InstanceRewardNPC reward = hit.GetComponentInParent<InstanceRewardNPC>();
            if (reward != null && reward.HandlesClick) return true;

            // 副本宝箱：点开领奖
            return hit.GetComponentInParent<InstanceTreasureBox>() != null;
        }
    }
}
