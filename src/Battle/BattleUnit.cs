/*
 * Declares two enums: the actions a battle unit performs, and its side.
 */
namespace MMO.Battle
{

    public enum BattleAction
    {
        Idle,
        Attack,
        Skill,
        Hurt,     
        Defend,   
        Die,      
        Flee,     
    }

    public enum BattleSide { Player, Enemy }
}
