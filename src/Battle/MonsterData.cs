/*
 * Defines one monster type as a ScriptableObject asset holding sprite, animator, name, level,
 * combat stats, crit and skill settings, and UI offsets. EncounterManager picks these assets at
 * random. When scaling by level, it works on an instantiated copy whose level, HP, attack, both
 * defenses and speed are overwritten.
 */
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// 遇怪/战斗所需的怪物数据定义（ScriptableObject）。
    /// 创建方式：Project 窗口 右键 Create/MMO/Monster Data。
    /// </summary>
    [CreateAssetMenu(fileName = "NewMonster", menuName = "MMO/Monster Data")]
    public class MonsterData : ScriptableObject
    {
        public int monsterId;
        [Header("形象")]
        [Tooltip("怪物精灵图（拖入 Sprite）")]
        public Sprite monsterSprite;
        [Tooltip("战斗动画控制器（拖入该怪自己的 .controller，如 chicken.controller / Dog.controller）。" +
                 "参数名要统一：IsBattle + Attack/Cast/Hit/Defend/Die。没拖时保持静态图显示")]
        public RuntimeAnimatorController battleController;

        [Header("基本信息")]
        [Tooltip("怪物名字（战斗头顶血条、日志显示用）")]
        public string monsterName = "公鸡";
        /// <summary>
        /// Overwritten with the player's level on scaled copies made by EncounterManager.
        /// </summary>
        [Tooltip("怪物等级（备用，后续扩展用）")]
        public int monsterLevel = 1;

        [Header("战斗属性")]
        public int maxHp = 50;
        public int attack = 8;
        [Tooltip("物理防御（玩家的普攻/物理伤害按它减免）")]
        public int defense = 3;
        [Tooltip("法术防御（法术伤害按它减免；没想好就先和物防填一样）")]
        public int magicDefense = 3;
        public int speed = 4;

        [Header("暴击（0 = 没有暴击）")]
        [Tooltip("暴击概率（0~1），0.1 = 10%；0 = 这只怪不会暴击。暴击伤害倍率全局统一 2 倍")]
        [Range(0f, 1f)]
        public float critChance = 0.1f;

        [Header("技能（第一版内置两个：普攻 + 法术）")]
        [Tooltip("普攻技能名（战斗日志显示，如：啄击）")]
        public string normalSkillName = "啄击";
        [Tooltip("法术技能名（战斗日志显示，如：鸡鸣）")]
        public string magicSkillName = "鸡鸣";
        [Tooltip("施放法术的概率（0~1），0.3 = 30% 概率放法术")]
        [Range(0f, 1f)]
        public float magicChance = 0.3f;
        [Tooltip("法术伤害倍率（普攻 = 攻击-防御，法术 = 攻击×此倍率-防御）")]
        public float magicMultiplier = 1.5f;

        [Header("血条/名字偏移（0 = 用 BattleUI 上的全局默认值）")]
        [Tooltip("血条离怪物头顶的高度（世界单位）。0 = 用 BattleUI 的全局默认（1.8）；怪物个子高就填大，矮就填小")]
        public float hpBarHeight;
        [Tooltip("名字离怪物脚下的高度（世界单位，负数=在脚下）。0 = 用 BattleUI 的全局默认（-1.5）")]
        public float nameHeight;
        [Tooltip("名字左右偏移（世界单位，正数=右，负数=左）。0 = 用 BattleUI 的全局默认（0=居中）")]
        public float nameOffsetX;
    }
}
