namespace MMO.Battle
{
    /// <summary>战斗结束的原因（事件带这个）。</summary>
    public enum BattleEndReason
    {
        /// <summary>
        /// Flee is a third outcome, distinct from Victory and Defeat.
        /// </summary>
        Victory,   // 击败全部敌人
        Defeat,    // 全灭
        Flee,      // 逃跑成功
    }
}
