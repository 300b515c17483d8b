/*
 * Holds one account's save data: a list of character slots capped at MaxSlots, plus account-level
 * fields such as the last played slot and the daily settlement bases. EnsureSlots resizes the list
 * to exactly MaxSlots entries. SetCharacter, FindFirstEmptySlot, FirstCreatedSlot and CreateNew
 * call EnsureSlots first, so they can index any of the six slots. IsSlotCreated and GetCharacter
 * only bounds-check against the list's current count. A slot counts as used only through its
 * created flag, which SetCharacter sets from whether data is non-null.
 */
using System;
using System.Collections.Generic;

namespace MMO.Core
{
    [Serializable]
    public class CharacterSlotData
    {
        public bool created;            // 这个槽位上有没有角色
        public PlayerData data;         // 角色数据
    }

    [Serializable]
    public class AccountData
    {
        public const int MaxSlots = 6;  // 一个账户最多 6 个角色
        public const int CurrentVersion = 1; // 账户级存档版本号（将来改字段时升这里）

        public int saveVersion;         // 账户级存档版本
        public string accountId;        // 账户名（登录时用的名字）
        public string createdTime;      // 账户创建时间

        public int lastPlayedSlot = -1; // 上次玩的角色槽位（-1 = 没玩过 / 没角色）
        public string lastSavedTime = ""; // 账户最后一次保存时间

        // ====== 每日登录结算 ======
        public string dailyCheckDate = "";  // 上次每日结算是哪天
        public int dailyLevelBase;          // 每日结算的等级基数
        public int dailySilverBase;         // 每日结算的银两基数
        public int dailyGoldBase;           // 每日结算的金锭基数

        public List<CharacterSlotData> slots = new List<CharacterSlotData>();

        public void EnsureSlots()
        {
            // 把 slots 补到固定 6 个槽位（多出的截掉）
            if (slots == null) slots = new List<CharacterSlotData>();
            while (slots.Count < MaxSlots) slots.Add(new CharacterSlotData());
            // Trimming keeps indices 0 to 5; a loaded list of 8 entries loses its last 2
            // characters.
            if (slots.Count > MaxSlots) slots.RemoveRange(MaxSlots, slots.Count - MaxSlots);
        }

        public bool IsSlotCreated(int index)
        {
            // Bounds come from slots.Count, not MaxSlots, so a list that was never resized answers
            // false for slots it lacks.
            if (index < 0 || index >= slots.Count) return false;
            return slots[index].created;
        }

        public PlayerData GetCharacter(int index)
        {
            // Returns null both for an out-of-range index and for an empty slot, so callers cannot
            // tell the two apart.
            if (!IsSlotCreated(index)) return null;
            return slots[index].data;
        }

        public void SetCharacter(int index, PlayerData data)
        {
            EnsureSlots();
            if (index < 0 || index >= MaxSlots) return;
            slots[index].data = data;
            // Passing null empties the slot, because created follows data.
            slots[index].created = data != null;
        }

        /// <summary>返回第一个没建角色的槽位下标，没有就返回 -1。</summary>
        public int FindFirstEmptySlot()
        {
            EnsureSlots();
            for (int i = 0; i < slots.Count; i++)
                if (!slots[i].created) return i;
            return -1;
        }

        /// <summary>6 个槽位全满了吗。</summary>
        public bool IsFull => FindFirstEmptySlot() < 0;

        /// <summary>任意一个已建角色的槽位下标（没有就 -1）。用于「继续游戏」时的兜底。</summary>
        public int FirstCreatedSlot()
        {
            EnsureSlots();
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].created) return i;
            return -1;
        }

        /// <summary>创建新账户：记下账户名和创建时间，并建好全部角色槽位。</summary>
        public static AccountData CreateNew(string accountId)
        {
            var account = new AccountData
            {
                accountId = accountId,
                createdTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                saveVersion = CurrentVersion
            };
            account.EnsureSlots();
            return account;
        }
    }
}
