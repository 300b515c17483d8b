/*
 * Drives a word-card fill-in panel: Open stores a judge callback and a submit callback, prepares
 * the slot list (cloned from slotPrefab under slotRoot, or, with useFixedSlots, collected from
 * WordFillSlot objects already placed there), shows the panel and stops the player. Each dropped
 * card goes through TryFillWord, which picks the first visible empty slot, asks the judge with the
 * word and that slot's index, and then either fills and locks the slot or flashes it and shows a
 * message. The Submit button forwards to the stored submit callback, and Close or
 * ShowResultAndClose hide the panel and drop both callbacks. A static registry of live instances
 * backs IsOpen and Active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 拖字卡填空面板（古诗/填空/成语 三种题型共用）。
    ///
    /// 面板按题目字数生成 N 个空格（WordFillSlot），玩家放一张字卡就填进第一个空格，
    /// 由打开面板时传入的判定回调决定对不对；点「提交」时调用提交回调。
    ///
    /// ========== Unity 里的搭法（Inspector 字段留空时按子物体名字自动绑定）==========
    ///
    ///   Canvas
    ///     └ 本物体（挂 WordFillPanel，默认隐藏）
    ///         ├ NpcNameText（TMP，可选）
    ///         ├ DialogText（TMP，可选）     ← 题目文字
    ///         ├ ResultText（TMP，可选）     ← 提示文字
    ///         ├ PortraitImage（Image，可选） ← NPC 立绘
    ///         ├ SlotRoot（RectTransform）   ← 格子容器，挂 HorizontalLayoutGroup，格子自动排成一排
    ///         ├ Submit（Button）            ← 名字含 "Submit" 或 "提交" → 自动绑定 → 点击调提交回调
    ///         └ Leave（Button）             ← 名字含 "Leave" 或 "离开" → 自动绑定 → 点击关闭面板
    ///
    /// 格子怎么搭：
    ///   1. 单格预制体的【根物体】上挂 WordFillSlot。
    ///   2. 把单格预制体拖进 Slot Prefab。
    ///   3. SlotRoot 必须是本物体内部那个叫 SlotRoot 的子物体，不能是 Project 里的预制体资源。
    ///
    /// 固定槽位模式（古诗面板）：勾选 useFixedSlots，不克隆格子，直接用 SlotRoot 下摆好的 WordFillSlot，
    /// 正确答案写在 fixedAnswer（空格隔开，按 Hierarchy 顺序）。
    /// 填进格子的字图来自 WordCardTable。
    /// </summary>
    public class WordFillPanel : MonoBehaviour
    {
        // 所有面板实例登记（Awake 加入，OnDestroy 移除），用来查「现在有没有填字面板开着」。
        private static readonly List<WordFillPanel> allPanels = new List<WordFillPanel>();
        /// <summary>
        /// Scans every registered panel and returns true as soon as one has its own GameObject
        /// active; the null check also skips panels Unity has already destroyed, because a
        /// destroyed object compares equal to null.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    WordFillPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 当前正打开的那个填字面板（没开就 null）。
        /// </summary>
        public static WordFillPanel Active
        {
            // Same scan as IsOpen, but returns the panel itself; if two panels are active at once,
            // only the earlier-registered one is returned.
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    WordFillPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return p;
                }
                return null;
            }
        }

        // ===================================================================
        //  Inspector 字段（大多可留空，按名字自动绑定）
        // ===================================================================
        [Header("=== 面板组件（留空则按子物体名字自动绑定）===")]
        [Tooltip("整个面板根物体（开关用）。留空 = 用本脚本所在物体")]
        public GameObject panelRoot;
        [Tooltip("NPC 立绘（可选）")]
        public Image portraitImage;
        [Tooltip("NPC 名字文字（可选）")]
        public TextMeshProUGUI npcNameText;
        [Tooltip("台词/题目文字（可选）")]
        public TextMeshProUGUI dialogText;
        [Tooltip("结果文字：显示提示信息（可选）")]
        public TextMeshProUGUI resultText;
        [Tooltip("「提交」按钮（必填）。子物体名字含 Submit 或 提交 会自动绑定")]
        public Button submitButton;
        [Tooltip("「离开」按钮（必填）。子物体名字含 Leave 或 离开 会自动绑定")]
        public Button leaveButton;

        [Header("=== 填字格子 ===")]
        [Tooltip("必填：单个格子的预制体（挂 WordFillSlot）。面板按题目字数克隆 N 个。\n" +
                 "结构：Frame(Image) 外框 + Icon(Image) 字图 + Hint(TMP) 提示（可留空）")]
        public GameObject slotPrefab;
        [Tooltip("格子容器（RectTransform）。要挂 HorizontalLayoutGroup 让格子排成一排")]
        public RectTransform slotRoot;

        [Header("=== 古诗面板（固定槽位模式）===")]
        [Tooltip("勾选 = 固定槽位模式：不克隆格子，直接用你在 Unity 里摆好的那些 WordFillSlot。\n" +
                 "古诗面板专用；填空/成语题不要勾（它们用克隆格子 + 题库答案）")]
        public bool useFixedSlots = false;
        /// <summary>
        /// Shown in resultText by TryFillWord whenever the judge callback rejects a card or no
        /// judge callback is set.
        /// </summary>
        [Tooltip("放错字时的提示（字不进格子，也不扣字卡）")]
        public string wrongSlotMessage = "这个字放这儿不对，换个字试试。";
        /// <summary>
        /// Shown in resultText by TryFillWord when it finds no visible, unfilled slot.
        /// </summary>
        [Tooltip("格子已经填满时又放字的提示")]
        public string slotsFullMessage = "空格已经填满了。";
        /// <summary>
        /// Read afresh on every FixedAnswers access; the panel never compares cards against it
        /// itself, so checking is left to the judge callback passed to Open.
        /// </summary>
        [Tooltip("固定槽位模式下这些槽的正确答案，按顺序写、空格隔开。\n" +
                 "例：《静夜思》挖了「光」「霜」两个字 → 写「光 霜」。\n" +
                 "槽的顺序 = Hierarchy 里从上到下的顺序，别写反了")]
        public string fixedAnswer = "";
        // 当前面板用到的格子（克隆出来的或固定槽位模式下收集到的，按 Hierarchy 顺序）
        private List<WordFillSlot> slots = new List<WordFillSlot>();

        // ===================================================================
        //  玩家引用（Open 时查找并缓存，用来让玩家停下）
        // ===================================================================
        private PlayerController player;

        // ===================================================================
        //  回调（Open 时传入，面板本身不关心具体玩法）
        // ===================================================================
        // 玩家放进一张字卡：judgeAction(word, 格子下标) 判对不对
        private Func<string, int, bool> onJudge;
        /// <summary>
        /// Invoked by OnSubmitClicked; Open sets it and Close clears it to null, so a click after
        /// closing only logs a warning.
        /// </summary>
        private Action onSubmit;

        // 是否运行时临时生成的面板。true 时 Awake 不会把自己设 inactive。
        [HideInInspector] public bool isDynamic = false;

        /// <summary>
        /// Registers this instance first so IsOpen and Active can see it, then binds missing
        /// references and wires the two buttons, once per instance. isDynamic is read here, so it
        /// only keeps the panel visible if it is already true when Awake runs.
        /// </summary>
        void Awake()
        {
            if (!allPanels.Contains(this))
                allPanels.Add(this);

            // Auto-binding has to run before the listener wiring below, otherwise buttons left
            // empty in the Inspector would still be null here.
            AutoBind();

            if (submitButton != null)
                submitButton.onClick.AddListener(OnSubmitClicked);
            else
                Debug.LogError("[WordFillPanel] 找不到「提交」按钮。请在面板下放一个名字含 Submit 或 提交 的 Button，或手动拖到 submitButton 字段", this);

            // 「离开」直接复用 Close()：关掉面板并清空回调
            if (leaveButton != null)
                leaveButton.onClick.AddListener(Close);
            else
                Debug.LogError("[WordFillPanel] 找不到「离开」按钮。请在面板下放一个名字含 Leave 或 离开 的 Button，或手动拖到 leaveButton 字段", this);

            // 运行时临时生成（isDynamic = true）时不隐藏，Open 会激活。
            // 场景里摆的预制体保持 inactive。
            if (!isDynamic)
                gameObject.SetActive(false);
        }

        /// <summary>
        /// Keeps the static registry from holding panels that no longer exist.
        /// </summary>
        void OnDestroy()
        {
            allPanels.Remove(this);
        }

        /// <summary>按子物体名字自动绑定组件（留空的字段才去找）</summary>
        void AutoBind()
        {
            // Each lookup runs only for a field that is still null, so Inspector assignments win
            // over name matching.
            if (panelRoot == null) panelRoot = gameObject;

            if (portraitImage == null) portraitImage = FindChildComponent<Image>("PortraitImage");
            if (npcNameText   == null) npcNameText   = FindChildComponent<TextMeshProUGUI>("NpcNameText");
            if (dialogText    == null) dialogText    = FindChildComponent<TextMeshProUGUI>("DialogText");
            if (resultText    == null) resultText    = FindChildComponent<TextMeshProUGUI>("ResultText");
            if (slotRoot      == null) slotRoot      = FindChildComponent<RectTransform>("SlotRoot");

            // 按钮按名字模糊找（支持中英文）
            if (submitButton == null) submitButton = FindButton("Submit", "提交");
            if (leaveButton  == null) leaveButton  = FindButton("Leave", "离开");
        }

        /// <summary>
        /// 在子物体里找名字包含 namePart（忽略大小写）的组件，找不到返回 null
        /// </summary>
        T FindChildComponent<T>(string namePart) where T : Component
        {
            // Passing true includes inactive objects, which matters because the panel is usually
            // hidden when Awake binds. The first component whose GameObject name contains namePart
            // wins, in GetComponentsInChildren order, and this object itself is included; a name
            // such as "SlotRootOld" would also match "SlotRoot".
            T[] comps = GetComponentsInChildren<T>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i].gameObject.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0)
                    return comps[i];
            }
            return null;
        }

        /// <summary>
        /// Tries each name fragment in turn and returns the first hit, so the English name is
        /// preferred when both kinds of button exist.
        /// </summary>
        Button FindButton(params string[] nameParts)
        {
            for (int i = 0; i < nameParts.Length; i++)
            {
                Button b = FindChildComponent<Button>(nameParts[i]);
                if (b != null) return b;
            }
            return null;
        }

        // ===================================================================
        //  对外接口
        // ===================================================================

        /// <summary>
        /// 打开拖字卡面板。玩家放字卡统一走 TryFillWord。
        /// </summary>
        /// <param name="slotCount">格子数（按题目字数）</param>
        /// <param name="judgeAction">玩家放进一张字卡时的判定：收到 (word,下标) 返回对不对</param>
        /// <param name="submitAction">玩家点「提交」时的回调</param>
        public void Open(string npcName, Sprite portrait, string dialog,
                         int slotCount, string[] slotHints,
                         Func<string, int, bool> judgeAction, System.Action submitAction)
        {
            // Callbacks are replaced before anything else; TryFillWord and OnSubmitClicked read
            // these fields at the moment they run.
            onJudge  = judgeAction;
            onSubmit = submitAction;
            ClearResult();
            // Slots are prepared while the panel may still be inactive; BuildSlots only toggles
            // each slot's own active state.
            BuildSlots(slotCount, slotHints);
            // Turns Submit back on in case LockSubmit disabled it during the previous question.
            if (submitButton != null) submitButton.interactable = true;

            // 1. 先把对象激活
            gameObject.SetActive(true);
            if (panelRoot != null) panelRoot.SetActive(true);

            // 2. 再赋值显示
            if (npcNameText != null) npcNameText.text   = npcName;
            // A null portrait or an empty dialog leaves whatever the previous Open displayed,
            // while npcName is always written, even when it is null.
            if (portraitImage != null && portrait != null) portraitImage.sprite = portrait;
            if (dialogText != null && !string.IsNullOrEmpty(dialog)) dialogText.text   = dialog;

            // 3. 让玩家停下
            if (player == null) player = UnityEngine.Object.FindObjectOfType<PlayerController>();
            // The PlayerController is searched for only while the cached reference is null, so the
            // scene search runs once unless that player object is destroyed.
            if (player != null) player.StopMoving();
        }

        /// <summary>关闭面板并清空回调（隐藏自己）</summary>
        public void Close()
        {
            // With the judge cleared, TryFillWord can no longer report a card as correct until the
            // next Open.
            onJudge  = null;
            onSubmit = null;
            gameObject.SetActive(false);
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        // ===================================================================
        //  格子
        // ===================================================================

        /// <summary>
        /// 按格子数准备空格子：不够就克隆补齐，多余的隐藏，用到的清空并设置提示
        /// </summary>
        void BuildSlots(int count, string[] hints)
        {
            // 古诗面板：直接用摆好的槽，不克隆
            if (useFixedSlots)
            {
                CollectFixedSlots(count, hints);
                return;
            }

            // Each of these three checks returns before touching the slot list, so the slots stay
            // exactly as the previous question left them.
            if (slotPrefab == null)
            {
                Debug.LogError("[WordFillPanel] 没有配置 slotPrefab（单格预制体），无法生成填字格子。请选中填字面板预制体，把做好的单格预制体拖到 Slot Prefab 上。", this);
                return;
            }
            if (slotRoot == null)
            {
                Debug.LogError("[WordFillPanel] 找不到 SlotRoot（格子容器），无法生成填字格子。请在面板下放一个叫 SlotRoot 的物体（要挂 HorizontalLayoutGroup）。", this);
                return;
            }
            // 常见搭错：SlotRoot 引用成了 Project 里的「预制体资源」
            if (!slotRoot.gameObject.scene.IsValid())
            {
                // A prefab asset in the Project has no valid scene, so this check stops before any
                // clone would be parented under an asset.
                Debug.LogError("[WordFillPanel] SlotRoot 引用的不是场景里的物体（还是 Project 里的预制体资源）。\n" +
                               "请在填字面板预制体的 Word Fill Panel 组件上，把 Slot Root 拖成面板【自己内部】那个叫 SlotRoot 的子物体（要挂 HorizontalLayoutGroup）。", this);
                return;
            }

            // Clones are only ever added, never destroyed: going from 5 slots to 3 keeps all 5 and
            // the loop below hides indexes 3 and 4, while going from 3 to 5 clones Slot3 and
            // Slot4. The name uses the current count, so each clone is numbered by its index in
            // slots.
            while (slots.Count < count)
            {
                GameObject go = Instantiate(slotPrefab);
                go.name = "Slot" + slots.Count;
                go.transform.SetParent(slotRoot, false);
                WordFillSlot slot = go.GetComponent<WordFillSlot>();
                if (slot == null)
                {
                    // 单格预制体上没挂 WordFillSlot 脚本 —— 没它就不认格子
                    Debug.LogError("[WordFillPanel] 单格预制体「" + slotPrefab.name + "」上没挂 WordFillSlot 脚本。\n" +
                                   "请在 Project 里打开这个预制体 → 选中它的【根物体】→ Add Component → 搜 WordFillSlot 挂上去 → Ctrl+S 保存。", this);
                    // The clone without a WordFillSlot is removed, and the method returns before
                    // the reset loop, so nothing is added for that index.
                    Destroy(go);
                    return;
                }
                slots.Add(slot);
            }

            // Exactly the first count slots stay visible; TryFillWord, GetFilledWords and
            // IsAllFilled skip hidden ones, so unused clones at the tail never take a card.
            for (int i = 0; i < slots.Count; i++)
            {
                bool need = i < count;
                slots[i].gameObject.SetActive(need);
                if (need)
                {
                    slots[i].Reset();
                    // Missing or short hints fall back to an empty string, which SetHint turns
                    // into a hidden hint: with 3 slots and hints {"a"}, only slot 0 shows one.
                    string hint = (hints != null && i < hints.Length) ? hints[i] : "";
                    slots[i].SetHint(hint);
                }
            }
        }

        /// <summary>
        /// 古诗面板：槽位都是摆在场景里的，直接按 SlotRoot 下出现的顺序收集起来，
        /// 不克隆，全部激活并清空、设置提示。
        /// </summary>
        void CollectFixedSlots(int count, string[] hints)
        {
            // The list is rebuilt from scratch on each Open, so slots added or removed under
            // SlotRoot since the last question are picked up.
            slots.Clear();

            if (slotRoot == null)
            {
                Debug.LogError("[WordFillPanel] 开了「固定槽位」模式，但找不到 SlotRoot（格子容器）。\n" +
                               "请在面板下放一个叫 SlotRoot 的物体，把古诗的格子都摆在它下面。", this);
                return;
            }

            // GetComponentsInChildren 返回的就是 Hierarchy 里的顺序（从上到下）
            WordFillSlot[] found = slotRoot.GetComponentsInChildren<WordFillSlot>(true);
            // Inactive slots are included too, and every collected slot is made visible below,
            // whatever count is.
            for (int i = 0; i < found.Length; i++)
            {
                // 跳过挂在面板自身物体上的槽
                if (found[i].gameObject == gameObject) continue;
                slots.Add(found[i]);
            }

            if (slots.Count == 0)
            {
                Debug.LogError("[WordFillPanel] 开了「固定槽位」模式，但 SlotRoot 下一个挂了 WordFillSlot 脚本的格子都没有。\n" +
                               "古诗面板这样搭：想让玩家填的那几个格子，每个都放上 WordFillSlot 预制体实例；\n" +
                               "那些「给出的字」（床、前、明…）用普通 Image/Text 就行，别挂 WordFillSlot 脚本。", this);
                return;
            }

            // 槽数和题目字数对不上，基本就是 fixedAnswer 写错了或漏摆了格子
            if (count > 0 && slots.Count != count)
            {
                // count only feeds this warning. A count of 0 skips the check, and after a
                // mismatch the panel still opens with every collected slot.
                Debug.LogWarning($"[WordFillPanel] 固定槽位模式下摆了 {slots.Count} 个槽，" +
                                 $"但 Fixed Answer 写了 {count} 个字，数量对不上，请检查。", this);
            }

            for (int i = 0; i < slots.Count; i++)
            {
                slots[i].gameObject.SetActive(true);
                slots[i].Reset();
                string hint = (hints != null && i < hints.Length) ? hints[i] : "";
                slots[i].SetHint(hint);
            }
        }

        // ===================================================================
        //  放字（对外核心）
        // ===================================================================

        /// <summary>
        /// 玩家放下一张字卡：填进第一个可见的空格子。
        /// 返回本次放入是否判对（判对的格子放入字图并锁定，判错的格子闪一下并提示）。
        /// </summary>
        public bool TryFillWord(string word)
        {
            // Null or empty words are rejected without touching any slot or the message text.
            if (string.IsNullOrEmpty(word)) return false;

            // 找第一个空着的格子
            int targetIndex = -1;
            // Slots are scanned in list order, so cards fill left to right in clone mode and in
            // Hierarchy order in fixed mode; a slot is free when it is visible and holds no word.
            for (int i = 0; i < slots.Count; i++)
            {
                if (!slots[i].gameObject.activeSelf) continue;
                if (slots[i].IsFilled) continue;
                targetIndex = i;
                break;
            }

            if (targetIndex < 0)
            {
                ShowResult(slotsFullMessage);
                return false;
            }

            // Without a judge callback every card counts as wrong. The index passed is the slot's
            // position in slots, e.g. 1 for the second fixed slot, which a caller can compare with
            // FixedAnswers[1].
            bool ok = onJudge != null && onJudge(word, targetIndex);
            if (ok)
            {
                // The icon comes from WordCardTable; SetWord stores the word even when no sprite
                // comes back, so the slot still counts as filled.
                slots[targetIndex].SetWord(word, WordCardTable.GetIcon(word));
                slots[targetIndex].MarkCorrect();
                ClearResult();
            }
            else
            {
                // A rejected card leaves the slot empty, so the next card is judged against the
                // same index.
                slots[targetIndex].FlashWrong();
                ShowResult(wrongSlotMessage);
            }
            return ok;
        }

        /// <summary>
        /// 古诗面板：按顺序返回每个槽的正确答案（读 fixedAnswer，空格隔开）。
        /// 每次现读，fixedAnswer 变了也能跟上。
        /// </summary>
        public string[] FixedAnswers
        {
            get
            {
                // Splits only on single spaces and drops empty parts, so "光  霜" with a double
                // space still gives two entries, while a tab stays inside an entry.
                if (string.IsNullOrEmpty(fixedAnswer)) return new string[0];
                List<string> list = new List<string>();
                string[] parts = fixedAnswer.Split(new char[] { ' ' }, StringSplitOptions.None);
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!string.IsNullOrEmpty(parts[i])) list.Add(parts[i]);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// 按槽位顺序收集可见格子里已经填的字，之后可用 RestoreWords 重新填上。
        /// </summary>
        public List<string> GetFilledWords()
        {
            // Hidden and unfilled slots are skipped, so the list has no gaps. When slots were
            // filled only through TryFillWord they form a leading run, so the list indexes line up
            // with slot indexes for RestoreWords.
            List<string> list = new List<string>();
            for (int i = 0; i < slots.Count; i++)
            {
                if (!slots[i].gameObject.activeSelf) continue;
                if (slots[i].IsFilled) list.Add(slots[i].Word);
            }
            return list;
        }

        /// <summary>
        /// 按槽位顺序把字填回去，填回的格子直接 MarkCorrect 锁定。
        /// </summary>
        public void RestoreWords(string[] words)
        {
            // Words go by raw index into slots without calling the judge, so restored entries are
            // locked as correct just as given. Words beyond the slot count are ignored, and a null
            // or empty entry leaves its slot unchanged.
            if (words == null) return;
            for (int i = 0; i < slots.Count && i < words.Length; i++)
            {
                if (string.IsNullOrEmpty(words[i])) continue;
                slots[i].SetWord(words[i], WordCardTable.GetIcon(words[i]));
                slots[i].MarkCorrect();
            }
        }

        /// <summary>是否所有「可见格子」都填了</summary>
        public bool IsAllFilled()
        {
            // Only visible slots are checked, so with no visible slots the result is true.
            for (int i = 0; i < slots.Count; i++)
            {
                if (!slots[i].gameObject.activeSelf) continue;
                if (!slots[i].IsFilled) return false;
            }
            return true;
        }

        /// <summary>锁定提交按钮</summary>
        public void LockSubmit()
        {
            // Open turns the button back on, so the lock lasts only until the next question.
            if (submitButton != null) submitButton.interactable = false;
        }

        void OnSubmitClicked()
        {
            if (onSubmit != null) onSubmit();
            else Debug.LogWarning("[WordFillPanel] 点「提交」时没有可执行的回调，已忽略", this);
        }

        /// <summary>
        /// 显示结果文字
        /// </summary>
        public void ShowResult(string message)
        {
            if (resultText != null) resultText.text = message;
        }

        public void ShowResultAndClose(string message, float delay = 2f, Action onClosed = null)
        {
            ShowResult(message);
            // The coroutine runs on this component; with a delay of 0 or less there is no wait, so
            // Close runs at once inside this call.
            StartCoroutine(CloseAfterSeconds(delay, onClosed));
        }

        IEnumerator CloseAfterSeconds(float delay, Action onClosed)
        {
            // Close runs before onClosed, so the callback finds the panel hidden and its callbacks
            // cleared.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            Close();
            if (onClosed != null) onClosed();
        }

        void ClearResult()
        {
            // Called by Open and after an accepted card, so an old wrong-card message disappears
            // once a card fits.
            if (resultText != null) resultText.text = "";
        }
    }
}
