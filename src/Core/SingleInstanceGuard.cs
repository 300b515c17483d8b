/*
 * Lets one process at a time hold an exclusive handle on game.lock in persistentDataPath.
 * AutoAcquire tries to take it before the first scene loads and quits if another process holds it.
 * RegisterRelease hooks Release to Application.quitting. The open stream is kept in lockFile for
 * the life of the process, because closing it frees the lock.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 单机版单实例守卫：同一台电脑只允许启动一个游戏进程。
    ///
    /// 【作用】防止玩家双击桌面图标开出第二个窗口、共用同一个本地独立版存档，
    ///         出现"两个窗口+排行榜/存档被覆盖"的问题。
    ///
    /// 【原理】用 FileShare.None 打开 game.lock 锁文件——只有第一个进程能成功，
    ///         后续进程 IO 失败 → 退出。进程关闭时操作系统自动释放锁。
    ///
    /// 【用法】无需手动挂载：脚本带 [RuntimeInitializeOnLoadMethod]，
    ///         游戏第一个场景加载前自动运行。
    /// </summary>
    public static class SingleInstanceGuard
    {
        /// <summary>
        /// Holding this stream open is the lock itself; null means this process does not hold it.
        /// </summary>
        private static FileStream lockFile;

        /// <summary>实例正常生效时为 false；检测到重复启动时 = true</summary>
        public static bool Blocked { get; private set; } = false;

        private static string LockPath =>
            Path.Combine(Application.persistentDataPath, "game.lock");

        /// <summary>尝试独占锁文件。本进程已持有或获取成功时返回 true。</summary>
        public static bool TryAcquire()
        {
            if (lockFile != null) return true;   // 本进程已持有
            // A sharing violation surfaces as IOException and is treated as a second instance; any
            // other exception lets the launch go on.
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                // OpenOrCreate reuses a file left by an earlier run, so the sharing mode, not
                // whether the file exists, decides which process wins.
                lockFile = new FileStream(LockPath, FileMode.OpenOrCreate,
                                           FileAccess.ReadWrite, FileShare.None);
                byte[] bytes = Encoding.UTF8.GetBytes(
                    "locked_at=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                    " id=" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // Truncating first keeps a longer old stamp from leaving a tail after the new one.
                lockFile.SetLength(0);
                lockFile.Write(bytes, 0, bytes.Length);
                lockFile.Flush();
                Blocked = false;
                return true;
            }
            catch (IOException)
            {
                // 另一个进程已占锁 → 本次启动就是重复实例
                Blocked = true;
                Debug.LogWarning("[单实例] 检测到游戏已在运行，本次启动将退出。");
                return false;
            }
            catch (Exception ex)
            {
                // 出异常时宁可放行：守卫本身不能成为新的启动失败点
                Debug.LogWarning("[单实例] 获取锁失败（放行）：" + ex.Message);
                // lockFile stays null on this path, so a later TryAcquire tries again.
                return true;
            }
        }

        /// <summary>释放锁（一般由 OS 回收，显式释放更干净）。</summary>
        public static void Release()
        {
            try
            {
                if (lockFile != null)
                {
                    lockFile.Close();
                    lockFile.Dispose();
                    // Clearing the field lets TryAcquire open the lock again later in the same
                    // process.
                    lockFile = null;
                }
            }
            catch { }
        }

        /// <summary>游戏启动的第一个场景加载前自动调用。第一个进程成功，重复进程 → 退出。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AutoAcquire()
        {
            if (TryAcquire()) return;
            Debug.Log("[单实例] 已有实例运行中，本次启动退出。");
            // In the Unity editor Application.Quit does nothing, so a blocked editor session keeps
            // running with Blocked set to true.
            Application.Quit();   // 打包后：杀掉当前空壳进程
        }

        /// <summary>正常退出时释放锁，给系统更干净的关闭动作。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterRelease()
        {
            // This also runs in a blocked process, where lockFile is null and Release does
            // nothing.
            Application.quitting += Release;
        }
    }
}
