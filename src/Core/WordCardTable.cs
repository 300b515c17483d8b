/*
 * Turns every sprite under the Resources icon folder into a collectible word card item, keyed by
 * the sprite's name. Load runs once before the first scene loads: it fills the word-to-icon
 * dictionary, then replaces the whole shelf with one stackable, zero-price item per word, in
 * sorted order so the list is the same every run. The id helpers convert between a word and its
 * prefixed item id. GetIcon, AllWords and WordCount only have data after Load has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 字卡登记表：Resources/WordIcons/ 下每张图 = 一个可获得的"字"。
    /// 启动时把所有字登记进 ItemData 货架（shelfId=word_cards），复用背包机制。
    /// </summary>
    public static class WordCardTable
    {
        /// <summary>货架 id（写死，和代码里引用一致）</summary>
        public const string SHELF_ID = "word_cards";

        /// <summary>字卡在背包里的 id 前缀，防和别的占位卡冲突</summary>
        public const string ID_PREFIX = "字卡_";

        /// <summary>Resources 下的图片目录</summary>
        public const string ICON_DIR = "WordIcons";

        /// <summary>背包单格最大堆叠</summary>
        public const int MAX_STACK = 99;

        /// <summary>是否已经登记过，防止重复登记</summary>
        public static bool Loaded { get; private set; }

        public static bool IsWordCard(string itemId)
        {
            // Null or empty ids are never word cards; otherwise only the prefix is checked.
            return !string.IsNullOrEmpty(itemId) && itemId.StartsWith(ID_PREFIX);
        }

        public static string WordToItemId(string word)
        {
            return ID_PREFIX + word;
        }

        public static string ItemIdToWord(string itemId)
        {
            if (!IsWordCard(itemId))
                return null;
            // Strips the prefix, so ItemIdToWord(WordToItemId(w)) returns w. Ids without the
            // prefix return null.
            return itemId.Substring(ID_PREFIX.Length);
        }

        /// <summary>字 → 那个字的图标。没登记过的字返回 null</summary>
        public static Sprite GetIcon(string word)
        {
            if (string.IsNullOrEmpty(word))
                return null;
            Sprite s;
            // Words that were never registered, including any asked for before Load ran, return
            // null.
            return icons.TryGetValue(word, out s) ? s : null;
        }

        // 字 → 图标（加载后才有值）
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        public static IEnumerable<string> AllWords
        {
            // Follows the dictionary's enumeration order, which is not guaranteed to match the
            // sorted order used for the shelf.
            get { return icons.Keys; }
        }

        public static int WordCount
        {
            get { return icons.Count; }
        }

        // ------------------------------------------------------------
        // 自动加载：游戏启动时跑一次
        // ------------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Load()
        {
            if (Loaded)
                return;
            // Set before any work, so a run that finds no sprites still counts as loaded and is
            // not retried.
            Loaded = true;

            icons.Clear();
            Sprite[] sprites = Resources.LoadAll<Sprite>(ICON_DIR);
            if (sprites == null || sprites.Length == 0)
            {
                // 没放图不算报错：字卡系统整个是可选的，装备照常能用
                Debug.LogWarning("[WordCardTable] Resources/" + ICON_DIR + "/ 下没有找到任何图片，字卡功能不可用。" +
                                 "请把字图放进 Assets/Game/Resources/WordIcons/ 目录（文件名 = 那个字），" +
                                 "并把图片的导入类型设成 Sprite(2D and UI)");
                return;
            }

            // 按字排序：同一批图每次登记顺序一致，背包列表不会乱跳
            List<string> keys = new List<string>();
            foreach (Sprite spr in sprites)
            {
                if (spr == null)
                    continue;
                string word = spr.name;
                if (string.IsNullOrEmpty(word))
                    continue;
                // When two sprites share a name, the first one found keeps the word and the rest
                // are ignored.
                if (icons.ContainsKey(word))
                    continue;
                icons[word] = spr;
                keys.Add(word);
            }

            // If every sprite was skipped, the shelf is left untouched.
            if (keys.Count == 0)
                return;
            // Sorts with the invariant culture, so the order does not depend on the device's
            // locale.
            keys.Sort(StringComparer.InvariantCulture);

            List<ItemData> entries = new List<ItemData>();
            foreach (string word in keys)
            {
                entries.Add(new ItemData
                {
                    id = WordToItemId(word),
                    itemName = word,           // 背包里显示的名字 = 这个字本身
                    price = 0,                 // 掉落品，不进商店
                    effectText = "",           // 没有使用效果
                    description = "战斗中捕捉到的字。打开背包右键它，可以填进题目的空白处。",
                    icon = icons[word],
                    maxStack = MAX_STACK
                });
            }

            // 一次性换整张货架
            ItemData.SetShelf(SHELF_ID, entries);

            Debug.Log($"[WordCardTable] 字卡登记完成：{entries.Count} 个（{string.Join("、", keys.ToArray())}）");
        }
    }
}
