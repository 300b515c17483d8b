/*
 * Makes a spawned rat clickable and turns a click into a multi-rat battle. OnMouseDown runs a
 * chain of gates, logging the first one that blocks the click. If all gates pass, it opens a
 * RatDialogPanel that is created on first use and then reused, passing StartRatBattle as its
 * callback. StartRatBattle fills the static BattleContext with a random number of level-scaled rat
 * copies, plus the return scene, the position and the player's look, and then loads the battle
 * scene. CookRatSpawner removes the rat object itself.
 */
using MMO.Battle;
using MMO.Core;
using MMO.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Gameplay
{
    // 烹饪调料任务的「老鼠」—— 点它弹出老鼠对话框，
    // 选「哪里跑」进老鼠多怪战斗。
    // ================================================================
    // 按等级缩放：打第 N 级时
    //   数值 = 基础值 + (等级 − 1) × 增量   （基础值和增量逐项可调）
    // 一场出战多只：minCount~maxCount 只老鼠同时上场，等级一样。
    // 老鼠自己怎么消失：CookRatSpawner 每秒检查条件，变了就 Destroy 整个物体。
    //
    // 接线：
    //   本物体（老鼠 Prefab）挂 SpriteRenderer + NpcInteraction + CookTaskRat；
    //   本组件要配的是 ratData（老鼠.asset）和 ratDialogPrefab（挂 RatDialogPanel 的预制体）。
    // ================================================================
    public class CookTaskRat : MonoBehaviour
    {
        // ---------- 老鼠底模 ----------
        [Header("=== 老鼠底模 ===")]
        [Tooltip("必填：老鼠的怪物配置（把 老鼠.asset 拖进来）。数值按等级现场复制缩放，不改你的资产")]
        public MonsterData ratData;

        // ---------- 老鼠对话框 ----------
        [Header("=== 老鼠对话框 ===")]
        [Tooltip("必填：老鼠对话框预制体（挂 RatDialogPanel，两个按钮：哪里跑 / 离开）。没配点老鼠没反应并报错提醒")]
        public GameObject ratDialogPrefab;
        /// <summary>
        /// One dialog instance per rat, created on the first successful click and kept for later
        /// opens.
        /// </summary>
        private RatDialogPanel dialog;

        [Header("=== 战斗场景 ===")]
        [Tooltip("战斗场景名（和 EncounterManager 里填的保持一致）")]
        public string battleSceneName = "BattleScene";

        [Header("=== 出战数量 ===")]
        [Tooltip("最少出几只")]
        public int minCount = 1;
        [Tooltip("最多出几只（含）")]
        public int maxCount = 3;

        [Header("=== 按等级缩放（1 级 = 资产原值，之后每级递增） ===")]
        public int hpBase = 130, hpPerLevel = 20;
        public int atkBase = 45, atkPerLevel = 8;
        [Tooltip("物防和法防共用这一组公式（你想分开就把 magicDefense 那行改掉）")]
        public int defBase = 20, defPerLevel = 8;
        public int spdBase = 4, spdPerLevel = 6;

        /// <summary>
        /// False when ratData is missing, in which case OnMouseDown stops at its first gate and
        /// opens nothing.
        /// </summary>
        public bool HandlesClick => ratData != null;

        /// <summary>
        /// Only reports misconfiguration; nothing is disabled here.
        /// </summary>
        private void Awake()
        {
            if (ratData == null)
            {
                Debug.LogError("[CookTaskRat] ratData 没拖：请把 老鼠.asset 拖到本脚本的「Rat Data」字段", this);
            }
            if (ratDialogPrefab == null)
            {
                Debug.LogError("[CookTaskRat] ratDialogPrefab 没拖：请把老鼠对话框预制体拖到本脚本的「Rat Dialog Prefab」字段", this);
            }
            else if (ratDialogPrefab.GetComponent<RatDialogPanel>() == null)
            {
                Debug.LogError("[CookTaskRat] 老鼠对话框预制体「" + ratDialogPrefab.name + "」身上没挂 RatDialogPanel 脚本", this);
            }
        }

        /// <summary>
        /// Gate order: ratData present, no listed panel open, pointer not over UI, player data
        /// present, task still active and seasoning not held, player within range; only then is the
        /// dialog opened.
        /// </summary>
        private void OnMouseDown()
        {
            Debug.Log("[CookTaskRat] ① 收到点击（物体：" + name + "，ratData=" + (ratData != null ? ratData.name : "空") + "）", this);
            if (!HandlesClick)
            {
                Debug.LogWarning("[CookTaskRat] ② 被拦：ratData 为空 → 点击交给 NpcInteraction（它会因为 dialogPrefab 空而报错）", this);
                return;
            }
            // Any one of these open panels blocks the click, including another rat's dialog.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen
                || StudentDialogPanel.IsOpen || QuizPanel.IsOpen || CookPanel.IsOpen
                || RatDialogPanel.IsOpen || SkillPanel.IsOpen)
            {
                // Builds a space-separated list of the open panels, used only for the warning.
                string open = (NpcDialogPanel.IsOpen ? "NpcDialogPanel " : "")
                            + (TaskBoardPanel.IsOpen ? "TaskBoardPanel " : "")
                            + (VillagerDialogPanel.IsOpen ? "VillagerDialogPanel " : "")
                            + (StudentDialogPanel.IsOpen ? "StudentDialogPanel " : "")
                            + (QuizPanel.IsOpen ? "QuizPanel " : "")
                            + (CookPanel.IsOpen ? "CookPanel " : "")
                            + (SkillPanel.IsOpen ? "SkillPanel " : "")
                            + (RatDialogPanel.IsOpen ? "RatDialogPanel " : "");
                Debug.LogWarning("[CookTaskRat] ③ 被拦：有面板还开着 → " + open, this);
                return;
            }
            if (UIPointer.IsOverUI())
            {
                Debug.LogWarning("[CookTaskRat] ④ 被拦：鼠标正落在某个 UI 元素上（面板/按钮/常驻任务栏），点击被 UI 吃掉", this);
                return;
            }
            GameManager gm = GameManager.Instance;
            PlayerData data = gm != null ? gm.Player : null;
            if (data == null)
            {
                Debug.LogWarning("[CookTaskRat] ⑤ 被拦：GameManager.Player 为空", this);
                return;
            }
            // Repeats the spawner's rule because the spawner only polls every checkInterval, so a
            // rat can still be clickable for up to that long after the task state changes.
            if (!data.HasCookSeasoningTask() || data.IsCookSeasoningReady())
            {
                Debug.LogWarning("[CookTaskRat] ⑥ 被拦：任务状态不对（有调料任务="
                    + data.HasCookSeasoningTask() + "，调料已到手=" + data.IsCookSeasoningReady() + "）", this);
                return;
            }
            if (!IsPlayerInRange())
            {
                NpcInteraction ni = GetComponent<NpcInteraction>();
                // Recomputes the same distance as IsPlayerInRange, only for the message; a
                // distance of -1 means no MapPlayer was found.
                float limit = ni != null ? ni.interactDistance : 5f;
                MapPlayer p = FindObjectOfType<MapPlayer>();
                float dist = p != null ? Vector2.Distance(transform.position, p.transform.position) : -1f;
                Debug.LogWarning("[CookTaskRat] ⑦ 被拦：离玩家太远（当前距离="
                    + dist.ToString("0.##") + "，上限=" + limit + "）", this);
                return;
            }
            Debug.Log("[CookTaskRat] ⑧ 全部通过 → 弹老鼠对话框", this);

            OpenDialog();
        }

        // 对话框第一次点击时才创建，之后复用同一个实例
        private void OpenDialog()
        {
            // With no prefab a click does nothing further; Awake already logged the cause.
            if (ratDialogPrefab == null)
            {
                return;
            }
            if (dialog == null)
            {
                dialog = CreateDialog();
                // A failed creation leaves dialog null, so the next click tries to create it
                // again.
                if (dialog == null)
                {
                    return;
                }
            }
            // The battle starts only if the panel invokes StartRatBattle.
            dialog.Open(StartRatBattle);
        }

        // 每只老鼠各自 Instantiate 一份对话框实例，挂到场景里的 Canvas 下
        private RatDialogPanel CreateDialog()
        {
            // Instantiated and then deactivated at once, so the panel does not show before Open is
            // called.
            GameObject go = Instantiate(ratDialogPrefab);
            go.name = name + "Dialog(动态)";
            go.SetActive(false);
            Canvas c = FindObjectOfType<Canvas>();
            if (c != null)
            {
                // With worldPositionStays set to false, the prefab's local RectTransform layout is
                // kept under whichever Canvas FindObjectOfType returns first.
                go.transform.SetParent(c.transform, false);
            }
            else
            {
                Debug.LogWarning("[CookTaskRat] 场景里找不到 Canvas，老鼠对话框可能显示不出来", this);
            }
            RatDialogPanel panel = go.GetComponent<RatDialogPanel>();
            if (panel != null)
            {
                // Marks this copy as created at runtime.
                panel.isDynamic = true;
            }
            else
            {
                Debug.LogError("[CookTaskRat] ratDialogPrefab 上没挂 RatDialogPanel 脚本，请检查拖的是不是老鼠对话框预制体", this);
                // Destroys the unusable clone and returns null so OpenDialog stops.
                Destroy(go);
            }
            return panel;
        }

        // 玩家选「哪里跑」→ 按等级生成一批老鼠，记下回来的位置和玩家外观，进战斗场景
        private void StartRatBattle()
        {
            GameManager gm = GameManager.Instance;
            PlayerData data = gm != null ? gm.Player : null;
            if (data == null)
            {
                return;
            }
            MapPlayer player = FindObjectOfType<MapPlayer>();
            if (player == null)
            {
                Debug.LogError("[CookTaskRat] 场景里找不到玩家（MapPlayer），无法进入战斗", this);
                return;
            }

            // Clamped so that step in BuildScaledRat is never negative; a player level of 0 fights
            // level-1 rats.
            int level = Mathf.Max(1, data.level);
            // The integer Random.Range excludes its upper bound, hence the +1: with 1 and 3 the
            // count is 1, 2 or 3.
            int count = Random.Range(minCount, maxCount + 1);

            // BattleContext is static, so it is cleared first to keep monsters from an earlier
            // encounter out of this one.
            BattleContext.monsters.Clear();
            for (int i = 0; i < count; i++)
            {
                BattleContext.monsters.Add(BuildScaledRat(level));
            }

            // Tells the battle side where to come back to: this scene at the player's current
            // position rather than a spawn point; isCookRatBattle marks this encounter as the
            // seasoning-rat fight.
            BattleContext.returnScene = SceneManager.GetActiveScene().name;
            BattleContext.returnPos = player.transform.position;
            BattleContext.returnToSpawn = false;
            BattleContext.isCookRatBattle = true;

            // Copies the player's sprite and animator controller so the battle scene can show the
            // same look; a missing component leaves the previous BattleContext value in place.
            SpriteRenderer sr = player.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                BattleContext.playerSprite = sr.sprite;
            }
            Animator anim = player.GetComponent<Animator>();
            if (anim != null)
            {
                BattleContext.playerController = anim.runtimeAnimatorController;
            }

            // Logs the stats of the first rat only; all rats share the same level and therefore
            // the same stats.
            Debug.Log("[CookTaskRat] " + level + " 级调料任务：出战 " + count + " 只老鼠（HP " + BattleContext.monsters[0].maxHp + "，"
                + "攻 " + BattleContext.monsters[0].attack + "，防 " + BattleContext.monsters[0].defense + "，"
                + "速 " + BattleContext.monsters[0].speed + "）");

            // A single-mode load unloads this scene, taking this rat and its dialog with it.
            SceneManager.LoadScene(battleSceneName);
        }

        // 复制一份底模再改数值，资产不动：基础值 + (等级 − 1) × 增量
        private MonsterData BuildScaledRat(int lv)
        {
            // Instantiate on the asset gives a runtime copy, so the edits below leave the asset
            // untouched; fields not set here keep the asset's values.
            MonsterData m = Instantiate(ratData);
            int step = lv - 1;
            m.monsterLevel = lv;
            m.maxHp = hpBase + step * hpPerLevel;
            m.attack = atkBase + step * atkPerLevel;
            m.defense = defBase + step * defPerLevel;
            // Magic defense always equals physical defense here.
            m.magicDefense = defBase + step * defPerLevel;   // 物防和法防同一组公式
            m.speed = spdBase + step * spdPerLevel;
            return m;
        }

        // 交互距离走 NpcInteraction.interactDistance（没挂时用 5）
        private bool IsPlayerInRange()
        {
            // Uses the NPC interaction distance when that component is present, otherwise 5 world
            // units; the 2D distance ignores z.
            NpcInteraction npc = GetComponent<NpcInteraction>();
            float dist = npc != null ? npc.interactDistance : 5f;

            // Looked up on every call, and no player counts as out of range.
            MapPlayer player = FindObjectOfType<MapPlayer>();
            if (player == null)
            {
                return false;
            }
            return Vector2.Distance(transform.position, player.transform.position) <= dist;
        }
    }
}
