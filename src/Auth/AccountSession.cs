/*
 * Holds the signed-in account, its token, the chosen character slot and a pending player in static
 * state shared across scenes. Before the first scene loads, AutoInitOffline gives an empty session
 * the local account id, so IsLoggedIn starts true. SetCurrentAccount also writes the account to
 * PlayerPrefs, and LastAccount reads it back.
 */
using UnityEngine;
using MMO.Core;

namespace MMO.Auth
{
    public static class AccountSession
    {
        private const string LastAccountKey = "LastLoginAccount";

        public static string CurrentAccount { get; private set; }
        public static string Token { get; private set; }
        public static PlayerData PendingPlayer;
        /// <summary>
        /// True for any non-empty account, including the local id set at startup.
        /// </summary>
        public static bool IsLoggedIn { get => !string.IsNullOrEmpty(CurrentAccount); }

        public static void SetCurrentAccount(string account, string token = null)
        {
            CurrentAccount = account;
            Token = token;
            // A new account always starts with no character chosen.
            CurrentSlot = -1;

            // Save flushes to disk at once, so the remembered account survives a crash.
            PlayerPrefs.SetString(LastAccountKey, account);
            PlayerPrefs.Save();
        }

        public static void SetCurrentCharacter(int slot)
        {
            CurrentSlot = slot;
        }

        /// <summary>
        /// PlayerPrefs is left alone, so LastAccount still returns the previous account after
        /// logout.
        /// </summary>
        public static void Clear()
        {
            CurrentAccount = null;
            Token = null;
            PendingPlayer = null;
            CurrentSlot = -1;
        }

        /// <summary>
        /// Falls back to an empty string when nothing has been saved.
        /// </summary>
        public static string LastAccount => PlayerPrefs.GetString(LastAccountKey, "");

        // ===== 离线模式自动初始化 =====
        public static void EnsureOfflineSession()
        {
            if (string.IsNullOrEmpty(CurrentAccount))
            {
                // Set directly, not with SetCurrentAccount, so the last account saved by an
                // earlier login survives the restart.
                CurrentAccount = GameConfig.LocalAccountId;
            }
        }

        /// <summary>
        /// BeforeSceneLoad runs this once, before the first scene loads.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AutoInitOffline()
        {
            EnsureOfflineSession();
        }
        /// <summary>
        /// -1 means no slot chosen; SetCurrentAccount and Clear reset it.
        /// </summary>
        public static int CurrentSlot { get; private set; } = -1;
    }
}
