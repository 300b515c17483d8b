/*
 * Sums the passive bonuses of every skill the player has levelled into five flat totals stored on
 * the player record. Recalculate gets the skill list from GetAllSkills and looks up the player's
 * level for each passive skill. SumLevelValues turns that level into a bonus, which is added to
 * the matching total. The totals are written back only after the whole loop and replace earlier
 * values, so calling it again after a skill change gives the same result instead of stacking.
 */
using System.Collections.Generic;
using UnityEngine;
using MMO.Core;

namespace MMO.Battle
{
    /// <summary>
    /// Aggregates learned skill passives into player attribute fields used by stat calculation.
    /// </summary>
    public static class SkillPassiveHelper
    {
        public static void Recalculate(PlayerData pd)
        {
            if (pd == null) return;

            pd.EnsureLearnedSkills();
            pd.EnsureSkillLevels();

            int physAtk = 0;
            int magicAtk = 0;
            int physDef = 0;
            int magicDef = 0;
            int blockPct = 0;

            List<SkillData> skills = GetAllSkills();
            for (int i = 0; i < skills.Count; i++)
            {
                SkillData skill = skills[i];
                // Skills with no passive category add nothing, whatever their level.
                if (skill == null || skill.passiveType == SkillPassiveType.None) continue;

                int level = pd.GetSkillLevel(skill.skillId);
                if (level <= 0) continue;

                // Rounded per skill before adding, so two skills worth 1.4 each give 2, not 3.
                int gain = Mathf.RoundToInt(SumLevelValues(skill.passiveValues, level));
                switch (skill.passiveType)
                {
                    case SkillPassiveType.PhysAttackFlat:
                        physAtk += gain;
                        break;
                    case SkillPassiveType.MagicAttackFlat:
                        magicAtk += gain;
                        break;
                    case SkillPassiveType.PhysDefenseFlat:
                        physDef += gain;
                        break;
                    case SkillPassiveType.MagicDefenseFlat:
                        magicDef += gain;
                        break;
                    case SkillPassiveType.BlockPct:
                        blockPct += gain;
                        break;
                }
            }

            pd.skillPhysAttackFlat = physAtk;
            pd.skillMagicAttackFlat = magicAtk;
            pd.skillPhysDefenseFlat = physDef;
            pd.skillMagicDefenseFlat = magicDef;
            pd.skillBlockPct = blockPct;
        }

        private static float SumLevelValues(float[] values, int level)
        {
            // Level values are cumulative: level 3 with values {2, 3, 5, 8} sums 2+3+5 = 10, and a
            // level above the array length sums every entry.
            if (values == null || values.Length == 0) return 0f;
            int maxIndex = Mathf.Clamp(level, 0, values.Length);
            float total = 0f;
            for (int i = 0; i < maxIndex; i++)
            {
                total += values[i];
            }
            return total;
        }

        private static List<SkillData> GetAllSkills()
        {
            List<SkillData> result = new List<SkillData>();
            SkillTable table = SkillTable.FindFirstLoaded();
            if (table != null)
            {
                result = table.GetAll();
            }

            // An empty result falls back to SkillData.All, skipping nulls; this happens when no
            // table is loaded and also when the table lists nothing.
            if (result.Count == 0)
            {
                for (int i = 0; i < SkillData.All.Count; i++)
                {
                    if (SkillData.All[i] != null)
                    {
                        result.Add(SkillData.All[i]);
                    }
                }
            }

            return result;
        }
    }
}
