/*
 * Drives a quiz-giver NPC. On Start it destroys itself if the account already marks this quiz as
 * cleared. Otherwise it settles which bank question (bank mode) or which poem panel (poem mode)
 * this stage uses, and records that pick under the scene-and-object id so every character sees the
 * same one. A click must pass the open-panel, UI and distance checks, may go through a confirm
 * box, and then opens a reused fill panel with JudgeWord and OnSubmit as callbacks. JudgeWord
 * admits a card only when it equals the answer at that slot and saves progress straight away.
 * OnSubmit grants a tick item, marks the quiz cleared and destroys the NPC once the panel closes.
 */
using MMO.Core;
using MMO.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Gameplay
{
    /// <summary>
    /// 副本「语文答题出题人」NPC 的点击逻辑（挂在带 NpcInteraction 的出题人身上）。
    /// 点击他 → [可选确认框] → 弹出【答题面板】（WordFillPanel）：字卡点一张就进空格，错了不进；
    /// 填满所有空格才能「提交」，提交通过 → 发一个对勾，这个出题人消失。
    ///
    /// 身份（quizId = 场景名_物体名）由这个组件算出；进度记在账号里（换角色通用），
    /// 答对后永久不再出现。
    ///
    /// === 怎么配/怎么改 ===
    /// ① 题库模式：Project 面板右键 → Create → 语文答题 → 题库，拖到「Quiz Bank」，
    ///    进关时 NPC 从题库抽一道。
    /// ② 古诗模式：poemPanels 配了面板预制体就走古诗，进关随机选一个，答案写在面板上。
    /// </summary>
    public class WordFillNPC : MonoBehaviour
    {
        /// <summary>
        /// Read only when poemPanels is empty; in poem mode the bank is ignored entirely.
        /// </summary>
        [Header("=== 答题设置 ===")]
        [Tooltip("必填：本关的题库资源。NPC 进关时从里面随机抽 1 道。没配点 NPC 会报错")]
        public MMO.Core.WordQuizBank quizBank;

        [Header("=== 第一步：确认框 ===")]
        [Tooltip("点 NPC 时先弹的确认框预制体（挂 TeleportConfirmPanel，就是传送 NPC 用的那个）。\n留空 = 不弹确认框，点 NPC 直接打开答题面板")]
        public GameObject confirmPrefab;     // 第一步：帮助确认框预制体
        [Tooltip("确认框上那个主按钮的文字")]
        public string confirmButtonText = "我来帮助你";
        [Tooltip("确认框里的台词。留空 = 不显示台词")]
        public string confirmDialogText = ""; // 确认框里的台词（可留空）

        [Header("=== 第二步：答题面板 ===")]
        [Tooltip("必填：填字面板预制体（挂 WordFillPanel）。没配点 NPC 会报错")]
        public GameObject dialogPrefab;      // 第二步：答题面板预制体（WordFillPanel）
        /// <summary>
        /// Having at least one element switches Start and OpenWordPanel to the poem path, whatever
        /// quizBank holds.
        /// </summary>
        [Tooltip("古诗面板预制体数组。配了就走古诗模式：进关随机选一首，答案写在每个面板上。\n没配 = 走题库模式（填空 / 成语）")]
        public GameObject[] poemPanels;      // 古诗面板预制体；不配则走题库模式（填空/成语）

        [Header("=== 结果提示 ===")]
        [Tooltip("提交后通过的提示（答对会发 1 个对勾，攒着找文墨先生换宝箱）")]
        public string correctText = "答案正确！";          // 提交后全对的提示
        [Tooltip("还有格子空着就点「提交」的提示")]
        public string emptyText = "先把字卡填进空格里吧！";     // 还有空没填就点提交的提示
        [Tooltip("答案正确后，提示显示几秒就自动关闭面板")]
        public float resultCloseDelay = 2f; // 对了之后提示显示多少秒再关面板（秒）

        /// <summary>
        /// Matched by exact object name against every Transform in the loaded scenes, inactive ones
        /// included.
        /// </summary>
        [Header("=== 副本奖励联动（只有最后一关要填） ===")]
        [Tooltip("选填：本关答完后要激活的场景物体名（如第 4 关填「文墨先生」——收对勾放宝箱的奖励 NPC，在场景里默认取消勾选隐藏）。留空 = 不激活任何物体")]
        public string rewardNpcToActivate = ""; // 答完第4关激活这个场景物体名（如「文墨先生」）；留空则不激活

        // 本关题目的答案（题库模式=抽出来的那道题的答案；
        // 古诗模式=面板上「固定答案」的列表，挖几个字就组几个格子）。
        // 逐格子对：每个格子只收 answers[格子下标] 一张字卡。
        private string[] answers = new string[0];

        // 这关已经填对的词。
        // 下标对应格子下标，空串=这格还没填；存进账号，
        // 换场景回来可还原、退出重登不丢。
        private string[] filled = new string[0];

        /// <summary>
        /// In poem mode this is pointed at poemPanelInstance, so OnSubmit and the progress restore
        /// always act on whichever panel is showing.
        /// </summary>
        private WordFillPanel panel;         // 当前实例化的答题面板
        /// <summary>
        /// Filled lazily by IsPlayerInRange and then reused; DescribeClickState reads it but never
        /// stores into it.
        /// </summary>
        private MapPlayer player;            // 缓存的玩家（做距离判断）

        // 本关抽到的那道题目（题库模式下存活；古诗模式不使用）
        private MMO.Core.WordQuizQuestion currentQuestion;

        // 古诗模式：本关随机选中的那首诗（poemPanels 的下标）
        private int poemIndex;

        // 古诗模式：当前这一关实例化出来的面板（复用的是预制体上已有的答案/提示）
        private MMO.UI.WordFillPanel poemPanelInstance;

        // 确认框面板实例（按第一步预制体 confirmPrefab 动态实例化、挂到 Canvas 下）
        private MMO.UI.TeleportConfirmPanel confirmPanel;

        // 点击由本组件自己处理（OnMouseDown）。
        public bool HandlesClick => true;

        /// <summary>本关的唯一编号 = 场景名_出题人物体名。</summary>
        private string QuizId => SceneManager.GetActiveScene().name + "_" + gameObject.name;

        /// <summary>
        /// The cleared check runs before any pick is resolved, so a finished quiz never records a
        /// new question or poem. With no player data the check is skipped and the resolve step logs
        /// the error.
        /// </summary>
        private void Start()
        {
            // 这关以前通过过 → 出题人直接隐藏（进度按「场景名_物体名」存）
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            string quizId = QuizId;
            if (pd != null)
            {
                var state = pd.GetInstanceQuiz(quizId);
                if (state != null && state.cleared)
                {
                    Debug.Log($"[WordFillNPC] 「{quizId}」已经答对过了，该出题人不出现。");
                    // Destroy only takes effect at the end of the frame, so the return is what
                    // stops the rest of the setup from running.
                    Destroy(gameObject);
                    return;
                }
            }

            // 这一关要用的答题面板：古诗模式 = poemPanels 数组里某一个（账号里记着
            // 这关抽到哪个，换角色一致）；题库模式 = dialogPrefab。
            if (IsPoemMode)
            {
                // In poem mode answers stays empty here; it is filled from the panel's
                // FixedAnswers the first time OpenPoemPanel instantiates it.
                ResolvePoemPanel(quizId, pd);
                return;
            }

            // 题库模式：这一关的题目（账号里记着抽到哪道，换角色一致）
            currentQuestion = ResolveQuestion(quizId, pd);
            Debug.Log(
                $"[NPC点击] 出题人 {name}({quizId}) 初始化完成 | 有题目={currentQuestion != null} " +
                $"| 题库={(quizBank != null ? quizBank.name : "NULL")} | 古诗模式={IsPoemMode} " +
                $"| 答题面板预制体={(dialogPrefab != null ? "有" : "NULL")}");

            // 预先取一份答案
            if (currentQuestion != null)
                answers = currentQuestion.GetAnswers();
        }

        /// <summary>
        /// 取这一关的题目（题库模式）：
        /// 账号里记了这关抽到的编号 → 用记录的那题（换角色 / 退出重登都一样，
        /// 进度存在玩家档案里，所有角色都能读到）；没记 → 随机抽一道并记下来。
        /// 没配题库 / 题库是空的 / 账号没加载 → 打报错。
        /// </summary>
        private MMO.Core.WordQuizQuestion ResolveQuestion(string quizId, MMO.Core.PlayerData pd)
        {
            // Every failure path returns null, which later makes OpenWordPanel warn and do nothing
            // on click.
            if (quizBank == null)
            {
                Debug.LogError($"[WordFillNPC] NPC「{name}」没有配置 quizBank（题库）。请在 Project 面板右键 Create → 语文答题 → 题库，配好题后拖到本组件的 Quiz Bank 上。", this);
                return null;
            }
            if (quizBank.Count == 0)
            {
                Debug.LogError($"[WordFillNPC] NPC「{name}」的题库「{quizBank.name}」里一道题都没有，请打开该题库把 Questions 的 Size 加上并填入题目。", this);
                return null;
            }
            if (pd == null)
            {
                Debug.LogError("[WordFillNPC] 读不到玩家数据（GameManager.Player 为空），无法记录答题进度。请从 LoginScene 正常登录进游戏。", this);
                return null;
            }

            int questionIndex;
            var state = pd.GetInstanceQuiz(quizId);
            // A stored index is reused only while it still fits the bank. For example, a record of
            // 5 against a bank shrunk to 3 questions falls through to a fresh random pick, which
            // is then handed to EnsureInstanceQuiz.
            if (state != null && state.questionIndex >= 0 && state.questionIndex < quizBank.Count)
            {
                // 这关以前抽过一题 → 还用那道（换角色不会重抽）
                questionIndex = state.questionIndex;
            }
            else
            {
                // 这关是第一次接触 → 从题库随机抽一道（配置不完整的会跳过）
                questionIndex = quizBank.PickRandomIndex();
                // A negative index from PickRandomIndex is treated as a bank with no usable
                // question, and nothing is recorded.
                if (questionIndex < 0)
                {
                    Debug.LogError($"[WordFillNPC] 题库「{quizBank.name}」里没有一道配置完整的题（每道题至少要填 Correct Answer）。", this);
                    return null;
                }
                // 把这关的记录建起来（带上抽到的题号，下次来还是这一题）
                pd.EnsureInstanceQuiz(quizId, questionIndex);
            }

            var question = quizBank.questions[questionIndex];
            Debug.Log($"[WordFillNPC] {name}（{quizId}）本关题目：第 {questionIndex} 题「{question.dialogText}」答案「{question.correctAnswer}」");
            return question;
        }

        /// <summary>
        /// 这一关是不是古诗模式：poemPanels 配了 ≥ 1 个面板预制体。
        /// 不配 = 走题库模式。
        /// </summary>
        private bool IsPoemMode => poemPanels != null && poemPanels.Length > 0;

        /// <summary>
        /// 古诗模式：记这一关选的是哪首诗（账号里记 = 换角色一致；
        /// 这关以前选过 → 用记录的；没选过 → 随机选一首并记下来）。
        /// </summary>
        private void ResolvePoemPanel(string quizId, MMO.Core.PlayerData pd)
        {
            if (pd == null)
            {
                Debug.LogError("[WordFillNPC] 读不到玩家数据（GameManager.Player 为空），无法记录古诗进度。请从 LoginScene 正常登录进游戏。", this);
                return;
            }

            var state = pd.GetInstanceQuiz(quizId);
            // Poem mode stores its pick in the same questionIndex field as bank mode, checked
            // against poemPanels.Length instead.
            if (state != null && state.questionIndex >= 0 && state.questionIndex < poemPanels.Length)
            {
                // 这关以前选过 → 还用那一首
                poemIndex = state.questionIndex;
            }
            else
            {
                // 第一次来 → 随机选一首，并记下来（下次来还是这一首）
                poemIndex = Random.Range(0, poemPanels.Length);
                pd.EnsureInstanceQuiz(quizId, poemIndex);
            }

            // If the record was skipped because pd was null, poemIndex keeps its default 0 and
            // this log is never reached.
            Debug.Log($"[WordFillNPC] {name}（{quizId}）本关古诗：第 {poemIndex} 首「{poemPanels[poemIndex].name}」");
        }

        /// <summary>
        /// 开答题面板前加载这关账号里记着的填字进度（逐格子，与答案对齐下标读）。
        /// </summary>
        private void LoadProgress()
        {
            // filled is always rebuilt at answers.Length, even with no player data, so its indices
            // line up with answers on every open.
            filled = new string[answers.Length];
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null) return;

            var state = pd.GetInstanceQuiz(QuizId);
            if (state == null || string.IsNullOrEmpty(state.filledWords)) return;

            // Each comma-separated part maps to the slot at the same index. With 3 answers, the
            // saved string "a,,c" restores slots 0 and 2 and leaves slot 1 null. Parts beyond
            // answers.Length are ignored.
            string[] parts = state.filledWords.Split(',');
            for (int i = 0; i < filled.Length && i < parts.Length; i++)
            {
                if (!string.IsNullOrEmpty(parts[i]))
                    filled[i] = parts[i];
            }
        }

        /// <summary>
        /// 每次填进一个字都立刻写账号档案（切场景 / 退出重登不丢）。
        /// </summary>
        private void SaveProgress()
        {
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null) return;
            // string.Join writes null entries as empty text, so unfilled slots round-trip as empty
            // parts that LoadProgress skips.
            pd.SetInstanceQuizFilled(QuizId, string.Join(",", filled));
        }

        // 鼠标左键点他 → 有第一步 → 弹帮助确认框，点「我来帮助你」才开答题面板；
        // 没配第一步（confirmPrefab 为空）→ 直接开答题面板
        private void OnMouseDown()
        {
            Debug.Log($"[NPC点击] 出题人 {name}({QuizId}) 收到点击 | {DescribeClickState()}");

            // A click is dropped while any of these panels is open, so the quiz never opens on top
            // of another dialog.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen
                || StudentDialogPanel.IsOpen || QuizPanel.IsOpen || CookPanel.IsOpen
                || TeleportConfirmPanel.IsOpen || WordFillPanel.IsOpen || SkillPanel.IsOpen)
            {
                Debug.Log($"[NPC点击] 出题人 {name} 被已打开的面板拦下");
                return;
            }

            if (UIPointer.IsOverUI())
            {
                Debug.Log($"[NPC点击] 出题人 {name} 被UI挡住 | 命中的UI: {UIPointer.DumpUIHits(UIPointer.ScreenPosition)}");
                return;
            }

            if (!IsPlayerInRange())
            {
                Debug.Log($"[NPC点击] 出题人 {name} 距离太远被拦下");
                var hintNpc = GetComponent<NpcInteraction>();
                // Falls back to a built-in hint when the object carries no NpcInteraction.
                BagPanel.ShowGlobalHint(hintNpc != null ? hintNpc.hintTooFarText : "离得太远了，走近一点再点");
                return;
            }

            OpenConfirmOrDialog();
        }

        // 第一步帮助确认框：没配 confirmPrefab 直接开答题面板；
        // 配了就实例化（只建一次）弹出，点确认框里的主按钮 = 开答题面板。
        private void OpenConfirmOrDialog()
        {
            if (confirmPrefab == null)
            {
                OpenWordPanel();
                return;
            }

            // The confirm box is built once and reused. If building fails, the word panel opens
            // directly, and the field stays null so the next click tries to build it again.
            if (confirmPanel == null)
            {
                confirmPanel = CreateConfirm();
                if (confirmPanel == null) { OpenWordPanel(); return; }
            }

            var npcInteraction = GetComponent<NpcInteraction>();
            string npcName = npcInteraction != null ? npcInteraction.npcName : name;
            Sprite portrait = npcInteraction != null ? npcInteraction.portrait : null;

            // OpenWordPanel is the main-button callback, so the quiz only opens after the player
            // confirms.
            confirmPanel.Open(npcName, portrait, confirmDialogText, OpenWordPanel, confirmButtonText, null);
        }

        // 实例化答题面板（只建一次）+ 填好数据 + Open
        private void OpenWordPanel()
        {
            // 古诗模式：进关选中的那首诗的专属面板
            if (IsPoemMode)
            {
                OpenPoemPanel();
                return;
            }

            // 没有题目：点出题人没有题目可开（题库没配 / 题库是空的）
            if (currentQuestion == null)
            {
                Debug.LogWarning($"[WordFillNPC] NPC「{name}」没有可用题目（题库没配或没配完整），点它没有反应。", this);
                return;
            }

            // Reusing the panel keeps one instance per NPC; the second and later clicks only call
            // Open again.
            if (panel == null)              // 只实例化一次，反复开复用
            {
                panel = CreateWordPanel(dialogPrefab);
                if (panel == null) return;  // 面板预制体没配，已报错
            }

            var npcInteraction = GetComponent<NpcInteraction>();
            string npcName = npcInteraction != null ? npcInteraction.npcName : name;
            Sprite portrait = npcInteraction != null ? npcInteraction.portrait : null;

            // 打开面板：台词 + 格子数 + 提示 + 字卡判定 + 提交回调
            panel.Open(npcName, portrait, currentQuestion.dialogText,
                       answers.Length, currentQuestion.GetHints(), JudgeWord, OnSubmit);

            // 然后把这关账号里记着的进度填回格子（空串 = 这格还没填，不动它）。
            // 必须在 Open 之后填回。
            LoadProgress();
            // filled may contain nulls for slots that have not been answered yet.
            panel.RestoreWords(filled);
        }

        // 古诗模式怎么开面板：用选中的那首诗的预制体（字卡/格子/答案写在预制体上）；
        // 提示数组参数传 null。实例化只做一次（poemPanelInstance）。
        private void OpenPoemPanel()
        {
            // answers is read from FixedAnswers only on this first instantiation; later opens
            // reuse the same array.
            if (poemPanelInstance == null)
            {
                poemPanelInstance = CreateWordPanel(poemPanels[poemIndex]);
                if (poemPanelInstance == null) return;   // 预制体没配面板 → 已报错
                answers = poemPanelInstance.FixedAnswers; // 提交按钮判定用的答案 = 固定答案
                // With no fixed answers the panel opens with zero slots, and JudgeWord rejects
                // every card.
                if (answers.Length == 0)
                {
                    Debug.LogError($"[WordFillNPC] 古诗面板「{poemPanels[poemIndex].name}」上没填 Fixed Answer（正确答案）。打开该面板预制体，把挖掉的那些字按顺序写上。", this);
                }
            }

            // Assigning panel here is what lets OnSubmit act on the poem panel.
            panel = poemPanelInstance;           // OnSubmit 认的就是这份实例
            var npcInteraction = GetComponent<NpcInteraction>();
            string npcName = npcInteraction != null ? npcInteraction.npcName : name;
            Sprite portrait = npcInteraction != null ? npcInteraction.portrait : null;

            // 古诗面板不显示台词，所以传空串
            panel.Open(npcName, portrait, "",
                       answers.Length, null, JudgeWord, OnSubmit);

            // 然后把这关账号里记着的进度填回格子（与默认模式同一套；须在 Open 之后调）
            LoadProgress();
            panel.RestoreWords(filled);
        }

        // 字卡点击：word 填到第 slotIndex 格；对 = 留在格子里并存进度、错 = 字没进格子。
        private bool JudgeWord(string word, int slotIndex)
        {
            // Any slot outside answers, or an answers array that was never set, rejects the card.
            if (answers == null || slotIndex < 0 || slotIndex >= answers.Length)
                return false;

            // 这格只认对应下标的那张字卡
            bool correct = (word == answers[slotIndex]);
            // The filled bound is checked separately because filled is only sized in LoadProgress,
            // which runs when the panel opens.
            if (correct && slotIndex < filled.Length)
            {
                // 正确 → 词记进本关进度（与答案同下标，换场景 / 重登可还原）并立刻存档
                filled[slotIndex] = word;
                SaveProgress();
            }

            Debug.Log($"[WordFillNPC] {name}（{QuizId}）第 {slotIndex} 格放入「{word}」" +
                      $"→ {(correct ? "正确，留在格子里（字卡已消耗，进度已存）" : "不对，字没进格子，不消耗")}");
            return correct;
        }

        // 点「提交」：还有空没填就提示补全；全部填好 = 通过，出题人随后消失
        private void OnSubmit()
        {
            // panel stays null until a panel has been created successfully.
            if (panel == null) return;

            // A full panel is taken as correct because JudgeWord only admitted cards that matched
            // their slot.
            if (!panel.IsAllFilled())
            {
                panel.ShowResult(emptyText);
                return;
            }

            // 全部填对：记账号进度 + 发奖励（1 个对勾）
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // A quiz whose panel was left before it closed itself is cleared already: it closes
            // again without a second tick.
            var done = pd != null ? pd.GetInstanceQuiz(QuizId) : null;
            if (done != null && done.cleared)
            {
                panel.ShowResultAndClose(correctText, resultCloseDelay, DestroySelf);
                return;
            }
            // Cleared is recorded only once the token fits in the backpack; a full backpack
            // leaves the quiz open, to submit again after clearing a slot.
            // 「对勾」：攒着找文墨先生换宝箱
            if (pd != null)
            {
                // When pd is null this block is skipped entirely: no tick is given and no cleared
                // mark is made, yet the NPC is still destroyed for this visit and will appear
                // again next time Start runs.
                if (pd.AddItemToBackpack(PlayerData.TICK_ITEM_ID, "对勾", "副本答题凭证，攒着找文墨先生换宝箱", 99))
                {
                    // 通过 → 记为已答对
                    pd.MarkInstanceQuizCleared(QuizId);
                    BattleRewardHUD.ShowMessage("答对啦！获得【对勾】×1（攒满 8 个换最好的宝箱）");
                }
                else
                {
                    BattleRewardHUD.ShowMessage("背包满了，【对勾】没发出来，请清理背包！");
                    // Returning here skips LockSubmit, so the player can press submit again after
                    // making room.
                    return;
                }
            }

            // 配了就激活奖励 NPC（拖在场景里、默认隐藏）
            if (!string.IsNullOrEmpty(rewardNpcToActivate))
                ActivateRewardNpc();

            panel.LockSubmit();
            Debug.Log($"[WordFillNPC] {name}（{QuizId}）提交通过，共 {answers.Length} 个字"
                      + "（字卡在填空时已逐张消耗），等面板关闭后出题人消失");

            // 面板多停 resultCloseDelay 秒让玩家看到「正确」，自己会关上
            panel.ShowResultAndClose(correctText, resultCloseDelay, DestroySelf);
        }

        // 通过后出题人消失（面板关闭时执行）。
        // 只 Destroy 这个实例，不删预制体。
        private void DestroySelf()
        {
            // Runs as the panel-close callback, so the NPC disappears only after the result
            // message has been shown.
            Destroy(gameObject);
        }

        // 答完 → 激活奖励 NPC（拖进场景、默认隐藏）。
        // 按物体名找到「第一个」匹配的物体（含未激活的物体）
        private void ActivateRewardNpc()
        {
            // The true argument includes inactive objects, which the hidden reward NPC needs; the
            // first name match wins and the search stops there.
            var all = FindObjectsOfType<Transform>(true);  // true = 含取消了勾选的物体
            foreach (var t in all)
            {
                if (t != null && t.name == rewardNpcToActivate)
                {
                    t.gameObject.SetActive(true);
                    Debug.Log($"[WordFillNPC] 本关答完，已激活奖励 NPC「{rewardNpcToActivate}」");
                    return;
                }
            }
            Debug.LogWarning($"[WordFillNPC] 场景里没找到叫「{rewardNpcToActivate}」的物体（Reward Npc To Activate），奖励 NPC 没激活", this);
        }

        // 把答题面板预制体实例化到场景 UI（没配预制体 → 报错）
        private MMO.UI.WordFillPanel CreateWordPanel(GameObject prefab)
        {
            if (prefab == null)
            {
                Debug.LogError($"[WordFillNPC] NPC「{name}」没有配置答题面板预制体（古诗面板数组 / dialogPrefab），点 NPC 不会弹框。", this);
                return null;
            }

            GameObject instance = Instantiate(prefab);
            instance.name = "WordFill(动态)";
            // The instance is created inactive, so it only shows once the panel's own Open runs.
            instance.SetActive(false);

            // The first Canvas found is used. Passing false to SetParent keeps the prefab's local
            // layout instead of its world position.
            Canvas canvas = FindObjectOfType<Canvas>();
            if (canvas != null)
                instance.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[WordFillNPC] 场景里找不到 Canvas，答题面板可能显示不出来", this);

            // When the script is missing, the instance is destroyed and null is returned;
            // OpenWordPanel and OpenPoemPanel check for that null.
            var wordPanel = instance.GetComponent<MMO.UI.WordFillPanel>();
            // 动态实例化的面板标记为 isDynamic
            if (wordPanel != null) wordPanel.isDynamic = true;
            else { Debug.LogError($"[WordFillNPC] 面板预制体「{prefab.name}」上没挂 WordFillPanel 脚本，请检查拖的是不是答题面板预制体", this); Destroy(instance); }
            return wordPanel;
        }

        // 把第一步帮助确认框预制体（TeleportConfirmPanel）实例化到场景 UI
        private MMO.UI.TeleportConfirmPanel CreateConfirm()
        {
            GameObject instance = Instantiate(confirmPrefab);
            instance.name = "Confirm(动态)";
            instance.SetActive(false);

            Canvas canvas = FindObjectOfType<Canvas>();
            if (canvas != null)
                instance.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[WordFillNPC] 场景里找不到 Canvas，确认框可能显示不出来", this);

            var confirm = instance.GetComponent<MMO.UI.TeleportConfirmPanel>();
            if (confirm == null)
            {
                Debug.LogError($"[WordFillNPC] 确认框预制体「{confirmPrefab.name}」上没挂 TeleportConfirmPanel 脚本，请检查拖的是不是确认框预制体（可以直接复制传送 NPC 用的那个）", this);
                // The destroyed instance leaves confirm null, which makes OpenConfirmOrDialog fall
                // back to opening the word panel directly.
                Destroy(instance);
            }

            return confirm;
        }

        // 诊断用：把点到出题人时会影响点击的状态一次性列出来
        private string DescribeClickState()
        {
            var npcInteraction = GetComponent<NpcInteraction>();
            // Uses the same 5-unit default as IsPlayerInRange, so the logged distance matches the
            // check that actually ran.
            float dist = npcInteraction != null ? npcInteraction.interactDistance : 5f;
            // Falls back to a fresh search without caching it, so this log never changes the
            // player field.
            MapPlayer p = player != null ? player : FindObjectOfType<MapPlayer>();
            string distance = p == null ? "找不到玩家" : Vector2.Distance(p.transform.position, transform.position).ToString("F1");

            return $"玩家距离={distance} 交互距离={dist} " +
                   $"有题目={currentQuestion != null} " +
                   $"题库={(quizBank != null ? quizBank.name : "NULL")} " +
                   $"答题面板预制体={(dialogPrefab != null ? "有" : "NULL")} " +
                   $"确认框预制体={(confirmPrefab != null ? "有" : "NULL")}";
        }

        // 找玩家 + 距离判断
        private bool IsPlayerInRange()
        {
            var npcInteraction = GetComponent<NpcInteraction>();
            float interactDistance = npcInteraction != null ? npcInteraction.interactDistance : 5f;

            if (player == null)
            {
                player = FindObjectOfType<MapPlayer>();
                // With no MapPlayer in the scene, the click is reported as too far away.
                if (player == null) return false;
            }

            // Vector2.Distance ignores z, and the comparison is inclusive, so standing exactly at
            // interactDistance counts as in range.
            return Vector2.Distance(transform.position, player.transform.position) <= interactDistance;
        }
    }
}
