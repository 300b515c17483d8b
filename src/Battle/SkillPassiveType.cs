using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// Passive effect categories. Each level value is added on top of the previous value.
    /// </summary>
    public enum SkillPassiveType
    {
        /// <summary>
        /// Skills with None are skipped when passives are recalculated.
        /// </summary>
        None = 0,
        PhysAttackFlat = 1,
        MagicAttackFlat = 2,
        PhysDefenseFlat = 3,
        MagicDefenseFlat = 4,
        BlockPct = 5,
    }
}
