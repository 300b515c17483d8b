/*
 * Moves the player to another scene, either when something carrying a MapPlayer enters this
 * trigger or when another script calls TravelTo. Both paths write the destination scene and
 * landing-point name into static fields, which survive the scene load, then ask GameManager to
 * load the scene. Only TravelTo saves first.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    public class SceneTeleporter : MonoBehaviour
    {
        [Tooltip("目标场景名（要与 Build Settings 里的场景名一字不差）")]
        public string targetSceneName;

        [Tooltip("返回出生点（已废弃，不再使用）：现在落点统一由【目标场景】里名为 ReturnPoint 的物体决定")]
        public Transform returnPoint;

        /// <summary>目标场景里的默认落点物体名（不可配置）。</summary>
        public const string DefaultReturnPointName = "ReturnPoint";

        // 静态变量用于跨场景传递：记下目标场景名 + 落点物体名
        public static string pendingSceneName;
        public static string pendingPointName;

        void OnTriggerEnter2D(Collider2D other)
        {
            // GetComponentInParent lets a collider on a child of the player trigger the move.
            MapPlayer player = other.GetComponentInParent<MapPlayer>();
            if (player == null) return;

            if (string.IsNullOrEmpty(targetSceneName)) return;

            pendingSceneName = targetSceneName;
            // The trigger path always records ReturnPoint, and the returnPoint field above is not
            // read.
            pendingPointName = DefaultReturnPointName;
            GameManager.Instance.LoadScene(targetSceneName);
        }

        /// <summary>
        /// 主动传送入口（供 RandomTeleporterNPC 等脚本调用）。
        /// 记下目标场景和落点物体名（为空用 ReturnPoint），存档后加载场景。
        /// </summary>
        public static void TravelTo(string sceneName, string pointName = null)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                Debug.LogError("[SceneTeleporter] 目标场景名为空，无法传送。请选中该 NPC，在 Inspector 的 Teleporter NPC 组件上填 targetSceneName");
                return;
            }
            if (GameManager.Instance == null)
            {
                Debug.LogError("[SceneTeleporter] 场景里找不到 GameManager（Instance 为空），无法传送。请确认当前场景里有挂 GameManager 的物体");
                return;
            }
            pendingSceneName = sceneName;
            // 为空 = 用组件默认的 ReturnPoint（传送砖不填也是这条规矩）；显式填了才按自定义名落点
            pendingPointName = string.IsNullOrEmpty(pointName) ? DefaultReturnPointName : pointName;
            // Saving before LoadScene means the saved state is the one from the scene being left.
            GameManager.Instance.SaveGame();   // 离开前先存档
            GameManager.Instance.LoadScene(sceneName);
        }
    }
}
