/*
 * Shows a four-choice question for a named student, takes one answer, reports the result and hides
 * itself one second later. Awake registers each instance in a static list, binds the question text
 * and OptionButton1 to OptionButton4 by child name, and hooks each button to OnOptionClicked with
 * its own index. Open must run before a click does anything: it picks a question through
 * PickQuestion, fills the texts and clears the answered flag. When the player data holds an active
 * study task, the click also completes or fails that task.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;

namespace MMO.UI
{
    public class QuizPanel : MonoBehaviour
    {
        // 场景里所有由本脚本控制的答题面板（预制体挂载实例 + 动态创建实例都会登记）
        private static readonly List<QuizPanel> allPanels = new List<QuizPanel>();
        /// <summary>
        /// True while any registered panel's GameObject is itself active. Destroyed panels compare
        /// equal to null and are skipped, so a stale entry never makes this true.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    QuizPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }

        private TextMeshProUGUI questionText;
        private Button[] optionButtons = new Button[4];
        private TextMeshProUGUI[] optionTexts = new TextMeshProUGUI[4];

        private QuizQuestion currentQuestion;
        /// <summary>
        /// Set by the first click and cleared only by Open, so extra clicks before the auto close
        /// are ignored.
        /// </summary>
        private bool answered;
        private PlayerController player;

        // 动态创建出来的实例会置位；预制体版本保持 false（Awake 时由本脚本隐藏）。
        [HideInInspector] public bool isDynamic;

        private void Awake()
        {
            // 登记
            if (!allPanels.Contains(this)) allPanels.Add(this);

            // 绑定 QuestionText
            Transform root = transform;
            // Transform.Find with a bare name searches direct children only, so the text and
            // buttons must sit right under the panel root. A missing child leaves its field null,
            // and the null checks below skip it.
            Transform qt = root.Find("QuestionText");
            if (qt != null)
            {
                questionText = qt.GetComponent<TextMeshProUGUI>();
            }

            // 绑定选项按钮 + 文字
            for (int i = 0; i < 4; i++)
            {
                Transform child = root.Find("OptionButton" + (i + 1));
                if (child == null) continue;

                optionButtons[i] = child.GetComponent<Button>();
                optionTexts[i] = child.GetComponentInChildren<TextMeshProUGUI>(true);

                // Copy the loop variable so each listener keeps its own index, from 0 for
                // OptionButton1 up to 3 for OptionButton4.
                int index = i;
                if (optionButtons[i] != null)
                {
                    optionButtons[i].onClick.AddListener(() => OnOptionClicked(index));
                }
            }

            // 动态实例保持激活，预制体实例初始隐藏
            if (!isDynamic) gameObject.SetActive(false);
        }

        // 场景切换时面板随场景销毁，把静态登记清掉
        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        /// <summary>打开面板：按学生姓名拿题</summary>
        public void Open(string studentName)
        {
            currentQuestion = PickQuestion(studentName);
            // With no matching question the panel stays hidden and the player is not stopped, so
            // the call leaves nothing on screen.
            if (currentQuestion == null)
            {
                Debug.LogError($"[QuizPanel] 题库里没有「{studentName}」的题！请在 QuizBank.questions 里加 student=\"{studentName}\" 的题目");
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            answered = false;

            if (questionText != null)
                questionText.text = currentQuestion.question;

            for (int i = 0; i < 4; i++)
            {
                if (optionButtons[i] == null) continue;
                // Buttons are shown again here because OnOptionClicked hides them all after an
                // answer.
                optionButtons[i].gameObject.SetActive(true);
                if (optionTexts[i] != null && currentQuestion.options != null && i < currentQuestion.options.Length)
                {
                    // Labels run from A to D by index: for i = 2, 'A' + 2 gives C, which is shown
                    // in blue before the option text.
                    optionTexts[i].text = $"<color=blue>{(char)('A' + i)}.</color> {currentQuestion.options[i]}";
                }
            }

            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        /// <summary>从题库里挑这位学生的一道题（精确按 studentName 匹配）</summary>
        private QuizQuestion PickQuestion(string studentName)
        {
            // Only questions with exactly four options and a correctIndex from 0 to 3 qualify,
            // matching the four buttons. For example, three matching questions where one has five
            // options leave a pool of two.
            List<QuizQuestion> pool = new List<QuizQuestion>();
            foreach (var q in QuizBank.questions)
            {
                if (q == null) continue;
                if (q.student != studentName) continue;
                if (q.options == null || q.options.Length != 4) continue;
                if (q.correctIndex < 0 || q.correctIndex > 3) continue;
                pool.Add(q);
            }

            if (pool.Count == 0) return null;
            // The int overload of Random.Range excludes its upper bound, so a pool of 2 yields
            // index 0 or 1.
            return pool[Random.Range(0, pool.Count)];
        }

        private void OnOptionClicked(int index)
        {
            if (answered) return;
            if (currentQuestion == null) return;
            // Mark the question as answered before any side effect, so a second click within the
            // same second cannot complete or fail the task twice.
            answered = true;

            // 隐藏所有按钮
            for (int i = 0; i < 4; i++)
            {
                if (optionButtons[i] != null)
                    optionButtons[i].gameObject.SetActive(false);
            }

            // index is the button position from 0 to 3. It is compared directly with correctIndex,
            // which PickQuestion already limited to that range.
            bool correct = (index == currentQuestion.correctIndex);
            string charName = currentQuestion.student;

            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // 3 = 辅导学习任务
            bool taskActive = pd != null && pd.taskType == PlayerData.TASK_TYPE_STUDY;

            if (taskActive)
            {
                if (correct)
                {
                    // Only a correct answer during the study task calls CompleteTask, and its
                    // silver and experience values go into the HUD message. A correct answer
                    // outside the task only changes the question text.
                    var (silver, exp) = pd.CompleteTask();
                    if (questionText != null) questionText.text = "答对了！";
                    BattleRewardHUD.ShowMessage($"辅导学习完成！{charName}恍然大悟，" +
                        $"任务奖励：银币 +{silver}，经验 +{exp}");
                }
                else
                {
                    pd.FailTask();
                    if (questionText != null) questionText.text = "答错了！";
                }
            }
            else
            {
                if (questionText != null)
                    questionText.text = correct ? "答对了！" : "答错了！";
            }

            // Coroutines stop when their GameObject is deactivated, so closing the panel early
            // also drops this pending close.
            StartCoroutine(AutoCloseAfter(1.0f));
        }

        private IEnumerator AutoCloseAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Close();
        }
    }
}
