/*
 * Start screen that skips credentials entirely in its current setup. Start binds the button by
 * name if it is unassigned, then hides the account, password, eye and register controls and
 * relabels the button. Clicking the button or pressing Enter records the local account id in
 * AccountSession and loads the character-select scene. The password-visibility toggle, loading
 * state, auth-result handling and timed tip share the inspector references and the isLoggingIn,
 * isPasswordVisible and tipRoutine fields.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using MMO.Auth;

namespace MMO.UI
{
    /// <summary>
    /// Login screen — pure single-player version.
    ///
    /// Pure single-player version:
    ///   Account / password / registration inputs are hidden.
    ///   The only button left ("开始游戏", start the game) goes straight to character selection.
    /// </summary>
    public class LoginPanel : MonoBehaviour
    {
        [Header("=== UI 引用（拖拽绑定） ===")]
        public TMP_InputField accountInput;
        public TMP_InputField passwordInput;

        [Header("=== 密码可见切换（眼睛按钮，可选） ===")]
        [Tooltip("密码框内（或旁边）的眼睛按钮，用于切换密码明文/密文。\n可留空 —— 留空则没有切换功能，密码框一直显示 ●●●")]
        public Button passwordVisibilityButton;
        [Tooltip("眼睛按钮上的 Image（点击时切换 Sprite 显示状态）。\n可留空 —— 留空则不切换图标（按钮本体仍然可点，没有视觉反馈）")]
        public Image passwordVisibilityIcon;
        [Tooltip("睁眼图标（明文状态：能看到密码）")]
        public Sprite iconEyeOpen;
        [Tooltip("闭眼图标（密文状态：密码被遮罩）")]
        public Sprite iconEyeClosed;

        public Button loginButton;
        public Button registerButton;
        public TextMeshProUGUI loginButtonText;
        public TextMeshProUGUI tipText;
        public TextMeshProUGUI versionText;

        [Header("=== 配置 ===")]
        [Tooltip("登录成功后进入的角色选择场景名（必须和 Build Settings 里的名字完全一致）")]
        public string characterSelectSceneName = "CharacterSelectScene";
        [Tooltip("显示在右下角的版本号")]
        public string gameVersion = "v0.1.0";
        [Tooltip("登录按钮正常状态下的文字")]
        public string loginButtonNormalText = "登 录";
        [Tooltip("登录进行中的按钮文字")]
        public string loginButtonLoadingText = "登录中...";
        [Tooltip("错误提示显示时长（秒），到时自动消失。设 0 或负数则不自动消失")]
        public float tipShowDuration = 1f;

        [Tooltip("纯单机模式下登录按钮显示的文字")]
        public string startGameButtonText = "开始游戏";

        private IAuthProvider authProvider;
        /// <summary>
        /// While this is true, Update ignores Enter; only SetLoading changes it.
        /// </summary>
        private bool isLoggingIn = false;
        /// <summary>
        /// Pending auto-hide coroutine, kept so a newer tip can stop it before it hides the newer
        /// text.
        /// </summary>
        private Coroutine tipRoutine;
        private bool isPasswordVisible = false;

        void Start()
        {
            // This must run before EnterOfflineMode, which attaches the click listener to the
            // button found here and relabels it.
            AutoBindByName();

            // Pure single-player version:
            //   account / password / register UI is hidden; only "开始游戏" (start the game) button is kept.
            EnterOfflineMode();
        }

        void Update()
        {
            if (isLoggingIn) return;

            // Enter on either the main keyboard or the keypad takes the same path as a click,
            // loading the scene directly.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                OnLoginClicked();
            }
        }

        /// <summary>
        /// Fills only references left empty in the inspector: the button from a direct child named
        /// "LoginButton", then the label from the first TextMeshProUGUI on that button or below it.
        /// </summary>
        private void AutoBindByName()
        {
            if (loginButton == null)
            {
                Transform t = transform.Find("LoginButton");
                if (t != null) loginButton = t.GetComponent<Button>();
            }
            if (loginButtonText == null && loginButton != null)
            {
                loginButtonText = loginButton.GetComponentInChildren<TextMeshProUGUI>();
            }
        }

        /// <summary>
        /// Pure single-player startup: hides irrelevant account/password UI, shows
        /// only the "开始游戏" (start the game) button.
        /// </summary>
        private void EnterOfflineMode()
        {
            // Each control is hidden only if it is assigned, so missing references are skipped
            // rather than throwing.
            if (accountInput != null) accountInput.gameObject.SetActive(false);
            if (passwordInput != null) passwordInput.gameObject.SetActive(false);
            if (passwordVisibilityButton != null) passwordVisibilityButton.gameObject.SetActive(false);
            if (registerButton != null) registerButton.gameObject.SetActive(false);

            if (loginButton != null)
            {
                loginButton.onClick.AddListener(OnLoginClicked);
            }
            if (loginButtonText != null)
            {
                loginButtonText.text = startGameButtonText;
            }
            if (versionText != null)
            {
                versionText.text = gameVersion;
            }
            // An empty message stops any pending hide, clears the tip and deactivates it.
            ShowTip("");
            Debug.Log($"[LoginPanel] 纯单机模式：界面已切换为「{startGameButtonText}」");
        }

        // ════════════════════════════════════════════════════════════════════
        // Pure single-player version — OnLoginClicked is
        // "click 开始游戏 to enter the character selection scene".
        // ════════════════════════════════════════════════════════════════════

        public void OnLoginClicked()
        {
            // Set a local "logged in" account so code reading
            // AccountSession.CurrentAccount keeps working.
            AccountSession.SetCurrentAccount(Core.GameConfig.LocalAccountId, null);
            Debug.Log($"[LoginPanel] 开始游戏（纯单机，本地档：{AccountSession.CurrentAccount}）");
            SceneManager.LoadScene(characterSelectSceneName);
        }

        public void OnRegisterClicked()
        {
            // 纯单机版：注册功能已移除，无实际操作。
        }

        /// <summary>
        /// Needs both the button and the password field. It forces the masked state and matching
        /// icon before hooking the toggle, so the first click reveals the text.
        /// </summary>
        private void InitPasswordVisibility()
        {
            if (passwordVisibilityButton == null) return;
            if (passwordInput == null) return;

            isPasswordVisible = false;
            ApplyPasswordVisibility();
            passwordVisibilityButton.onClick.AddListener(TogglePasswordVisibility);
        }

        public void TogglePasswordVisibility()
        {
            if (passwordInput == null) return;
            isPasswordVisible = !isPasswordVisible;
            ApplyPasswordVisibility();
        }

        private void ApplyPasswordVisibility()
        {
            passwordInput.contentType = isPasswordVisible
                ? TMP_InputField.ContentType.Standard
                : TMP_InputField.ContentType.Password;
            // Changing contentType alone does not redraw the text already shown; forcing a label
            // update makes the masking switch at once.
            passwordInput.ForceLabelUpdate();

            if (passwordVisibilityIcon != null)
            {
                Sprite target = isPasswordVisible ? iconEyeOpen : iconEyeClosed;
                // A missing sprite for the new state leaves the current icon in place.
                if (target != null) passwordVisibilityIcon.sprite = target;
            }
        }

        private void OnAuthResult(AuthResult result)
        {
            // Cleared first so the button becomes clickable again and its text returns to normal
            // on both success and failure.
            SetLoading(false);

            // A null result counts as failure and shows a fallback message; a failed result shows
            // its own errorMessage and stays on this screen.
            if (result == null || !result.success)
            {
                ShowTip(result != null ? result.errorMessage : "登录失败，请重试");
                return;
            }

            // Both the account id and the token are stored before the scene change, so the next
            // scene finds a signed-in session.
            AccountSession.SetCurrentAccount(result.accountId, result.token);
            Debug.Log($"[LoginPanel] 登录成功，进入场景：{characterSelectSceneName}");
            SceneManager.LoadScene(characterSelectSceneName);
        }

        private void SetLoading(bool loading)
        {
            isLoggingIn = loading;
            if (loginButton != null) loginButton.interactable = !loading;
            if (loginButtonText != null)
            {
                loginButtonText.text = loading ? loginButtonLoadingText : loginButtonNormalText;
            }
        }

        private void ShowTip(string message)
        {
            if (tipRoutine != null)
            {
                StopCoroutine(tipRoutine);
                tipRoutine = null;
            }

            // Without a tip label, non-empty messages go to the console as warnings instead.
            if (tipText == null)
            {
                if (!string.IsNullOrEmpty(message))
                    Debug.LogWarning($"[LoginPanel] {message}");
                return;
            }

            tipText.text = message;
            bool showing = !string.IsNullOrEmpty(message);
            tipText.gameObject.SetActive(showing);

            // A duration of zero or less leaves the tip up until the next ShowTip. With the
            // default of 1, the tip hides after one second of scaled time, since WaitForSeconds
            // follows Time.timeScale.
            if (showing && tipShowDuration > 0f)
            {
                tipRoutine = StartCoroutine(HideTipAfter(tipShowDuration));
            }
        }

        private System.Collections.IEnumerator HideTipAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (tipText != null)
            {
                tipText.text = "";
                tipText.gameObject.SetActive(false);
            }
            // Clearing the handle on completion keeps the next ShowTip from stopping a coroutine
            // that has already ended.
            tipRoutine = null;
        }
    }
}
