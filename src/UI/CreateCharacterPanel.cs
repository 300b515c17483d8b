/*
 * Runs the character creation screen. Start checks the login session and free slots, wires the
 * thumbnail, enter and back buttons, and filters each typed name character. A thumbnail click
 * stores selectedCharacterId, moves the highlight and shows only the matching big portrait.
 * Entering the game checks the chosen look and the trimmed name. CreateCharacterLocal then puts
 * the new PlayerData in the first free slot, saves the account, registers the name, records the
 * slot and player in AccountSession, and loads the game scene. ShowTip and HideTipAfter share
 * tipRoutine, so only one hide timer runs at a time.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System.Collections;
using System.Text.RegularExpressions;
using MMO.Core;
using MMO.Auth;

namespace MMO.UI
{
    /// <summary>
    /// 创建角色面板
    /// 1. 玩家选择形象 + 输入名字 → 「进入游戏」→ 角色立即存盘（带选中的形象）→ 直接进游戏
    /// 2. 3 个小立绘头部排成一排（点哪个头换哪个姿态）；3 个大图（立绘+姿态动画）各占一个独立位置，
    ///    只显示当前选中角色那一个，其余隐藏，大小各自独立可调
    /// </summary>
    public class CreateCharacterPanel : MonoBehaviour
    {
        [Header("=== UI 引用（拖拽绑定） ===")]
        [Tooltip("3 个小立绘按钮（头部），按 characterId 顺序：0=男 1=女 2=小孩")]
        public Button[] thumbButtons;
        [Tooltip("3 个小立绘对应的高亮图（默认隐藏，选中时显示）。可留空，脚本会用按钮颜色代替高亮")]
        public GameObject[] thumbHighlights;
        [Tooltip("名字输入框（TMP）")]
        public TMP_InputField nameInput;
        [Tooltip("进入游戏按钮")]
        public Button enterGameButton;
        [Tooltip("返回上一页按钮")]
        public Button backButton;
        [Tooltip("提示文字（可留空，留空则只打 Console 日志）")]
        public TextMeshProUGUI tipText;

        [Header("=== 大图：每个角色独立一个 BigPortrait 物体 ===")]
        [Tooltip("3 个角色各自的大图物体（各挂 UIPortraitAnimator，Inspector 里配好各自的 idleSheet/frames/fps）。\n按 characterId 顺序：0=男 1=女 2=小孩。点哪个头像显示哪个，其余隐藏。\n每个框的宽高在各自物体的 Rect Transform 里随意调，互不影响")]
        public UIPortraitAnimator[] bigPortraits;
        [Tooltip("小立绘（头部），按 characterId 排序：0=男 1=女 2=小孩，拖 3 张小图")]
        public Sprite[] thumbs;

        [Tooltip("进入游戏加载的场景名（创建完角色直接进游戏）")]
        public string gameSceneName = "Game Scene";
        [Tooltip("返回上一页加载的场景名")]
        public string backSceneName = "CharacterSelectScene";
        [Tooltip("提示文字显示时长（秒），到时自动消失")]
        public float tipShowDuration = 1f;

        [Header("=== 名字规则 ===")]
        [Tooltip("名字最小长度")]
        public int nameMinLength = 1;
        [Tooltip("名字最大长度")]
        public int nameMaxLength = 12;

        /// <summary>
        /// Loaded in Start; every later slot lookup and save goes through this same object.
        /// </summary>
        private AccountData account;
        /// <summary>
        /// -1 means no look is chosen yet; OnEnterGameClicked will not continue until a thumbnail
        /// click sets it to 0, 1 or 2.
        /// </summary>
        private int selectedCharacterId = -1;
        private Coroutine tipRoutine;
        /// <summary>
        /// Blocks a second creation while one is running. Every failure path clears it, but success
        /// leaves it set, so clicks that arrive before the scene switch are ignored.
        /// </summary>
        private bool isCreating;

        /// <summary>
        /// Matches a whole string of ASCII letters, digits and the CJK ideograph range in the
        /// pattern; it is used both per typed character and on the finished name.
        /// </summary>
        private static readonly Regex NameRegex = new Regex(@"^[A-Za-z0-9\u4e00-\u9fa5]+$");

        private void Start()
        {
            // Without a logged-in account there is nothing to attach a character to, so the scene
            // falls back to the login screen.
            if (!AccountSession.IsLoggedIn)
            {
                SceneManager.LoadScene("LoginScene");
                return;
            }

            account = SaveSystem.LoadAccount(AccountSession.CurrentAccount);
            if (account == null)
            {
                // No save exists yet for this account, so creation starts from a fresh
                // AccountData; it is written to disk only once a character is actually created.
                account = AccountData.CreateNew(AccountSession.CurrentAccount);
            }

            // Returns before any UI is wired, so a full account never reaches the creation flow.
            if (account.IsFull)
            {
                Debug.Log($"[创建角色] 当前账号已满 {AccountData.MaxSlots} 个角色，自动返回角色选择");
                SceneManager.LoadScene(backSceneName);
                return;
            }

            // 大图初始全隐藏（选中哪个角色再显示哪个）
            if (bigPortraits != null)
            {
                foreach (var p in bigPortraits)
                {
                    if (p != null) p.gameObject.SetActive(false);
                }
            }

            // 高亮图初始全隐藏
            if (thumbHighlights != null)
            {
                foreach (var h in thumbHighlights)
                {
                    if (h != null) h.SetActive(false);
                }
            }

            // The i < 3 cap matches the three looks OnThumbClicked accepts; any extra buttons stay
            // unwired.
            for (int i = 0; i < thumbButtons.Length && i < 3; i++)
            {
                if (thumbButtons[i] == null) continue;
                // Copies the loop variable so each listener keeps its own index; capturing i
                // directly would make every button report the final loop value.
                int idx = i;
                thumbButtons[i].onClick.AddListener(() => OnThumbClicked(idx));
            }

            if (nameInput != null)
            {
                // Runs on each typed character, and characterLimit keeps the field from growing
                // past nameMaxLength; the length is checked again on submit, after trimming.
                nameInput.onValidateInput += ValidateNameChar;
                nameInput.characterLimit = nameMaxLength;
                nameInput.Select();
                nameInput.ActivateInputField();
            }

            if (enterGameButton != null) enterGameButton.onClick.AddListener(OnEnterGameClicked);
            if (backButton != null) backButton.onClick.AddListener(OnBackClicked);

            ShowTip("请选择形象并输入角色名");
        }

        private char ValidateNameChar(string text, int charIndex, char addedChar)
        {
            // Tests the single character against NameRegex; returning '\0' makes TMP drop it, so a
            // space or '_' never enters the field.
            if (NameRegex.IsMatch(addedChar.ToString())) return addedChar;
            return '\0';
        }

        // ==================== 小立绘点击（选立绘 + 换高亮 + 显示对应大图） ====================

        private void OnThumbClicked(int index)
        {
            // Ignores indices outside 0–2, which keeps selectedCharacterId within the three looks.
            if (index < 0 || index >= 3) return;
            selectedCharacterId = index;

            // 小图高亮（选中哪个，哪个高亮；可留空）
            if (thumbHighlights != null)
            {
                for (int i = 0; i < thumbHighlights.Length; i++)
                {
                    if (thumbHighlights[i] == null) continue;
                    thumbHighlights[i].SetActive(i == index);
                }
            }

            // 显示对应角色那个独立大图，其余隐藏；只有真正点了小立绘才播动态动画
            ShowBigPortrait(index);

            // An empty message hides the tip text and cancels any pending hide timer.
            ShowTip("");
        }

        /// <summary>点谁显示谁，其余隐藏。每个框各自独立，Inspector 里的 idleSheet/frames/fps 各自配，不串图</summary>
        private void ShowBigPortrait(int index)
        {
            if (bigPortraits == null) return;
            for (int i = 0; i < bigPortraits.Length; i++)
            {
                var p = bigPortraits[i];
                if (p == null) continue;
                if (i == index)
                {
                    p.gameObject.SetActive(true);
                    // Called on every click, including a repeat click on the portrait already
                    // shown.
                    p.Play();   // 只有被点中的小立绘才开始播姿态动画
                }
                else
                {
                    p.gameObject.SetActive(false);
                }
            }
        }

        // ==================== 进入游戏（创建立刻存盘 → 直接进游戏） ====================

        private void OnEnterGameClicked()
        {
            if (isCreating) return;

            if (selectedCharacterId < 0)
            {
                ShowTip("请先选择形象");
                return;
            }

            // A missing input field yields an empty name, which the next check turns into a prompt
            // instead of a null error.
            string charName = nameInput != null ? nameInput.text.Trim() : "";
            if (string.IsNullOrEmpty(charName))
            {
                ShowTip("请输入角色名");
                return;
            }
            // Example with the defaults 1 and 12: "Hero" (4 characters) passes, while a
            // 13-character name would be rejected here.
            if (charName.Length < nameMinLength || charName.Length > nameMaxLength)
            {
                ShowTip($"角色名长度需在 {nameMinLength}~{nameMaxLength} 个字符之间");
                return;
            }
            // Checks the whole trimmed name again, separately from the per-character filter on the
            // input field.
            if (!NameRegex.IsMatch(charName))
            {
                ShowTip("角色名只能包含中文、英文、数字");
                return;
            }

            // 纯单机：本地查重
            if (SaveSystem.IsPlayerNameTaken(charName))
            {
                ShowTip($"已有玩家叫「{charName}」，请换一个");
                return;
            }

            // CreateCharacterLocal repeats the slot and name checks itself, so it does not depend
            // on this caller having run them.
            CreateCharacterLocal(charName);
        }

        private void CreateCharacterLocal(string name)
        {
            if (isCreating) return;
            isCreating = true;

            // A negative slot means every slot is taken; the flag is reset so the player can try
            // again after reading the tip.
            int slot = account.FindFirstEmptySlot();
            if (slot < 0)
            {
                ShowTip($"当前账号已满 {AccountData.MaxSlots} 个角色");
                isCreating = false;
                return;
            }

            // 本地检查重名
            if (SaveSystem.IsPlayerNameTaken(name))
            {
                ShowTip($"已有玩家叫「{name}」，请换一个");
                isCreating = false;
                return;
            }

            // 本地创建
            PlayerData newPlayer = BuildNewCharacter(name, selectedCharacterId);
            // Order of steps: the account is saved with the new character and lastPlayedSlot
            // before the name is registered, and the session is updated before the scene load, so
            // both are set when the game scene starts.
            account.SetCharacter(slot, newPlayer);
            account.lastPlayedSlot = slot;
            SaveSystem.SaveAccount(account);

            // 记录到全局角色名列表
            SaveSystem.RegisterPlayerName(name);

            AccountSession.SetCurrentCharacter(slot);
            AccountSession.PendingPlayer = newPlayer;

            Debug.Log($"[创建角色] 创建成功（纯单机）：{name}（形象 {selectedCharacterId}，槽位 {slot}），进入游戏");
            SceneManager.LoadScene(gameSceneName);
        }

        private void OnBackClicked()
        {
            SceneManager.LoadScene(backSceneName);
        }

        private PlayerData BuildNewCharacter(string name, int characterId)
        {
            // Builds a character at the origin with the chosen look; createDate holds the local
            // date in yyyy-MM-dd form.
            PlayerData player = new PlayerData
            {
                playerName = name,
                playerClass = "无",
                characterId = characterId,
                registrationId = GameManager.GenerateNewRegistrationId(),
                createDate = System.DateTime.Now.ToString("yyyy-MM-dd"),
                posX = 0f,
                posY = 0f
            };
            // Both calls run only after the object initializer has filled in the fields above.
            player.InitByLevel();
            player.EnsureBagSlots(PlayerData.BagSlots);
            return player;
        }

        private void ShowTip(string message)
        {
            // Stopping the old timer first keeps an earlier hide from blanking a newer message.
            if (tipRoutine != null)
            {
                StopCoroutine(tipRoutine);
                tipRoutine = null;
            }

            // Without a tip label, non-empty messages go to the Console as warnings and empty ones
            // are dropped.
            if (tipText == null)
            {
                if (!string.IsNullOrEmpty(message))
                    Debug.LogWarning("[创建角色] " + message);
                return;
            }
            tipText.text = message;
            bool active = !string.IsNullOrEmpty(message);
            tipText.gameObject.SetActive(active);

            // A duration of 0 or less leaves the message up until the next ShowTip call.
            if (active && tipShowDuration > 0f)
            {
                tipRoutine = StartCoroutine(HideTipAfter(tipShowDuration));
            }
        }

        private IEnumerator HideTipAfter(float seconds)
        {
            // WaitForSeconds counts scaled time, so with Time.timeScale at 0 the tip stays until
            // it is replaced.
            yield return new WaitForSeconds(seconds);
            if (tipText != null)
            {
                tipText.text = "";
                tipText.gameObject.SetActive(false);
            }
            // Clears the handle so the next ShowTip does not try to stop a coroutine that has
            // already finished.
            tipRoutine = null;
        }
    }
}
