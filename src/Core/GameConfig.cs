using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 权威开关：一键切换【本地单机】和【网络模式】
    /// 紧急回退到现在 = 把 NetEnabled 改回 false，一秒恢复。
    /// </summary>
    public static class GameConfig
    {
        /// <summary>
        /// 是否启用 Photon 网络。
        /// false = 当前稳定的本地单机模式（登录直进、数据存本地）
        /// true  = 网络模式（登录连 Photon、数据存云端）
        /// </summary>
        public const bool NetEnabled = false;

        /// <summary>
        /// 本地单机模式下，所有人共用的固定账号 ID。
        /// 玩家只有一个本地档位，所以账号 ID 写死统一即可。
        /// </summary>
        public const string LocalAccountId = "local";

        /// <summary>本地单机模式下，玩家联机后显示的名字。</summary>
        public const string LocalPlayerName = "本地玩家";

        /// <summary>
        /// 当前是否离线模式（和 NetEnabled 相反）。
        /// 给 LoginUI 方便判断用。
        /// </summary>
        public const bool IsOffline = true;   // 离线阶段：登录永远成功直进
    }
}
