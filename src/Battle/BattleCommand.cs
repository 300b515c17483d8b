/*
 * Records one chosen battle action (the actor, the action type, and an optional target, bag slot
 * and skill) and turns it into a short Chinese line of text for display.
 */
namespace MMO.Battle
{
    public class BattleCommand
    {
        public BattleEntity actor;          // who's acting
        public BattleCommandType type;
        public BattleEntity target;         // attack target (null for defend/flee)
        public SkillData skill;             // skill to use (null for attack/defend/flee)

        /// <summary>
        /// Stays -1 when the caller passes no slot; Describe never reads it.
        /// </summary>
        public int bagSlot = -1;

        public BattleCommand(BattleEntity actor, BattleCommandType type,
                             BattleEntity target, int bagSlot = -1,
                             SkillData skill = null)
        {
            this.actor = actor;
            this.type = type;
            this.target = target;
            this.bagSlot = bagSlot;
            this.skill = skill;
        }

        public string Describe()
        {
            switch (type)
            {
                case BattleCommandType.Attack:  return "攻击 " + TargetName();
                case BattleCommandType.Defend:  return "防御";
                case BattleCommandType.Flee:    return "逃跑";
                case BattleCommandType.UseItem: return "使用道具（对 " + TargetName() + "）";
                case BattleCommandType.Skill:
                    // A buff skill is always described as cast on the actor, whatever target is
                    // set; a null skill goes to the else branch and shows a placeholder name.
                    if (skill != null && skill.isBuff)
                        return "使用技能【" + skill.skillName + "】（对自己）";
                    else
                        return "使用技能【" + (skill != null ? skill.skillName : "未知技能") + "】（对 " + TargetName() + "）";
                // Any other enum value is shown by its enum name, so new command types still
                // produce text.
                default:                        return type.ToString();
            }
        }

        private string TargetName()
        {
            // A null target gives placeholder text instead of throwing, because the Attack and
            // UseItem cases call this even when no target was set.
            return target == null ? "（无目标）" : target.displayName;
        }
    }
}
