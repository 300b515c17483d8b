/*
 * Holds the skill list and the shared per-level silver and experience costs as an editor-created
 * asset. Cost lookups map a target level to an array index and clamp it. GetAll and
 * FindFirstLoaded supply skills to other code, such as the passive recalculation in
 * SkillPassiveHelper.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// 技能表资源（全部技能 + 学/升级消耗）。
    /// 在 Project 窗口「Create > MMO > Skill Table」创建一份（建议只用一份），
    /// 把所有 SkillData 资源拖进 skills 列表；升级费用在这张表里统一配置（所有技能同一套）。
    /// </summary>
    [CreateAssetMenu(fileName = "SkillTable", menuName = "MMO/Skill Table", order = 21)]
    public class SkillTable : ScriptableObject
    {
        [Tooltip("所有可用技能（把 Skill Data 资源拖进来）")]
        public List<SkillData> skills = new List<SkillData>();

        [Header("=== 学 / 升技能的费用（所有技能共用这一张表） ===")]
        [Tooltip("升到 N 级要花的银币。索引 0 = 升到 1 级（也就是「学习」）；索引 1 = 升到 2 级……")]
        public int[] upgradeCostSilver = { 10, 100, 200, 400, 800, 1600, 3200, 6400, 12800, 25600 };

        [Tooltip("升到 N 级要花的经验。索引 0 = 升到 1 级（也就是「学习」）；索引 1 = 升到 2 级……")]
        public int[] upgradeCostExp = { 10, 100, 200, 400, 800, 1600, 3200, 6400, 12800, 25600 };

        /// <summary>读取升到 targetLevel 级要花的银币；越界就顶到最后一项。</summary>
        public int GetUpgradeCostSilver(int targetLevel)
        {
            if (upgradeCostSilver == null || upgradeCostSilver.Length == 0) return 0;
            // Target level 1 reads index 0 (10). Level 0 or below also reads index 0, and level 15
            // clamps to the last index (25600 with the default array).
            int i = Mathf.Clamp(targetLevel - 1, 0, upgradeCostSilver.Length - 1);
            return upgradeCostSilver[i];
        }

        /// <summary>读取升到 targetLevel 级要花的经验；越界就顶到最后一项。</summary>
        public int GetUpgradeCostExp(int targetLevel)
        {
            if (upgradeCostExp == null || upgradeCostExp.Length == 0) return 0;
            int i = Mathf.Clamp(targetLevel - 1, 0, upgradeCostExp.Length - 1);
            return upgradeCostExp[i];
        }

        /// <summary>取出所有技能（去掉空的引用）。</summary>
        public List<SkillData> GetAll()
        {
            List<SkillData> result = new List<SkillData>();
            if (skills == null) return result;
            for (int i = 0; i < skills.Count; i++)
            {
                SkillData data = skills[i];
                // Contains keeps only the first occurrence when the same asset is listed twice, so
                // that skill's passive is counted once.
                if (data != null && !result.Contains(data)) result.Add(data);
            }
            return result;
        }

        /// <summary>找一份已加载的技能表。</summary>
        public static SkillTable FindFirstLoaded()
        {
            // Only returns an asset already in memory; with several loaded, the first in the
            // returned array wins and nothing here orders them.
            SkillTable[] tables = Resources.FindObjectsOfTypeAll<SkillTable>();
            if (tables != null && tables.Length > 0) return tables[0];
            return null;
        }
    }
}
