/*
 * A confirmation dialog with a fight button and a leave button. Open stores a fight callback,
 * shows the panel and stops the player. Leave closes the panel and drops the callback, while Fight
 * closes it and then runs the callback once. Instances register in a static list so IsOpen can
 * report whether any of them is showing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    public class RatDialogPanel : MonoBehaviour
    {
        // 场景里所有由本脚本控制的面板（预制体挂载实例 + 动态创建实例都会登记）
        private static readonly List<RatDialogPanel> allPanels = new List<RatDialogPanel>();
        /// <summary>
        /// True while any registered dialog's GameObject is itself active; destroyed entries
        /// compare equal to null and are skipped.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    RatDialogPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }

        private Button fightButton;
        private Button leaveButton;
        private PlayerController player;
        private System.Action onFight;

        // 动态创建出来的实例会置位；预制体版本保持 false（Awake 时由本脚本隐藏）。
        [HideInInspector] public bool isDynamic;

        private void Awake()
        {
            // 登记自己，方便 IsOpen 统一判断
            if (!allPanels.Contains(this)) allPanels.Add(this);

            // 绑定 FightButton
            Transform fightT = transform.Find("FightButton");
            if (fightT != null)
            {
                fightButton = fightT.GetComponent<Button>();
            }

            // 绑定 LeaveButton
            Transform leaveT = transform.Find("LeaveButton");
            if (leaveT != null)
            {
                leaveButton = leaveT.GetComponent<Button>();
            }

            // 挂接点击事件
            if (fightButton != null)
            {
                fightButton.onClick.AddListener(OnFightClicked);
            }

            if (leaveButton != null)
            {
                // Leave goes straight to Close, which also clears the stored callback, so a later
                // Fight click cannot reach an old one.
                leaveButton.onClick.AddListener(Close);
            }

            // 动态实例保持激活，预制体实例初始隐藏
            if (!isDynamic) gameObject.SetActive(false);
        }

        // 场景切换时面板随场景销毁，把静态登记清掉
        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        /// <summary>弹出面板。每次打开都现传回调，面板不记上次的，免得陈旧引用误触发。</summary>
        public void Open(System.Action onFightCallback)
        {
            onFight = onFightCallback;
            gameObject.SetActive(true);

            // 找到 PlayerController 并停止移动
            if (player == null)
                player = FindObjectOfType<PlayerController>();
            if (player != null)
                player.StopMoving();
        }

        /// <summary>关闭面板</summary>
        public void Close()
        {
            onFight = null;
            gameObject.SetActive(false);
        }

        private void OnFightClicked()
        {
            // Keep a local copy first. Close sets onFight to null, so reading the field after
            // Close would find nothing.
            System.Action onFightLocal = onFight;
            Close();

            if (onFightLocal == null)
            {
                // 没有传入进战斗的回调，只打警告
                Debug.LogWarning("[RatDialogPanel] 没有进战斗的回调（不是由 CookTaskRat 打开的？），点「哪里跑」没反应", this);
                return;
            }

            // The callback runs after this panel is already hidden, so whatever it opens next does
            // not overlap with this dialog counting toward IsOpen.
            onFightLocal();
        }
    }
}
