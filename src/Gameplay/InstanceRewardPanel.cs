/*
 * Runs a reward pop-up that shows an NPC name, a portrait and a line of text, and runs a
 * caller-supplied action when the reward button is pressed. Awake wires the reward and optional
 * close buttons and, unless the instance is marked dynamic, hides panelRoot. Open fills whichever
 * UI fields are assigned, stores the callback, sets the static IsOpen and shows the panel. The
 * reward button closes the panel first and then invokes the stored callback, while Close clears
 * both the flag and the callback. IsOpen is shared by all instances and is read by click handlers
 * elsewhere to block input.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.Gameplay
{
    // 通用「奖励兑换」弹窗——副本奖励 NPC 专用
    // ================================================================
    // 「兑换奖励」按钮执行由 InstanceRewardNPC 注入的回调；
    //   关闭按钮选配（不配就只有「兑换奖励」这一条出路）。
    //
    // 怎么用（场景作者操作清单）：
    //   ① 做一个挂本脚本的弹窗预制体
    //   ② InstanceRewardNPC 的 dialogPrefab 字段拖这个预制体
    //   ③ 关闭按钮选配
    // ================================================================
    public class InstanceRewardPanel : MonoBehaviour
    {
        /// <summary>
        /// Every field below is null-checked before use, so any of them may be left empty.
        /// </summary>
        [Header("=== 面板组件（没拖的静默跳过，不影响其他功能） ===")]
        [Tooltip("面板根物体（整个面板的开关对象，可以是本物体也可以是子物体）")]
        public GameObject panelRoot;

        [Tooltip("NPC 名字文字（选配）")]
        public TextMeshProUGUI npcNameText;

        [Tooltip("NPC 立绘图（选配）")]
        public Image portraitImage;

        [Tooltip("台词/内容文字")]
        public TextMeshProUGUI contentText;

        [Tooltip("「兑换奖励」按钮：点击执行兑换并关闭对话框")]
        public Button rewardButton;

        [Tooltip("关闭按钮（选配）：不做兑换直接关。没拖就没有关闭途径，只能兑换")]
        public Button closeButton;

        // true 时 Awake 不会主动隐藏自己——由 InstanceRewardNPC 动态创建的实例自己控制显隐
        [HideInInspector]
        public bool isDynamic = false;

        /// <summary>
        /// Only one pending callback is kept; each Open replaces it and Close clears it.
        /// </summary>
        private Action onReward;

        // 打开状态由 Open()/Close() 维护，供别的脚本判断
        public static bool IsOpen { get; private set; }

        private void Awake()
        {
            // This hide only applies when panelRoot is set; without it the GameObject is left as
            // it is.
            if (!isDynamic && panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
            if (rewardButton != null)
            {
                rewardButton.onClick.AddListener(OnRewardClicked);
            }
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
            }
        }

        /// <summary>
        /// Clears the shared flag only if this instance's root is still showing, so destroying a
        /// hidden instance does not reset a flag that another open instance set.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen && panelRoot != null && panelRoot.activeSelf)
            {
                IsOpen = false;
            }
        }

        /// <summary>
        /// 打开奖励弹窗。
        /// </summary>
        /// <param name="npcName">NPC 名字;没拖 npcNameText 就传什么都不影响(静默跳过)</param>
        /// <param name="portrait">NPC 立绘;传 null 时隐藏立绘图</param>
        /// <param name="text">对话文字(传进来就显示,包括空字符串 = 显示空白)</param>
        /// <param name="rewardCallback">点「兑换奖励」后执行的回调</param>
        /// <param name="rewardButtonText">「兑换奖励」按钮显示的文字(null 或没拖 rewardButton 就不改)</param>
        public void Open(string npcName, Sprite portrait, string text, Action rewardCallback, string rewardButtonText = null)
        {
            if (npcNameText != null)
            {
                // A null name shows as an empty label.
                npcNameText.text = npcName ?? "";
            }
            if (portraitImage != null)
            {
                // A null portrait hides the image object; a non-null one re-enables it, so the
                // same panel can be reused for NPCs with and without portraits.
                portraitImage.gameObject.SetActive(portrait != null);
                portraitImage.sprite = portrait;
            }
            if (contentText != null)
            {
                contentText.text = text ?? "";
            }
            // The label is the first TMP_Text found under the button; a null text leaves whatever
            // label was there before.
            if (rewardButtonText != null && rewardButton != null)
            {
                TMP_Text label = rewardButton.GetComponentInChildren<TMP_Text>();
                if (label != null)
                {
                    label.text = rewardButtonText;
                }
            }

            onReward = rewardCallback;
            IsOpen = true;
            // Without panelRoot the whole GameObject is used as the panel, which matches the
            // fallback in Close.
            if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        // 点「兑换奖励」 = 先关弹窗再跑回调（回调里再开弹窗也不会被这里关掉）
        private void OnRewardClicked()
        {
            // Copied first because Close sets onReward to null; this order also lets the callback
            // open the panel again without being closed afterwards.
            Action callback = onReward;
            Close();
            if (callback != null)
            {
                callback();
            }
        }

        /// <summary>
        /// 关闭弹窗(关闭按钮也走这里)。
        /// </summary>
        public void Close()
        {
            // Also clears the callback, so the stored action cannot run after the panel has been
            // dismissed.
            IsOpen = false;
            onReward = null;
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
