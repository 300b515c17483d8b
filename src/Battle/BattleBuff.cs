/*
 * Holds one timed damage modifier for a battle entity: physical and magic damage bonuses plus a
 * turn counter, which BattleEntity merges by buffId, sums into multipliers and counts down.
 */
using UnityEngine;

namespace MMO.Battle
{
    public class BattleBuff
    {
        public string buffId;
        public string displayName;
        public Sprite icon;
        /// <summary>
        /// A fraction rather than a whole percent: 0.2 adds 20%, so the multiplier becomes 1.2.
        /// </summary>
        public float physDamagePct;
        public float magicDamagePct;
        public int remainingTurns;

        public BattleBuff(string buffId, string displayName, Sprite icon,
                          float physDamagePct, float magicDamagePct, int remainingTurns)
        {
            this.buffId = buffId;
            this.displayName = displayName;
            this.icon = icon;
            this.physDamagePct = physDamagePct;
            this.magicDamagePct = magicDamagePct;
            this.remainingTurns = remainingTurns;
        }
    }
}
