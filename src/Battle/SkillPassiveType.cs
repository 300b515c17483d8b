using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// Passive effect categories. Each level value is added on top of the previous value.
    /// Values are explicit because Unity stores the integer; keep existing numbers when adding
    /// entries.
    /// </summary>
    public enum SkillPassiveType
    {
        /// <summary>
        /// Skills with None are skipped when passives are recalculated.
        /// </summary>
        [UnityEngine.Tooltip("不带属性加成")]
        None=0,
        [UnityEngine.Tooltip("物理攻击 +X 点（加在最终物攻上）")]
        PhysAttackFlat=1,
        [UnityEngine.Tooltip("物理防御 +X 点（加在最终物防上）")]
        PhysDefenseFlat=2,   
        [UnityEngine.Tooltip("格挡率 +X%（物理法术都吃格挡）")]
        BlockPct=3,   
        [UnityEngine.Tooltip("法术攻击 +X 点（加在最终法攻上）")]
        MagicAttackFlat=4,     
        [UnityEngine.Tooltip("法术防御 +X 点（加在最终法防上）")]
        MagicDefenseFlat=5,   
    }
}
