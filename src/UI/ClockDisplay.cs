/*
 * Shows the current time in China Standard Time as HH:mm:ss on a TextMeshPro label, refreshing
 * once a second from a coroutine started in Start. The time zone is resolved once, when the class
 * is first used, and every conversion starts from UTC, so the player's device time zone never
 * enters the result.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro; // 依赖项目里已有的 TextMeshPro
using System;
using System.Collections;

namespace MMO.UI
{
    /// <summary>
    /// 时钟：显示北京时间，每秒刷新一次。
    /// 时区固定为北京时间，不受玩家设备所在时区影响。
    /// </summary>
    public class ClockDisplay : MonoBehaviour
    {
        // 中国标准时间 Windows 系统 id。游戏的时钟走这里，不读手机/电脑时区（玩家可能在任何时区）。
        static readonly TimeZoneInfo beijingZone = FindBeijingZone();

        [Header("=== UI 引用 ===")]
        [Tooltip("显示时间的文本。留空 = 自动用挂本脚本的物体上的 TMP")]
        public TextMeshProUGUI clockText;

        /// <summary>
        /// The Windows id lookup throws where that id is unknown; the fallback is a fixed +8 hour
        /// offset with no daylight-saving rules.
        /// </summary>
        static TimeZoneInfo FindBeijingZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
            }
            catch (Exception)
            {
                // 非 Windows 平台没有这个 id，改用固定的 UTC+8
                return TimeZoneInfo.CreateCustomTimeZone("China Standard Time", TimeSpan.FromHours(8),
                    "China Standard Time", "China Standard Time");
            }
        }

        void Start()
        {
            if (clockText == null) clockText = GetComponent<TextMeshProUGUI>();
            StartCoroutine(UpdateClock());
        }

        IEnumerator UpdateClock()
        {
            while (true)
            {
                // A missing label only skips the write; the loop keeps running and checks again
                // next second.
                if (clockText != null)
                {
                    // 取 UTC 时间，再换算成中国标准时间。
                    DateTime utcNow = DateTime.UtcNow;
                    // Example: UTC 16:30:05 becomes 00:30:05 on the following day.
                    DateTime beijingTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, beijingZone);
                    clockText.text = beijingTime.ToString("HH:mm:ss");
                }
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
