namespace MMO.Battle
{
    /// <summary>
    /// Start is 0, so an unset phase reads as Start.
    /// </summary>
    public enum BattlePhase
    {
        Start,        // 开场
        PlayerTurn,   // 等玩家输入指令（显示三按钮）
        Resolving,    // 结算行动（隐藏按钮，播放打击）
        EnemyTurn,    // 敌方行动
        Victory,      // 胜利
        Defeat,       // 失败
    }
}
