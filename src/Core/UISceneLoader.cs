/*
 * Loads a named UI scene additively on top of the current scene, either from this component's
 * Start or from any caller through the static EnsureLoaded. It returns the load operation, or null
 * when the name is empty, the scene is already loaded or active, or the name is the frame scene on
 * Android.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Core
{
    public class UISceneLoader : MonoBehaviour
    {
        [Header("UI 场景名（与 SceneManager 里保存的名字一致）")]
        public string uiSceneName = "UIScene";

        void Start()
        {
            EnsureLoaded(uiSceneName);
        }

        /// <summary>进任意主场景时调用，确保 UIScene 已 additive 叠加。</summary>
        public static AsyncOperation EnsureLoaded(string uiSceneName = "UIScene")
        {
            if (string.IsNullOrEmpty(uiSceneName))
                return null;

            // FrameScene 的边框是按 1920 宽硬编码的，安卓机宽屏会露边，所以安卓版不加载。
            if (uiSceneName == "FrameScene"
                && Application.platform == RuntimePlatform.Android)
            {
                Debug.Log("[UISceneLoader] 安卓版跳过加载 FrameScene（1920 硬编码边框，宽屏会露边）");
                return null;
            }
            // Prevents a second additive copy when several main scenes or components request the
            // same UI scene.
            if (SceneManager.GetSceneByName(uiSceneName).isLoaded)
                return null;
            if (SceneManager.GetActiveScene().name == uiSceneName)
                return null;

            AsyncOperation op = SceneManager.LoadSceneAsync(uiSceneName, LoadSceneMode.Additive);
            Debug.Log($"[UISceneLoader] Additive 加载 UI 场景: {uiSceneName}");
            return op;
        }
    }
}
