/*
 * Registers the four seasoning names as ItemData entries on the task_items shelf and attaches
 * icons from Resources. Before the first scene loads, LoadIcons calls Register and then looks each
 * name up through ItemData.FindById, so the icons depend on that lookup finding the new shelf
 * entries. The registered flag stops the shelf from being built twice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 任务道具登记表：四件调料（油瓶/盐罐/酱油瓶/醋瓶）。
    /// 启动时登记到 task_items 货架，并从 Resources/TaskItemIcons/ 按名称加载图标。
    /// </summary>
    public static class TaskItemTable
    {
        /// <summary>任务道具货架名</summary>
        public const string SHELF_ID = "task_items";
        
        /// <summary>四件调料</summary>
        public static readonly string[] SeasoningNames = { "油瓶", "盐罐", "酱油瓶", "醋瓶" };

        private const string DESCRIPTION = "厨师做菜要用的调料，是从老鼠那里夺回来的。";
        
        private static bool registered = false;
        
        /// <summary>随机挑一件调料</summary>
        public static string RandomSeasoning()
        {
            // Range with int bounds excludes the upper bound, so the index runs from 0 to 3.
            return SeasoningNames[UnityEngine.Random.Range(0, SeasoningNames.Length)];
        }
        
        /// <summary>是否是任务调料道具</summary>
        public static bool IsSeasoning(string id)
        {
            // The comparison is exact, so only the four names exactly as written match.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (string n in SeasoningNames)
                if (n == id) return true;
            return false;
        }

        public static void Register()
        {
            // The flag is set before the shelf is built, so any second call, such as LoadIcons
            // after an earlier explicit call, does nothing.
            if (registered) return;
            registered = true;
            List<ItemData> shelf = new List<ItemData>();
            foreach (string n in SeasoningNames)
            {
                shelf.Add(new ItemData
                {
                    id = n, itemName = n,
                    price = 0,    effectText = "",
                    description = DESCRIPTION, icon = null, maxStack = 1
                });
            }
            ItemData.SetShelf(SHELF_ID, shelf);
        }

        /// <summary>游戏启动时自动运行：从 Resources/TaskItemIcons/ 加载几件调料图</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LoadIcons()
        {
            Register();
            int ok = 0;
            List<string> missing = new List<string>();
            foreach (string n in SeasoningNames)
            {
                ItemData item = ItemData.FindById(n);
                if (item == null) continue;
                // The icon is set on the object that FindById returns; a missing file leaves it
                // null and is only logged.
                item.icon = Resources.Load<Sprite>("TaskItemIcons/" + n);
                if (item.icon != null) ok++;
                else missing.Add(n);
            }
            Debug.Log($"[TaskItemTable] 任务道具图标加载完成：{ok}/{SeasoningNames.Length}" +
                      (missing.Count > 0 ? "，缺图：" + string.Join("、", missing) : ""));
        }
    }
}
