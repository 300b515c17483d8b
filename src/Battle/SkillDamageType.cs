/*
 * Chooses physical or magic damage for a skill, with Inspector tooltips.
 */
namespace MMO.Battle
{

    public enum SkillDamageType
    {
        [UnityEngine.Tooltip("物理：按力量算伤害，扣目标的物理防御")]
        Physical,
        [UnityEngine.Tooltip("法术：按灵力算伤害，扣目标的法术防御")]
        Magic
    }

}
