/*
 * Shows a confirm dialog for an NPC that can teleport the player, and runs a caller-supplied
 * action only when the player presses the teleport or return button. Awake adds the panel to a
 * static list, fills any empty fields by searching children by name, wires the buttons and hides
 * panels placed in the scene. Open stores the callbacks, fills the name, portrait and dialog,
 * shows the panel and stops the player. Each click handler takes its callback, calls Close, which
 * clears the stored callbacks and hides the panel, and only then invokes the callback. The static
 * IsOpen lets other scripts check whether any registered panel's own object is active.
 */
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 通用确认传送对话框
    /// 玩家与支持传送的 NPC 对话后弹出，点「传送」才触发回调
    /// UI 结构同 VillagerDialogPanel：
    ///   panelRoot      - 对话框根物体
    ///   portraitImage  - NPC 立绘
    ///   npcNameText    - NPC 名字
    ///   dialogText     - 台词文本
    ///   teleportButton - 「传送」按钮
    ///   leaveButton    - 「离开」按钮
    ///   returnButton   - 「返回主城」按钮（可选）
    /// Inspector 留空时按子物体名字自动绑定（名字含 Teleport/传送、Leave/离开、Return/返回 的按钮）。
    /// </summary>
    public class TeleportConfirmPanel : MonoBehaviour
    {
        [Header("=== 面板组件（留空则按子物体名字自动绑定）===")]
        [Tooltip("整个对话框根物体（开关用）。留空 = 用本脚本所在物体")]
        public GameObject panelRoot;
        [Tooltip("NPC 立绘（可选）")]
        public Image portraitImage;
        [Tooltip("NPC 名字文字（可选）")]
        public TMPro.TextMeshProUGUI npcNameText;
        [Tooltip("台词文字（可选）")]
        public TMPro.TextMeshProUGUI dialogText;
        [Tooltip("「传送」按钮（必填）。子物体名字含 Teleport 或 传送 会自动绑定")]
        public Button teleportButton;
        [Tooltip("「离开」按钮（必填）。子物体名字含 Leave 或 离开 会自动绑定")]
        public Button leaveButton;
        [Tooltip("「返回主城」按钮（可选）。子物体名字含 Return 或 返回 会自动绑定；NPC 没配返回场景时自动隐藏")]
        public Button returnButton;

        /// <summary>
        /// Found with FindObjectOfType on the first Open and reused after that; if no
        /// PlayerController exists it stays null and Open skips stopping movement.
        /// </summary>
        private PlayerController player;
        /// <summary>
        /// Callbacks for the current opening: Open sets them and Close clears them, so a click that
        /// arrives after Close finds null and only logs a warning.
        /// </summary>
        private System.Action confirmAction;
        private System.Action returnAction;

        // ------------------------------------------------------------------
        // 静态接口：任意脚本查询是否有对话框打开（玩家锁定用）
        // ------------------------------------------------------------------
        private static readonly System.Collections.Generic.List<TeleportConfirmPanel> allPanels =
            new System.Collections.Generic.List<TeleportConfirmPanel>();
        /// <summary>
        /// Checks activeSelf on the script's own object, not on panelRoot, so the panel counts as
        /// open while this object is active even if its root was hidden separately; null entries
        /// are skipped.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    TeleportConfirmPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }

        // ------------------------------------------------------------------
        // 生命周期
        // ------------------------------------------------------------------
        // 动态生成的对话框不在 Awake 时隐藏；场景里摆好的面板在 Awake 时隐藏
        [HideInInspector] public bool isDynamic;

        private void Awake()
        {
            // The Contains check keeps one entry per panel, and OnDestroy removes it so the static
            // list does not keep destroyed panels.
            if (!allPanels.Contains(this)) allPanels.Add(this);

            // Binding runs before the listeners are added, so buttons found by name get wired too.
            AutoBind();

            if (teleportButton != null) teleportButton.onClick.AddListener(OnTeleportClicked);
            else Debug.LogError("[TeleportConfirmPanel] 找不到「传送」按钮。请在面板下放一个名字含 Teleport 或 传送 的 Button，或手动拖到 teleportButton 字段", this);

            if (leaveButton != null) leaveButton.onClick.AddListener(Close);
            else Debug.LogError("[TeleportConfirmPanel] 找不到「离开」按钮。请在面板下放一个名字含 Leave 或 离开 的 Button，或手动拖到 leaveButton 字段", this);

            // The return button is optional, so a missing one is not logged.
            if (returnButton != null) returnButton.onClick.AddListener(OnReturnClicked);

            // isDynamic is read only here, so a generated panel must have it set to true before
            // Awake runs, or the panel hides itself immediately.
            if (!isDynamic)
                gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        /// <summary>
        /// 按名字规则自动绑定未指定的组件，支持任意层级的子物体
        /// 按钮名字含 Teleport/传送 → teleportButton，含 Leave/离开 → leaveButton，含 Return/返回 → returnButton
        /// </summary>
        private void AutoBind()
        {
            if (panelRoot == null) panelRoot = gameObject;
            if (portraitImage == null) portraitImage = FindChildComponent<Image>("PortraitImage");
            if (npcNameText == null) npcNameText = FindChildComponent<TMPro.TextMeshProUGUI>("NpcNameText");
            if (dialogText == null) dialogText = FindChildComponent<TMPro.TextMeshProUGUI>("DialogText");
            // The English name is tried before the Chinese one; a single button named, for
            // example, TeleportReturn contains both Teleport and Return and would be bound to both
            // teleportButton and returnButton.
            if (teleportButton == null) teleportButton = FindButton("Teleport", "传送");
            if (leaveButton == null) leaveButton = FindButton("Leave", "离开");
            if (returnButton == null) returnButton = FindButton("Return", "返回");
        }

        private T FindChildComponent<T>(string namePart) where T : Component
        {
            // Passing true includes inactive children, and the result also includes components on
            // this object; the first match in hierarchy order wins.
            T[] arr = GetComponentsInChildren<T>(true);
            for (int i = 0; i < arr.Length; i++)
            {
                // This is a case-insensitive substring match, so a child named portraitimage_bg
                // also matches PortraitImage.
                if (arr[i].gameObject.name.IndexOf(namePart, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return arr[i];
            }
            return null;
        }

        private Button FindButton(params string[] nameParts)
        {
            foreach (string part in nameParts)
            {
                Button b = FindChildComponent<Button>(part);
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>
        /// 打开确认传送对话框
        /// </summary>
        /// <param name="npcName">NPC 名字</param>
        /// <param name="portrait">NPC 立绘（可空）</param>
        /// <param name="dialog">台词（可空）</param>
        /// <param name="confirmAction">点「传送」时执行的回调</param>
        /// <param name="confirmButtonText">传送按钮文字，null = 保持当前文字</param>
        /// <param name="returnAction">点「返回主城」时执行的回调，null = 隐藏返回按钮</param>
        public void Open(string npcName, Sprite portrait, string dialog, System.Action confirmAction,
                         string confirmButtonText = null, System.Action returnAction = null)
        {
            this.confirmAction = confirmAction;
            this.returnAction = returnAction;

            // A null or empty label leaves the button's current text untouched.
            if (!string.IsNullOrEmpty(confirmButtonText))
                SetConfirmButtonText(confirmButtonText);
            // The return button is shown only when a return callback was given, which hides it
            // again for NPCs opened without one.
            if (returnButton != null)
                returnButton.gameObject.SetActive(returnAction != null);

            // 激活自己和根物体
            gameObject.SetActive(true);
            if (panelRoot != null) panelRoot.SetActive(true);

            if (npcNameText != null) npcNameText.text = npcName;
            // A null portrait or an empty dialog keeps whatever the previous Open left in the UI,
            // while npcName is always written.
            if (portraitImage != null && portrait != null) portraitImage.sprite = portrait;
            if (dialogText != null && !string.IsNullOrEmpty(dialog)) dialogText.text = dialog;

            // 玩家锁定：让玩家停止移动
            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();
        }

        private void SetConfirmButtonText(string text)
        {
            if (teleportButton == null) return;
            // Takes the first TextMeshProUGUI under the button, including inactive ones.
            TMPro.TextMeshProUGUI tmp = teleportButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (tmp != null) tmp.text = text;
            else Debug.LogWarning("[TeleportConfirmPanel] 「传送」按钮下面找不到 TextMeshProUGUI，" +
                                  "改不了按钮文字。请用 UI → Button - TextMeshPro 建按钮（自带文字子物体），" +
                                  "或直接在 UI 里写好文字、NPC 上的 confirmButtonText 留空", this);
        }

        /// <summary>
        /// 关闭对话框
        /// </summary>
        public void Close()
        {
            confirmAction = null;
            returnAction = null;

            // 关掉自己和根物体
            gameObject.SetActive(false);
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        private void OnTeleportClicked()
        {
            // The callback is copied first because Close clears confirmAction; closing before
            // invoking also means a callback that reopens this panel is not hidden straight
            // afterwards.
            System.Action action = confirmAction;
            Close();
            if (action != null) action.Invoke();
            else Debug.LogWarning("[TeleportConfirmPanel] 点「传送」时没有可执行的传送回调，已忽略", this);
        }

        private void OnReturnClicked()
        {
            // Same order as OnTeleportClicked: copy the callback, close, then invoke.
            System.Action action = returnAction;
            Close();
            if (action != null) action.Invoke();
            else Debug.LogWarning("[TeleportConfirmPanel] 点「返回主城」时没有可执行的回调，已忽略", this);
        }
    }
}
