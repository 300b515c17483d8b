/*
 * Shows a student NPC's name, portrait and one line of dialog, with a button to tutor the student
 * and a button to leave. Open stores the student's name, study-target flag and quiz prefab, fills
 * in the UI and stops the player. The tutor button then either closes the panel with a HUD
 * message, or closes it and creates a quiz panel under a Canvas. Each instance joins a shared
 * static list in Awake and leaves it in OnDestroy, so the static IsOpen can answer for all panels
 * at once.
 */
using MMO.Core;
using MMO.Gameplay;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO.UI
{
    /// <summary>
    /// 学生 NPC 聊天面板（按照 MerchantPanel 模式写的）
    /// 两个按钮：
    ///   tutorButton —— 辅导：学习任务的目标学生弹出答题界面 QuizPanel，其他学生只提示一句
    ///   leaveButton —— 离开：关闭面板
    /// </summary>
    public class StudentDialogPanel : MonoBehaviour
    {
        /// <summary>
        /// These are looked up by exact child name in Awake. transform.Find searches direct
        /// children only, and any reference left null just skips its UI step.
        /// </summary>
        private Image portraitImage;             // 头像
        private TextMeshProUGUI npcNameText;     // 名字文字
        private TextMeshProUGUI dialogText;      // 对话文字
        private Button tutorButton;              // 第一个按钮：辅导
        private Button leaveButton;              // 第二个按钮：离开

        // 玩家参考
        private PlayerController player;

        // 动态面板：Awake 时不自动隐藏
        [HideInInspector]
        public bool isDynamic = false;

        // ★ 主界面用：只有真的打开着任意一个学生面板 && 激活着，才返回 true
        private static readonly System.Collections.Generic.List<StudentDialogPanel> allPanels = new System.Collections.Generic.List<StudentDialogPanel>();
        /// <summary>
        /// Returns true as soon as one listed panel has its own object active. The null test skips
        /// entries that Unity has already destroyed, and activeSelf ignores whether a parent is
        /// active.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    StudentDialogPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }

        // 当前学生状态
        private string studentName = "";
        /// <summary>
        /// Every Open call overwrites these, so the tutor button always acts on the most recently
        /// opened student.
        /// </summary>
        private bool isStudyTarget = false;
        private GameObject quizPrefab;

        private void Awake()
        {
            if (!allPanels.Contains(this)) allPanels.Add(this);

            // 按名字自动查找 UI 元素
            var portraitObj = transform.Find("PortraitImage");
            if (portraitObj != null) portraitImage = portraitObj.GetComponent<Image>();

            var nameObj = transform.Find("NpcNameText");
            if (nameObj != null) npcNameText = nameObj.GetComponent<TextMeshProUGUI>();

            var dialogObj = transform.Find("DialogText");
            if (dialogObj != null) dialogText = dialogObj.GetComponent<TextMeshProUGUI>();

            var tutorObj = transform.Find("TutorButton");
            if (tutorObj != null) tutorButton = tutorObj.GetComponent<Button>();

            var leaveObj = transform.Find("LeaveButton");
            if (leaveObj != null) leaveButton = leaveObj.GetComponent<Button>();

            // 按钮绑定事件
            if (tutorButton != null)
                tutorButton.onClick.AddListener(OnTutorClicked);
            if (leaveButton != null)
                leaveButton.onClick.AddListener(Close);

            // Unless isDynamic is already true when Awake runs, the panel hides itself here and
            // stays hidden until Open.
            if (!isDynamic) gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        public void Open(string studentName, Sprite portrait, string dailyText, bool isStudyTarget, GameObject quizPrefab)
        {
            this.studentName = studentName;
            this.isStudyTarget = isStudyTarget;
            this.quizPrefab = quizPrefab;
            gameObject.SetActive(true);

            // 填入 UI
            if (npcNameText != null)
                npcNameText.text = studentName;

            // A null portrait keeps whatever sprite the image already had.
            if (portraitImage != null && portrait != null)
                portraitImage.sprite = portrait;

            // A study target always gets the fixed help-request line and its dailyText is ignored.
            // Other students show dailyText, or the default greeting when it is null or empty.
            if (dialogText != null)
                dialogText.text = isStudyTarget ? "老师好！我有一道题不会做，能教教我吗？" : (string.IsNullOrEmpty(dailyText) ? "你好呀！" : dailyText);

            // 打开时停角色（跟商店一样）
            if (player == null)
                player = FindObjectOfType<PlayerController>();
            // The PlayerController is looked up once and cached. It is looked up again only if the
            // cached one has been destroyed.
            if (player != null)
                player.StopMoving();
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        private void OnTutorClicked()
        {
            if (!isStudyTarget)
            {
                Close();
                BattleRewardHUD.ShowMessage("我的功课做完啦！！！");
                return;
            }

            Close();
            SpawnQuiz();
        }

        private void SpawnQuiz()
        {
            if (quizPrefab == null)
            {
                Debug.LogError("[StudentDialogPanel] 没有答题框预制体（StudentNPC 上 quizPrefab 字段没拖），无法答题", this);
                return;
            }

            // The quiz is created at the scene root and kept inactive while it is attached to the
            // first Canvas found. Nothing in this method activates it again, so showing it is left
            // to QuizPanel.Open.
            GameObject quiz = Instantiate(quizPrefab);
            quiz.name = "QuizPanel(动态)";
            quiz.SetActive(false);

            Canvas canvas = FindObjectOfType<Canvas>();
            // Passing false keeps the prefab's local position, scale and anchors, so its layout is
            // measured against the Canvas.
            if (canvas != null)
                quiz.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[StudentDialogPanel] 场景里找不到 Canvas，答题框可能显示不出来", this);

            QuizPanel quizPanel = quiz.GetComponent<QuizPanel>();
            if (quizPanel != null)
            {
                // isDynamic is set before Open is called, and the stored studentName is handed on
                // to the quiz.
                quizPanel.isDynamic = true;
                quizPanel.Open(studentName);
            }
            else
            {
                Debug.LogError("[StudentDialogPanel] quizPrefab 上没挂 QuizPanel 脚本，请检查拖的是不是答题框预制体", this);
            }
        }
    }
}
