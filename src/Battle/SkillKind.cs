/*
 * Separates targeted damage skills from self-applied buff skills, with Inspector tooltips.
 */
namespace MMO.Battle
{ 
    public enum SkillKind
    {
        [UnityEngine.Tooltip("攻击型：选一个敌方目标，造成伤害（连击、斩击这类）")]
        Damage,

        [UnityEngine.Tooltip("增益型：对自己施加状态，不打任何人（狂暴、护盾这类）")]
        Buff,

    }

}
