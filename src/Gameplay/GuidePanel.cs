/*
 * Shows a static guide panel, with IsOpen as a static flag that other scripts can read to see
 * whether the panel is showing. Awake wires the optional open and close buttons, then hides the
 * panel. Open and Close keep the flag and the panel's visibility in step, and Toggle switches
 * between them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MMO.Gameplay
{
    // 游戏指南常驻面板（HUD 上点「指南」打开看）
    // ================================================================
    // 怎么用：
    //   ① 场景里建一个 GameObject 挂本脚本，panelRoot 留空 = 就是它自己
    //   ② Close Button 拖关闭按钮（选配）
    //   ③ HUD 上的「指南」按钮拖到 openButton 字段（不用配 OnClick）
    //
    // 打开/关闭：Open() / Close() / Toggle()，都会记 IsOpen。
    // ================================================================
    public class GuidePanel : MonoBehaviour
    {
        // 打开状态由 Open()/Close() 维护，供别的脚本判断
        public static bool IsOpen { get; private set; }

        // ---------- 面板组件 ----------
        [Tooltip("面板开关对象（留空 = 就是本物体）")]
        public GameObject panelRoot;

        /// <summary>
        /// The listener is added in code in Awake, so an inspector OnClick entry for Close would
        /// make it fire twice.
        /// </summary>
        [Tooltip("关闭按钮（选配，OnClick 挂本脚本的 Close）")]
        public Button closeButton;

        // ---------- HUD 打开按钮 ----------
        [Tooltip("HUD 上的「指南」打开按钮（拖进来即可，不用配 OnClick——代码自动绑定点击打开）")]
        public Button openButton;

        /// <summary>
        /// Always ends by hiding panelRoot, so the guide starts closed whatever its state in the
        /// scene.
        /// </summary>
        private void Awake()
        {
            if (panelRoot == null)
            {
                // Must run before the SetActive call below, which would otherwise act on a null
                // root.
                panelRoot = gameObject;
            }
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
            }
            if (openButton != null)
            {
                openButton.onClick.AddListener(Open);
            }
            panelRoot.SetActive(false);
        }

        /// <summary>
        /// Since IsOpen is static, clearing it here stops a destroyed panel, for example after a
        /// scene change, from leaving the flag stuck at true.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen)
            {
                IsOpen = false;
            }
        }

        public void Open()
        {
            IsOpen = true;
            panelRoot.SetActive(true);
        }

        public void Close()
        {
            IsOpen = false;
            panelRoot.SetActive(false);
        }

        /// <summary>
        /// Decides by the shared static flag, not by panelRoot's own active state.
        /// </summary>
        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }
    }
}
