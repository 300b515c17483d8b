using System;

namespace MMO.Core
{
    /// <summary>
    /// 副本场景登记表：哪些场景是副本关卡（秘境），哪个是副本大厅。
    /// 关卡：tk1、tk2（随机传送 NPC 的默认目标）；大厅：hmxjScene。
    /// 村子（Game Scene）、战斗场景等都不算副本，也不算大厅。
    /// </summary>
    public static class InstanceSceneTable
    {
        /// <summary>副本大厅场景名</summary>
        const string HallSceneName = "hmxjScene";

        /// <summary>副本关卡场景名</summary>
        static readonly string[] InstanceSceneNames = { "tk1", "tk2" };

        /// <summary>是否是副本关卡（大厅和村子都不算）</summary>
        public static bool IsInstance(string sceneName)
        {
            // Exact, case-sensitive match; null or empty names are never an instance.
            if (string.IsNullOrEmpty(sceneName)) return false;
            return Array.IndexOf(InstanceSceneNames, sceneName) >= 0;
        }

        /// <summary>是否是副本大厅</summary>
        public static bool IsHall(string sceneName)
        {
            return sceneName == HallSceneName;
        }

        /// <summary>
        /// 选角色进游戏时进哪个场景：存档没记场景 → 默认场景；
        /// 记的是副本关卡 → 回大厅（副本里的宝箱和进度不进存档，没法原地续玩）；其余按存档续玩。
        /// </summary>
        public static string GetEnterSceneName(string savedScene, string defaultScene)
        {
            if (string.IsNullOrEmpty(savedScene)) return defaultScene;
            if (IsInstance(savedScene)) return HallSceneName;
            return savedScene;
        }
    }
}
