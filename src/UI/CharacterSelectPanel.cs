/*
 * Runs the character-select scene. Start sends the user back to login if there is no session,
 * loads the account, fills up to MaxSlots slot views and preselects a slot. Selecting sets
 * selectedSlot, which enables the enter button. Entering the game records and saves the chosen
 * character, then loads the scene returned by InstanceSceneTable for the character's saved scene,
 * with gameSceneName as the fallback. Tips either appear on tipText with an auto-hide timer or go
 * to the Console.
 */
using MMO.Auth;
using MMO.Core;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 角色选择界面控制器（CharacterSelectScene）
    /// - 面板一打开就读取当前账号的角色数据。
    /// - 6 个槽框按「Slot1 ~ Slot6」的顺序拖（= 槽位编号 0~5 = 显示顺序）。
    /// - 进入游戏：把选中的角色放进 AccountSession.PendingPlayer，跳转到游戏场景。
    /// </summary>
    public class CharacterSelectPanel : MonoBehaviour
    {
        [Header("=== UI 引用（拖拽绑定） ===")]
        [Tooltip("角色框，按 Slot1~Slot6 的顺序拖（顺序 = 显示顺序；单机版只用第 1 个，其余自动隐藏）")]
        public CharacterSlotUI[] slots;
        [Tooltip("进入游戏按钮")]
        public Button enterGameButton;
        [Tooltip("创建角色按钮（可留空）")]
        public Button createButton;
        [Tooltip("返回登录按钮（可留空）")]
        public Button backButton;
        [Tooltip("提示文字（可留空，留空则只打 Console 日志）")]
        public TextMeshProUGUI tipText;

        [Header("=== 配置 ===")]
        [Tooltip("进入游戏加载的场景名（必须和 Build Settings 里的名字完全一致）")]
        public string gameSceneName = "Game Scene";
        [Tooltip("返回登录加载的场景名")]
        public string loginSceneName = "LoginScene";
        [Tooltip("创建角色按钮跳转的场景名")]
        public string createSceneName = "CreateCharacterScene";
        [Tooltip("全身图，按 characterId 排序：0=男 1=女 2=小孩，拖 3 张")]
        public Sprite[] portraits;
        [Tooltip("提示文字显示时长（秒），到时自动消失。设 0 或负数则不自动消失")]
        public float tipShowDuration = 1f;

        private AccountData account;
        /// <summary>
        /// -1 means nothing is selected; the enter button stays disabled and OnEnterGameClicked
        /// refuses to proceed.
        /// </summary>
        private int selectedSlot = -1;
        private Coroutine tipRoutine;

        private void Start()
        {
            if (!AccountSession.IsLoggedIn)
            {
                SceneManager.LoadScene(loginSceneName);
                return;
            }

            // 进入时读取一次账号数据（必要时迁移旧存档）
            account = SaveSystem.LoadAccountOrMigrate(AccountSession.CurrentAccount);

            BindSlotButtons();
            HideExtraSlots();
            RefreshSlots();

            if (enterGameButton != null)
                enterGameButton.onClick.AddListener(OnEnterGameClicked);
            if (createButton != null)
                createButton.onClick.AddListener(OnCreateClicked);
            if (backButton != null)
                backButton.onClick.AddListener(OnBackClicked);

            // An empty message hides the tip text and stops any pending hide timer.
            ShowTip("");

            // 默认选中：上次玩的角色 → 没有就选第 1 个角色
            int defaultSlot = account.lastPlayedSlot;
            // SelectSlot checks the slot again, so a fallback that is still not a created slot
            // leaves nothing selected.
            if (!account.IsSlotCreated(defaultSlot))
                defaultSlot = account.FirstCreatedSlot();
            SelectSlot(defaultSlot);

            if (createButton != null)
                createButton.interactable = !account.IsFull;
        }

        private void BindSlotButtons()
        {
            // Limited by both the array length and MaxSlots, so extra inspector entries get no
            // click handler.
            for (int i = 0; i < slots.Length && i < AccountData.MaxSlots; i++)
            {
                if (slots[i] == null) continue;
                int index = i; // 闭包要用，必须先存一份
                Button btn = slots[i].GetComponent<Button>();
                if (btn != null)
                    btn.onClick.AddListener(() => OnSlotClicked(index));
            }
        }

        // 编辑器里拖了超过 6 个时，把多出来的隐藏掉
        private void HideExtraSlots()
        {
            if (slots == null) return;
            for (int i = AccountData.MaxSlots; i < slots.Length; i++)
            {
                if (slots[i] != null)
                    slots[i].gameObject.SetActive(false);
            }
        }

        private void RefreshSlots()
        {
            for (int i = 0; i < slots.Length && i < AccountData.MaxSlots; i++)
            {
                if (slots[i] == null) continue;
                // A null result makes Setup draw the slot as empty.
                PlayerData data = account.GetCharacter(i);
                slots[i].Setup(data, GetPortrait(data));
            }
        }

        private Sprite GetPortrait(PlayerData data)
        {
            if (data == null || portraits == null || portraits.Length == 0) return null;
            // Out-of-range ids are clamped; for example, with 3 portraits, characterId 5 uses
            // index 2 and -1 uses index 0.
            int portraitIndex = Mathf.Clamp(data.characterId, 0, portraits.Length - 1);
            return portraits[portraitIndex];
        }

        private void OnSlotClicked(int index)
        {
            if (!account.IsSlotCreated(index))
            {
                ShowTip("该槽位为空，请先创建角色");
                return;
            }
            ShowTip("");
            SelectSlot(index);
        }

        private void SelectSlot(int index)
        {
            selectedSlot = account.IsSlotCreated(index) ? index : -1;

            // Every slot's highlight is reset, so at most the selected one stays lit.
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null) continue;
                slots[i].SetSelected(i == selectedSlot);
            }

            if (enterGameButton != null)
                enterGameButton.interactable = selectedSlot >= 0;
        }

        private void OnEnterGameClicked()
        {
            if (selectedSlot < 0)
            {
                ShowTip("请先选择角色");
                return;
            }

            PlayerData chosen = account.GetCharacter(selectedSlot);
            // The session is updated before the save and scene load, so the next scene can read
            // PendingPlayer.
            AccountSession.SetCurrentCharacter(selectedSlot);
            AccountSession.PendingPlayer = chosen;

            // 保存当前角色再进游戏
            SaveSystem.SaveCharacter(
                AccountSession.CurrentAccount, selectedSlot, chosen
            );

            // 按角色保存的场景决定进入哪个场景
            string targetScene = InstanceSceneTable.GetEnterSceneName(
                chosen.posScene, gameSceneName);

            Debug.Log($"[角色选择] 进入游戏：{chosen.playerName}（槽位 {selectedSlot}）" +
                      $"→ {targetScene}");
            SceneManager.LoadScene(targetScene);
        }

        private void OnCreateClicked()
        {
            SceneManager.LoadScene(createSceneName);
        }

        private void OnBackClicked()
        {
            // Clearing the session first means returning to this scene later redirects to login,
            // through the check in Start.
            AccountSession.Clear();
            SceneManager.LoadScene(loginSceneName);
        }

        // 显示一段提示文字。
        // tipText 没拖进来就只打 Console；拖了就真的显示在面板上，
        // 并在 tipShowDuration 秒后自动消失。
        private void ShowTip(string message)
        {
            // 如果上一条提示还没消失,这次的提示就是覆盖显示,
            // 旧的倒计时要立刻停掉,不然时间一到会把新提示也一起关掉
            if (tipRoutine != null)
            {
                StopCoroutine(tipRoutine);
                tipRoutine = null;
            }

            if (tipText == null)
            {
                if (!string.IsNullOrEmpty(message))
                    Debug.LogWarning($"[角色选择] {message}");
                return;
            }

            tipText.text = message;
            bool hasMessage = !string.IsNullOrEmpty(message);
            tipText.gameObject.SetActive(hasMessage);

            // A zero or negative duration keeps the tip up until ShowTip replaces or clears it.
            if (hasMessage && tipShowDuration > 0f)
                tipRoutine = StartCoroutine(HideTipAfter(tipShowDuration));
        }

        private System.Collections.IEnumerator HideTipAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (tipText != null)
            {
                tipText.text = "";
                tipText.gameObject.SetActive(false);
            }
            // Clearing the handle stops a later ShowTip from stopping a coroutine that has already
            // finished.
            tipRoutine = null;
        }
    }
}
