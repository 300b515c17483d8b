/*
 * Turns all of the player's tick items into one reward box beside this NPC. A click passes panel,
 * UI and distance gates, then opens an InstanceRewardPanel created on first use. The panel's text
 * shows the current tick count unless dialogText overrides it, and GiveReward is passed as the
 * button callback. GiveReward consumes every tick, chooses a tier from the count and spawns the
 * treasure prefab at treasureOffset with that tier. The dialog instance and the MapPlayer are
 * cached after their first lookup.
 */
using MMO.Core;
using MMO.UI;
using UnityEngine;

namespace MMO.Gameplay
{
    // 副本末尾的奖励 NPC
    // ================================================================
    // 点 NPC 弹兑换框（立绘 + 文字 + 「兑换奖励」）：
    //   [兑换奖励] → 身上所有对勾（物品名「对勾」）一次性换成一只宝箱，放在 NPC 旁边：
    //                ≥8 箱1｜6-7 箱2｜4-5 箱3｜1-3 箱4
    //                · 玩家空了（0 个对勾）→ 不放箱子，只给台词
    //
    // 怎么用（场景作者操作清单）：
    //   ① NPC 物体挂本脚本（距离、名字、立绘取自同物体上的 NpcInteraction）
    //   ② treasurePrefab 拖宝箱预制体（挂 InstanceTreasureBox）
    //   ③ dialogPrefab 拖兑换框预制体（挂 InstanceRewardPanel）
    // ================================================================
    public class InstanceRewardNPC : MonoBehaviour
    {
        // ---------- 奖励宝箱 ----------
        [Header("=== 兑换设置 ===")]
        [Tooltip("必填：宝箱预制体（SpriteRenderer 箱子图 + Collider2D + 挂 InstanceTreasureBox 脚本）。没配则收不了对勾")]
        public GameObject treasurePrefab;

        // ---------- 对话框 ----------
        [Header("=== 对话框 ===")]
        [Tooltip("必填：兑换框预制体（挂 InstanceRewardPanel 的专用弹窗：台词 + 一个「兑换奖励」按钮）")]
        public GameObject dialogPrefab;

        /// <summary>
        /// Added to this NPC's world position; the box is not parented to the NPC.
        /// </summary>
        [Tooltip("宝箱相对本 NPC 的出现位置偏移（默认出现在右侧 1.5 格）")]
        public Vector3 treasureOffset = new Vector3(1.5f, 0f, 0f);

        /// <summary>
        /// Any non-empty text replaces the default line, which is the only text that includes the
        /// live tick count.
        /// </summary>
        [TextArea(1, 4)]
        [Tooltip("对话框台词（选填）。留空用默认文案（默认文案会自动带上当前对勾数量）")]
        public string dialogText = "";

        /// <summary>
        /// An empty string is passed on as is, and the panel still assigns it because it only skips
        /// null.
        /// </summary>
        [Tooltip("「兑换奖励」按钮显示的文字（选填），留空用按钮预制体上写好的文字")]
        public string confirmButtonText = "";

        // ---------- 私有状态 ----------
        public bool HandlesClick => true;

        /// <summary>
        /// Created on the first successful click and reused afterwards.
        /// </summary>
        private InstanceRewardPanel dialog;
        /// <summary>
        /// Cached after the first successful FindObjectOfType; a null result is retried on the next
        /// click.
        /// </summary>
        private MapPlayer player;

        // NPC 的鼠标点击入口；有面板开着时不响应
        private void OnMouseDown()
        {
            // Any listed panel being open, including this NPC's own reward panel, swallows the
            // click.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen
                || StudentDialogPanel.IsOpen || QuizPanel.IsOpen || CookPanel.IsOpen
                || TeleportConfirmPanel.IsOpen || InstanceRewardPanel.IsOpen
                || SkillPanel.IsOpen)
            {
                return;
            }
            if (UIPointer.IsOverUI())
            {
                return;
            }
            if (!IsPlayerInRange())
            {
                return;
            }
            OpenDialog();
        }

        private void OpenDialog()
        {
            if (dialog == null)
            {
                dialog = CreateDialog();
                if (dialog == null)
                {
                    return;
                }
            }

            GameManager gm = GameManager.Instance;
            PlayerData d = gm != null ? gm.Player : null;
            // Counts ticks without removing them; the count is only for the default text, and it
            // is 0 when there is no player data.
            int ticks = d != null ? d.CountIngredientInBag(PlayerData.TICK_ITEM_ID) : 0;
            NpcInteraction ni = GetComponent<NpcInteraction>();
            string npcName = ni != null ? ni.npcName : name;
            Sprite portrait = ni != null ? ni.portrait : null;
            string line = !string.IsNullOrEmpty(dialogText)
                ? dialogText
                : "你身上有 " + ticks + " 个对勾。点击「兑换奖励」交出全部对勾兑换宝箱——攒满 8 个能开最好的箱子！"
                  + "交出后记得点开箱子，走了可就没了。";
            // The panel closes itself before calling GiveReward.
            dialog.Open(npcName, portrait, line, GiveReward, confirmButtonText);
        }

