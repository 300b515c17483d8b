/*
 * Opens a cook dialog when this NPC is clicked. OnMouseDown ignores the click unless a prefab is
 * set, none of the listed panels is open, the pointer is not over UI and the player is within
 * range. OpenDialog builds the dialog once and reuses it on later clicks. CreateDialog
 * instantiates the prefab inactive, parents it under the first Canvas found and marks it dynamic.
 * If the copy has no CookPanel, it is destroyed and null is returned, so the next click tries
 * again.
 */
using MMO.UI;
using UnityEngine;

namespace MMO.Gameplay
{
    /// <summary>
    /// 厨师 NPC：进入交互范围，点一下角色弹出厨师做饭界面。
    /// 挂在厨师 NPC 物体上（要有点击检测 Collider2D）。
    /// 流程参考 NpcDialog.cs：找玩家判范围 + OnMouseDown + 动态实例化 Canvas 对话框。
    /// </summary>
    public class CookNPC : MonoBehaviour
    {
        [Header("=== 厨师对话框 ===")]
        [Tooltip("必填：厨师对话框预制体（挂 CookPanel）。没配点厨师没反应并报错提醒")]
        public GameObject cookDialogPrefab;

        // 动态生成的独立对话框资源
        CookPanel dialog;

        // ★ NPC 点击入口：
        //   没配 cookDialogPrefab 返 false，别把本该走地面寻路的点击吞了。
        public bool HandlesClick => cookDialogPrefab != null;

        void OnMouseDown()
        {
            if (!HandlesClick) return;
            // 已有对话窗口开着时别再触发新的
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen
                || CookPanel.IsOpen || TeleportConfirmPanel.IsOpen || SkillPanel.IsOpen) return;
            if (MMO.Core.UIPointer.IsOverUI()) return;          // 手机：手指实际在 UI 上时不交互 NPC
            if (!IsPlayerInRange()) return;
            OpenDialog();
        }

        void OpenDialog()
        {
            if (dialog == null)
            {
                dialog = CreateDialog();
                if (dialog == null) return;
            }
            dialog.Open();
        }

        // 和 NpcDialog 一样的"动态生成独立实例"机制，这里只实例化厨师对话框预制体。
        CookPanel CreateDialog()
        {
            var go = Instantiate(cookDialogPrefab);
            go.name = name + "Dialog(动态)";
            go.SetActive(false);   // 先实例化再激活+启用脚本，保证脚本的 Awake/自动绑定正常跑
            var canvas = FindObjectOfType<Canvas>();
            if (canvas != null)
                go.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[CookNPC] 场景里找不到 Canvas，厨师对话框可能显示不出来", this);
            var dlg = go.GetComponent<CookPanel>();
            if (dlg != null)
                dlg.isDynamic = true;
            else
            {
                Debug.LogError("[CookNPC] cookDialogPrefab 上没挂 CookPanel 脚本，请检查拖的是不是厨师对话框预制体", this);
                Destroy(go);
            }
            return dlg;
        }

        // 和 NpcDialog 一样的范围判定。
        bool IsPlayerInRange()
        {
            var interact = GetComponent<MMO.Core.NpcInteraction>();
            // Range comes from an NpcInteraction on the same object, or 5 units without one,
            // measured with Vector2 so z is ignored.
            float range = interact != null ? interact.interactDistance : 5f;

            var mapPlayer = FindObjectOfType<MapPlayer>();
            // With no MapPlayer in the scene nobody counts as in range, so the click does nothing.
            if (mapPlayer == null) return false;
            return Vector2.Distance(transform.position, mapPlayer.transform.position) <= range;
        }
    }
}
