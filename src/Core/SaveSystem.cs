/*
 * Stores game data as files under Application.persistentDataPath: one PlayerData JSON file, one
 * AES-wrapped AccountData file per account in accounts/, a shared name index, a reset flag and an
 * append-only audit log. SaveAccount writes a temp file and swaps it in, keeping the previous file
 * as .bak. LoadAccount reads through ReadAccountFile and falls back to that .bak. ReadAccountFile
 * can itself call SaveAccount, to persist a version migration or to re-save plain JSON in
 * encrypted form. SuppressSave, set only by ResetLocalSave, stops account and name-index writes
 * for the rest of the process, and legacyAdoptChecked limits AdoptLegacyLocalSave to one check per
 * process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MMO.Core
{
    public static class SaveSystem
    {
        private static string SavePath => Path.Combine(Application.persistentDataPath, "save.json");

        /// <summary>旧版单人存档（保留兼容）。</summary>
        public static void SavePlayer(PlayerData player)
        {
            if (player == null) return;
            // Unlike SaveAccount, this writes pretty-printed plain JSON straight over the file
            // with no temp or backup step and ignores SuppressSave; a failure is only logged, so
            // the caller gets no signal that nothing was written.
            try { File.WriteAllText(SavePath, JsonUtility.ToJson(player, true)); }
            catch (Exception ex) { Debug.LogError("[存档] 保存失败：" + ex.Message); }
        }

        /// <summary>读取旧版单人存档（保留兼容）。</summary>
        public static PlayerData LoadPlayer()
        {
            // A missing file and a read or parse failure both return null, so callers cannot tell
            // them apart.
            if (!File.Exists(SavePath)) return null;
            try
            {
                string json = File.ReadAllText(SavePath);
                PlayerData data = JsonUtility.FromJson<PlayerData>(json);
                Debug.Log("[存档] 读取旧版存档成功：" + SavePath);
                return data;
            }
            catch (Exception ex) { Debug.LogError("[存档] 读取旧版存档失败：" + ex.Message); return null; }
        }

        private static string AccountsDir => Path.Combine(Application.persistentDataPath, "accounts");

        /// <summary>清理账号ID中不能用于文件名的字符。</summary>
        private static string SanitizeFileName(string accountId)
        {
            // Null or empty ids map to the shared name default. Every other id has each invalid
            // character replaced by '_' one for one, so its length is kept; for example a/b
            // becomes a_b.
            if (string.IsNullOrEmpty(accountId)) return "default";
            string s = accountId;
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Length > 0 ? s : "default";
        }

        private static string GetAccountPath(string accountId)
        {
            return Path.Combine(AccountsDir, SanitizeFileName(accountId) + ".json");
        }

        // ---------- 轻量 AES 加密保护（玩家改不动存档）----------

        private const string EncPrefix = "ENC1:";

        /// <summary>
        /// The key is the 32-byte SHA-256 digest of a fixed UTF-8 string, which gives AES a 256-bit
        /// key; it is recomputed on every call.
        /// </summary>
        private static byte[] AesKey()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("SAVE_PROTECT_KEY_PLACEHOLDER"));
        }

        /// <summary>
        /// The IV is the first 16 bytes (one AES block) of the same digest, so it has to stay in
        /// step with AesKey, because encrypt and decrypt each rebuild both values.
        /// </summary>
        private static byte[] AesIv()
        {
            byte[] h = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("SAVE_PROTECT_KEY_PLACEHOLDER"));
            byte[] iv = new byte[16];
            Array.Copy(h, iv, 16);
            return iv;
        }

        /// <summary>
        /// Uses the Aes.Create defaults (CBC with PKCS7 padding in .NET), then Base64, then the
        /// ENC1: prefix that TryDecryptText uses to tell encrypted text from plain JSON.
        /// </summary>
        private static string EncryptText(string plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey(); aes.IV = AesIv();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] input = Encoding.UTF8.GetBytes(plain);
                    byte[] cipher = enc.TransformFinalBlock(input, 0, input.Length);
                    return EncPrefix + Convert.ToBase64String(cipher);
                }
            }
        }

        /// <summary>
        /// Text without the prefix is passed through unchanged with a false result, which lets
        /// plain JSON files load. Prefixed but malformed text throws from the Base64 or padding
        /// step instead of returning false, so callers must catch.
        /// </summary>
        private static bool TryDecryptText(string text, out string plain)
        {
            if (!text.StartsWith(EncPrefix)) { plain = text; return false; }
            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey(); aes.IV = AesIv();
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    byte[] cipher = Convert.FromBase64String(text.Substring(EncPrefix.Length));
                    byte[] plainBytes = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                    plain = Encoding.UTF8.GetString(plainBytes); return true;
                }
            }
        }

        /// <summary>重置本地存档后置 true，之后所有保存跳过。</summary>
        public static bool SuppressSave { get; private set; }

        /// <summary>原子写入整个 AccountData（防止写一半导致文件损坏）。</summary>
        public static void SaveAccount(AccountData account)
        {
            if (account == null) return;
            if (SuppressSave) return;
            // The timestamp is written onto the caller's object before the save is attempted, so
            // it changes even if the write later fails.
            account.lastSavedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                account.EnsureSlots();
                Directory.CreateDirectory(AccountsDir);
                string path = GetAccountPath(account.accountId);
                string tmp = path + ".tmp";
                string bak = path + ".bak";
                // Serializing and encrypting happen before any file is touched, so an exception
                // here leaves every existing file as it was.
                string json = EncryptText(JsonUtility.ToJson(account, true));
                // ① 先写完整的临时文件
                File.WriteAllText(tmp, json);
                // File.Replace needs an existing destination, hence the branch. In one call it
                // moves the current file to .bak and the temp file into place, with metadata
                // errors ignored.
                if (File.Exists(path))
                {
                    // ② 原子替换：把旧文件挪到 .bak，新文件成为主存档
                    try
                    {
                        File.Replace(tmp, path, bak, true);
                    }
                    catch (Exception)
                    {
                        // 极端情况下回退为"复制 + 删除临时"，仍然尽量不破坏旧档：旧主档先复制成 .bak
                        try { File.Copy(path, bak, true); } catch { }
                        // If this copy throws, the outer catch logs the error and the .tmp file
                        // stays on disk.
                        File.Copy(tmp, path, true);
                        try { File.Delete(tmp); } catch { }
                    }
                }
                else
                {
                    // 首次写入：直接 rename 成主存档
                    File.Move(tmp, path);
                }
            }
            catch (Exception ex)
            {
                // No failure is rethrown, so SaveAccount callers cannot detect a failed save.
                Debug.LogError($"[存档] 保存账号存档失败（账号 {account.accountId}）：{ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when neither the main file nor .bak loads. A .bak is written back through
        /// SaveAccount only when the main file exists but fails to parse. When the main file is
        /// missing, the .bak is returned without a write, and the next save creates the main file
        /// by a plain move.
        /// </summary>
        public static AccountData LoadAccount(string accountId)
        {
            string path = GetAccountPath(accountId);
            if (!File.Exists(path))
            {
                // ③ 开机容错：主存档丢失时尝试 .bak
                string bak2 = path + ".bak";
                if (!File.Exists(bak2)) return null;
                return ReadAccountFile(bak2, accountId, false);
            }
            AccountData data = ReadAccountFile(path, accountId, true);
            if (data != null) return data;
            // ③ 读取失败（JSON 损坏等）→ 尝试 .bak
            string bak = path + ".bak";
            if (File.Exists(bak))
            {
                Debug.LogWarning($"[存档] 主存档损坏，尝试从备份恢复（账号 {accountId}）");
                AccountData backup = ReadAccountFile(bak, accountId, false);
                if (backup != null)
                {
                    // This write is skipped while SuppressSave is set, in which case the recovered
                    // data lives only in memory.
                    SaveAccount(backup);
                    return backup;
                }
            }
            return null;
        }

        /// <summary>读取并解析单个账号存档文件；失败返回 null。其他方法以此为共用读取入口。</summary>
        private static AccountData ReadAccountFile(string path, string accountId, bool migratePlainText)
        {
            try
            {
                string raw = File.ReadAllText(path);
                // wasEncrypted is false for any text lacking the ENC1: prefix.
                bool wasEncrypted = TryDecryptText(raw, out string json);
                AccountData data = JsonUtility.FromJson<AccountData>(json);
                // A null parse result counts as failure but, unlike an exception, does not make a
                // .bad_ copy.
                if (data == null) return null;
                data.EnsureSlots();
                if (data.saveVersion < AccountData.CurrentVersion)
                {
                    int oldVer = data.saveVersion;
                    MigrateAccount(data);
                    // The re-save happens only if MigrateAccount actually raised the version; a
                    // version it cannot migrate is loaded as it stands.
                    if (data.saveVersion > oldVer)
                    {
                        Debug.Log($"[存档] 存档结构已从 v{oldVer} 迁移到 v{data.saveVersion}（账号 {accountId}）");
                        // SaveAccount writes to the path named by data.accountId, which need not
                        // be the file just read; a .bak read this way becomes a main file.
                        SaveAccount(data);   // 持久化新格式
                    }
                }
                // The migration save and this save can both fire on one load, which gives two
                // writes.
                if (!wasEncrypted && migratePlainText)
                {
                    Debug.Log($"[存档] 检测到旧明文存档，已自动迁移为加密格式（账号 {accountId}）");
                    SaveAccount(data);
                }
                return data;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[存档] 读取账号存档失败（账号 {accountId}）：{ex.Message}");
                // ④ 把损坏的文件改名保留，不让它越陷越深
                PreserveCorruptFile(path);
                return null;
            }
        }

        /// <summary>迁移钩子：saveVersion 落后于当前版本时调用。
        /// 每步结束后把 saveVersion 置为本步的目标版本，确保一路追到新版。</summary>
        public static void MigrateAccount(AccountData account)
        {
            if (account == null) return;
            // Example: saveVersion 0 becomes 1. If CurrentVersion is above 1, the next pass sees
            // 1, logs the missing step and returns with the version left at 1. A negative version
            // returns at once.
            while (account.saveVersion < AccountData.CurrentVersion)
            {
                // v0 → v1 没有结构需要补，直接升版本；其他起点缺少迁移步骤，跳过
                if (account.saveVersion != 0)
                {
                    Debug.LogWarning($"[存档] 缺少从 v{account.saveVersion} 开始的迁移步骤，跳过迁移");
                    return;
                }
                account.saveVersion++;
            }
        }

        /// <summary>把疑似损坏的存档文件改名保留为 *.bad_时间戳，避免反复读取导致越陷越深。</summary>
        private static void PreserveCorruptFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                string dest = path + ".bad_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // With overwrite on and one-second timestamps, two failures within the same second
                // keep only the later copy.
                File.Copy(path, dest, true);
                Debug.LogWarning("[存档] 已保留损坏存档副本：" + dest);
            }
            catch (Exception) { /* 保留失败不影响主流程 */ }
        }

        /// <summary>把单个角色存档（PlayerData）写入对应的账号槽位，并记为最近游玩的槽位。</summary>
        public static void SaveCharacter(string accountId, int slotIndex, PlayerData player)
        {
            if (player == null) return;
            if (SuppressSave) return;
            // Going through LoadAccount means a damaged main file can trigger .bak recovery first.
            // If nothing loads, a fresh account from CreateNew is written in place of the file on
            // disk.
            AccountData account = LoadAccount(accountId);
            if (account == null) account = AccountData.CreateNew(accountId);
            account.SetCharacter(slotIndex, player);
            account.lastPlayedSlot = slotIndex;
            SaveAccount(account);
        }

        /// <summary>读取账号存档；不存在时自动用该账号ID生成默认存档。</summary>
        public static AccountData LoadAccountOrMigrate(string accountId)
        {
            // Adoption runs first, so a file it has just claimed as the local account is what
            // LoadAccount then finds.
            AdoptLegacyLocalSave();   // 先把可能存在的旧 local 档认领成 local（进度保留，不再丢）
            // Null covers both a missing file and an unreadable one; in either case the caller
            // gets a fresh, unsaved account.
            AccountData loadedAccount = LoadAccount(accountId);
            if (loadedAccount != null) return loadedAccount;

            // 不存在就新建
            return AccountData.CreateNew(accountId);
        }

        /// <summary>重装/覆盖安装保进度。
        /// 在 accounts/ 目录找不到当前账号档时（如 local）：
        /// 旧玩家：账号 ID 曾是设备随机生成的，进度可能落在另一个档里。
        ///        这里把"最近一次写入的档"认领成当前账号，进度就回来了。
        /// 若玩家已主动重置本地存档，则写有重置标记（no_adopt.flag），禁止认领。
        /// 失败静默（只走原流程）。</summary>
        private static bool legacyAdoptChecked = false;

        public static void AdoptLegacyLocalSave()
        {
            if (legacyAdoptChecked) return;   // 防止游戏中反复调用时又把旧档塞回来
            // The flag is set before any check, so a skipped or failed attempt is not retried
            // during this process.
            legacyAdoptChecked = true;
            if (File.Exists(NoAdoptFlagPath))
            {
                Debug.Log("[存档] 检测到重置标记（no_adopt.flag），不再认领旧存档");
                return;   // 已重置，不认领旧存档
            }
            try
            {
                // Adoption targets GameConfig.LocalAccountId whatever accountId was passed to
                // LoadAccountOrMigrate, and it only runs while that account's file is missing.
                if (File.Exists(GetAccountPath(GameConfig.LocalAccountId))) return;   // local 档已存在，无需认领
                if (!Directory.Exists(AccountsDir)) return;
                string[] files = Directory.GetFiles(AccountsDir, "*.json");
                if (files == null || files.Length == 0) return;
                // 只认领最近写入的那份
                string best = files[0];
                DateTime bestTime = File.GetLastWriteTime(best);
                foreach (string f in files)
                {
                    DateTime t = File.GetLastWriteTime(f);
                    // A strict comparison means that on equal write times the file listed earlier
                    // by GetFiles is kept.
                    if (t > bestTime) { bestTime = t; best = f; }
                }
                // The id passed here is used only in log text. The file's own accountId is
                // overwritten next, and a migration inside ReadAccountFile would save under the
                // old id.
                AccountData data = ReadAccountFile(best, Path.GetFileNameWithoutExtension(best), false);
                if (data == null) return;
                // Changing accountId makes SaveAccount write to the local account's path; the
                // source file is left in place.
                data.accountId = GameConfig.LocalAccountId;
                data.lastSavedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveAccount(data);
                Debug.Log($"[存档] 已把本机旧存档（{Path.GetFileNameWithoutExtension(best)}）认领为单机档 local，进度已保留");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[存档] 认领旧存档失败（不影响新档使用）：{ex.Message}");
            }
        }

        // ---------- 全局账号/名字 索引 文件（名字/账号必须全局唯一）----------
        // 存储格式：player_names.json，只有一个字段：names（已用名字数组）。
        // 与 accounts/ 目录下的单个角色存档独立，专门用来做全局唯一性校验。

        [Serializable] public class NameIndexData
        {
            public List<string> names = new List<string>();
        }

        private static string NamesIndexPath => Path.Combine(Application.persistentDataPath, "player_names.json");

        /// <summary>
        /// A missing, unreadable or unparsable index all give an empty index, so a damaged index
        /// reads as no names taken until IsPlayerNameTaken rescans the accounts.
        /// </summary>
        private static NameIndexData LoadNameIndex()
        {
            if (!File.Exists(NamesIndexPath)) return new NameIndexData();
            try
            {
                NameIndexData data = JsonUtility.FromJson<NameIndexData>(File.ReadAllText(NamesIndexPath));
                return data ?? new NameIndexData();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[存档] 全局名字索引读取失败：{ex.Message}");
                return new NameIndexData();
            }
        }

        private static void SaveNameIndex(NameIndexData data)
        {
            if (SuppressSave) return;
            // The index is written as plain JSON straight over the file, without encryption or a
            // temp file.
            try { File.WriteAllText(NamesIndexPath, JsonUtility.ToJson(data, true)); }
            catch (Exception ex) { Debug.LogError($"[存档] 全局名字索引保存失败：{ex.Message}"); }
        }

        /// <summary>判断名字是否已被占用（含索引文件中的旧名 + 全部账号里现存的名字）。</summary>
        public static bool IsPlayerNameTaken(string name)
        {
            // Null or empty names count as taken, so this check rejects them.
            if (string.IsNullOrEmpty(name)) return true;
            NameIndexData index = LoadNameIndex();
            // List.Contains compares strings exactly and case-sensitively, so Bob and bob are
            // different names.
            if (index.names.Contains(name)) return true;
            // 双保险：再扫描一遍全部账号文件，防止索引遗漏
            NameIndexData scanned = RebuildNameIndexFromAccounts();
            return scanned.names.Contains(name);
        }

        /// <summary>创建角色时调用：把新名字登记进全局索引。</summary>
        public static void RegisterPlayerName(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            NameIndexData index = LoadNameIndex();
            // A name already in the list causes no write; while SuppressSave is set, a new name is
            // added in memory but not persisted.
            if (!index.names.Contains(name))
            {
                index.names.Add(name);
                SaveNameIndex(index);
            }
        }

        /// <summary>扫描 accounts/ 下全部账号文件，把所有已用名字并入现有索引并落盘（已登记的名字保留）。
        /// 索引文件丢了（删档/误删）也能自动重建。</summary>
        public static NameIndexData RebuildNameIndexFromAccounts()
        {
            // Scanning starts from the existing index, so names are only ever added and stay even
            // after the account that used them is gone.
            NameIndexData data = LoadNameIndex();
            try
            {
                if (Directory.Exists(AccountsDir))
                {
                    string[] files = Directory.GetFiles(AccountsDir, "*.json");
                    foreach (string f in files)
                    {
                        // A file that fails to read or parse is skipped silently, unlike
                        // ReadAccountFile, which logs it and keeps a .bad_ copy.
                        try
                        {
                            string json;
                            // The bool result is ignored: prefixed text is decrypted, plain text
                            // passes through, and either way the result is parsed.
                            TryDecryptText(File.ReadAllText(f), out json);
                            AccountData acc = JsonUtility.FromJson<AccountData>(json);
                            if (acc == null) continue;
                            acc.EnsureSlots();
                            foreach (CharacterSlotData slot in acc.slots)
                            {
                                // Only slots marked created and holding non-null data contribute a
                                // name.
                                if (slot == null || !slot.created || slot.data == null) continue;
                                string pn = slot.data.playerName;
                                if (!string.IsNullOrEmpty(pn) && !data.names.Contains(pn))
                                    data.names.Add(pn);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError($"[存档] 重建名字索引失败：{ex.Message}"); }
            // The index is written even when nothing was added.
            SaveNameIndex(data);
            return data;
        }

        // ---------- 审计日志（后台核查刷钱/刷权限）----------
        private static string CheatLogPath => Path.Combine(Application.persistentDataPath, "cheat_logs.txt");

        /// <summary>重置本地存档：删除主存档/.bak/.tmp 及 accounts/ 下其余存档，写入禁止认领标记并擦掉名字索引文件，
        /// 之后本次运行不再保存。返回是否成功（仅表示删除动作已执行，错误会打 LogError）。</summary>
        public static bool ResetLocalSave(string accountId)
        {
            try
            {
                // DeleteIfExists catches its own errors, so an undeletable file only logs a
                // warning and the method still returns true. save.json and cheat_logs.txt are not
                // touched.
                string path = GetAccountPath(accountId);
                DeleteIfExists(path);
                DeleteIfExists(path + ".bak");
                DeleteIfExists(path + ".tmp");
                // 兜底：accounts/ 下其余存档（含 .bak/.tmp）也一起清掉
                DeleteAllAccountFiles();
                // The flag file outlives the process, and from then on AdoptLegacyLocalSave
                // returns before claiming any file.
                WriteNoAdoptFlag();
                DeleteIfExists(NamesIndexPath);
                // Set after the deletions; from here on SaveAccount, SaveCharacter and
                // SaveNameIndex return without writing, and nothing in this class clears the flag.
                SuppressSave = true;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[存档] 重置本地存档失败：{ex.Message}");
                return false;
            }
        }

        private static void DeleteIfExists(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Debug.LogWarning($"[存档] 删除文件失败：{path}（{ex.Message}）"); }
        }

        private static void DeleteAllAccountFiles()
        {
            if (!Directory.Exists(AccountsDir)) return;
            // These three patterns cover main files, backups and temp files; .bad_ copies match
            // none of them and remain.
            foreach (string f in Directory.GetFiles(AccountsDir, "*.json")) DeleteIfExists(f);
            foreach (string f in Directory.GetFiles(AccountsDir, "*.json.bak")) DeleteIfExists(f);
            foreach (string f in Directory.GetFiles(AccountsDir, "*.json.tmp")) DeleteIfExists(f);
        }

        private static string NoAdoptFlagPath => Path.Combine(Application.persistentDataPath, "no_adopt.flag");

        private static void WriteNoAdoptFlag()
        {
            // Code here only checks whether this file exists; the timestamp inside is not read.
            try { File.WriteAllText(NoAdoptFlagPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); }
            catch (Exception ex) { Debug.LogWarning($"[存档] 写禁止认领标记失败：{ex.Message}"); }
        }

        /// <summary>追加一行审计记录到本地日志文件（不影响游戏运行，失败只打错误日志）。</summary>
        public static void AppendCheatLog(string playerName, string detail)
        {
            try
            {
                // Each call adds one tab-separated line of time, player name and detail; the
                // values are written as given.
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{playerName}\t{detail}{Environment.NewLine}";
                File.AppendAllText(CheatLogPath, line, Encoding.UTF8);
            }
            catch (Exception ex) { Debug.LogError($"[审计] 写本地审计日志失败：{ex.Message}"); }
        }
    }
}