        // 兑换：身上所有对勾换成一只宝箱放到 NPC 旁。宝箱预制体必须配：没配 → 不收对勾、只报错
        private void GiveReward()
        {
            GameManager gm = GameManager.Instance;
            PlayerData d = gm != null ? gm.Player : null;
            if (d == null)
            {
                return;
            }
            // Checked before anything is consumed, so a missing prefab never costs the player
            // ticks.
            if (treasurePrefab == null)
            {
                Debug.LogError("[InstanceRewardNPC] 没配宝箱预制体（treasurePrefab），无法放箱。请选中本 NPC，把宝箱预制体拖到该字段", this);
                return;
            }

            // Every tick is removed in one call, and the returned count drives everything below.
            int ticks = d.ConsumeAllItemsByName(PlayerData.TICK_ITEM_ID);
            // Zero ticks ends here with a message and no box; otherwise the tier is chosen from
            // the count, for example 9→0, 7→1, 4→2 and 2→3, with the box number being tier+1 as in
            // the log.
            if (ticks <= 0)
            {
                BattleRewardHUD.ShowMessage("你身上没有对勾，先去答题吧！");
                return;
            }
            // 对勾数决定档次：0 = 箱1（最好）… 3 = 箱4
            int tier = ticks >= 8 ? 0 : ticks >= 6 ? 1 : ticks >= 4 ? 2 : 3;
            // The box appears at a fixed offset, so repeated exchanges stack boxes on the same
            // spot.
            Vector3 pos = transform.position + treasureOffset;
            GameObject go = Instantiate(treasurePrefab, pos, Quaternion.identity);
            go.name = "副本宝箱(动态)";
            InstanceTreasureBox box = go.GetComponent<InstanceTreasureBox>();
            if (box != null)
            {
                // Hands the box both the tier and the raw tick count.
                box.SetTier(tier, ticks);
            }
            else
            {
                // By this point the ticks are already gone and the box stays in the scene without
                // a tier.
                Debug.LogError("[InstanceRewardNPC] 宝箱预制体上没挂 InstanceTreasureBox 脚本，点箱子不会有奖励", this);
            }

            BattleRewardHUD.ShowMessage("交出 " + ticks + " 个对勾，宝箱出现了！快点击它开奖励！");
            Debug.Log("[InstanceRewardNPC] 收 " + ticks + " 个对勾 → 放出箱" + (tier + 1));
        }

        // 按 dialogPrefab 动态生成兑换框，挂到场景里的 Canvas 下
        private InstanceRewardPanel CreateDialog()
        {
            // A null return makes OpenDialog stop, so every click retries and logs again until
            // this is set.
            if (dialogPrefab == null)
            {
                Debug.LogError("[InstanceRewardNPC] 没配 dialogPrefab（兑换框预制体），点 NPC 不会弹框。做一个挂 InstanceRewardPanel 的弹窗预制体拖到该字段", this);
                return null;
            }

            GameObject go = Instantiate(dialogPrefab);
            go.name = "RewardConfirm(动态)";
            // Kept hidden until Open is called.
            go.SetActive(false);

            Canvas c = FindObjectOfType<Canvas>();
            if (c != null)
            {
                // Keeps the prefab's local UI layout under the first Canvas that is found.
                go.transform.SetParent(c.transform, false);
            }
            else
            {
                Debug.LogWarning("[InstanceRewardNPC] 场景里找不到 Canvas，兑换框可能显示不出来", this);
            }

            InstanceRewardPanel panel = go.GetComponent<InstanceRewardPanel>();
            if (panel != null)
            {
                // Set after Instantiate; this instance's visibility is then driven only by Open
                // and Close.
                panel.isDynamic = true;
            }
            else
            {
                Debug.LogError("[InstanceRewardNPC] dialogPrefab 上没挂 InstanceRewardPanel 脚本，请检查拖的是不是兑换框预制体", this);
                // Destroys the unusable clone so no dead panel is left under the Canvas.
                Destroy(go);
            }
            return panel;
        }

        // 距离判定（交互距离走 NpcInteraction.interactDistance，没挂时用 5）
        private bool IsPlayerInRange()
        {
            // Same range rule as CookTaskRat: the NPC interaction distance or 5, measured in 2D.
            NpcInteraction npc = GetComponent<NpcInteraction>();
            float dist = npc != null ? npc.interactDistance : 5f;

            if (player == null)
            {
                player = FindObjectOfType<MapPlayer>();
                if (player == null)
                {
                    return false;
                }
            }
            return Vector2.Distance(transform.position, player.transform.position) <= dist;
        }
    }
}
