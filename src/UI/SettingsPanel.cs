/*
 * A settings panel with open, close and quit actions and a two-click local save reset. Start fills
 * in any button not set in the Inspector by child name under panelRoot, wires the click handlers,
 * remembers the reset button's label and hides the panel. The static IsOpen flag follows Open and
 * Close. The first reset click arms the button, and a second click within ten seconds clears the
 * save for the current account and quits. Once the window passes, Update returns the button to its
 * first state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Auth;

namespace MMO.UI
{
    public class SettingsPanel : MonoBehaviour
    {
        // ==================== 引用 ====================
        [Header("=== UI 引用（按名字自动绑定，也可手动拖） ===")]
        [Tooltip("面板本体（点击设置按钮弹出/关闭的就是它；不拖则用根本身）")]
        public GameObject panelRoot;
        [Tooltip("HUD 上的「设置」按钮（拖进来即可，不用配 OnClick）")]
        public Button openButton;
        [Tooltip("面板里的关闭按钮（×）")]
        public Button closeButton;
        [Tooltip("面板里的「退出游戏」按钮")]
        public Button exitButton;
        [Tooltip("面板里的「重置本地存档」按钮（可留空；纯单机版的“注销账号”替代品）")]
        public Button resetSaveButton;
        [Tooltip("重置存档的二次确认提示文字（可留空，留空就用按钮自身文字提示）")]
        public TMP_Text resetConfirmText;

        // ==================== 重置存档的“二次确认”状态 ====================
        private int resetConfirmStage = 0;   // 0=首次提示，1=已弹过确认提示，再点一次才真正清档
        private float resetConfirmDeadline;     // 确认提示的截止时刻（Time.time 过了它就恢复首次状态）
        private TMP_Text resetButtonLabel;   // 重置按钮上的文字（进入确认阶段时改成“确认清空？”）
        /// <summary>
        /// Filled from the label in Start; it stays empty when the reset button has no TMP_Text
        /// child.
        /// </summary>
        private string resetButtonNormalText = "";

        /// <summary>
        /// Static, and set only by Open, Close and OnDestroy. Start hides the panel without
        /// touching this flag.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private void Start()
        {
            // 自动绑定子物体按钮（常见命名约定）
            if (panelRoot == null)
            {
                // When panelRoot is this object, hiding it also stops this Update. The reset
                // deadline still passes while the panel is closed, and the first Update after
                // reopening disarms it.
                panelRoot = gameObject; // 脚本挂在面板根节点上的情况
            }

            if (closeButton == null)
            {
                // A button is looked up only when nothing was assigned, and only among panelRoot's
                // direct children, so Inspector assignments take priority.
                closeButton = FindChild<Button>("CloseButton");
            }
            if (exitButton == null)
            {
                exitButton = FindChild<Button>("ExitButton");
            }
            if (resetSaveButton == null)
            {
                resetSaveButton = FindChild<Button>("ResetSaveButton");
            }

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
            }
            if (exitButton != null)
            {
                exitButton.onClick.AddListener(QuitGame);
            }
            if (resetSaveButton != null)
            {
                resetSaveButton.onClick.AddListener(OnResetSaveClicked);
            }
            if (openButton != null)
            {
                // openButton is never searched for, so it works only when assigned. It has to sit
                // outside panelRoot to stay clickable once the panel is hidden at the end of
                // Start.
                openButton.onClick.AddListener(Open);
            }

            // 缓存重置按钮原本上的文字（确认提示失效后还要改回来）
            if (resetSaveButton != null)
            {
                resetButtonLabel = resetSaveButton.GetComponentInChildren<TMP_Text>();
                if (resetButtonLabel != null)
                    resetButtonNormalText = resetButtonLabel.text;
            }

            panelRoot.SetActive(false);
        }

        private void Update()
        {
            // 重置存档的确认态有倒计时 —— 10 秒没再点就回到首次（只在处于确认态时才跑）
            if (resetConfirmStage != 1) return;
            // Example: a first click at Time.time 42 sets the deadline to 52, and any Update at 52
            // or later restores the label and clears the hint.
            if (Time.time < resetConfirmDeadline) return;
            resetConfirmStage = 0;
            if (resetButtonLabel != null) resetButtonLabel.text = resetButtonNormalText;
            if (resetConfirmText != null) resetConfirmText.text = "";
        }

        // 场景切换时面板随场景销毁，把静态状态清掉
        private void OnDestroy()
        {
            // IsOpen is static, so it would otherwise stay true into the next scene if the panel
            // was destroyed while open.
            if (IsOpen) IsOpen = false;
        }

        // ==================== 对外接口 ====================

        /// <summary>打开面板</summary>
        public void Open()
        {
            IsOpen = true;
            panelRoot.SetActive(true);
        }

        /// <summary>关闭面板</summary>
        public void Close()
        {
            IsOpen = false;
            panelRoot.SetActive(false);
        }

        /// <summary>退出游戏（编辑器内不生效）</summary>
        public void QuitGame()
        {
            Application.Quit();
        }

        // ==================== 重置本地存档 ====================
        /// <summary>
        /// 点击流程：第一下 → 按钮文字改成「确认清空？」、弹确认提示；
        /// 10 秒内再点一次才真正清档（清当前账号的存档 → 退出游戏）。
        /// </summary>
        public void OnResetSaveClicked()
        {
            if (resetConfirmStage == 0)
            {
                resetConfirmStage = 1;
                // The ten-second window starts from the first click. The second click does not
                // check the time itself, because Update has already set the stage back to 0 if the
                // window passed.
                resetConfirmDeadline = Time.time + 10f;
                if (resetButtonLabel != null) resetButtonLabel.text = "确认清空？";
                if (resetConfirmText != null)
                    resetConfirmText.text = "再点一次「确认清空？」即可清空本机全部进度（所有角色，不可恢复）";
                return;
            }

            // A null or empty current account falls back to the local account.
            string account = string.IsNullOrEmpty(AccountSession.CurrentAccount) ? Core.GameConfig.LocalAccountId : AccountSession.CurrentAccount;
            // The game quits whether or not the reset succeeded; the result only changes the log
            // line and the hint text.
            bool ok = Core.SaveSystem.ResetLocalSave(account);
            Debug.Log($"[设置] 重置本地存档：{(ok ? "成功" : "失败")}（账号 {account}）");
            if (resetConfirmText != null)
                resetConfirmText.text = ok ? "存档已清空，正在退出…（本次运行不会再保存进度）"
                                           : "清空失败，请手动删除存档目录";
            QuitGame();
        }

        // ==================== 内部工具方法 ====================

        /// <summary>
        /// 在 panelRoot 下按物体名查找并获取指定类型的组件
        /// </summary>
        private T FindChild<T>(string childName) where T : Component
        {
            // Returns null when panelRoot is unset, the child is missing or the child has no
            // component of type T. Find with a bare name looks at direct children only.
            if (panelRoot == null) return null;
            Transform t = panelRoot.transform.Find(childName);
            if (t != null)
            {
                return t.GetComponent<T>();
            }
            return null;
        }
    }
}
