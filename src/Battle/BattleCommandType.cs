/*
 * Lists the five battle command kinds, from attacking to using skills.
 */
namespace MMO.Battle
{
 
    public enum BattleCommandType
    {
        Attack,     
        Defend,     
        Flee,       
        UseItem,    
        Skill,      
    }

}
