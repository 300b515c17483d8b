/*
 * Shows the player's identity, final stats and experience, and lets the user spend unassigned
 * points across eight attributes in a preview before committing them. Opening through
 * SetVisible(true), or Toggle from PlayerHUD's portrait click, fetches
 * GameManager.Instance.Player, copies its points into previewPoints and keeps a baseline copy in
 * syncedPoints. The add and minus buttons change only the preview. Confirm adds the
 * preview-minus-baseline differences to the PlayerData and locks editing until the panel is
 * reopened or a level-up succeeds. While the panel is open, Update re-reads the data once a second
 * unless there are unconfirmed edits, then redraws everything.
 */
using MMO.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    public class CharacterInfoPanel : MonoBehaviour
    {
        [Header("=== 面板开关 ===")]
        public GameObject panelRoot;

        [Header("=== 身份信息 ===")]
        public TextMeshProUGUI nameText;
        public TextMeshProUGUI levelText;
        public TextMeshProUGUI idText;
        public TextMeshProUGUI unassignedPointsText;

        [Header("=== 战斗属性展示（最终值） ===")]
        public TextMeshProUGUI physAttackText;
        public TextMeshProUGUI magicAttackText;
        public TextMeshProUGUI physDefenseText;
        public TextMeshProUGUI magicDefenseText;
        public TextMeshProUGUI critRateText;
        public TextMeshProUGUI blockRateText;
        public TextMeshProUGUI speedText;
        public TextMeshProUGUI healingText;

        [Header("=== 加点区（基础属性点） ===")]
        public TextMeshProUGUI constitutionValueText;
        public Button constitutionAddBtn;
        public Button constitutionMinusBtn;

        public TextMeshProUGUI magicValueText;
        public Button magicAddBtn;
        public Button magicMinusBtn;

        public TextMeshProUGUI strengthValueText;
        public Button strengthAddBtn;
        public Button strengthMinusBtn;

        public TextMeshProUGUI spiritValueText;
        public Button spiritAddBtn;
        public Button spiritMinusBtn;

        public TextMeshProUGUI physDefValueText;
        public Button physDefAddBtn;
        public Button physDefMinusBtn;

        public TextMeshProUGUI magicDefValueText;
        public Button magicDefAddBtn;
        public Button magicDefMinusBtn;

        public TextMeshProUGUI agilityValueText;
        public Button agilityAddBtn;
        public Button agilityMinusBtn;

        public TextMeshProUGUI healingValueText;
        public Button healingAddBtn;
        public Button healingMinusBtn;

        [Header("=== 经验与升级 ===")]
        public Slider expSlider;
        public TextMeshProUGUI expText;
        public Button levelUpButton;

        [Header("=== 按钮 ===")]
        public Button confirmButton;
        public Button closeButton;

        [Header("=== 颜色（加减反馈） ===")]
        public Color normalColor = Color.white;
        public Color addableColor = new Color(0.2f, 1f, 0.3f);
        public Color lockedColor = Color.gray;

        /// <summary>
        /// Null when there is no GameManager instance; edits are then refused and fixed defaults
        /// are shown.
        /// </summary>
        private PlayerData data;
        /// <summary>
        /// Set by Confirm; blocks add, minus and a second confirm until BeginAllocation clears it.
        /// </summary>
        private bool confirmed;
        private int previewUnassigned;
        /// <summary>
        /// Indexed by the ATTR_ constants below, eight entries; allocated once and then overwritten
        /// by each sync.
        /// </summary>
        private int[] previewPoints;
        // What the preview started from, so Confirm adds only the edits to points granted meanwhile.
        private int syncedUnassigned;
        private int[] syncedPoints;
        /// <summary>
        /// Stops the once-a-second resync from wiping out edits that have not been confirmed yet.
        /// </summary>
        private bool hasPreviewEdits;

        /// <summary>
        /// Positions in previewPoints and syncedPoints; SyncPreviewFromData, OnConfirmClicked and
        /// BindButtons must all use the same mapping.
        /// </summary>
        private const int ATTR_CONSTITUTION = 0;
        private const int ATTR_MAGIC = 1;
        private const int ATTR_STRENGTH = 2;
        private const int ATTR_SPIRIT = 3;
        private const int ATTR_PHYS_DEF = 4;
        private const int ATTR_MAGIC_DEF = 5;
        private const int ATTR_AGILITY = 6;
        private const int ATTR_HEALING = 7;

        private void Awake()
        {
            // The panel starts hidden; the first SetVisible(true) is what loads the data.
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        private float refreshTimer;

        private void Update()
        {
            if (panelRoot == null || !panelRoot.activeSelf) return;
            refreshTimer += Time.deltaTime;
            // Resetting to 0 instead of subtracting drops any time past the second, so refreshes
            // come at least one second apart.
            if (refreshTimer >= 1f)
            {
                refreshTimer = 0f;
                if (!hasPreviewEdits)
                    SyncPreviewFromData();
                RefreshAll();
            }
        }

        private void Start()
        {
            // Must run before BindButtons, because BindButtons only adds the level-up listener if
            // levelUpButton is already set.
            AutoBindExpLevelUp();
            BindButtons();
            SubscribePortraitClick();
        }

        private void AutoBindExpLevelUp()
        {
            if (panelRoot == null) return;

            // Only references left empty in the inspector are looked up by name under panelRoot.
            if (expSlider == null)
            {
                Transform eSlider = FindChildRecursive(panelRoot.transform, "ExpSlider");
                if (eSlider != null)
                    expSlider = eSlider.GetComponent<Slider>();
            }
            if (expText == null)
            {
                Transform eText = FindChildRecursive(panelRoot.transform, "ExpText");
                if (eText != null)
                    expText = eText.GetComponent<TextMeshProUGUI>();
            }
            if (levelUpButton == null)
            {
                Transform lvBtn = FindChildRecursive(panelRoot.transform, "LevelUpButton");
                if (lvBtn != null)
                    levelUpButton = lvBtn.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match; the parent itself is
        /// never compared.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string name)
        {
            if (parent == null) return null;
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private void SubscribePortraitClick()
        {
            // Only the first PlayerHUD found gets the Toggle handler; if there is none, the panel
            // can open only through SetVisible or Toggle called elsewhere.
            PlayerHUD hud = FindObjectOfType<PlayerHUD>();
            if (hud != null)
            {
                hud.OnPortraitClicked += Toggle;
                Debug.Log("[CharacterInfoPanel] 已订阅头像点击 → 切换角色面板开关");
            }
            else
            {
                Debug.LogWarning("[CharacterInfoPanel] 场景中未找到 PlayerHUD，点击头像无法切换面板");
            }
        }

        private void BindButtons()
        {
            BindAddBtn(constitutionAddBtn, ATTR_CONSTITUTION, 1);
            BindMinusBtn(constitutionMinusBtn, ATTR_CONSTITUTION, 1);

            BindAddBtn(magicAddBtn, ATTR_MAGIC, 1);
            BindMinusBtn(magicMinusBtn, ATTR_MAGIC, 1);

            BindAddBtn(strengthAddBtn, ATTR_STRENGTH, 1);
            BindMinusBtn(strengthMinusBtn, ATTR_STRENGTH, 1);

            BindAddBtn(spiritAddBtn, ATTR_SPIRIT, 1);
            BindMinusBtn(spiritMinusBtn, ATTR_SPIRIT, 1);

            BindAddBtn(physDefAddBtn, ATTR_PHYS_DEF, 1);
            BindMinusBtn(physDefMinusBtn, ATTR_PHYS_DEF, 1);

            BindAddBtn(magicDefAddBtn, ATTR_MAGIC_DEF, 1);
            BindMinusBtn(magicDefMinusBtn, ATTR_MAGIC_DEF, 1);

            BindAddBtn(agilityAddBtn, ATTR_AGILITY, 1);
            BindMinusBtn(agilityMinusBtn, ATTR_AGILITY, 1);

            BindAddBtn(healingAddBtn, ATTR_HEALING, 1);
            BindMinusBtn(healingMinusBtn, ATTR_HEALING, 1);

            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmClicked);
            if (closeButton != null)
                closeButton.onClick.AddListener(() => SetVisible(false));
            if (levelUpButton != null)
                levelUpButton.onClick.AddListener(OnLevelUpClicked);
        }

        private void BindAddBtn(Button btn, int attrIndex, int delta)
        {
            if (btn != null)
                btn.onClick.AddListener(() => OnAddPoint(attrIndex, delta));
        }

        private void BindMinusBtn(Button btn, int attrIndex, int delta)
        {
            if (btn != null)
                btn.onClick.AddListener(() => OnMinusPoint(attrIndex, delta));
        }

        public void SetVisible(bool visible)
        {
            if (panelRoot != null)
                panelRoot.SetActive(visible);

            if (visible)
            {
                // Re-fetched on every open, so a player swapped in GameManager is picked up.
                data = GameManager.Instance != null ? GameManager.Instance.Player : null;
                BeginAllocation();
                RefreshAll();
            }
        }

        public void Toggle()
        {
            // With no panelRoot this does nothing at all.
            if (panelRoot != null)
                SetVisible(!panelRoot.activeSelf);
        }

        private void BeginAllocation()
        {
            confirmed = false;
            // Clearing both flags reopens editing and lets the periodic resync run again.
            hasPreviewEdits = false;
            SyncPreviewFromData();
        }

        private void SyncPreviewFromData()
        {
            // With no data the preview is 0 remaining and every attribute at 10, which is also the
            // floor that OnMinusPoint enforces.
            previewUnassigned = data != null ? data.unassignedPoints : 0;
            if (previewPoints == null)
                previewPoints = new int[8];

            if (data != null)
            {
                previewPoints[ATTR_CONSTITUTION] = data.pointConstitution;
                previewPoints[ATTR_MAGIC] = data.pointMagic;
                previewPoints[ATTR_STRENGTH] = data.pointStrength;
                previewPoints[ATTR_SPIRIT] = data.pointSpirit;
                previewPoints[ATTR_PHYS_DEF] = data.pointPhysicalDefense;
                previewPoints[ATTR_MAGIC_DEF] = data.pointMagicDefense;
                previewPoints[ATTR_AGILITY] = data.pointAgility;
                previewPoints[ATTR_HEALING] = data.pointHealing;
            }
            else
            {
                previewPoints[0] = 10; previewPoints[1] = 10; previewPoints[2] = 10; previewPoints[3] = 10;
                previewPoints[4] = 10; previewPoints[5] = 10; previewPoints[6] = 10; previewPoints[7] = 10;
            }
            // The baseline is taken after the preview is filled; Clone gives a separate array, so
            // later edits to previewPoints leave it unchanged.
            syncedUnassigned = previewUnassigned;
            syncedPoints = (int[])previewPoints.Clone();
        }

        private void OnAddPoint(int attrIndex, int delta)
        {
            if (confirmed || data == null) return;
            // Each add costs delta remaining points; with 0 left the click is ignored.
            if (previewUnassigned < delta) return;

            previewPoints[attrIndex] += delta;
            previewUnassigned -= delta;
            hasPreviewEdits = true;
            RefreshAll();
        }

        private void OnMinusPoint(int attrIndex, int delta)
        {
            if (confirmed || data == null) return;
            // The floor is a flat 10 whatever the baseline was; for example, at 11 one minus goes
            // to 10 and the next is refused.
            if (previewPoints[attrIndex] - delta < 10) return;

            previewPoints[attrIndex] -= delta;
            previewUnassigned += delta;
            hasPreviewEdits = true;
            RefreshAll();
        }

        /// <summary>
        /// Adds the edits to all eight values and the remaining count together, so points granted
        /// elsewhere since the preview began are kept, then locks the panel until it is reopened or
        /// levelled up.
        /// </summary>
        private void OnConfirmClicked()
        {
            // Both checks stop a double confirm and stop writes when there is no player.
            if (data == null || confirmed) return;

            // Applies differences instead of assigning values. For example, with a baseline
            // strength of 10, a preview of 13 and 5 unassigned points cut to 2: if a level-up
            // meanwhile raised data.unassignedPoints to 10, strength gains 3 and unassignedPoints
            // becomes 10 + (2 - 5) = 7.
            data.pointConstitution += previewPoints[ATTR_CONSTITUTION] - syncedPoints[ATTR_CONSTITUTION];
            data.pointMagic += previewPoints[ATTR_MAGIC] - syncedPoints[ATTR_MAGIC];
            data.pointStrength += previewPoints[ATTR_STRENGTH] - syncedPoints[ATTR_STRENGTH];
            data.pointSpirit += previewPoints[ATTR_SPIRIT] - syncedPoints[ATTR_SPIRIT];
            data.pointPhysicalDefense += previewPoints[ATTR_PHYS_DEF] - syncedPoints[ATTR_PHYS_DEF];
            data.pointMagicDefense += previewPoints[ATTR_MAGIC_DEF] - syncedPoints[ATTR_MAGIC_DEF];
            data.pointAgility += previewPoints[ATTR_AGILITY] - syncedPoints[ATTR_AGILITY];
            data.pointHealing += previewPoints[ATTR_HEALING] - syncedPoints[ATTR_HEALING];
            data.unassignedPoints += previewUnassigned - syncedUnassigned;

            confirmed = true;
            hasPreviewEdits = false;
            // Resyncing after the write makes the preview and baseline show the committed values
            // while the panel stays locked.
            SyncPreviewFromData();
            Debug.Log($"[CharacterInfoPanel] 已确认加点，剩余可分配点: {previewUnassigned}");
            RefreshAll();
        }

        private void OnLevelUpClicked()
        {
            if (data == null) return;

            // On success BeginAllocation unlocks the panel so the new points can be spent, but it
            // also overwrites any unconfirmed preview edits.
            if (data.TryLevelUp())
            {
                Debug.Log($"[CharacterInfoPanel] 升级成功！当前 Lv.{data.level}，可分配点: {data.unassignedPoints}");
                BeginAllocation();
                RefreshAll();
            }
            else
            {
                Debug.LogWarning("[CharacterInfoPanel] 经验不足或已满级，无法升级");
            }
        }

        public void RefreshAll()
        {
            if (data != null)
            {
                if (nameText != null) nameText.text = data.playerName;
                if (levelText != null) levelText.text = $"Lv.{data.level}";
                if (idText != null) idText.text = data.RegistrationIdText;
            }

            // Shows the remaining count in the preview, not the stored value.
            if (unassignedPointsText != null)
                unassignedPointsText.text = previewUnassigned.ToString();

            if (data != null)
            {
                if (physAttackText != null) physAttackText.text = data.PhysAttack.ToString();
                if (magicAttackText != null) magicAttackText.text = data.MagicAttack.ToString();
                if (physDefenseText != null) physDefenseText.text = data.PhysDefense.ToString();
                if (magicDefenseText != null) magicDefenseText.text = data.MagicDefense.ToString();
                if (critRateText != null) critRateText.text = data.CritRate.ToString() + "%";
                if (speedText != null) speedText.text = data.Speed.ToString();
                if (healingText != null) healingText.text = data.Healing.ToString();
            }
            if (blockRateText != null)
                blockRateText.text = (data != null ? data.BlockRate : 1).ToString() + "%";

            if (data != null)
            {
                if (expSlider != null)
                {
                    // Display only; for example, exp 40 out of 100 needed fills the slider to 40
                    // percent.
                    expSlider.interactable = false;
                    expSlider.minValue = 0;
                    expSlider.maxValue = data.GetExpToNextLevel();
                    expSlider.value = data.exp;
                }
                if (expText != null)
                    expText.text = $"{data.exp} / {data.GetExpToNextLevel()}";
                if (levelUpButton != null)
                    levelUpButton.interactable = data.CanLevelUp;
            }
            else
            {
                if (expSlider != null) { expSlider.interactable = false; expSlider.value = 0; }
                if (expText != null) expText.text = "0 / 0";
                if (levelUpButton != null) levelUpButton.interactable = false;
            }

            // Every cell gets the same remaining count, so the add buttons all enable or disable
            // together.
            RefreshAttrCell(constitutionValueText, constitutionAddBtn, constitutionMinusBtn, ATTR_CONSTITUTION, previewUnassigned);
            RefreshAttrCell(magicValueText, magicAddBtn, magicMinusBtn, ATTR_MAGIC, previewUnassigned);
            RefreshAttrCell(strengthValueText, strengthAddBtn, strengthMinusBtn, ATTR_STRENGTH, previewUnassigned);
            RefreshAttrCell(spiritValueText, spiritAddBtn, spiritMinusBtn, ATTR_SPIRIT, previewUnassigned);
            RefreshAttrCell(physDefValueText, physDefAddBtn, physDefMinusBtn, ATTR_PHYS_DEF, previewUnassigned);
            RefreshAttrCell(magicDefValueText, magicDefAddBtn, magicDefMinusBtn, ATTR_MAGIC_DEF, previewUnassigned);
            RefreshAttrCell(agilityValueText, agilityAddBtn, agilityMinusBtn, ATTR_AGILITY, previewUnassigned);
            RefreshAttrCell(healingValueText, healingAddBtn, healingMinusBtn, ATTR_HEALING, previewUnassigned);
        }

        private void RefreshAttrCell(TextMeshProUGUI valueText, Button addBtn, Button minusBtn, int attrIndex, int unassigned)
        {
            // Covers RefreshAll being called before the panel was ever opened, when previewPoints
            // is still null.
            if (previewPoints == null)
                SyncPreviewFromData();

            if (valueText != null)
            {
                valueText.text = previewPoints[attrIndex].ToString();
                // Locked cells turn lockedColor and editable ones addableColor, so the colour
                // shows whether the panel has been confirmed.
                valueText.color = confirmed ? lockedColor : addableColor;
            }

            bool editable = !confirmed;

            if (addBtn != null)
            {
                // Any remaining point enables add, which matches OnAddPoint's check for the step
                // of 1 bound in BindButtons.
                bool canAdd = unassigned > 0;
                addBtn.interactable = editable && canAdd;
            }

            if (minusBtn != null)
            {
                // Matches OnMinusPoint's floor: minus stays disabled at exactly 10.
                bool canMinus = previewPoints[attrIndex] > 10;
                minusBtn.interactable = editable && canMinus;
            }
        }
    }
}
