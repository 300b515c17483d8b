/*
 * Drives the player status HUD by reading the current PlayerData and pushing it into a portrait,
 * four status sliders, and the level and name texts. Awake resolves child components by fixed
 * names under this object, Start wires the three buttons to the public Action callbacks, and
 * Update calls RefreshAll every frame. Data comes from GameManager when it has a player, otherwise
 * from a lazily built test player if useTestData is on. With neither, the HUD is left unchanged.
 * The portrait is rebuilt only when the character id changes.
 */
using System;
using MMO.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 右上角 PlayerHUD：角色头像 + 背包按钮 + 技能按钮 + 4条个人状态指标（血/蓝/兴奋度/饥饿度）
    /// 层级：直接挂在 PlayerHUD 根节点上（不是 LevelText 等子物体上的脚本！）
    /// </summary>
    public class PlayerHUD : MonoBehaviour
    {
        // 不再缓存角色数据，每次刷新从 GameManager.Instance.Player 读取（支持重新登录/换角色）
        private int lastCharacterId = -1;   // 记录上一个角色ID，用于头像切换判断

        // ====== 外部注入的事件 ======
        /// <summary>点击角色头像时触发</summary>
        public Action OnPortraitClicked;

        /// <summary>点击背包按钮时触发</summary>
        public Action OnBagClicked;

        /// <summary>点击技能按钮时触发</summary>
        public Action OnSkillClicked;

        // ====== 头像贴图（可在 Inspector 里拖） ======
        [Header("=== 头像贴图（可拖，不拖则纯色占位） ===")]
        [Tooltip("男孩头像")]
        public Sprite boyPortrait;

        [Tooltip("女孩头像（缺时自动用男孩图）")]
        public Sprite girlPortrait;

        [Tooltip("小女孩头像（缺时自动用男孩图）")]
        public Sprite childPortrait;

        // ====== 组件引用（根据层级图绑定）======
        private Button portraitButton;           // PortraitButton（按钮本身）
        /// <summary>
        /// Resolved from PortraitButton/Image first, falling back to an Image on PortraitButton
        /// itself.
        /// </summary>
        private Image portraitImage;             // PortraitButton/Image（头像图片）
        private Button bagButton;                // BagButton
        private Button skillButton;              // SkillButton
        private Slider hpSlider;                 // HpBar
        private Slider mpSlider;                 // MpBar
        private Slider excitementSlider;         // ExcitementBar
        private Slider hungerSlider;             // HungerBar
        private TextMeshProUGUI levelText;       // LevelText
        private TextMeshProUGUI nameText;        // NameText

        [Header("=== 测试（无 GameManager 时用假数据） ===")]
        [Tooltip("勾选后即使没有 GameManager/Player 也显示假数据测试 4 条状态条")]
        public bool useTestData = true;

        /// <summary>
        /// Guards BindComponents so the child lookups run at most once.
        /// </summary>
        private bool inited;
        /// <summary>
        /// Fake player built on first need and reused; it is returned only while GameManager has no
        /// player.
        /// </summary>
        private PlayerData testPlayer;

        private void Awake()
        {
            // Awake 时就锁定组件引用，Start 里只负责绑按钮事件
            BindComponents();
        }

        private void Start()
        {
            BindButton();
            // Refreshing here fills the HUD already in Start rather than waiting for the first
            // Update.
            RefreshAll();
        }

        private void Update()
        {
            // 每帧刷新
            RefreshAll();
        }

        /// <summary>从层级图查找所有引用组件</summary>
        private void BindComponents()
        {
            if (inited) return;
            inited = true;

            // 头像按钮（优先找 PortraitButton/Image，再找 PortraitButton）
            portraitButton = transform.Find("PortraitButton")?.GetComponent<Button>();
            portraitImage = transform.Find("PortraitButton/Image")?.GetComponent<Image>();
            if (portraitImage == null)
                // 有时候 Image 不在 Button 子物体下，直接在 PortraitButton 上
                portraitImage = transform.Find("PortraitButton")?.GetComponent<Image>();

            // 按钮
            bagButton = transform.Find("BagButton")?.GetComponent<Button>();
            skillButton = transform.Find("SkillButton")?.GetComponent<Button>();

            // 4条状态条
            hpSlider = FindSlider("HpBar");
            mpSlider = FindSlider("MpBar");
            excitementSlider = FindSlider("ExcitementBar");
            hungerSlider = FindSlider("HungerBar");

            // 文字
            levelText = transform.Find("LevelText")?.GetComponent<TextMeshProUGUI>();
            nameText = transform.Find("NameText")?.GetComponent<TextMeshProUGUI>();
        }

        /// <summary>按名字查找子物体上的 Slider</summary>
        private Slider FindSlider(string barName)
        {
            Transform t = transform.Find(barName);
            if (t == null) return null;
            return t.GetComponent<Slider>();
        }

        private void BindButton()
        {
            Debug.Log("[PlayerHUD] Start：头像按钮=" + (portraitButton != null) +
                      "，背包按钮=" + (bagButton != null) + "，技能按钮=" + (skillButton != null));

            // A missing portrait button is skipped silently, while missing bag and skill buttons
            // log warnings.
            if (portraitButton != null)
                portraitButton.onClick.AddListener(HandlePortraitClicked);

            if (bagButton != null)
                bagButton.onClick.AddListener(HandleBagClicked);
            else
                Debug.LogWarning("[PlayerHUD] 没找到 BagButton！请检查：PlayerHUD 下有没有一个子物体名字叫 BagButton（一字不差、无空格），且它身上有 Button 组件");

            if (skillButton != null)
                skillButton.onClick.AddListener(HandleSkillClicked);
            else
                Debug.LogWarning("[PlayerHUD] 没找到 SkillButton！请检查：PlayerHUD 下有没有一个子物体名字叫 SkillButton（一字不差、无空格），且它身上有 Button 组件");
        }

        // 头像点击处理
        private void HandlePortraitClicked()
        {
            Debug.Log("[PlayerHUD] 点击角色头像");
            // The callbacks are plain Action fields. An owner assigns them directly, an unset one
            // makes the click do nothing, and assigning with = replaces any handler already set.
            OnPortraitClicked?.Invoke();
        }

        // 背包按钮点击处理
        private void HandleBagClicked()
        {
            Debug.Log("[PlayerHUD] 点击背包按钮");
            OnBagClicked?.Invoke();
        }

        private void HandleSkillClicked()
        {
            Debug.Log("[PlayerHUD] 点击技能按钮");
            OnSkillClicked?.Invoke();
        }

        /// <summary>刷新整个 HUD（所有内容）</summary>
        public void RefreshAll()
        {
            PlayerData p = GetPlayerData();
            // With no real or test player nothing is touched, and the HUD keeps its last values.
            if (p == null) return;
            RefreshPortrait(p);
            RefreshBars(p);
            RefreshTexts(p);
        }

        /// <summary>
        /// 每次刷新都动态取最新玩家数据（重新登录/换角色后 GameManager.Player 会变）
        /// </summary>
        private PlayerData GetPlayerData()
        {
            // GameManager is read on every call, so a re-login or character change shows up on the
            // next frame.
            PlayerData realPlayer = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (realPlayer != null) return realPlayer;

            // 没有真实数据时用测试假数据（确认已勾 useTestData）
            if (!useTestData) return null;

            if (testPlayer == null)
            {
                // The fake values leave the bars partly filled; for example, excitement 70 of 100
                // shows as 70 percent.
                testPlayer = new PlayerData();
                testPlayer.playerName = "测试勇者";
                testPlayer.playerClass = "剑士";
                testPlayer.level = 1;
                testPlayer.currentHp = 30;
                testPlayer.currentMp = 60;
                testPlayer.currentExcitement = 70;
                testPlayer.maxExcitement = 100;
                testPlayer.currentHunger = 40;
                testPlayer.maxHunger = 100;
            }
            return testPlayer;
        }

        /// <summary>刷新头像（根据角色ID切贴图或用占位色，只在ID变化时才换图）</summary>
        private void RefreshPortrait(PlayerData p)
        {
            if (portraitImage == null) return;
            // lastCharacterId starts at -1, so the first refresh sets the portrait for any other
            // id. Later frames skip the work until the id changes, so sprites changed in the
            // Inspector appear only after a character switch.
            if (p.characterId == lastCharacterId) return;   // 没变化不刷
            lastCharacterId = p.characterId;

            Sprite s = GetPortraitSprite(p.characterId);
            // GetPortraitSprite already falls back to boyPortrait. The colour branch therefore
            // runs only when boyPortrait is unassigned and, for ids 1 and 2, their own sprite is
            // unassigned too.
            if (s != null)
            {
                portraitImage.sprite = s;
                // Resets any placeholder tint left by the colour branch.
                portraitImage.color = Color.white;
            }
            else
            {
                // 兜底：没有贴图时按角色换颜色
                portraitImage.sprite = null;
                portraitImage.color = p.characterId == 1
                    ? new Color(1f, 0.6f, 0.8f)    // 女生：粉色
                    : p.characterId == 2
                        ? new Color(1f, 0.8f, 0.6f) // 小孩：橘色
                        : new Color(0.6f, 0.8f, 1f); // 男生：蓝色
            }
        }

        /// <summary>按角色ID选头像图片（缺女孩/小女孩图时用男孩图）</summary>
        private Sprite GetPortraitSprite(int characterId)
        {
            // Ids 1 and 2 use their own sprite when it is assigned; 0 and every other id use
            // boyPortrait.
            switch (characterId)
            {
                case 0: return boyPortrait;
                case 1: return girlPortrait != null ? girlPortrait : boyPortrait;
                case 2: return childPortrait != null ? childPortrait : boyPortrait;
                default: return boyPortrait;
            }
        }

        /// <summary>刷新4条状态条（value = 当前值/上限）</summary>
        private void RefreshBars(PlayerData p)
        {
            SetBarValue(hpSlider, p.MaxHp, p.currentHp);
            SetBarValue(mpSlider, p.MaxMp, p.currentMp);
            SetBarValue(excitementSlider, p.maxExcitement, p.currentExcitement);
            SetBarValue(hungerSlider, p.maxHunger, p.currentHunger);
        }

        private void SetBarValue(Slider slider, float maxValue, float currentValue)
        {
            if (slider == null) return;
            // A zero or negative max gives an empty bar instead of dividing by it, and values
            // above max clamp to full. For example, 70 of 100 gives 0.7, and on a slider ranging
            // from 0 to 100 the value becomes 70.
            float percent = maxValue > 0 ? Mathf.Clamp01(currentValue / maxValue) : 0f;
            // 把 0~1 的比例映射到 Slider 的 min~max
            slider.value = slider.minValue + (slider.maxValue - slider.minValue) * percent;
        }

        /// <summary>刷新文字信息：等级 + 名字</summary>
        private void RefreshTexts(PlayerData p)
        {
            // Level text is rebuilt every frame, so level 1 shows as Lv.1.
            if (levelText != null)
                levelText.text = "Lv." + p.level;
            if (nameText != null)
                nameText.text = p.playerName;
        }
    }
}
