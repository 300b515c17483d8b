/*
 * Registers the single writing-set item on its own shelf and gives it an icon. LoadIcons runs
 * before the first scene loads. It calls Register, which builds the shelf only once per run, then
 * looks the item up by id and assigns its sprite from Resources. It logs a warning if the lookup
 * or the icon load finds nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 「文房四宝」货品登记。
    /// </summary>
    public static class WriteMaterialTable
    {
        public const string SHELF_ID = "write_materials";

        /// <summary>文房四宝本体的货品 id。</summary>
        public const string ID = "文房四宝";
        public const string NAME = "文房四宝";
        public const string DESCRIPTION = "笔墨纸砚凑齐的一副家什。右键它就能写字，写得工整才换得到字卡。";

        public const int MAX_STACK = 99;

        /// <summary>
        /// 默认掉率。
        /// </summary>
        public const float DROP_RATE = 0.5f;

        /// <summary>
        /// 图标放 Resources/WriteItemIcons/ 下，文件名 = 货品 id。
        /// </summary>
        const string ICON_DIR = "WriteItemIcons";

        /// <summary>
        /// Set before the shelf is built, so any later call to Register does nothing.
        /// </summary>
        static bool registered;

        public static string Description
        {
            get
            {
                // Chosen by platform at the time it is read. Register reads it once, so the item
                // keeps the text chosen at registration.
                return Application.platform == RuntimePlatform.Android
                    ? "笔墨纸砚凑齐的一副家什。双击它就能写字，写得工整才换得到字卡。"
                    : DESCRIPTION;
            }
        }

        public static void Register()
        {
            if (registered)
                return;
            registered = true;

            List<ItemData> items = new List<ItemData>();

            // 文房四宝是掉落/交换物，不进商店（price = 0）
            items.Add(new ItemData
            {
                id = ID,
                itemName = NAME,
                price = 0,
                effectText = "",
                description = Description,
                icon = null,
                maxStack = MAX_STACK
            });

            // Replaces the whole shelf with this one-item list.
            ItemData.SetShelf(SHELF_ID, items);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LoadIcons()
        {
            Register();

            ItemData it = ItemData.FindById(ID);
            if (it == null)
            {
                Debug.LogWarning("[WriteMaterialTable] 登记失败，ItemData 里查不到「" + ID + "」");
                return;
            }

            // The icon path is the folder plus the item id. A missing file leaves icon null and
            // only logs a warning.
            it.icon = Resources.Load<Sprite>(ICON_DIR + "/" + ID);
            if (it.icon == null)
                Debug.LogWarning("[WriteMaterialTable] 缺图：Assets/Game/Resources/" + ICON_DIR + "/" + ID + ".png" +
                                 "（没图不影响跑通，只是背包里显示灰色方块）");
        }
    }
}
