/*
 * Models one combatant in a battle: its stats, hit points, defend state, buffs, and the sprite,
 * body and animator that show it on screen. When linkedPlayer is set, hit points are read from and
 * written to that player data rather than the local fields. TakeDamage and Heal change HP and
 * start animations. ApplyBuff and the multiplier getters manage buffs. EndTurn is meant to run
 * once at the end of the owner's turn: it clears defending and counts every buff down by one.
 */
using System.Collections.Generic;
using UnityEngine;
using MMO.Core;

namespace MMO.Battle
{
    public class BattleEntity
    {
        public string displayName;
        public BattleSide side;

        public PlayerData linkedPlayer;

        private int rawMaxHp;
        private int rawCurrentHp;

        /// <summary>
        /// The setter always writes rawMaxHp, but while linkedPlayer is set the getter returns the
        /// player's MaxHp and ignores that stored value.
        /// </summary>
        public int maxHp
        {
            get { return linkedPlayer != null ? linkedPlayer.MaxHp : rawMaxHp; }
            set { rawMaxHp = value; }
        }
        /// <summary>
        /// Both get and set go to the linked player when there is one, so HP changes made in battle
        /// land on that PlayerData.
        /// </summary>
        public int currentHp
        {
            get { return linkedPlayer != null ? linkedPlayer.currentHp : rawCurrentHp; }
            set
            {
                if (linkedPlayer != null) linkedPlayer.currentHp = value;
                else rawCurrentHp = value;
            }
        }
        public int attack;
        public int magicAttack;
        public int defense;
        public int magicDefense;
        public int speed;

        public float critChance;
        public float blockChance;
        public bool lastHitBlocked;
        public const float CRIT_MULTIPLIER = 2f;

        public MonsterData monsterData;

        public bool isDefending;

        public SpriteAnimator animator;
        public GameObject body;
        public Vector3 originPos;
        public SpriteRenderer sprite;

        public bool defaultFlipX;

        public float hpBarHeightOverride;
        public float nameHeightOverride;
        public float nameOffsetXOverride;

        // Monster character id used to pick its battle sounds; -1 means default sounds.
        public int characterId = -1;

        /// <summary>The character id whose sounds this entity plays. A player uses the
        /// linked player data's characterId; otherwise the entity's own characterId
        /// (-1 → default sounds).</summary>
        public int GetSfxCharacterId()
        {
            if (linkedPlayer != null) return linkedPlayer.characterId;
            return characterId;
        }

        /// <summary>Active buffs/debuffs on this entity (ticked down each turn).</summary>
        public List<BattleBuff> buffs = new List<BattleBuff>();

        /// <summary>
        /// Uses currentHp, so for a linked player this reflects the player's own HP.
        /// </summary>
        public bool IsAlive { get { return currentHp > 0; } }

        public float HpPercent
        {
            // A maxHp of 0 or less returns 0 instead of dividing by zero; the clamp holds the
            // value in 0..1, so 30 of 120 gives 0.25.
            get { return maxHp <= 0 ? 0f : Mathf.Clamp01((float)currentHp / maxHp); }
        }

        /// <summary>
        /// Leaves magicAttack, critChance and blockChance at zero. linkedPlayer is still null here,
        /// so hp is written into the raw fields.
        /// </summary>
        public BattleEntity(string name, BattleSide side, int hp, int atk, int def, int magicDef, int speed)
        {
            this.displayName = name;
            this.side = side;
            this.maxHp = hp;
            this.currentHp = hp;
            this.attack = atk;
            this.defense = def;
            this.magicDefense = magicDef;
            this.speed = speed;
        }

        public void Defend()
        {
            isDefending = true;
        }

        /// <summary>Called at the end of this entity's turn to clear the defend state
        /// and tick down any active buffs (so each buff lasts N of <i>its owner's</i> turns).</summary>
        public void EndTurn()
        {
            isDefending = false;
            TickBuffs();
        }

        /// <summary>
        /// A buff whose buffId matches an existing entry refreshes that entry in place (its turns,
        /// percentages, icon and name), so the same buff never stacks. The passed object is only
        /// stored when no match is found.
        /// </summary>
        public void ApplyBuff(BattleBuff buff)
        {
            if (buff == null) return;
            for (int i = 0; i < buffs.Count; i++)
            {
                if (buffs[i] != null && buffs[i].buffId == buff.buffId)
                {
                    buffs[i].remainingTurns = buff.remainingTurns;
                    buffs[i].physDamagePct = buff.physDamagePct;
                    buffs[i].magicDamagePct = buff.magicDamagePct;
                    buffs[i].icon = buff.icon;
                    buffs[i].displayName = buff.displayName;
                    return;
                }
            }
            buffs.Add(buff);
        }

        /// <summary>
        /// Returns 1 plus the sum of every buff's physDamagePct. For example, +0.2 and -0.1 give
        /// 1.1. There is no clamp, so bonuses summing below -1 give a negative multiplier.
        /// </summary>
        public float GetPhysDamageMultiplier()
        {
            float bonus = 0f;
            for (int i = 0; i < buffs.Count; i++)
                if (buffs[i] != null) bonus += buffs[i].physDamagePct;
            return 1f + bonus;
        }

        public float GetMagicDamageMultiplier()
        {
            float bonus = 0f;
            for (int i = 0; i < buffs.Count; i++)
                if (buffs[i] != null) bonus += buffs[i].magicDamagePct;
            return 1f + bonus;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next element. A buff with 1 turn left is
        /// removed on this tick, and nulls are dropped.
        /// </summary>
        private void TickBuffs()
        {
            for (int i = buffs.Count - 1; i >= 0; i--)
            {
                if (buffs[i] == null) { buffs.RemoveAt(i); continue; }
                buffs[i].remainingTurns--;
                if (buffs[i].remainingTurns <= 0)
                    buffs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Defense is subtracted first, then defending halves the result, then a block keeps 30%;
        /// each step floors at 1, so every hit deals at least 1. Example: raw 50 against defense 10
        /// gives 40, halved to 20, blocked to 6. HP floors at 0, but the return value is the
        /// reduced damage even when it exceeds the HP that was left.
        /// </summary>
        public int TakeDamage(int rawDamage, bool isMagic = false)
        {
            int def = isMagic ? magicDefense : defense;
            int reduced = Mathf.Max(1, rawDamage - def);
            if (isDefending) reduced = Mathf.Max(1, Mathf.RoundToInt(reduced * 0.5f));

            lastHitBlocked = false;
            if (blockChance > 0f && Random.value < blockChance)
            {
                reduced = Mathf.Max(1, Mathf.RoundToInt(reduced * 0.3f));
                lastHitBlocked = true;
            }

            currentHp = Mathf.Max(0, currentHp - reduced);

            if (animator != null)
                animator.Play(isDefending ? BattleAction.Defend : BattleAction.Hurt);

            return reduced;
        }

        /// <summary>
        /// Returns the HP actually gained, capped at maxHp: at 90/100 a heal of 30 returns 10. Zero
        /// or negative amounts return 0, and the animation only plays when HP rose.
        /// </summary>
        public int Heal(int amount)
        {
            if (amount <= 0) return 0;
            int before = currentHp;
            currentHp = Mathf.Min(maxHp, currentHp + amount);
            int actual = currentHp - before;
            if (actual > 0 && animator != null)
                animator.Play(BattleAction.Skill);
            return actual;
        }
    }
}
