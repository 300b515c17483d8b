/*
 * Holds one player's saved state: profile, currencies, stat points, bag, worn gear, skills and the
 * progress of village, cook, quiz and shopping activities. Daily limits compare a stored local
 * "yyyy-MM-dd" string with today, and each Ensure…Reset method zeroes its counter when the date
 * has changed, so it runs before the counter is read. The bag is a fixed list of BagSlots entries
 * where null marks an empty slot, and the eight worn slots are indexed by equipment type. Putting
 * gear on or taking it off adds or subtracts its stats into the equip* running totals. The derived
 * stat properties read those totals together with the points and hunger.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    [Serializable]
    public class PlayerData
    {
        public string playerName = "勇者";
        public string playerClass = "剑士";
        /// <summary>
        /// Kept between 0 and MAX_LEVEL by ValidateAndFix; ResetToLevelZero uses 0, and
        /// GetExpToNextLevel returns 0 at that level, so CanLevelUp is true straight away.
        /// </summary>
        public int level = 1;

        public int currentHp = 100;
        public int currentMp = 50;

        public int characterId;
        public int registrationId;
        /// <summary>
        /// Filled on first read by GetCreateDate and parsed by IsInNewbiePeriod; an empty or
        /// unparsable value counts as still inside the newbie period.
        /// </summary>
        public string createDate = "";

        public int exp;
        public int gold;
        /// <summary>
        /// Receives every task and cook reward and the gold exchange; ValidateAndFix clamps it to
        /// 0..99999999.
        /// </summary>
        public int silver;

        // 状态值（当前 / 上限）
        public int maxExcitement = 100;
        public int currentExcitement = 100;
        public int maxHunger = 100;
        /// <summary>
        /// Feeds HungerPercent and so SatietyMultiplier, which scales attack, defence, speed and
        /// healing.
        /// </summary>
        public int currentHunger = 100;

        // 持久化的返回点
        public float persistReturnX;
        public float persistReturnY;
        public string persistReturnScene = "";

        // 当前位置
        public float posX;
        public float posY;
        public string posScene = "";

        // 任务进行中的标记
        // 0 = 无任务；1 = 击杀；2 = 送材料；3 = 学业
        public const int TASK_TYPE_NONE = 0;
        public const int TASK_TYPE_GUARD = 1;
        public const int TASK_TYPE_HELP = 2;
        public const int TASK_TYPE_STUDY = 3;
        /// <summary>
        /// Only one village task is active at a time; each Claim…Task clears the old fields first,
        /// so claiming replaces an unfinished task.
        /// </summary>
        public int taskType = TASK_TYPE_NONE;

        /// <summary>
        /// One shared allowance for guard, help and study claims through todayTaskCount; cook tasks
        /// have their own counter.
        /// </summary>
        public const int DAILY_TASK_LIMIT = 20;

        /// <summary>
        /// Inclusive bounds: ClaimGuardTask passes GUARD_KILL_MAX + 1 because Unity's integer
        /// Random.Range excludes its upper end, so targets run 2 to 5.
        /// </summary>
        public const int GUARD_KILL_MIN = 2;
        public const int GUARD_KILL_MAX = 5;
        public const int HELP_ITEM_MIN = 1;
        public const int HELP_ITEM_MAX = 2;

        // 高价材料（必然加倍奖励）：牛肉/羊肉/猪肉/排骨 + 各花卉
        public static readonly HashSet<string> HIGH_PRICE_ITEMS = new HashSet<string>
        {
            "牛肉", "羊肉", "猪肉", "排骨",
            "红玫瑰", "百合", "乒乓菊", "向日葵", "康乃馨",
            "绣球", "芍药", "郁金香", "非洲菊", "香雪兰",
            "鸢尾", "洋桔梗", "春日信笺", "微风花信", "粉紫云影",
            "蓝调浪漫", "落日香槟",
        };
        /// <summary>
        /// Set when a help task is claimed and not reset by ClearTaskFields; CompleteTask reads it
        /// before clearing and resets it only when it doubled the reward.
        /// </summary>
        public bool helpTaskIsHighPrice;
        public int taskKillTarget;   // 击杀目标数
        public int taskKillCount;    // 已击杀数
        public int taskHelpItemCount;// 送货目标数量（材料任务）
        /// <summary>
        /// Counts claims, not completions; FailTask leaves it alone, so a failed task still uses up
        /// its daily slot.
        /// </summary>
        public int todayTaskCount;   // 今日已接任务数（每日重置）
        /// <summary>
        /// An empty name makes RecordGuardKills count every kill toward the target.
        /// </summary>
        public string taskMonsterName = "";   // 击杀任务的目标怪物（空 = 任意怪物）
        public string taskHelpVillager = "";  // 送材料任务的村民
        public string taskHelpItemName = "";  // 送材料任务要的物品
        public string taskStudyStudent = "";  // 学业任务的学生
        public string lastTaskDate = "";
        // 厨师任务：最近一次接的是不是厨师任务（对话框显示食材/调料条目用这个区分）
        public bool lastTaskIsCook;

        // ==================== 厨师任务（每天上限20） ====================
        public const int COOK_DAILY_LIMIT = 20;
        public const int COOK_NO_TASK = -1;
        public const int COOK_TASK_INGREDIENT = 0;   // 常规配方菜肴
        public const int COOK_TASK_SEASONING = 1;    // 调料任务
        public const float COOK_SEASONING_RATE = 0.3f; // 30% 概率，其余 70% 常规菜肴
        /// <summary>
        /// Separate from todayTaskCount, so cook claims never use up the village allowance or the
        /// reverse.
        /// </summary>
        public int cookTodayCount;          // 今日已接厨师任务数（每日重置）
        /// <summary>
        /// Defaults to 0, which equals COOK_TASK_INGREDIENT; whether an ingredient task exists is
        /// decided by cookRecipeIndex, not by this field.
        /// </summary>
        public int cookTaskType;
        public string cookSeasoningName = ""; // 调料任务要的物品名
        public string cookLastDate = "";
        /// <summary>
        /// Index into RECIPES, saved with the player, so reordering or removing recipes would point
        /// existing saves at other dishes.
        /// </summary>
        public int cookRecipeIndex = COOK_NO_TASK; // cookRecipeIndex >= 0 表示食材任务
        /// <summary>
        /// Also swept out of the bag by ClearInstanceLoot.
        /// </summary>
        public const string TICK_ITEM_ID = "对勾";
        public int craftProficiency;

        // ====== 副本 ======
        public string instanceEnterDate = "";
        /// <summary>
        /// Holds at most one entry per scene name, because EnsureInstanceQuiz reuses an existing
        /// entry instead of adding a second.
        /// </summary>
        public List<InstanceQuizState> instanceQuizzes = new List<InstanceQuizState>();

        // ====== 每日限购 ======
        public string lastDailyBuyDate = "";
        public List<DailyBuyCount> dailyBuys = new List<DailyBuyCount>();

        // ====== 金币兑换银币、新村民奖励 ======
        public const int SILVER_PER_GOLD = 10;     // 1 金币 = 10 银币
        public const int NEW_VILLAGER_REWARD_SILVER = 10; // 新村民奖励：10 银币 + 一件 0 级装备
        /// <summary>
        /// Set before the reward is granted, so a second call returns false even when the first one
        /// could not place the equipment.
        /// </summary>
        public bool newVillagerRewardClaimed;      // 新村民奖励是否已领取（一次性）

        // 厨师食材任务的 20 道菜（顺序固定）
        public static readonly Recipe[] RECIPES = new Recipe[]
        {
            new Recipe("番茄炒蛋", "西红柿", "鸡蛋"),
            new Recipe("尖椒肉丝", "尖椒", "猪肉"),
            new Recipe("鱼香肉丝", "猪肉", "木耳", "胡萝卜", "冬笋", "青椒"),
            new Recipe("宫保鸡丁", "鸡肉", "花生米", "葱"),
            new Recipe("红烧排骨", "排骨"),
            new Recipe("木须肉", "猪肉", "鸡蛋", "木耳", "黄瓜"),
            new Recipe("水煮肉片", "猪肉", "生菜"),
            new Recipe("梅菜扣肉", "五花肉", "梅干菜"),
            new Recipe("回锅肉", "五花肉", "青椒", "蒜苗"),
            new Recipe("尖椒土豆丝", "土豆", "尖椒"),
            new Recipe("酸辣土豆丝", "土豆"),
            new Recipe("地三鲜", "茄子", "土豆", "青椒"),
            new Recipe("麻婆豆腐", "豆腐", "猪肉"),
            new Recipe("小炒肉", "五花肉", "尖椒"),
            new Recipe("溜肥肠", "猪大肠", "尖椒", "木耳"),
            new Recipe("韭菜鸡蛋", "韭菜", "鸡蛋"),
            new Recipe("鱼香茄子", "茄子", "木耳", "胡萝卜"),
            new Recipe("肉末茄子", "茄子", "猪肉"),
            new Recipe("香菇油菜", "油菜", "香菇"),
            new Recipe("尖椒豆皮", "豆皮", "尖椒"),
        };

        // 背包
        public const int BagSlots = 40;
        /// <summary>
        /// Slot-addressed: an entry's index is its bag position, and removing an item writes null
        /// rather than shortening the list.
        /// </summary>
        public List<PlayerItem> backpack = new List<PlayerItem>();

        // 8个装备槽
        public const int EQUIP_SLOT_COUNT = 8;

        // ====== 技能系统 ======

        // 玩家选择的技能类型：0=未选 1=物理 2=魔法（一次性绑定，选后不可更改）
        public const int SkillTypeNone = 0;
        public const int SkillTypePhysical = 1;
        public const int SkillTypeMagic = 2;

        /// <summary>
        /// Once SetChosenSkillType stores 1 or 2, later calls are refused.
        /// </summary>
        public int skillType = SkillTypeNone;

        /// <summary>
        /// Tracks levels, while learnedSkills tracks membership; HasLearnedSkill accepts a skill
        /// found in either list.
        /// </summary>
        public List<SkillLevelEntry> skillLevels = new List<SkillLevelEntry>();
        public List<string> learnedSkills = new List<string>();

        // ====== 最重要的属性 ======
        public int pointConstitution = 10;    // 体力：影响生命值
        public int pointMagic = 10;           // 魔法：影响魔法值
        public int pointStrength = 10;        // 筋力：影响物理攻击
        public int pointSpirit = 10;          // 精神：影响魔法攻击
        public int pointPhysicalDefense = 10; // 普防：影响物理防御
        public int pointMagicDefense = 10;    // 精防：影响魔法防御
        public int pointAgility = 10;         // 敏捷：影响速度
        public int pointHealing = 10;         // 恢复力：影响恢复数值

        // ====== 属性点 ======
        public int unassignedPoints = 0;   // 可分配点数

        // ====== 等级 ======
        public const int POINTS_PER_LEVEL = 6;
        public const int BASE_POINT_VALUE = 10;
        public const int MAX_LEVEL = 50;

        // 装备叠加的属性（穿脱装备时增减）
        public int equipPhysAttack;
        public int equipMagicAttack;
        public int equipPhysDefense;
        public int equipMagicDefense;
        public int equipSpeed;
        public int equipCritRate;
        public int equipBlockRate;   // 格挡% = 1 + 装备 + 技能 的合计值
        public int equipHealing;     // 恢复力
        public int equipHpBonus;     // 生命上限
        public int equipMpBonus;     // 魔法上限

        // ====== 技能提供的固定加成 ======
        public int skillPhysAttackFlat;
        public int skillMagicAttackFlat;
        public int skillPhysDefenseFlat;
        public int skillMagicDefenseFlat;
        public int skillBlockPct;

        /// <summary>
        /// Per-point conversion rates shared by base stat points, equipment main stats and affixes,
        /// so one point is worth the same from any source.
        /// </summary>
        public const int HP_PER_CONSTITUTION = 10;
        public const int MP_PER_MAGIC = 10;
        public const int PHYS_ATK_PER_STRENGTH = 3;
        public const int MAGIC_ATK_PER_SPIRIT = 3;
        public const int PHYS_DEF_PER_POINT = 3;
        public const int MAGIC_DEF_PER_POINT = 3;
        public const int SPEED_PER_AGILITY = 3;
        public const int HEAL_PER_POINT = 5;
        public const int CRIT_RATE_PER_POINT = 1;
        public const int BLOCK_RATE_PER_POINT = 1;
        // 格挡率的基础值：BlockRate = BLOCK_RATE_INIT + equipBlockRate + skillBlockPct。
        public const int BLOCK_RATE_INIT = 1;

        // ====== 装备槽 ======
        // 0=物攻 1=魔攻 2=恢复 3=生命上限 4=魔法上限 5=物防 6=魔防 7=速度
        public List<PlayerItem> equipped = new List<PlayerItem>();

        // 饱食度满值线：currentHunger/maxHunger 达到此值及以上，SatietyMultiplier 恒为1。
        public const float SATIETY_FULL_LINE = 0.9f;

        // ====== 每日限购 ======
        public void EnsureDailyBuyReset()
        {
            // Guards saves that hold no list, so GetDailyBought and RecordDailyBuy can loop over
            // it after this call.
            if (dailyBuys == null)
                dailyBuys = new List<DailyBuyCount>();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Uses local time, so the counts clear at local midnight, on the first call after the
            // date string changes.
            if (lastDailyBuyDate != today)
            {
                dailyBuys.Clear();
                lastDailyBuyDate = today;
            }
        }

        /// <summary>
        /// Returns the first matching entry's count and 0 when none matches; it does no date check
        /// itself, so a stale count is returned unless EnsureDailyBuyReset ran first.
        /// </summary>
        public int GetDailyBought(string itemId)
        {
            foreach (var entry in dailyBuys)
            {
                if (entry != null && entry.itemId == itemId)
                    return entry.count;
            }
            return 0;
        }

        /// <summary>
        /// Increments the first matching entry, or adds a new entry with count 1, so each item id
        /// has at most one entry here.
        /// </summary>
        public void RecordDailyBuy(string itemId)
        {
            foreach (var entry in dailyBuys)
            {
                if (entry != null && entry.itemId == itemId)
                {
                    entry.count++;
                    return;
                }
            }
            dailyBuys.Add(new DailyBuyCount { itemId = itemId, count = 1 });
        }

        // ====== 副本答题 ======
        public InstanceQuizState GetInstanceQuiz(string sceneName)
        {
            if (instanceQuizzes == null)
                instanceQuizzes = new List<InstanceQuizState>();
            foreach (var quiz in instanceQuizzes)
            {
                if (quiz != null && quiz.sceneName == sceneName)
                    return quiz;
            }
            return null;
        }

        /// <summary>
        /// Returns an existing entry untouched, so a later call with a different questionIndex does
        /// not change the question already stored for that scene.
        /// </summary>
        public InstanceQuizState EnsureInstanceQuiz(string sceneName, int questionIndex)
        {
            var quiz = GetInstanceQuiz(sceneName);
            if (quiz != null) return quiz;
            quiz = new InstanceQuizState { sceneName = sceneName, questionIndex = questionIndex };
            instanceQuizzes.Add(quiz);
            return quiz;
        }

        /// <summary>
        /// Both setters do nothing when the scene has no entry yet, so EnsureInstanceQuiz has to
        /// run first.
        /// </summary>
        public void MarkInstanceQuizCleared(string sceneName)
        {
            var quiz = GetInstanceQuiz(sceneName);
            if (quiz != null) quiz.cleared = true;
        }

        public void SetInstanceQuizFilled(string sceneName, string words)
        {
            var quiz = GetInstanceQuiz(sceneName);
            if (quiz != null) quiz.filledWords = words;
        }

        public void ResetInstanceQuizzes()
        {
            if (instanceQuizzes == null)
                instanceQuizzes = new List<InstanceQuizState>();
            instanceQuizzes.Clear();
        }

        // 离开副本：清空答题进度，并收回副本内获得的字卡、文房四宝和对勾
        public void ClearInstanceLoot()
        {
            // Quiz progress is wiped before the bag is checked, so it is cleared even when the
            // backpack is null.
            ResetInstanceQuizzes();
            if (backpack == null) return;

            // Ids are collected first so each one is removed once with its exact total, even when
            // it is spread over several slots.
            var lootIds = new List<string>();
            foreach (var item in backpack)
            {
                if (item == null || string.IsNullOrEmpty(item.itemId)) continue;
                if (WordCardTable.IsWordCard(item.itemId) || item.itemId == WriteMaterialTable.ID || item.itemId == TICK_ITEM_ID)
                {
                    if (!lootIds.Contains(item.itemId))
                        lootIds.Add(item.itemId);
                }
            }

            foreach (var id in lootIds)
            {
                int total = 0;
                foreach (var item in backpack)
                {
                    if (item != null && item.itemId == id)
                        total += item.count;
                }
                // RemoveItemById succeeds here because total was just counted from the same bag;
                // for example, three word-card slots holding 2, 1 and 4 are removed as one call
                // for 7.
                if (total > 0)
                    RemoveItemById(id, total);
            }
        }

        /// <summary>
        /// Treats the name as an item id; returns how many were removed, or 0 when there were none.
        /// </summary>
        public int ConsumeAllItemsByName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || backpack == null) return 0;
            int count = CountIngredientInBag(itemName);
            if (count > 0)
                RemoveItemById(itemName, count);
            return count;
        }

        public bool ClaimNewVillagerReward()
        {
            if (newVillagerRewardClaimed) return false;
            newVillagerRewardClaimed = true;
            silver += NEW_VILLAGER_REWARD_SILVER;
            // Creates a type 0, level 0 piece and identifies it before adding, unlike the task
            // bonus drops, which go into the bag unidentified.
            PlayerItem equip = EquipmentTable.Create(0, 0);
            if (equip != null)
            {
                EquipmentTable.Identify(equip);
                AddEquipment(equip);
            }
            return true;
        }

        // ====== 村民任务 ======
        public void EnsureDailyTaskReset()
        {
            // Same local-date rule as the daily-buy reset; every claim method calls this before
            // comparing against DAILY_TASK_LIMIT.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (lastTaskDate != today)
            {
                todayTaskCount = 0;
                lastTaskDate = today;
            }
        }

        /// <summary>
        /// Leaves helpTaskIsHighPrice and the daily counters untouched; only the active-task fields
        /// are reset.
        /// </summary>
        private void ClearTaskFields()
        {
            taskType = TASK_TYPE_NONE;
            taskKillTarget = 0;
            taskKillCount = 0;
            taskMonsterName = "";
            taskHelpVillager = "";
            taskHelpItemName = "";
            taskHelpItemCount = 0;
            taskStudyStudent = "";
        }

        public bool ClaimGuardTask(List<string> monsterNames = null)
        {
            EnsureDailyTaskReset();
            if (todayTaskCount >= DAILY_TASK_LIMIT) return false;

            ClearTaskFields();
            taskType = TASK_TYPE_GUARD;
            // Draws a target between GUARD_KILL_MIN and GUARD_KILL_MAX inclusive.
            taskKillTarget = UnityEngine.Random.Range(GUARD_KILL_MIN, GUARD_KILL_MAX + 1);
            taskKillCount = 0;
            todayTaskCount++;
            lastTaskDate = DateTime.Now.ToString("yyyy-MM-dd");
            // A null or empty list gives an unrestricted task in which any monster counts.
            if (monsterNames != null && monsterNames.Count > 0)
                taskMonsterName = monsterNames[UnityEngine.Random.Range(0, monsterNames.Count)];
            else
                taskMonsterName = "";
            return true;
        }

        /// <summary>
        /// Only counts kills and reports whether the target is reached; rewards and clearing happen
        /// in CompleteTask.
        /// </summary>
        public bool RecordGuardKills(List<string> killedMonsters)
        {
            if (taskType != TASK_TYPE_GUARD || killedMonsters == null || killedMonsters.Count == 0)
                return false;
            foreach (var monster in killedMonsters)
            {
                // Each list entry is one kill, so the same monster listed twice counts twice.
                if (string.IsNullOrEmpty(taskMonsterName) || monster == taskMonsterName)
                    taskKillCount++;
            }
            return taskKillCount >= taskKillTarget;
        }

        public bool ClaimHelpTask(List<string> villagers)
        {
            EnsureDailyTaskReset();
            if (todayTaskCount >= DAILY_TASK_LIMIT) return false;
            if (villagers == null || villagers.Count == 0) return false;

            // Every high-price name in HIGH_PRICE_ITEMS appears in this pool, so those items can
            // be drawn and trigger the doubled reward.
            string[] itemPool = new string[]
            {
                "大肉包", "当归", "党参", "圆白菜", "大白菜", "油麦菜", "小白菜", "生菜", "空心菜", "绿豆芽",
                "香菜", "菠菜", "平菇", "杏鲍菇", "金针菇", "香菇", "木耳", "黄豆芽", "白萝卜", "胡萝卜",
                "菜花", "西兰花", "丝瓜", "土豆", "姜", "尖椒", "山药", "彩椒", "扁豆", "毛豆",
                "洋葱", "秋葵", "红薯", "芋头", "芦笋", "苦瓜", "茄子", "莲藕", "西红柿", "西葫芦",
                "豆角", "青椒", "黄瓜", "矿泉水", "牛肉", "羊肉", "猪肉", "排骨", "红玫瑰", "百合",
                "乒乓菊", "向日葵", "康乃馨", "绣球", "芍药", "郁金香", "非洲菊", "香雪兰", "鸢尾", "洋桔梗",
                "春日信笺", "微风花信", "粉紫云影", "蓝调浪漫", "落日香槟",
            };

            ClearTaskFields();
            taskType = TASK_TYPE_HELP;
            taskHelpVillager = villagers[UnityEngine.Random.Range(0, villagers.Count)];
            taskHelpItemName = itemPool[UnityEngine.Random.Range(0, itemPool.Length)];
            // Draws a quantity of 1 or 2, the upper bound raised by one for the exclusive
            // Random.Range.
            taskHelpItemCount = UnityEngine.Random.Range(HELP_ITEM_MIN, HELP_ITEM_MAX + 1);
            helpTaskIsHighPrice = HIGH_PRICE_ITEMS.Contains(taskHelpItemName);
            todayTaskCount++;
            lastTaskDate = DateTime.Now.ToString("yyyy-MM-dd");
            return true;
        }

        public bool ClaimStudyTask(List<string> students)
        {
            EnsureDailyTaskReset();
            if (todayTaskCount >= DAILY_TASK_LIMIT) return false;
            if (students == null || students.Count == 0) return false;

            ClearTaskFields();
            taskType = TASK_TYPE_STUDY;
            taskStudyStudent = students[UnityEngine.Random.Range(0, students.Count)];
            todayTaskCount++;
            lastTaskDate = DateTime.Now.ToString("yyyy-MM-dd");
            return true;
        }

        // 任务失败也计入今日次数
        public void FailTask()
        {
            // The claim already counted this task, so a failure takes no second slot. Stamping
            // today's date here means an EnsureDailyTaskReset later the same day keeps the count.
            lastTaskDate = DateTime.Now.ToString("yyyy-MM-dd");
            ClearTaskFields();
        }

        /// <summary>
        /// Sums the stacks of the requested item across all slots; it returns 0 when no help task
        /// is active.
        /// </summary>
        public int CountHelpItemInBag()
        {
            if (taskType != TASK_TYPE_HELP || string.IsNullOrEmpty(taskHelpItemName) || backpack == null)
                return 0;
            int total = 0;
            foreach (var item in backpack)
            {
                if (item != null && item.itemId == taskHelpItemName)
                    total += item.count;
            }
            return total;
        }

        /// <summary>
        /// Checks the full quantity first, so the bag is never left partly emptied by a delivery
        /// that cannot be completed.
        /// </summary>
        public bool DeliverHelpItem()
        {
            if (taskType != TASK_TYPE_HELP) return false;
            if (CountHelpItemInBag() < taskHelpItemCount) return false;

            int remaining = taskHelpItemCount;
            // Works backward from the last slot; for example, needing 2 with stacks of 3 and 1 at
            // the end takes the 1 and nulls its slot, then takes 1 from the 3.
            for (int i = backpack.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var item = backpack[i];
                if (item == null || item.itemId != taskHelpItemName) continue;
                if (item.count <= remaining)
                {
                    remaining -= item.count;
                    backpack[i] = null;
                }
                else
                {
                    item.count -= remaining;
                    remaining = 0;
                }
            }
            return true;
        }

        // 完成任务：返回（银币，经验）。高价材料任务奖励翻倍；每轮第10个任务有 5% 概率额外掉落 0 级装备
        public (int, int) CompleteTask()
        {
            // Position of the latest claim within a run of ten: counts 10 and 20 give 10, and 11
            // gives 1, so the 5% equipment roll can happen on the tenth and twentieth claims.
            int indexInRound = (todayTaskCount - 1) % 10 + 1;
            // Read before ClearTaskFields because that call resets taskType to none.
            bool doubled = taskType == TASK_TYPE_HELP && helpTaskIsHighPrice;
            ClearTaskFields();

            // The same amount goes to both silver and experience; a high-price help task at level
            // 25 gives 4 × 2 = 8 of each.
            int reward = VillageTaskRewardPerPiece(level);
            if (doubled)
            {
                reward *= 2;
                helpTaskIsHighPrice = false;
            }
            silver += reward;
            // AddExp only adds experience; moving up a level is done separately through
            // TryLevelUp.
            AddExp(reward);

            if (indexInRound == 10 && UnityEngine.Random.value < 0.05f)
                GrantBonusLevel0Equip();
            return (reward, reward);
        }

        /// <summary>
        /// Tiers by level: below 10 gives 2, 10–19 gives 3, up to 7 at MAX_LEVEL; for example,
        /// level 37 gives 5.
        /// </summary>
        private static int VillageTaskRewardPerPiece(int level)
        {
            if (level >= MAX_LEVEL) return 7;
            if (level >= 40) return 6;
            if (level >= 30) return 5;
            if (level >= 20) return 4;
            if (level >= 10) return 3;
            return 2;
        }

        private void GrantBonusLevel0Equip()
        {
            // Picks any of the eight equipment types with equal chance.
            int equipType = UnityEngine.Random.Range(0, EQUIP_SLOT_COUNT);
            PlayerItem equip = EquipmentTable.Create(equipType, 0);
            if (equip == null) return;

            // The piece is lost when no empty slot exists; only a message is shown.
            if (AddEquipment(equip))
            {
                MMO.UI.BattleRewardHUD.ShowMessage("任务收官好运！额外获得 0 级装备【" + EquipmentTable.NameOf(equipType, 0) + "】（未质检）！");
                return;
            }
            MMO.UI.BattleRewardHUD.ShowMessage("触发装备掉落，但背包满了，装备没装下…");
        }

        // ====== 厨师任务 ======
        public void EnsureCookDailyReset()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (cookLastDate != today)
            {
                cookTodayCount = 0;
                cookLastDate = today;
            }
        }

        public Recipe GetCookRecipe()
        {
            // COOK_NO_TASK (-1) and any index outside RECIPES both mean there is no ingredient
            // task.
            if (cookRecipeIndex < 0 || cookRecipeIndex >= RECIPES.Length) return null;
            return RECIPES[cookRecipeIndex];
        }

        /// <summary>
        /// A seasoning task is judged by its name being a known seasoning; any other cook type
        /// falls back to whether a recipe index is set.
        /// </summary>
        public bool HasCookTask()
        {
            if (cookTaskType == COOK_TASK_SEASONING)
                return HasCookSeasoningTask();
            return GetCookRecipe() != null;
        }

        public bool HasCookSeasoningTask()
        {
            return cookTaskType == COOK_TASK_SEASONING && TaskItemTable.IsSeasoning(cookSeasoningName);
        }

        public bool ClaimCookTask()
        {
            EnsureCookDailyReset();
            if (cookTodayCount >= COOK_DAILY_LIMIT) return false;

            // The slot is counted at claim time, so failing a cook task does not give it back.
            cookTodayCount++;
            cookLastDate = DateTime.Now.ToString("yyyy-MM-dd");
            lastTaskIsCook = true;
            // Random.value below 0.3 gives a seasoning task, about 30% of claims; otherwise a
            // recipe is drawn with equal chance from all 20.
            if (UnityEngine.Random.value < COOK_SEASONING_RATE)
            {
                cookTaskType = COOK_TASK_SEASONING;
                cookSeasoningName = TaskItemTable.RandomSeasoning();
                cookRecipeIndex = COOK_NO_TASK;
            }
            else
            {
                cookTaskType = COOK_TASK_INGREDIENT;
                cookSeasoningName = "";
                cookRecipeIndex = UnityEngine.Random.Range(0, RECIPES.Length);
            }
            return true;
        }

        public bool IsCookSeasoningReady()
        {
            if (!HasCookSeasoningTask()) return false;
            return CountIngredientInBag(cookSeasoningName) >= 1;
        }

        /// <summary>
        /// Places one unit of the requested seasoning in the bag; with maxStack 1, a unit already
        /// held makes the new one take its own empty slot.
        /// </summary>
        public bool GiveCookSeasoning()
        {
            if (!HasCookSeasoningTask()) return false;
            return AddItemToBackpack(cookSeasoningName, cookSeasoningName, "", 1);
        }

        /// <summary>
        /// Removes a single unit, matching the one unit IsCookSeasoningReady requires.
        /// </summary>
        public bool DeliverCookSeasoning()
        {
            if (!IsCookSeasoningReady()) return false;
            RemoveItemByName(cookSeasoningName, 1);
            return true;
        }

        public void FailCookTask()
        {
            ClearCookTaskFields();
        }

        /// <summary>
        /// Resets the type to the ingredient default and clears both the recipe index and the
        /// seasoning name, so HasCookTask is false afterward.
        /// </summary>
        private void ClearCookTaskFields()
        {
            cookTaskType = COOK_TASK_INGREDIENT;
            cookRecipeIndex = COOK_NO_TASK;
            cookSeasoningName = "";
        }

        /// <summary>
        /// Compares by item id, so an ingredient name has to equal the bag item's itemId exactly.
        /// </summary>
        public int CountIngredientInBag(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || backpack == null) return 0;
            int total = 0;
            foreach (var item in backpack)
            {
                if (item != null && item.itemId == itemName)
                    total += item.count;
            }
            return total;
        }

        /// <summary>
        /// Each ingredient needs at least one unit, and a recipe listing the same item twice would
        /// still need only one.
        /// </summary>
        public bool IsCookIngredientsReady()
        {
            var recipe = GetCookRecipe();
            if (recipe == null) return false;
            foreach (var ingredient in recipe.ingredients)
            {
                if (CountIngredientInBag(ingredient) < 1)
                    return false;
            }
            return true;
        }

        public List<string> GetMissingIngredients()
        {
            var missing = new List<string>();
            var recipe = GetCookRecipe();
            if (recipe == null) return missing;
            foreach (var ingredient in recipe.ingredients)
            {
                if (CountIngredientInBag(ingredient) < 1)
                    missing.Add(ingredient);
            }
            return missing;
        }

        /// <summary>
        /// Takes one unit of each ingredient only after every one was confirmed present, so the bag
        /// is not partly used up.
        /// </summary>
        public bool DeliverCookIngredients()
        {
            if (!IsCookIngredientsReady()) return false;
            foreach (var ingredient in GetCookRecipe().ingredients)
                RemoveItemByName(ingredient, 1);
            return true;
        }

        /// <summary>
        /// All-or-nothing: returns false and removes nothing when fewer than count units are held
        /// or count is zero or negative.
        /// </summary>
        public bool RemoveItemById(string itemId, int count = 1)
        {
            if (backpack == null || string.IsNullOrEmpty(itemId) || count <= 0) return false;
            int total = 0;
            foreach (var item in backpack)
            {
                if (item != null && item.itemId == itemId)
                    total += item.count;
            }
            if (total < count) return false;
            RemoveItemByName(itemId, count);
            return true;
        }

        /// <summary>
        /// Has no total check of its own; callers check availability first, and on a short supply
        /// it removes as many as it finds.
        /// </summary>
        private void RemoveItemByName(string itemId, int count)
        {
            if (backpack == null || string.IsNullOrEmpty(itemId)) return;
            int remaining = count;
            for (int i = backpack.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var item = backpack[i];
                if (item == null || item.itemId != itemId) continue;
                if (item.count <= remaining)
                {
                    remaining -= item.count;
                    backpack[i] = null;
                }
                else
                {
                    item.count -= remaining;
                    remaining = 0;
                }
            }
        }

        // 完成厨师任务：返回（银币，经验），1% 概率额外掉落
        public (int, int) CompleteCookTask()
        {
            // Rewards run 5 to 10 silver and the same amount of experience by level tier; for
            // example, level 15 gets (6, 6).
            var reward = CookTaskReward(level);
            int rewardSilver = reward.Item1;
            int rewardExp = reward.Item2;
            silver += rewardSilver;
            AddExp(rewardExp);
            // The 1% drop is rolled before the task fields are cleared, but it does not read them.
            if (UnityEngine.Random.value < 0.01f)
                GrantCookBonusDrop();
            ClearCookTaskFields();
            return (rewardSilver, rewardExp);
        }

        private static (int, int) CookTaskReward(int level)
        {
            if (level >= MAX_LEVEL) return (10, 10);
            if (level >= 40) return (9, 9);
            if (level >= 30) return (8, 8);
            if (level >= 20) return (7, 7);
            if (level >= 10) return (6, 6);
            return (5, 5);
        }

        private void GrantCookBonusDrop()
        {
            string[] flowers = new string[]
            {
                "红玫瑰", "百合", "乒乓菊", "向日葵", "康乃馨", "绣球", "芍药", "郁金香", "非洲菊",
                "香雪兰", "鸢尾", "洋桔梗", "春日信笺", "微风花信", "粉紫云影", "蓝调浪漫", "落日香槟",
            };
            // Four equal outcomes: 0 gives level 0 equipment, 1 a random flower, 2 pork and 3
            // beef, so each is about 0.25% per completed cook task.
            int roll = UnityEngine.Random.Range(0, 4);
            if (roll == 0)
            {
                int equipType = UnityEngine.Random.Range(0, EQUIP_SLOT_COUNT);
                PlayerItem equip = EquipmentTable.Create(equipType, 0);
                if (equip != null && AddEquipment(equip))
                {
                    MMO.UI.BattleRewardHUD.ShowMessage("厨师任务好运！额外获得 0 级装备【" + EquipmentTable.NameOf(equipType, 0) + "】（未质检）！");
                    return;
                }
                MMO.UI.BattleRewardHUD.ShowMessage("厨师任务触发装备掉落，但背包满了，装备没装下…");
                return;
            }

            string itemName;
            if (roll == 1)
                itemName = flowers[UnityEngine.Random.Range(0, flowers.Length)];
            else if (roll == 2)
                itemName = "猪肉";
            else
                itemName = "牛肉";

            // maxStack 0 means no stacking limit, so the item joins an existing stack when one
            // exists.
            if (AddItemToBackpack(itemName, itemName, "", 0))
            {
                MMO.UI.BattleRewardHUD.ShowMessage("厨师任务好运！额外获得【" + itemName + "】×1！");
                return;
            }
            MMO.UI.BattleRewardHUD.ShowMessage("厨师任务触发掉落【" + itemName + "】，但背包满了，没装下…");
        }

        // ====== 背包 ======
        public void EnsureBagSlots(int slots = BagSlots)
        {
            if (backpack == null)
                backpack = new List<PlayerItem>();

            // Stacks with a zero or negative count or no id are treated as empty slots.
            for (int i = 0; i < backpack.Count; i++)
            {
                var item = backpack[i];
                if (item != null && (item.count <= 0 || string.IsNullOrEmpty(item.itemId)))
                    backpack[i] = null;
            }
            // An already correctly sized bag keeps every item in its slot; only a resize moves
            // items.
            if (backpack.Count == slots) return;

            var oldItems = backpack;
            // Resizing packs the surviving items into the lowest slots in their old order; items
            // past the new slot count are dropped.
            backpack = new List<PlayerItem>(new PlayerItem[slots]);
            int next = 0;
            foreach (var item in oldItems)
            {
                if (item == null || item.count <= 0) continue;
                if (next >= slots) return;
                backpack[next++] = item;
            }
        }

        public PlayerItem GetBagItem(int slot)
        {
            if (backpack == null || slot < 0 || slot >= backpack.Count) return null;
            return backpack[slot];
        }

        public void ClearBagSlot(int slot)
        {
            if (backpack != null && slot >= 0 && slot < backpack.Count)
                backpack[slot] = null;
        }

        public PlayerItem FindBagItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || backpack == null) return null;
            foreach (var item in backpack)
            {
                if (item != null && item.itemId == itemId)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Swaps the two slots, so moving onto an occupied slot trades places and moving onto an
        /// empty one simply moves the item.
        /// </summary>
        public bool PlaceBagItem(int from, int to)
        {
            EnsureBagSlots(BagSlots);
            if (from == to) return false;
            if (from < 0 || from >= backpack.Count || to < 0 || to >= backpack.Count) return false;
            if (backpack[from] == null) return false;

            var moving = backpack[from];
            backpack[from] = backpack[to];
            backpack[to] = moving;
            return true;
        }

        /// <summary>
        /// Puts the item in the first empty slot and never stacks it; returns false when the bag is
        /// full.
        /// </summary>
        public bool AddEquipment(PlayerItem equip)
        {
            if (equip == null) return false;
            EnsureBagSlots(BagSlots);
            for (int i = 0; i < backpack.Count; i++)
            {
                if (backpack[i] == null)
                {
                    backpack[i] = equip;
                    return true;
                }
            }
            return false;
        }

        // ====== 装备 ======
        public void EnsureEquipSlots()
        {
            if (equipped == null)
                equipped = new List<PlayerItem>();

            for (int i = 0; i < equipped.Count; i++)
            {
                var item = equipped[i];
                if (item != null && (item.count <= 0 || string.IsNullOrEmpty(item.itemId)))
                    equipped[i] = null;
            }
            // Pads or trims the list to exactly EQUIP_SLOT_COUNT, so worn items in slot 8 or above
            // are discarded.
            while (equipped.Count < EQUIP_SLOT_COUNT)
                equipped.Add(null);
            if (equipped.Count > EQUIP_SLOT_COUNT)
                equipped.RemoveRange(EQUIP_SLOT_COUNT, equipped.Count - EQUIP_SLOT_COUNT);
        }

        public PlayerItem GetEquipped(int equipType)
        {
            if (equipped == null || equipType < 0 || equipType >= EQUIP_SLOT_COUNT || equipType >= equipped.Count) return null;
            return equipped[equipType];
        }

        /// <summary>
        /// Expects bagSlot in 0..BagSlots-1 and equipType in 0..7, since the list indexers throw
        /// otherwise; an empty bag slot makes this a plain unequip into that slot.
        /// </summary>
        public void EquipFromBag(int bagSlot, int equipType)
        {
            EnsureBagSlots(BagSlots);
            EnsureEquipSlots();
            var fromBag = backpack[bagSlot];
            var previous = equipped[equipType];
            backpack[bagSlot] = previous;
            equipped[equipType] = fromBag;
            // The new item's stats go on before the old item's come off, so the HP/MP clamp only
            // sees the final maximum. With the same stats on both items, the totals are unchanged.
            ApplyEquipStats(fromBag, equipType, 1);
            ApplyEquipStats(previous, equipType, -1);
        }

        /// <summary>
        /// The item leaves its worn slot only when a free bag slot exists; with a full bag it stays
        /// worn and false is returned.
        /// </summary>
        public bool UnequipToBag(int equipType)
        {
            EnsureBagSlots(BagSlots);
            EnsureEquipSlots();
            var item = equipped[equipType];
            if (item == null) return false;

            for (int i = 0; i < backpack.Count; i++)
            {
                if (backpack[i] == null)
                {
                    backpack[i] = item;
                    equipped[equipType] = null;
                    ApplyEquipStats(item, equipType, -1);
                    return true;
                }
            }
            return false;
        }

        // ====== 技能 ======
        public int GetChosenSkillType()
        {
            return skillType;
        }

        public bool SetChosenSkillType(int type)
        {
            if (type != SkillTypePhysical && type != SkillTypeMagic) return false;
            if (skillType == SkillTypePhysical || skillType == SkillTypeMagic) return false;
            skillType = type;
            return true;
        }

        public int GetLockedSkillType()
        {
            // Any stored value other than 1 or 2 reads as SkillTypeNone.
            if (skillType != SkillTypePhysical && skillType != SkillTypeMagic) return SkillTypeNone;
            return skillType;
        }

        public void EnsureLearnedSkills()
        {
            if (learnedSkills == null)
                learnedSkills = new List<string>();
        }

        public void EnsureSkillLevels()
        {
            if (skillLevels == null)
                skillLevels = new List<SkillLevelEntry>();
        }

        public bool HasLearnedSkill(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return false;
            EnsureLearnedSkills();
            EnsureSkillLevels();
            if (learnedSkills.Contains(skillId)) return true;
            for (int i = 0; i < skillLevels.Count; i++)
            {
                if (skillLevels[i] != null && skillLevels[i].skillId == skillId)
                    return true;
            }
            return false;
        }

        public bool LearnSkill(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return false;
            EnsureLearnedSkills();
            EnsureSkillLevels();
            // Refuses a skill already present in either list, so learning twice does not add
            // duplicate entries.
            if (HasLearnedSkill(skillId)) return false;
            learnedSkills.Add(skillId);
            skillLevels.Add(new SkillLevelEntry { skillId = skillId, level = 1 });
            return true;
        }

        /// <summary>
        /// Reports at least level 1 for a recorded entry; a skill only in learnedSkills reads as 1,
        /// and an unknown one as 0.
        /// </summary>
        public int GetSkillLevel(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return 0;
            EnsureSkillLevels();
            for (int i = 0; i < skillLevels.Count; i++)
            {
                var entry = skillLevels[i];
                if (entry != null && entry.skillId == skillId)
                    return Mathf.Max(1, entry.level);
            }
            return HasLearnedSkill(skillId) ? 1 : 0;
        }

        /// <summary>
        /// Increments the stored level; a skill known only from learnedSkills gets a new entry at
        /// level 2, one step above its implied level 1.
        /// </summary>
        public bool UpgradeSkill(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return false;
            EnsureSkillLevels();
            for (int i = 0; i < skillLevels.Count; i++)
            {
                var entry = skillLevels[i];
                if (entry != null && entry.skillId == skillId)
                {
                    entry.level++;
                    return true;
                }
            }
            if (HasLearnedSkill(skillId))
            {
                skillLevels.Add(new SkillLevelEntry { skillId = skillId, level = 2 });
                return true;
            }
            return false;
        }

        // 穿（sign=1）/脱（sign=-1）装备时增减装备属性，含词缀
        private void ApplyEquipStats(PlayerItem item, int equipType, int sign)
        {
            // The slot decides which stat the item's equipPoints feed; a sword-slot item with 4
            // points adds 4 × 3 = 12 physical attack.
            if (item == null) return;

            switch (equipType)
            {
                case 0: equipPhysAttack += sign * item.equipPoints * PHYS_ATK_PER_STRENGTH; break;
                case 1: equipMagicAttack += sign * item.equipPoints * MAGIC_ATK_PER_SPIRIT; break;
                case 2: equipHealing += sign * item.equipPoints * HEAL_PER_POINT; break;
                case 3: equipHpBonus += sign * item.equipPoints * HP_PER_CONSTITUTION; break;
                case 4: equipMpBonus += sign * item.equipPoints * MP_PER_MAGIC; break;
                case 5: equipPhysDefense += sign * item.equipPoints * PHYS_DEF_PER_POINT; break;
                case 6: equipMagicDefense += sign * item.equipPoints * MAGIC_DEF_PER_POINT; break;
                case 7: equipSpeed += sign * item.equipPoints * SPEED_PER_AGILITY; break;
            }

            // Affix ids 0–7 use the same order and rates as the slots, while 8 and 9 add their
            // value directly to crit and block rate.
            if (item.affixes != null)
            {
                foreach (Affix affix in item.affixes)
                {
                    if (affix == null) continue;
                    switch (affix.attrId)
                    {
                        case 0: equipPhysAttack += sign * affix.value * PHYS_ATK_PER_STRENGTH; break;
                        case 1: equipMagicAttack += sign * affix.value * MAGIC_ATK_PER_SPIRIT; break;
                        case 2: equipHealing += sign * affix.value * HEAL_PER_POINT; break;
                        case 3: equipHpBonus += sign * affix.value * HP_PER_CONSTITUTION; break;
                        case 4: equipMpBonus += sign * affix.value * MP_PER_MAGIC; break;
                        case 5: equipPhysDefense += sign * affix.value * PHYS_DEF_PER_POINT; break;
                        case 6: equipMagicDefense += sign * affix.value * MAGIC_DEF_PER_POINT; break;
                        case 7: equipSpeed += sign * affix.value * SPEED_PER_AGILITY; break;
                        case 8: equipCritRate += sign * affix.value; break;
                        case 9: equipBlockRate += sign * affix.value; break;
                    }
                }
            }

            // Clamps only when a maximum drops, and never restores HP or MP when it rises.
            if (currentHp > MaxHp) currentHp = MaxHp;
            if (currentMp > MaxMp) currentMp = MaxMp;
        }

        /// <summary>
        /// Uses the same 0–7 order as the equipment slots: strength, spirit, healing, constitution,
        /// magic, both defences, agility.
        /// </summary>
        private void AddAttrPoint(int attrId, int value)
        {
            switch (attrId)
            {
                case 0: pointStrength += value; break;
                case 1: pointSpirit += value; break;
                case 2: pointHealing += value; break;
                case 3: pointConstitution += value; break;
                case 4: pointMagic += value; break;
                case 5: pointPhysicalDefense += value; break;
                case 6: pointMagicDefense += value; break;
                case 7: pointAgility += value; break;
            }
        }

        // 放入背包：先叠加到同 id 的格子（maxStack > 0 时受堆叠上限限制），否则占用第一个空格
        public bool AddItemToBackpack(string itemId, string itemName, string effectText, int maxStack = 0)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            EnsureBagSlots(BagSlots);

            // Stops at the first stack with a matching id: it adds one there, or, if that stack is
            // at maxStack, skips the other matching stacks and uses an empty slot.
            foreach (var item in backpack)
            {
                if (item != null && item.itemId == itemId)
                {
                    if (maxStack > 0 && item.count >= maxStack)
                        break;
                    item.count++;
                    return true;
                }
            }

            for (int i = 0; i < backpack.Count; i++)
            {
                if (backpack[i] == null)
                {
                    // New stacks start at count 1, since each call adds exactly one unit.
                    backpack[i] = new PlayerItem { itemId = itemId, itemName = itemName, effectText = effectText, count = 1 };
                    return true;
                }
            }
            return false;
        }

        // ====== 药品 ======
        public int UseHpItem(int amount)
        {
            // Returns the amount actually restored; at 140 of 150 HP, an item worth 30 restores
            // 10.
            int before = currentHp;
            currentHp = Mathf.Min(MaxHp, currentHp + amount);
            return currentHp - before;
        }

        public int UseMpItem(int amount)
        {
            int before = currentMp;
            currentMp = Mathf.Min(MaxMp, currentMp + amount);
            return currentMp - before;
        }

        public bool TryUseHungerItem(int amount)
        {
            // Refuses items that would do nothing, so a full stomach does not use one up.
            if (amount <= 0 || currentHunger >= maxHunger) return false;
            currentHunger = Mathf.Min(maxHunger, currentHunger + amount);
            return true;
        }

        public string GetCreateDate()
        {
            if (string.IsNullOrEmpty(createDate))
                createDate = DateTime.Now.ToString("yyyy-MM-dd");
            return createDate;
        }

        public bool IsInNewbiePeriod(int days = 15)
        {
            if (string.IsNullOrEmpty(createDate)) return true;
            if (!DateTime.TryParseExact(createDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return true;
            // A character created on day D is a newbie from day D through day D+14 with the
            // default 15 days.
            return DateTime.Today <= d.AddDays(days - 1);
        }

        public bool TryExchangeGoldToSilver(int goldAmount)
        {
            if (goldAmount <= 0 || gold < goldAmount) return false;
            // Rejects any amount whose silver value would overflow int before gold is taken.
            if (goldAmount > int.MaxValue / SILVER_PER_GOLD) return false;
            gold -= goldAmount;
            silver += goldAmount * SILVER_PER_GOLD;
            return true;
        }

        public float SatietyMultiplier
        {
            get { return Mathf.Clamp01(HungerPercent / SATIETY_FULL_LINE); }
        }

        public int MaxHp
        {
            // Uses the constant 50 as a flat base: a starting character with 10 constitution and
            // no gear has 50 + 100 = 150 HP.
            get { return MAX_LEVEL + pointConstitution * HP_PER_CONSTITUTION + equipHpBonus; }
        }

        public int MaxMp
        {
            get { return MAX_LEVEL + pointMagic * MP_PER_MAGIC + equipMpBonus; }
        }

        public int PhysAttack
        {
            // For example, 10 strength and 6 gear attack give 36; at a multiplier of 0.5 this
            // rounds to 18, and the skill flat is added afterward.
            get { return Mathf.RoundToInt((pointStrength * PHYS_ATK_PER_STRENGTH + equipPhysAttack) * SatietyMultiplier) + skillPhysAttackFlat; }
        }
        public int MagicAttack
        {
            get { return Mathf.RoundToInt((pointSpirit * MAGIC_ATK_PER_SPIRIT + equipMagicAttack) * SatietyMultiplier) + skillMagicAttackFlat; }
        }
        public int PhysDefense
        { get { return Mathf.RoundToInt((pointPhysicalDefense * PHYS_DEF_PER_POINT + equipPhysDefense) * SatietyMultiplier) + skillPhysDefenseFlat; } }
        /// 魔法防御：3×精防 + 装备加成，按饱食度系数缩放，再加技能固定值。
        public int MagicDefense
        { get { return Mathf.RoundToInt((pointMagicDefense * MAGIC_DEF_PER_POINT + equipMagicDefense) * SatietyMultiplier) + skillMagicDefenseFlat; } }
        public int Speed
        {
            // Speed has no skill flat term, only points and gear scaled by satiety.
            get { return Mathf.RoundToInt((pointAgility * SPEED_PER_AGILITY + equipSpeed) * SatietyMultiplier); }
        }

        /// 暴击率：装备加成合计。
        public int CritRate
        {
            get
            {
                return equipCritRate;
            }
        }

        /// 格挡率 = 1（基础） + 装备加成 + 技能加成。
        public int BlockRate
        {
            get { return BLOCK_RATE_INIT + equipBlockRate + skillBlockPct; }
        }

        /// 恢复力：5×恢复点 + 装备加成，按饱食度系数缩放。
        public int Healing
        {
            get
            {
                return Mathf.RoundToInt((pointHealing * HEAL_PER_POINT + equipHealing) * SatietyMultiplier);
            }
        }

        // ====== 注册号 ======
        public string RegistrationIdText
        {
            // Pads to four digits, so 7 becomes "0007"; larger numbers print in full.
            get { return registrationId.ToString("D4"); }
        }

        // ====== 百分比计算 ======
        public float HpPercent
        {
            get
            {
                // A zero or negative maximum gives 0 instead of a division by zero.
                if (MaxHp <= 0) return 0;
                return Mathf.Clamp01((float)currentHp / MaxHp);
            }
        }

        public float MpPercent
        {
            get
            {
                if (MaxMp <= 0) return 0;
                return Mathf.Clamp01((float)currentMp / MaxMp);
            }
        }

        public float ExcitementPercent
        {
            get
            {
                if (maxExcitement <= 0) return 0;
                return Mathf.Clamp01((float)currentExcitement / maxExcitement);
            }
        }

        public float HungerPercent
        {
            get
            {
                if (maxHunger <= 0) return 0;
                return Mathf.Clamp01((float)currentHunger / maxHunger);
            }
        }

        // ====== 经验系统 ======
        public float ExpPercent
        {
            get
            {
                // Returns 0 at MAX_LEVEL and at level 0, since both have a threshold of 0.
                if (GetExpToNextLevel() <= 0)
                    return 0;
                return Mathf.Clamp01((float)exp / GetExpToNextLevel());
            }
        }

        // ====== 经验表 ======
        private static readonly int[] EXP_TABLE_HIGH = new int[] {
            10000, 15000, 20000, 25000, 30000, 35000, 40000, 45000, 50000, 60000,
            70000, 80000, 90000, 100000, 110000, 120000, 130000, 140000, 150000, 170000,
            190000, 210000, 230000, 250000, 270000, 290000, 310000, 330000, 350000
        };

        /// <summary>
        /// Levels up to 20 need level × 100 (20 needs 2000); from 21 to 49 the table supplies 10000
        /// to 350000, with level 21 at index 0.
        /// </summary>
        public int GetExpToNextLevel()
        {
            if (level >= MAX_LEVEL) return 0;
            if (level <= 20) return level * 100;
            return EXP_TABLE_HIGH[level - 21];
        }

        // ====== 经验增加 ======
        public bool AddExp(int amount)
        {
            // Experience is not added at MAX_LEVEL; below it, the return value says whether the
            // threshold is reached, without levelling.
            if (level >= MAX_LEVEL) return false;
            exp += amount;
            return exp >= GetExpToNextLevel();
        }

        // ====== 升级 ======
        public void LevelUp()
        {
            // Does not take any experience itself; TryLevelUp subtracts the threshold before
            // calling, while at MAX_LEVEL this just zeroes exp.
            if (level >= MAX_LEVEL)
            {
                exp = 0;
                return;
            }
            level += 1;

            pointConstitution += 1;
            pointMagic += 1;
            pointStrength += 1;
            pointSpirit += 1;
            pointPhysicalDefense += 1;
            pointMagicDefense += 1;
            pointAgility += 1;
            pointHealing += 1;
            // Each level gives every stat 1 point automatically and 6 points to distribute, which
            // is the 7 per level that ValidateAndFix allows.
            unassignedPoints += POINTS_PER_LEVEL;

            // Refilling after the point increase means the new, higher maximums are used.
            currentHp = MaxHp;
            currentMp = MaxMp;
        }

        // 是否满足升级条件（等级未满 && 经验达到阈值）
        public bool CanLevelUp { get { return level < MAX_LEVEL && exp >= GetExpToNextLevel(); } }

        // ====== 技能等级上限 ======
        /// 技能最大等级 = 角色等级 / 10（向下取整），至少为 1。
        public int MaxSkillLevel => Mathf.Max(1, level / 10);

        // ====== 经验扣除 ======
        public bool TrySpendExp(int amount)
        {
            // A zero or negative cost always succeeds and takes nothing.
            if (amount <= 0) return true;
            if (exp < amount) return false;
            exp -= amount;
            return true;
        }

        // ====== 重置到 0 级 ======
        public void ResetToLevelZero()
        {
            level = 0;
            exp = 0;
            unassignedPoints = 0;
            pointConstitution = BASE_POINT_VALUE;
            pointMagic = BASE_POINT_VALUE;
            pointStrength = BASE_POINT_VALUE;
            pointSpirit = BASE_POINT_VALUE;
            pointPhysicalDefense = BASE_POINT_VALUE;
            pointMagicDefense = BASE_POINT_VALUE;
            pointAgility = BASE_POINT_VALUE;
            pointHealing = BASE_POINT_VALUE;

            // HP and MP are refilled after the points reset, to the base maximum plus any
            // equipment bonus still in place.
            currentHp = MaxHp;
            currentMp = MaxMp;
        }

        // ====== 校验修正 ======
        public bool ValidateAndFix()
        {
            bool modified = false;

            // 1. 等级
            if (level < 0 || level > MAX_LEVEL)
            {
                // An out-of-range level falls back to 1, not 0, and its experience is dropped.
                level = 1;
                exp = 0;
                modified = true;
            }

            // 2. 银币
            if (silver < 0)
            {
                silver = 0;
                modified = true;
            }
            if (silver > 99999999)
            {
                silver = 99999999;
                modified = true;
            }

            // 2.5 金币
            if (gold < 0)
            {
                gold = 0;
                modified = true;
            }
            if (gold > 9999999)
            {
                gold = 9999999;
                modified = true;
            }

            // 3. 经验值
            if (exp < 0)
            {
                exp = 0;
                modified = true;
            }

            // 4. 可分配属性点不能为负
            if (unassignedPoints < 0)
            {
                unassignedPoints = 0;
                modified = true;
            }

            // 5. 属性值不能超过 BASE_POINT_VALUE + (level-1) * (每级自动 +1 与 POINTS_PER_LEVEL 可分配点) + 剩余点数
            int maxAllowed = BASE_POINT_VALUE + Mathf.Max(0, level - 1) * (POINTS_PER_LEVEL + 1) + unassignedPoints;
            int[] ptValues = new int[] {
                pointConstitution, pointMagic, pointStrength, pointSpirit,
                pointPhysicalDefense, pointMagicDefense, pointAgility, pointHealing
            };
            for (int i = 0; i < ptValues.Length; i++)
            {
                if (ptValues[i] > maxAllowed)
                {
                    ptValues[i] = maxAllowed;
                    modified = true;
                }
            }
            pointConstitution = ptValues[0];
            pointMagic = ptValues[1];
            pointStrength = ptValues[2];
            pointSpirit = ptValues[3];
            pointPhysicalDefense = ptValues[4];
            pointMagicDefense = ptValues[5];
            pointAgility = ptValues[6];
            pointHealing = ptValues[7];

            // 6. 当前 HP/MP 不能超过上限
            if (currentHp > MaxHp) currentHp = MaxHp;
            if (currentMp > MaxMp) currentMp = MaxMp;

            return modified;
        }

        // ====== 角色重置（保留名字、职业、编号和位置） ======
        public void ResetToNewCharacter()
        {
            // Carries over only name, class, ids and position; everything else comes from a fresh
            // instance at level 1.
            var newPlayer = new PlayerData
            {
                playerName = playerName,
                playerClass = playerClass,
                characterId = characterId,
                registrationId = registrationId,
                posX = posX,
                posY = posY,
                posScene = posScene
            };
            // Level 1 gives 10 points in each stat and full HP and MP, so the reset character
            // starts at 150 HP before gear.
            newPlayer.InitByLevel();
            newPlayer.EnsureBagSlots(BagSlots);
            newPlayer.EnsureEquipSlots();
            // Copies every public instance field, so the bag, worn gear, skills, currencies, task
            // state and the new-villager flag all revert; const and static members are not
            // included.
            foreach (var field in typeof(PlayerData).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                field.SetValue(this, field.GetValue(newPlayer));
            }
        }

        // ====== 饥饿 ======
        public bool DecayHunger()
        {
            // Lowers hunger by one point per call, never below zero; it returns false when already
            // empty.
            if (currentHunger <= 0) return false;
            currentHunger = Mathf.Max(0, currentHunger - 1);
            return true;
        }

        public bool CrashHunger(int amount)
        {
            if (amount <= 0 || currentHunger <= 0) return false;
            currentHunger = Mathf.Max(0, currentHunger - amount);
            return true;
        }

        // ====== 升级 ======
        public bool TryLevelUp()
        {
            // Takes one level at a time; a large experience pile needs repeated calls, each
            // subtracting the threshold of the level being left.
            if (level >= MAX_LEVEL) return false;
            if (exp < GetExpToNextLevel()) return false;
            exp -= GetExpToNextLevel();
            LevelUp();
            return true;
        }

        // 按当前等级初始化属性点：基础10 + (level-1)
        public void InitByLevel()
        {
            // Level 1 gives 10 and level 5 gives 14 per stat, which matches only the automatic
            // point from each level, not the distributable ones.
            int p = BASE_POINT_VALUE + (level - 1);
            pointConstitution = p;
            pointMagic = p;
            pointStrength = p;
            pointSpirit = p;
            pointPhysicalDefense = p;
            pointMagicDefense = p;
            pointAgility = p;
            pointHealing = p;

            currentHp = MaxHp;   // 初始化时满血
            currentMp = MaxMp;   // 初始化时满魔
        }

        [Serializable]
        public class DailyBuyCount
        {
            /// <summary>
            /// Starts at 1 when RecordDailyBuy creates the entry.
            /// </summary>
            public int count;
            public string itemId = "";
        }

        [Serializable]
        public class InstanceQuizState
        {
            public bool cleared;
            public string sceneName = "";
            /// <summary>
            /// -1 by default, until EnsureInstanceQuiz stores the question chosen for the scene.
            /// </summary>
            public int questionIndex = -1;
            public string filledWords = "";
        }

        public class Recipe
        {
            public string name = "";
            public string[] ingredients = new string[0];

            /// <summary>
            /// The params list keeps the order given, and the cook checks test each ingredient for
            /// at least one unit.
            /// </summary>
            public Recipe(string dishName, params string[] items)
            {
                name = dishName;
                ingredients = items;
            }
        }

        [Serializable]
        public class SkillLevelEntry
        {
            public string skillId;
            /// <summary>
            /// GetSkillLevel reports any stored value below 1 as 1.
            /// </summary>
            public int level = 1;
        }
    }
}
