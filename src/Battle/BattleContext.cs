using System.Collections.Generic;
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// Statics carry the encounter between scenes, because a scene load does not clear them. Reset
    /// restores the defaults.
    /// </summary>
    public static class BattleContext
    {
        public const string DEFAULT_RETURN_SCENE = "Game Scene";

        public static List<MonsterData> monsters = new List<MonsterData>();
        public static Vector3 returnPos = Vector3.zero;
        public static string returnScene = DEFAULT_RETURN_SCENE;
        public static bool justReturned = false;
        public static bool returnToSpawn = false;
        public static float turnTimeLimit = 30f;
        public static float expMultiplier = 1f;
        public static bool isCookRatBattle = false;
        public static Sprite playerSprite = null;
        public static RuntimeAnimatorController playerController = null;

        /// <summary>
        /// Clears every static back to its defaults ("Game Scene", zeroed return
        /// position, no monsters, no player sprite or animator controller).
        /// Also runs once automatically at startup, so leftover state can never
        /// feed an end-of-battle teleport.
        /// </summary>
        public static void Reset()
        {
            monsters.Clear();
            returnPos = Vector3.zero;
            returnScene = DEFAULT_RETURN_SCENE;
            justReturned = false;
            returnToSpawn = false;
            turnTimeLimit = 30f;
            expMultiplier = 1f;
            isCookRatBattle = false;
            playerSprite = null;
            playerController = null;  // 清除职业动画控制器
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so defaults come back even when
        /// the editor keeps statics between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            Reset();
        }
    }
}
