/*
 * Drives a skill-learning panel from code. The HUD skill button, the close button and Esc open and
 * close one root object; inside it a category page leads to a list page for either physical or
 * magic skills. At startup each category's rows are paired with skills from the skill table, or
 * from SkillData.All when no table has entries. Every refresh rewrites each row's level text and
 * reconnects its button to the learn/upgrade handler. A character may learn only one category: the
 * choice is read from PlayerData, inferred from already learned skills when none is stored, and
 * written and saved the first time a category list is entered. Learning or upgrading checks the
 * level cap, silver, experience and skill books, deducts them, updates PlayerData, recalculates
 * passives, saves, and reports the result in a bottom hint that clears itself after a delay.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using MMO.Battle;
using MMO.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 技能面板控制器 - 纯代码驱动，不碰场景里已有的任何组件
    /// 挂在 CharPanel 上（active=false 没关系，脚本会操作整个面板）
    ///
    /// 逻辑跟你画的原型一致：
    ///   点【技能】→ 整个面板切到技能分类页（物理/法术）
    ///   点【物理技能】→ 面板切到技能列表页（显示 4 行）
    ///   点【法术技能】→ 同上（显示另 4 行）
    ///   技能列表页只显示"标题 + 4 行（名字/等级/学习或升级按钮）"，不带人物/五臟/装备
    ///   关面板（右上角✕）→ 整个面板关掉回到游戏
    ///   「返回」→ 回到分类页（只有技能列表页显示它）
    ///   学习/升级按钮 → 扣银币、经验和技能书后学习/升级，用底部提示显示结果
    /// </summary>
    public class SkillPanel : MonoBehaviour
    {
        /// <summary>
        /// 技能槽位 = "面板上这一行现在要显示什么"；可在 skillId 里指定技能，留空则按顺序自动排
        /// </summary>
        [System.Serializable]
        public class SkillSlotUI
        {
            [Tooltip("技能名（文字你自己写，代码不碰这个）")]
            public TextMeshProUGUI nameText;
            [Tooltip("等级（代码自动填：— / 1级 / 2级…）")]
            public TextMeshProUGUI levelText;
            [Tooltip("学习 / 升级按钮（按钮文字请放在它的子物体里，代码会改文字）")]
            public Button upgradeButton;
            /// <summary>
            /// A non-empty id takes priority over automatic ordering. If it matches no skill of
            /// this row's category, the row stays empty instead of taking another skill.
            /// </summary>
            [Tooltip("可选：指定这个槽位显示哪个技能（填技能 id，如 buff_phys_up）。留空 = 按顺序自动排")]
            public string skillId;
        }

        [Header("=== 组件（拖拽绑定） ===")]
        public GameObject panelRoot;              // 整个 SkillPanel（黑色背景那个）
        public TextMeshProUGUI titleText;              // 标题文字
        public Button closeButton;             // 关面板（右上角✕）
        public GameObject categoryPage;           // 分类页（选物理/法术）
        public Button physicalButton;            // 物理技能
        public Button magicButton;               // 法术技能
        public GameObject skillPage;              // 技能列表页（4行）
        public Button backButton;                // 返回分类页
        public TextMeshProUGUI hintText;               // 底部提示文字（学成功 / 等级不够 / 缺素材 等反馈都显示这里，几秒后自动消失）

        [Header("=== 技能槽位（各 4 行） ===")]
        [Tooltip("物理技能页的 4 行")]
        public SkillSlotUI[] physicalSlots = new SkillSlotUI[4];
        [Tooltip("法术技能页的 4 行")]
        public SkillSlotUI[] magicSlots    = new SkillSlotUI[4];

        [Header("=== 技能表（拖 SkillTable 资源） ===")]
        [Tooltip("所有技能的总表；不拖会自动找已加载的表")]
        public SkillTable skillTable;

        [Header("=== 技能行容器（物理 / 法术分开显示） ===")]
        [Tooltip("物理 4 行所在的容器：点【物理技能】时显示，点【法术技能】时隐藏")]
        public GameObject physicalRows;
        [Tooltip("法术 4 行所在的容器：点【法术技能】时显示，点【物理技能】时隐藏")]
        public GameObject magicRows;

        [Header("=== 文案 ===")]
        public string categoryTitle = "选择一项技能";
        public string physicalTitle = "物理技能";
        public string magicTitle    = "法术技能";
        public string learnLabel    = "学习";
        public string upgradeLabel  = "升级";
        public string maxLevelLabel = "已满级";

        [Header("=== 等级 ===")]
        [Range(1, 20)]
        [Tooltip("技能等级硬上限（角色等级决定实际上限：每 10 级角色解锁 1 级技能）")]
        public int maxLevel = 10;
        /// <summary>
        /// Receives the level as {0} only when the level is above 0; a level of 0 or below shows
        /// notLearnedLevelText instead.
        /// </summary>
        public string levelFormat = "{0}级";
        public string notLearnedLevelText = "0级";
        [TextArea(1, 3)] public string learnSuccessText   = "学会了【{0}】，现在是 1 级！";
        [TextArea(1, 3)] public string upgradeSuccessText = "【{0}】升到 {1} 级！";
        [TextArea(1, 3)] public string maxLevelTipText       = "【{0}】已经是 {1} 级了";
        [TextArea(1, 3)] public string battleBlockedText    = "战斗中不能学习技能";
        [TextArea(1, 3)] public string typeChosenText       = "已选择【{0}】，之后只能学习这类技能";
        /// <summary>
        /// {0} is the title of the category the character already chose. It is used both when
        /// opening the other category and when clicking a row of it.
        /// </summary>
        [TextArea(1, 3)] public string typeLockedText       = "你的角色已选择【{0}】，不能再学习其它类型的技能";
        [TextArea(1, 3)] public string notEnoughSilverText  = "银币不足（还差 {0}）";
        [TextArea(1, 3)] public string notEnoughExpText     = "经验不足（还差 {0}）";
        /// <summary>
        /// {0} is the number of books needed, which equals the target level; {1} is the skill name;
        /// {2} is how many the bag holds, 0 when no book was found.
        /// </summary>
        [TextArea(1, 3)] public string notEnoughBookText    = "需要 {0} 本【{1}】，你只有 {2} 本";
        /// <summary>
        /// {0} is the skill name, {1} the character's current skill cap, and {2} the character
        /// level from RequiredPlayerLevel; for example, a cap of 3 shows 30.
        /// </summary>
        [TextArea(1, 3)] public string levelLimitTipText    = "【{0}】最高 {1} 级（需要角色 {2} 级）";
        [TextArea(1, 3)] public string skillMaxLevelTipText = "【{0}】已经是最高 {1} 级了";

        [Header("=== 按钮配色 ===")]
        [Tooltip("按钮不可用时（等级已到上限）的灰色")]
        public Color disabledButtonColor = new Color(0.55f, 0.55f, 0.55f, 1f);

        [Header("=== 底部提示 ===")]
        [Tooltip("提示显示几秒后自动消失（0 = 一直显示到下次被覆盖）")]
        public float hintDuration = 1f;
        /// <summary>
        /// Holds the running HideHintLater coroutine so a newer hint or ClearHint can stop it
        /// before it wipes the newer text.
        /// </summary>
        private Coroutine hintRoutine;

        // 槽位已绑定的技能（按当前要显示的那一类：物理 / 法术）
        readonly List<SkillData> physicalBound = new List<SkillData>();
        /// <summary>
        /// Both lists run parallel to their slot arrays: entry i is the skill shown in row i, and
        /// null means an empty row. They are filled by BindSlots in Start and read by every
        /// RefreshSlotsOf.
        /// </summary>
        readonly List<SkillData> magicBound    = new List<SkillData>();

        /// <summary>
        /// Set only once the HUD event has been hooked, so a repeated SubscribeHudButton call does
        /// not add Toggle twice.
        /// </summary>
        bool subscribed;
        /// <summary>
        /// Assigned in Awake, so if several panels exist, the last one to wake holds it.
        /// </summary>
        public static SkillPanel Instance { get; private set; }
        /// <summary>
        /// True only while the referenced root is itself active; Update uses it so Esc is ignored
        /// while the panel is closed.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.panelRoot != null && Instance.panelRoot.activeSelf;

        void Awake()
        {
            Instance = this;
            // 一开始藏起来 - SkillPanel 整个是 active=false 的，但这里兜底
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        void Start()
        {
            if (titleText != null) titleText.text = categoryTitle;

            if (closeButton != null)
                closeButton.onClick.AddListener(Close);

            if (backButton != null)
                backButton.onClick.AddListener(ShowCategoryPage);

            if (physicalButton != null)
                physicalButton.onClick.AddListener(() => ShowSkillList(false));

            if (magicButton != null)
                magicButton.onClick.AddListener(() => ShowSkillList(true));

            // Only one attempt is made. If no PlayerHUD exists, the panel can still be opened
            // through Toggle or Open called from other code.
            SubscribeHudButton();

            // 这些替你做（不改场景、不碰你已有的组件）：
            EnsurePlayerDataReady();   // 没学过技能的角色也能正常刷新/学习
            BindSlots();               // 槽位 ↔ 技能 配对（按你 Inspector 里填的顺序）
            RefreshSlots(false);       // 物理页槽位显示当前状态
            RefreshSlots(true);        // 法术页槽位显示当前状态
            HideRowPages();            // 未打开时两个行容器都藏起来（Open 时再按选中类型显示其一）
        }

        void OnDestroy()
        {
            // Clears the static reference only when it still points here, so destroying another
            // copy does not unset the current instance.
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!IsOpen) return;

            // 按 Esc 关面板
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        // ==================== 触发入口 ====================

        /// <summary>自动找场景里的 PlayerHUD，技能按钮点一下就开/关面板</summary>
        private void SubscribeHudButton()
        {
            if (subscribed) return;

            // Takes the first PlayerHUD found in the scene.
            PlayerHUD hud = FindObjectOfType<PlayerHUD>();
            if (hud != null)
            {
                hud.OnSkillClicked += Toggle;
                subscribed = true;
                Debug.Log("[SkillPanel] 已订阅 HUD 技能按钮 → 切换技能面板开关");
            }
            else
            {
                Debug.LogWarning("[SkillPanel] 场景中未找到 PlayerHUD，技能按钮无法切换面板");
            }
        }

        /// <summary>HUD 技能按钮的调用入口；也可以从其他地方调（比如快捷键）</summary>
        public void Toggle()
        {
            if (panelRoot == null) return;
            // Decides by the root's own active flag, so the same button both opens and closes the
            // panel.
            if (panelRoot.activeSelf) Close();
            else                      Open();
        }

        // ==================== 公共方法 ====================

        public void Open()
        {
            if (panelRoot == null) return;

            // Makes PlayerData's learned-skill and level collections usable before any level is
            // read for this opening.
            EnsurePlayerDataReady();

            panelRoot.SetActive(true);
            // Clears any hint left from the previous opening, including a pending hide timer.
            ClearHint();

            // 战斗中不让学技能
            if (FindObjectOfType<BattleManager>() != null)
            {
                // The pages left from the last opening are hidden, so only the hint shows.
                if (categoryPage != null) categoryPage.SetActive(false);
                if (skillPage != null) skillPage.SetActive(false);
                HideRowPages();
                // Any BattleManager present in the scene counts as being in battle. The root stays
                // open showing only this message until it is closed.
                ShowHint(battleBlockedText);
                return;
            }

            // 角色已选定物理/法术之一 → 直接进对应那类的学习/升级页；否则进分类页
            int forced = ResolveChosenSkillType();
            // A character whose category is already fixed skips the category page; for example, a
            // stored magic choice opens the magic list directly.
            if (forced != PlayerData.SkillTypeNone) ShowSkillList(forced == PlayerData.SkillTypeMagic);
            else             ShowCategoryPage();
        }

        public void Close()
        {
            // Only hides the root. Pages and hint keep their state until Open resets them on the
            // next opening.
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        public void ShowCategoryPage()
        {
            // Also reactivates the root, so this works as an entry point from the back button or
            // from other callers.
            if (panelRoot != null) panelRoot.SetActive(true);
            if (titleText != null) titleText.text = categoryTitle;
            if (categoryPage != null) categoryPage.SetActive(true);
            if (skillPage != null) skillPage.SetActive(false);
            HideRowPages();   // 回到选类型界面时不显示任何技能行
        }

        /// <summary>
        /// 显示某一类的技能界面（学习/升级）—— 只显示这一类，另一类藏起来。
        ///
        /// 一个角色【只能学】一类技能（物理 或 法术，互斥）：
        /// - 还没选定类型 → 这里点哪类就永久定成那类（并存档）
        /// - 已经选定某类 → 切到另一类的面板会被挡住（提示），只能学习/升级自己那类
        /// </summary>
        public void ShowSkillList(bool isMagic)
        {
            if (panelRoot == null) return;

            int picked = isMagic ? PlayerData.SkillTypeMagic : PlayerData.SkillTypePhysical;   // 点的这类的 skillType（1=物理 2=法术）
            int chosen = ResolveChosenSkillType();
            // Blocks only a different, already fixed choice. When nothing is fixed yet, either
            // category may be entered and becomes the choice below.
            if (chosen != PlayerData.SkillTypeNone && chosen != picked)
            {
                // 角色已经选定了另一类 → 不让切（页面回到分类页）
                ShowHint(string.Format(typeLockedText, chosen == PlayerData.SkillTypeMagic ? magicTitle : physicalTitle));
                // Leaves the category page visible beneath the hint so the player can still close
                // the panel or pick the allowed category.
                if (categoryPage != null) categoryPage.SetActive(true);
                if (skillPage != null) skillPage.SetActive(false);
                HideRowPages();
                return;
            }

            // 第一次点某类（角色还没选定类型）→ 永久定成这类
            if (chosen == PlayerData.SkillTypeNone)
            {
                PlayerData pdChosen = CurrentPlayer();
                // Saving and the confirmation hint happen only when PlayerData reports that the
                // choice was recorded.
                if (pdChosen != null && pdChosen.SetChosenSkillType(picked))
                {
                    // Saved at once so the lock is stored even if the player leaves without
                    // learning anything.
                    SaveNow();
                    ShowHint(string.Format(typeChosenText, isMagic ? magicTitle : physicalTitle));
                    Debug.Log("[SkillPanel] 角色选定技能类型：" + (isMagic ? "法术" : "物理") + "（之后只能学这一类）");
                }
            }

            panelRoot.SetActive(true);
            if (titleText != null) titleText.text = isMagic ? magicTitle : physicalTitle;
            if (categoryPage != null) categoryPage.SetActive(false);
            if (skillPage != null) skillPage.SetActive(true);

            // 只显示这一类的行容器，藏掉另一类
            ShowRowPage(isMagic);
            // 刷新这一类槽位（顺便把学习/升级按钮接成实际可用）
            RefreshSlots(isMagic);
        }

        /// <summary>
        /// 角色已选定的技能类型（1=物理 / 2=法术）；老档没记录 → 从已学技能反推。
        /// 返回 0 = 角色还没学过任何技能（类型未定）
        /// </summary>
        private int ResolveChosenSkillType()
        {
            PlayerData pd = CurrentPlayer();
            // Without a player there is nothing to lock, so every category counts as open.
            if (pd == null) return PlayerData.SkillTypeNone;

            // Any stored value other than the two category constants is treated as not chosen and
            // triggers the fallback below.
            int t = pd.GetChosenSkillType();
            if (t == PlayerData.SkillTypePhysical || t == PlayerData.SkillTypeMagic) return t;

            // 老档兼容：找第一个已学的技能，按它的类型定
            List<SkillData> list = GetSkillList();
            // Table order decides the fallback: the first learned skill found fixes the category,
            // and the choice is written back and saved before returning.
            for (int k = 0; k < list.Count; k++)
            {
                SkillData s = list[k];
                if (s == null || !pd.HasLearnedSkill(s.skillId)) continue;
                int st = s.isMagic ? PlayerData.SkillTypeMagic : PlayerData.SkillTypePhysical;
                pd.SetChosenSkillType(st);
                SaveNow();
                Debug.Log("[SkillPanel] 从已学技能反推角色类型 → " + (st == PlayerData.SkillTypeMagic ? "法术" : "物理"));
                return st;
            }

            return PlayerData.SkillTypeNone;
        }

        /// <summary>只显示一类的技能行容器（物理 / 法术），占同一个面板位置</summary>
        private void ShowRowPage(bool isMagic)
        {
            // Both containers share one screen position, so only the picked one is left active.
            if (physicalRows != null) physicalRows.SetActive(!isMagic);
            if (magicRows != null) magicRows.SetActive(isMagic);
        }

        /// <summary>两个技能行容器都藏起来（未打开 / 还没进学习界面时）</summary>
        private void HideRowPages()
        {
            if (physicalRows != null) physicalRows.SetActive(false);
            if (magicRows != null) magicRows.SetActive(false);
        }

        // ==================== 槽位（配对 + 帮填 + 学习/升级按钮） ================

        /// <summary>
        /// 绑定每一行槽位要显示的技能（物理页只放物理技能，法术页只放法术技能）。
        /// - 在 Inspector 里填了 skillId 的行 **最高优先**
        /// - 没填的行按表顺序自动填这一类还没被占用的技能
        /// </summary>
        private void BindSlots()
        {
            BindSlotsOf(physicalSlots, physicalBound, false);
            BindSlotsOf(magicSlots,    magicBound,    true);
        }

        /// <summary>
        /// 绑定一类的槽位（物理 或 法术）
        ///
        /// 这里做的是"**两遍配对**"：
        /// 第 1 遍：**只看槽位 id**。找到就填，找不到就**空**（不用别的技能遮住）。
        ///           成功占位的技能放进 claimed（同一技能只能进一个槽位；重复的跳过并警告）；
        ///           **指定了但名单里不存在的技能**（如拼错、不属于当前类）→ 空槽 + 警告。
        /// 第 2 遍：**只给没指定 id 的空槽**按表顺序充填还没占用的技能（填完就停）。
        /// </summary>
        private void BindSlotsOf(SkillSlotUI[] slots, List<SkillData> bound, bool isMagic)
        {
            // The bound list is cleared and rebuilt, so calling this again re-pairs all rows from
            // scratch.
            if (bound == null) return;
            bound.Clear();
            if (slots == null) return;

            // 先按槽位数补 null
            for (int i = 0; i < slots.Length; i++) bound.Add(null);

            // 表中这一类的技能（按表里顺序）
            List<SkillData> pool = new List<SkillData>();
            // The pool keeps this category's skills in table order. Null entries are dropped here
            // so the later passes can read skillId without checks.
            List<SkillData> all = GetSkillList();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].isMagic == isMagic) pool.Add(all[i]);

            HashSet<string> claimed = new HashSet<string>();   // 已占位的技能 id

            // ---- 第 1 遍：只看槽位 id，**有就用，没有就空着**（不在名单里的 id → 空槽 + 警告） ----
            for (int i = 0; i < slots.Length; i++)
            {
                SkillSlotUI slot = slots[i];
                if (slot == null) continue;
                if (string.IsNullOrEmpty(slot.skillId)) continue;   // 这格没指定 → 留给第 2 遍

                // 在这一类的名单里按 id 找
                SkillData pick = null;
                // The lookup searches only this category's pool, so an id belonging to the other
                // category counts as not found.
                for (int k = 0; k < pool.Count; k++)
                    if (pool[k].skillId == slot.skillId) { pick = pool[k]; break; }

                if (pick == null)
                {
                    Debug.LogWarning($"[SkillPanel] 第 {i} 个槽位指定的技能 id【{slot.skillId}】在{(isMagic ? "法术" : "物理")}技能里找不到");
                }
                else if (!claimed.Add(pick.skillId))
                {
                    Debug.LogWarning($"[SkillPanel] 技能【{pick.skillId}】被指定到多个槽位，第 {i} 个跳过");
                }
                else
                {
                    bound[i] = pick;   // 成功占位
                }
            }

            // ---- 第 2 遍：**只给没指定 id 的空槽**按顺序补充未占用的技能 ----
            int idx = 0;   // pool 游标：从头找还没被占用的技能（已占位的会被 claimed 跳过）
            // Example: pool A, B, C, D, E and slot ids empty, C, X, empty. The first pass put C in
            // row 1 and left row 2 empty with a warning for X. This pass gives row 0 A and row 3
            // B, and skips row 2 because it names an id. D and E are then counted as left out
            // below.
            for (int i = 0; i < slots.Length; i++)
            {
                SkillSlotUI slot = slots[i];
                if (slot == null) continue;
                if (bound[i] != null) continue;                              // 前一遍已经填了
                if (!string.IsNullOrEmpty(slot.skillId)) continue;           // 指定 id 只能用有效那条；无效时留空，不要用别的技能遮住

                SkillData pick = null;
                while (idx < pool.Count)
                {
                    // The cursor only moves forward, so a claimed skill is passed over once and
                    // each remaining row takes the next free one.
                    SkillData s = pool[idx++];
                    if (!claimed.Contains(s.skillId)) { pick = s; break; }
                }
                if (pick == null) continue;   // 这一类的技能填完了，槽位剩余自动留空

                claimed.Add(pick.skillId);
                bound[i] = pick;
            }

            // 槽位没排进的技能 → 报一条（不然像"有些点不到"）
            int lost = 0;
            for (int i = 0; i < pool.Count; i++) if (!claimed.Contains(pool[i].skillId)) lost++;
            if (lost > 0)
                Debug.LogWarning($"[SkillPanel] {(isMagic ? "法术" : "物理")}技能有 {lost} 个没排上（槽位只有 {slots.Length} 个），请在 Inspector 里加长数组");

            // 把最终谁在哪行打出来（打开面板看一眼就知道是不是你想要的）
            string bindLog = "";
            // Builds one line per row, naming the skill and its id or an empty marker, for a
            // single console log.
            for (int k = 0; k < slots.Length; k++) bindLog += $"\n  行 {k} → {(bound[k] != null ? bound[k].skillName + "（" + bound[k].skillId + "）" : "<空>")}";
            Debug.Log("[SkillPanel] " + (isMagic ? "法术" : "物理") + "槽位绑定：" + bindLog);
        }

        private void RefreshSlots(bool isMagic)
        {
            if (isMagic)
                RefreshSlotsOf(magicSlots, magicBound);
            else
                RefreshSlotsOf(physicalSlots, physicalBound);
        }

        /// <summary>一类槽位的刷新：填显示 + 接学习/升级按钮</summary>
        private void RefreshSlotsOf(SkillSlotUI[] slots, List<SkillData> bound)
        {
            if (slots == null) return;
            PlayerData pd = CurrentPlayer();

            for (int i = 0; i < slots.Length; i++)
            {
                SkillSlotUI slot = slots[i];
                if (slot == null) continue;

                // Guards against a bound list shorter than the slot array; extra rows are treated
                // as empty.
                SkillData skill = (bound != null && i < bound.Count) ? bound[i] : null;
                // Without a player, every row shows as not learned.
                int level = (skill != null && pd != null) ? pd.GetSkillLevel(skill.skillId) : 0;

                // 等级（还没学 = 0级）
                if (slot.levelText != null)
                    slot.levelText.text = level <= 0 ? notLearnedLevelText : string.Format(levelFormat, level);

                // 名字只在槽位没填名字时自动填
                if (slot.nameText != null && skill != null && string.IsNullOrEmpty(slot.nameText.text))
                    slot.nameText.text = skill.skillName;

                // 学习 / 升级按钮（代码接上实际功能，不改场景绑定的按钮）
                Button btn = slot.upgradeButton;
                if (btn == null) continue;

                // Removes listeners added by the previous refresh so each click calls the handler
                // once. Listeners assigned in the Inspector are persistent and are not removed by
                // this call.
                btn.onClick.RemoveAllListeners();

                // The label comes from FindFirstTmp, which prefers a child named LabelText.
                TextMeshProUGUI label = FindFirstTmp(btn.gameObject);
                if (skill == null)
                {
                    if (label != null) label.text = string.Empty;   // 没有技能 → 按钮文字清空
                    // Empty rows are the only ones left non-interactable; SetButtonLook below
                    // re-enables every row that has a skill.
                    btn.interactable = false;
                    continue;
                }

                int maxLv = GetMaxSkillLevel(pd);
                // Example: with a cap of 3, level 3 is maxed and level 2 is not.
                bool maxed = (level >= maxLv);  // 升到角色允许的最高等级就锁定

                // 0 级 → 学习；0 < 等级 < 上限 → 升级；已到上限 → 已满级（灰色）
                if (level <= 0)
                {
                    if (label != null) label.text = learnLabel;
                    // Each loop iteration declares its own skill variable, so every lambda calls
                    // the handler with its own row's skill.
                    btn.onClick.AddListener(() => OnSlotButtonClicked(skill));
                }
                else if (maxed)
                {
                    if (label != null) label.text = maxLevelLabel;
                    // A capped button still gets the handler so a click explains the cap through a
                    // hint.
                    btn.onClick.AddListener(() => OnSlotButtonClicked(skill));
                }
                else
                {
                    if (label != null) label.text = upgradeLabel;
                    btn.onClick.AddListener(() => OnSlotButtonClicked(skill));
                }

                // 已到上限：按钮显示为灰色
                // 学成后(0<level)才算满级；还没学(level==0)时始终可学
                bool upgradeable = !maxed || level <= 0;
                // A learned skill at the cap is drawn gray; unlearned and upgradeable rows stay
                // white.
                SetButtonLook(btn, upgradeable);
            }
        }

        /// <summary>当前角色的最大技能等级（硬上限与角色允许上限取小，至少 1）</summary>
        private int GetMaxSkillLevel(PlayerData pd)
        {
            // Example: maxLevel 10 with a player cap of 3 gives 3. A player cap of 0 would give 1,
            // so level 1 is never blocked by the cap.
            int maxLv = maxLevel;
            if (pd != null)
            {
                maxLv = Mathf.Min(maxLv, pd.MaxSkillLevel);
            }
            return Mathf.Max(1, maxLv);
        }

        private static int RequiredPlayerLevel(int skillLimit)
        {
            // Example: a limit of 5 gives 50; limits of 1 or less give 0.
            return skillLimit > 1 ? skillLimit * 10 : 0;
        }

        /// <summary>按钮配色：可点 = 白色；不可用（满级）= 灰色；按钮本身始终保持可交互，方便点击后提示原因</summary>
        private void SetButtonLook(Button btn, bool enabled)
        {
            if (btn == null) return;
            // ColorBlock is a struct, so the copy is edited and then assigned back for the change
            // to take effect.
            ColorBlock cb = btn.colors;
            if (enabled)
            {
                cb.normalColor = Color.white;
                cb.highlightedColor = new Color(0.92f, 0.92f, 0.92f, 1f);
                cb.pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f);
            }
            else
            {
                cb.normalColor = disabledButtonColor;
                cb.highlightedColor = disabledButtonColor;
                cb.pressedColor = disabledButtonColor;
            }
            btn.colors = cb;
            btn.interactable = true;
        }

        /// <summary>学习 / 升级按钮的点击处理：检查条件、扣银币 / 经验 / 技能书，底部提示显示结果</summary>
        private void OnSlotButtonClicked(SkillData skill)
        {
            if (skill == null) return;

            PlayerData pd = CurrentPlayer();
            if (pd == null)
            {
                Debug.LogWarning("[SkillPanel] 没有玩家数据，学不了技能");
                return;
            }

            int pickedType = skill.isMagic ? PlayerData.SkillTypeMagic : PlayerData.SkillTypePhysical;   // 技能的类型（1=物理 2=法术）
            // The category lock is checked on every click, not only when pages switch.
            int chosen = ResolveChosenSkillType();
            if (chosen != PlayerData.SkillTypeNone && chosen != pickedType)
            {
                // 防呆：角色已经选了另一类
                ShowHint(string.Format(typeLockedText, chosen == PlayerData.SkillTypeMagic ? magicTitle : physicalTitle));
                return;
            }

            // Makes sure the collections exist before the level is read and before learning or
            // upgrading.
            pd.EnsureLearnedSkills();
            pd.EnsureSkillLevels();

            int curLevel = pd.GetSkillLevel(skill.skillId);
            // Example: an unlearned skill gives target 1, and level 3 gives 4. This target drives
            // the cap check, both costs and the book count.
            int targetLevel = (curLevel <= 0) ? 1 : (curLevel + 1);
            int maxLv = GetMaxSkillLevel(pd);

            // Example: with maxLevel 10 and a character cap of 3, target 4 fails and the tip asks
            // for character level 30. When the cap already equals maxLevel, the plain
            // highest-level tip is shown instead.
            if (targetLevel > maxLv)
            {
                if (maxLv >= maxLevel)
                    ShowHint(string.Format(skillMaxLevelTipText, skill.skillName, maxLevel));
                else
                    ShowHint(string.Format(levelLimitTipText, skill.skillName, maxLv, RequiredPlayerLevel(maxLv)));
                return;
            }

            int needSilver = GetUpgradeCostSilver(targetLevel);
            int needExp = GetUpgradeCostExp(targetLevel);

            // Both shortfalls are gathered into one message. Example: silver 80 against a cost of
            // 200 with enough experience reports only a silver gap of 120.
            if (pd.silver < needSilver || pd.exp < needExp)
            {
                string resHint = "";
                if (pd.silver < needSilver)
                    resHint = string.Format(notEnoughSilverText, needSilver - pd.silver);
                if (pd.exp < needExp)
                {
                    if (resHint.Length > 0) resHint += "、";
                    resHint += string.Format(notEnoughExpText, needExp - pd.exp);
                }
                ShowHint(resHint);
                return;
            }

            // 需要的技能书数量 = 目标等级
            int needBook = targetLevel;
            // A missing book gives a count of 0; a found book with fewer copies than needed
            // reports the actual count.
            if (!TryGetSkillBook(pd, skill, out string bookId, out int have) || have < needBook)
            {
                ShowHint(string.Format(notEnoughBookText, needBook, skill.skillName, have));
                return;
            }

            // 扣技能书
            if (!pd.RemoveItemById(bookId, needBook))
            {
                // If the removal fails, the method stops here before any silver or experience is
                // taken.
                ShowHint(string.Format(notEnoughBookText, needBook, skill.skillName, have));
                return;
            }
            // The bag panel is rebuilt right after the books leave the bag.
            RefreshBagUI();

            // 扣资源后再升级 / 学习
            pd.silver -= needSilver;      // 钱
            pd.TrySpendExp(needExp);      // 经验

            if (curLevel <= 0)
            {
                // 第一次学习
                pd.LearnSkill(skill.skillId);
                // After the learned state changes, passives are recalculated and then the game is
                // saved, in that order.
                RecalcPassives(pd);
                SaveNow();
                ShowHint(string.Format(learnSuccessText, skill.skillName));
                Debug.Log($"[SkillPanel] 学会技能【{skill.skillName}】→ 1 级（花 {needSilver} 银币 + {needExp} 经验）");
                // Only the clicked skill's category is refreshed, which rewrites its rows' levels,
                // labels and button colors.
                RefreshSlots(skill.isMagic);
            }
            else
            {
                // 升级
                if (pd.UpgradeSkill(skill.skillId))
                {
                    // The displayed level is read back from PlayerData after the upgrade rather
                    // than assumed to be curLevel + 1.
                    int newLevel = pd.GetSkillLevel(skill.skillId);
                    RecalcPassives(pd);
                    SaveNow();
                    ShowHint(string.Format(upgradeSuccessText, skill.skillName, newLevel));
                    Debug.Log($"[SkillPanel] 技能【{skill.skillName}】升级 → {newLevel} 级（花 {needSilver} 银币 + {needExp} 经验）");
                    RefreshSlots(skill.isMagic);
                }
            }
        }

        /// <summary>升到 targetLevel 级要花的银币（读技能表；没有表 = 0）</summary>
        private int GetUpgradeCostSilver(int targetLevel)
        {
            SkillTable t = skillTable != null ? skillTable : SkillTable.FindFirstLoaded();
            // With no table, both costs are 0, so only the books are required.
            return t == null ? 0 : t.GetUpgradeCostSilver(targetLevel);
        }

        /// <summary>升到 targetLevel 级要花的经验（读技能表；没有表 = 0）</summary>
        private int GetUpgradeCostExp(int targetLevel)
        {
            SkillTable t = skillTable != null ? skillTable : SkillTable.FindFirstLoaded();
            return t == null ? 0 : t.GetUpgradeCostExp(targetLevel);
        }

        /// <summary>技能书的道具 id（没配就用技能 id）</summary>
        private static string GetSkillBookId(SkillData skill)
        {
            if (skill == null) return null;
            // Skills without a separate book item use their own id as the book id.
            if (!string.IsNullOrEmpty(skill.skillBookItemId)) return skill.skillBookItemId;
            return skill.skillId;
        }

        /// <summary>找背包里可用的技能书（先按道具 id，再按技能名）</summary>
        private static bool TryGetSkillBook(PlayerData pd, SkillData skill, out string bookId, out int have)
        {
            bookId = null;
            have = 0;
            if (pd == null || skill == null) return false;

            string id = GetSkillBookId(skill);
            if (!string.IsNullOrEmpty(id))
            {
                // A stack with a count of 0 is treated as absent.
                PlayerItem it = pd.FindBagItem(id);
                if (it != null && it.count > 0)
                {
                    bookId = id;
                    have = it.count;
                    return true;
                }
            }

            // A second lookup by skill name finds book items stored under the name; the id that
            // matched is returned so the removal uses the same key.
            if (!string.IsNullOrEmpty(skill.skillName))
            {
                PlayerItem it = pd.FindBagItem(skill.skillName);
                if (it != null && it.count > 0)
                {
                    bookId = skill.skillName;
                    have = it.count;
                    return true;
                }
            }

            return false;
        }

        /// <summary>消耗道具后刷新背包面板（若存在）</summary>
        private static void RefreshBagUI()
        {
            if (BagPanel.Instance != null) BagPanel.Instance.RebuildList();
        }

        /// <summary>按已学技能重新计算被动属性</summary>
        private static void RecalcPassives(PlayerData pd)
        {
            if (pd == null) return;
            SkillPassiveHelper.Recalculate(pd);
        }

        /// <summary>保存存档</summary>
        private static void SaveNow()
        {
            if (GameManager.Instance != null)
                GameManager.Instance.SaveGame();
        }

        /// <summary>技能总表（有表就用表里的，没有就用 SkillData.All）</summary>
        private List<SkillData> GetSkillList()
        {
            List<SkillData> skillList = new List<SkillData>();
            // An explicitly assigned table is preferred over any loaded one.
            SkillTable t = skillTable != null ? skillTable : SkillTable.FindFirstLoaded();
            if (t != null) skillList = t.GetAll();

            // Falls back to SkillData.All when no table is found or the table returns no skills,
            // leaving out null entries.
            if (skillList.Count == 0)
            {
                for (int i = 0; i < SkillData.All.Count; i++)
                    if (SkillData.All[i] != null) skillList.Add(SkillData.All[i]);
            }
            return skillList;
        }

        private static PlayerData CurrentPlayer()
        {
            // Returns null when no GameManager exists; callers treat that as having no player.
            return GameManager.Instance != null ? GameManager.Instance.Player : null;
        }

        /// <summary>确保「已经学过的技能」总表有效（没学过任何技能的角色也不会因为总表为空而失败）</summary>
        private void EnsurePlayerDataReady()
        {
            PlayerData pd = CurrentPlayer();
            if (pd != null)
            {
                pd.EnsureLearnedSkills();
                pd.EnsureSkillLevels();
            }
        }


        // ==================== 底部提示（学习 / 升级 结果反馈） ====================

        /// <summary>
        /// 在底部提示文字里显示一条反馈消息
        /// 例："学会了【xxx】，现在是 1 级"
        ///     "【xxx】已经是最高 10 级了"
        ///     "【xxx】最高 5 级（需要角色 50 级）"
        ///     "银币不足（还差 120）"
        ///     "需要 1 本【xxx】，你只有 0 本"
        /// 默认几秒后自动消失
        /// </summary>
        private void ShowHint(string msg)
        {
            // Empty messages are ignored, so they never clear existing hint text.
            if (string.IsNullOrEmpty(msg)) return;

            if (hintText != null)
                hintText.text = msg;

            Debug.Log("[SkillPanel] " + msg);

            // Stopping the older timer keeps it from clearing this newer message early.
            if (hintRoutine != null)
            {
                StopCoroutine(hintRoutine);
                hintRoutine = null;
            }

            // Coroutines cannot start on an inactive object, so in that case the text stays until
            // it is replaced or cleared. A duration of 0 or less also keeps it indefinitely.
            if (hintDuration > 0f && gameObject.activeInHierarchy)
                hintRoutine = StartCoroutine(HideHintLater(hintDuration));
        }

        /// <summary>手动清掉底部提示（打开面板时用）</summary>
        private void ClearHint()
        {
            if (hintRoutine != null)
            {
                StopCoroutine(hintRoutine);
                hintRoutine = null;
            }
            if (hintText != null) hintText.text = string.Empty;
        }

        private IEnumerator HideHintLater(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (hintText != null) hintText.text = string.Empty;
            // Clears the handle so ShowHint and ClearHint do not try to stop a finished coroutine.
            hintRoutine = null;
        }

        // ==================== 工具 ====================

        /// <summary>
        /// 在一个 GameObject 下递归查找第一个 TextMeshProUGUI（用于按钮上的"学习/升级"文字）
        /// </summary>
        private static TextMeshProUGUI FindFirstTmp(GameObject root)
        {
            if (root == null) return null;
            // Includes inactive children, so a hidden label is still found.
            TextMeshProUGUI[] tmps = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (tmps.Length == 0) return null;
            for (int i = 0; i < tmps.Length; i++)
            {
                // A child named LabelText is preferred; otherwise the first text found in
                // hierarchy order is used.
                if (tmps[i] != null && tmps[i].gameObject.name == "LabelText")
                    return tmps[i];
            }
            return tmps[0];
        }
    }
}
