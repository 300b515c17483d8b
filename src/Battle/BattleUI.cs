using System.Collections.Generic;
using MMO.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.Battle
{
    /// <summary>
    /// 战斗界面（挂在 BattleSceneRoot 上，和 BattleSceneController 同一个物体）。
    /// BattleSceneController 在 SetupBattleCore 里调 Init(battle)，生成单位时逐个调 CreateHpBar。
    ///
    /// 负责：
    ///   - 战斗日志、指令倒计时（秒数 + 时间条）
    ///   - 指令按钮：防御 / 逃跑 / 道具（背包里每种回血回蓝药一个按钮）/ 技能（已学技能，用不了的变灰）
    ///   - 选目标状态提示，右键取消
    ///   - 头顶血条 + 名字（位置按 MonsterData 的偏移，0 = 用这里的全局默认）
    ///   - 伤害 / 回复飘字（DamageFloatText 预制体）
    /// 攻击不走按钮：点敌人就是攻击（BattleUnitClickHandler → BattleManager.OnUnitClicked）。
    /// </summary>
    public class BattleUI : MonoBehaviour
    {
        [Header("倒计时")]
        [Tooltip("倒计时整体（时间为 0 时隐藏）")]
        public GameObject timerRoot;
        [Tooltip("倒计时秒数文字")]
        public TMP_Text timerText;
        [Tooltip("时间条（Image，Type=Filled 水平）")]
        public Image timerBar;

        [Header("战斗日志")]
        [Tooltip("战斗日志文字")]
        public TMP_Text logText;
        [Tooltip("日志最多保留几行")]
        public int maxLogLines = 8;

        [Header("指令按钮（只在下指令阶段显示）")]
        [Tooltip("指令面板整体：PlayerTurn 显示，结算 / 敌方行动时隐藏")]
        public GameObject commandPanel;
        public Button defendButton;
        public Button fleeButton;
        [Tooltip("道具按钮的父物体（每种能在战斗里用的回血 / 回蓝药一个按钮）")]
        public Transform itemButtonRoot;
        [Tooltip("道具按钮模板（预制体，子物体里有一个 TMP 文字）")]
        public Button itemButtonTemplate;
        [Tooltip("技能按钮的父物体（已学会的技能一个按钮）")]
        public Transform skillButtonRoot;
        [Tooltip("技能按钮模板（预制体，子物体里有一个 TMP 文字）")]
        public Button skillButtonTemplate;
        [Tooltip("技能表（留空 = 自动找已加载的技能表，再没有就用全部已加载技能）")]
        public SkillTable skillTable;
        [Tooltip("道具 / 技能按钮之间的间距（像素，从模板位置往右排）")]
        public float buttonSpacing = 10f;
        [Tooltip("技能用不了时按钮的颜色")]
        public Color disabledSkillColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        [Tooltip("选目标提示（选了道具 / 技能后显示，取消或下完指令后隐藏）")]
        public TMP_Text selectHintText;

        [Header("血条 / 名字")]
        [Tooltip("血条模板（预制体：World Space Canvas + HpBarBinding；子物体 Name 放名字，Value 放血量数字，Buffs 放状态，都可选）")]
        public HpBarBinding hpBarTemplate;
        [Tooltip("血条离单位脚下的高度（世界单位）；怪物数据里填了非 0 就用怪物的")]
        public float hpBarHeight = 1.8f;
        [Tooltip("名字离单位脚下的高度（世界单位，负数 = 在脚下）；怪物数据里填了非 0 就用怪物的")]
        public float nameHeight = -1.5f;
        [Tooltip("名字左右偏移（世界单位）；怪物数据里填了非 0 就用怪物的")]
        public float nameOffsetX = 0f;
        [Tooltip("玩家血条颜色")]
        public Color playerBarColor = new Color(0.2f, 0.85f, 0.3f, 1f);
        [Tooltip("敌方血条颜色")]
        public Color enemyBarColor = new Color(0.9f, 0.2f, 0.2f, 1f);

        [Header("飘字")]
        [Tooltip("伤害 / 回复飘字预制体（挂 DamageFloatText）")]
        public DamageFloatText damageTextPrefab;

        private class HpBar
        {
            public BattleEntity unit;
            public HpBarBinding binding;
            public Transform nameLabel;
            public TMP_Text valueText;
            public TMP_Text buffText;
        }

        private BattleManager battle;
        private readonly List<HpBar> bars = new List<HpBar>();
        private readonly List<string> logLines = new List<string>();
        private readonly List<GameObject> itemButtons = new List<GameObject>();
        private readonly List<GameObject> skillButtons = new List<GameObject>();

        /// <summary>绑定战斗逻辑：订阅事件、接按钮。BattleSceneController 在生成单位之前调用。</summary>
        public void Init(BattleManager battleManager)
        {
            battle = battleManager;
            battle.OnLog += AppendLog;
            battle.OnTurnTimer += ShowTimer;
            battle.OnPhaseChanged += OnPhaseChanged;
            battle.OnPlayerTurnStart += RefreshCommandButtons;
            battle.OnDamageDealt += OnDamageDealt;
            battle.OnRecovered += OnRecovered;
            battle.OnTargetSelectionChanged += OnSelectionChanged;

            if (defendButton != null) defendButton.onClick.AddListener(battle.PlayerDefend);
            if (fleeButton != null) fleeButton.onClick.AddListener(battle.PlayerFlee);

            if (logText != null) logText.text = "";
            ShowTimer(0f);
            SetCommandPanel(false);
            OnSelectionChanged(false);
        }

        /// <summary>在单位头顶挂一条血条（名字 + 血量），之后每帧跟着单位走。</summary>
        public void CreateHpBar(BattleEntity unit)
        {
            if (unit == null) return;
            if (hpBarTemplate == null)
            {
                Debug.LogWarning("[BattleUI] 没拖血条模板（Hp Bar Template），" + unit.displayName + " 不显示血条");
                return;
            }
            HpBarBinding bar = Instantiate(hpBarTemplate, transform);
            bar.name = "HpBar_" + unit.displayName;
            bar.gameObject.SetActive(true);
            if (bar.fill != null)
                bar.fill.color = unit.side == BattleSide.Player ? playerBarColor : enemyBarColor;

            Transform nameT = bar.transform.Find("Name");
            TMP_Text nameText = nameT != null ? nameT.GetComponent<TMP_Text>() : null;
            if (nameText != null) nameText.text = unit.displayName;
            Transform valueT = bar.transform.Find("Value");
            Transform buffT = bar.transform.Find("Buffs");

            bars.Add(new HpBar
            {
                unit = unit,
                binding = bar,
                nameLabel = nameT,
                valueText = valueT != null ? valueT.GetComponent<TMP_Text>() : null,
                buffText = buffT != null ? buffT.GetComponent<TMP_Text>() : null,
            });
            UpdateBar(bars[bars.Count - 1]);
        }

        private void Update()
        {
            // 右键取消选中的道具 / 技能（BattleManager 的提示里写着"右键取消"）
            if (battle != null && battle.IsSelectingTarget && Input.GetMouseButtonDown(1))
            {
                battle.CancelTargetSelection();
                battle.NotifyPlayer("已取消选择。");
            }
        }

        private void LateUpdate()
        {
            // 单位会冲刺、跑回，血条和名字每帧跟上
            for (int i = 0; i < bars.Count; i++)
                UpdateBar(bars[i]);
        }

        private void UpdateBar(HpBar b)
        {
            if (b.binding == null) return;
            BattleEntity u = b.unit;
            if (u.body == null)
            {
                b.binding.gameObject.SetActive(false);
                return;
            }
            Vector3 feet = u.body.transform.position;
            float barY = BarHeightOf(u);
            float nameY = u.nameHeightOverride != 0f ? u.nameHeightOverride : nameHeight;
            float nameX = u.nameOffsetXOverride != 0f ? u.nameOffsetXOverride : nameOffsetX;
            b.binding.transform.position = feet + new Vector3(0f, barY, 0f);
            if (b.nameLabel != null) b.nameLabel.position = feet + new Vector3(nameX, nameY, 0f);
            if (b.binding.fill != null) b.binding.fill.fillAmount = u.HpPercent;
            if (b.valueText != null) b.valueText.text = u.currentHp + "/" + u.maxHp;
            if (b.buffText != null) b.buffText.text = DescribeBuffs(u);
        }

        private static string DescribeBuffs(BattleEntity u)
        {
            if (u.buffs == null || u.buffs.Count == 0) return "";
            var parts = new List<string>();
            foreach (var buff in u.buffs)
                if (buff != null) parts.Add($"{buff.displayName}({buff.remainingTurns})");
            return string.Join(" ", parts);
        }

        private float BarHeightOf(BattleEntity u)
        {
            return u.hpBarHeightOverride != 0f ? u.hpBarHeightOverride : hpBarHeight;
        }

        // ---------------- 事件 ----------------

        private void AppendLog(string msg)
        {
            logLines.Add(msg);
            while (logLines.Count > Mathf.Max(1, maxLogLines)) logLines.RemoveAt(0);
            if (logText != null) logText.text = string.Join("\n", logLines);
        }

        /// <summary>倒计时刷新；0 = 指令阶段结束，隐藏。</summary>
        private void ShowTimer(float seconds)
        {
            bool show = seconds > 0f;
            if (timerRoot != null) timerRoot.SetActive(show);
            if (!show) return;
            if (timerText != null) timerText.text = Mathf.CeilToInt(seconds).ToString();
            if (timerBar != null)
                timerBar.fillAmount = battle != null && battle.turnTimeLimit > 0f
                    ? Mathf.Clamp01(seconds / battle.turnTimeLimit) : 0f;
        }

        private void OnPhaseChanged(BattlePhase phase)
        {
            SetCommandPanel(phase == BattlePhase.PlayerTurn);
        }

        private void SetCommandPanel(bool show)
        {
            if (commandPanel != null) commandPanel.SetActive(show);
        }

        private void OnDamageDealt(BattleEntity target, int damage, bool crit)
        {
            DamageFloatText ft = SpawnFloatText(target);
            if (ft != null) ft.PlayDamage(damage, crit);
        }

        private void OnRecovered(BattleEntity target, int amount, bool isMana)
        {
            DamageFloatText ft = SpawnFloatText(target);
            if (ft != null) ft.PlayRecover(amount, isMana);
        }

        private DamageFloatText SpawnFloatText(BattleEntity target)
        {
            if (damageTextPrefab == null || target == null || target.body == null) return null;
            Vector3 pos = target.body.transform.position + new Vector3(0f, BarHeightOf(target), 0f);
            DamageFloatText ft = Instantiate(damageTextPrefab, pos, Quaternion.identity);
            ft.name = "DamageText_" + target.displayName;
            return ft;
        }

        private void OnSelectionChanged(bool selecting)
        {
            if (selectHintText == null) return;
            selectHintText.gameObject.SetActive(selecting);
            if (!selecting || battle == null) return;
            selectHintText.text = battle.IsSelectingItemTarget
                ? "请点击我方目标使用道具（右键取消）"
                : "请点击敌方目标施放【" + (battle.SelectedSkill != null ? battle.SelectedSkill.skillName : "") + "】（右键取消）";
        }

        // ---------------- 道具 / 技能按钮 ----------------

        /// <summary>轮到我方单位下指令：按当前背包和魔法重建道具、技能按钮。</summary>
        private void RefreshCommandButtons()
        {
            PlayerData player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            RebuildItemButtons(player);
            RebuildSkillButtons(player);
        }

        private void RebuildItemButtons(PlayerData player)
        {
            ClearButtons(itemButtons);
            if (player == null || player.backpack == null || itemButtonTemplate == null || itemButtonRoot == null) return;
            for (int slot = 0; slot < player.backpack.Count; slot++)
            {
                PlayerItem item = player.backpack[slot];
                if (item == null || item.count <= 0) continue;
                ItemData data = ItemData.FindById(item.itemId);
                // 战斗只接回血 / 回魔道具
                if (data == null || (data.healAmount <= 0 && data.manaAmount <= 0)) continue;
                int bagSlot = slot;
                Button b = NewButton(itemButtonTemplate, itemButtonRoot, "Item_" + data.itemName,
                    $"{data.itemName} ×{item.count}", itemButtons);
                b.onClick.AddListener(() => battle.PlayerSelectItemTarget(bagSlot));
            }
        }

        private void RebuildSkillButtons(PlayerData player)
        {
            ClearButtons(skillButtons);
            if (player == null || skillButtonTemplate == null || skillButtonRoot == null) return;
            foreach (SkillData skill in AllSkills())
            {
                if (!skill.defaultLearned && !player.HasLearnedSkill(skill.skillId)) continue;
                bool usable = battle.CanUseSkillNow(skill, out string reason);
                Button b = NewButton(skillButtonTemplate, skillButtonRoot, "Skill_" + skill.skillName,
                    SkillLabel(skill) + (usable ? "" : "（" + reason + "）"), skillButtons);
                Image img = b.GetComponent<Image>();
                if (!usable && img != null) img.color = disabledSkillColor;
                b.onClick.AddListener(() => OnSkillClicked(skill));
            }
        }

        private void OnSkillClicked(SkillData skill)
        {
            // 用不了时（魔法不足 / 缺前置状态）BattleManager 自己把原因写进日志
            if (skill.isBuff) battle.PlayerUseBuffSkill(skill);
            else battle.PlayerSelectSkillTarget(skill);
        }

        private static string SkillLabel(SkillData skill)
        {
            string kind = skill.isBuff ? "增益" : skill.damageTypeLabel + skill.hitCountText + (skill.isGroupAttack ? "群攻" : "");
            string cost = skill.mpCost > 0 ? $" 魔法{skill.mpCost}" : "";
            return $"{skill.skillName}（{kind}{cost}）";
        }

        private List<SkillData> AllSkills()
        {
            SkillTable t = skillTable != null ? skillTable : SkillTable.FindFirstLoaded();
            List<SkillData> list = t != null ? t.GetAll() : new List<SkillData>();
            if (list.Count == 0)
                foreach (SkillData s in SkillData.All)
                    if (s != null) list.Add(s);
            return list;
        }

        private Button NewButton(Button template, Transform parent, string name, string label, List<GameObject> into)
        {
            Button b = Instantiate(template, parent);
            // 从模板位置起往右一个挨一个排开
            if (b.transform is RectTransform rt && template.transform is RectTransform trt)
                rt.anchoredPosition = trt.anchoredPosition + new Vector2(into.Count * (trt.sizeDelta.x + buttonSpacing), 0f);
            b.name = name.Replace(' ', '_');
            b.gameObject.SetActive(true);
            TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
            if (t != null) t.text = label;
            into.Add(b.gameObject);
            return b;
        }

        private static void ClearButtons(List<GameObject> list)
        {
            // 先隐藏：Destroy 要到帧末才生效，同名的新按钮这一帧就要能点
            foreach (GameObject go in list)
                if (go != null) { go.SetActive(false); Destroy(go); }
            list.Clear();
        }

        private void OnDestroy()
        {
            if (battle == null) return;
            battle.OnLog -= AppendLog;
            battle.OnTurnTimer -= ShowTimer;
            battle.OnPhaseChanged -= OnPhaseChanged;
            battle.OnPlayerTurnStart -= RefreshCommandButtons;
            battle.OnDamageDealt -= OnDamageDealt;
            battle.OnRecovered -= OnRecovered;
            battle.OnTargetSelectionChanged -= OnSelectionChanged;
        }
    }
}
