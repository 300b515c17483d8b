/*
 * At startup on Android, finds every UI Image, active or inactive, whose sprite name exactly
 * matches one of the border names, deactivates its GameObject, and logs how many were hidden.
 * Setting Enabled to false beforehand skips all of it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 安卓端隐藏画框（上边/下边/左边/右边/左下/右下）
    /// 通过开关 Enabled 控制是否启用
    /// </summary>
    public static class AndroidHideBorder
    {
        /// <summary>是否启用安卓 hideborder</summary>
        public static bool Enabled = true;

        // 画框 Sprite 名称
        private static readonly string[] BorderSpriteNames = { "上边", "下边", "左边", "右边", "左下", "右下" };

        /// <summary>
        /// Runs automatically once, after the first scene loads, so Images from scenes loaded or
        /// objects instantiated later are never checked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void HideBorderOnAndroid()
        {
            if (!Enabled)
                return;
            if (Application.platform != RuntimePlatform.Android)
                return;

            // Inactive Images are included so hidden panels are caught too.
            Image[] all = Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (all == null)
                return;

            int hidden = 0;
            for (int i = 0; i < all.Length; i++)
            {
                Image img = all[i];
                if (img == null || img.sprite == null)
                    continue;

                string spriteName = img.sprite.name;
                if (string.IsNullOrEmpty(spriteName))
                    continue;

                if (IsBorderSprite(spriteName))
                {
                    // Deactivating the GameObject also hides its children, and nothing here
                    // re-enables it.
                    img.gameObject.SetActive(false);
                    hidden++;
                }
            }

            if (hidden > 0)
                Debug.Log($"[AndroidHideBorder] 安卓端已隐藏画框 Image: {hidden} 个");
        }

        private static bool IsBorderSprite(string spriteName)
        {
            for (int j = 0; j < BorderSpriteNames.Length; j++)
            {
                // The match is exact and case-sensitive, so a name with any extra suffix is not
                // treated as a border.
                if (string.Equals(spriteName, BorderSpriteNames[j], System.StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
