using MMO.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Gameplay
{
    /// <summary>
    /// 场景里的那个「玩家」——只管 移动钳在地图范围内 和 记下当前在哪个场景（为了断点续玩）。
    ///
    /// 「谁来出生」和「出生在哪」不是一回事，所以拆成两个脚本：
    /// - 本脚本 = 在场景里**已经有**一个玩家了：继续管移动范围 + 记下自己在哪个场景。
    /// - PlayerSpawner = 运行时按「玩家选的角色」生成对应形象 + 定好出生点位置。
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public class MapPlayer : MonoBehaviour
    {
        [Header("引用")]
        public MapBoundary mapBoundary;        // 可选，地图边界

        PlayerController controller;
        PlayerData player;

        void Awake()
        {
            controller = GetComponent<PlayerController>();
        }

        void Start()
        {
            // ★ 这句最关键：记下「现在人在哪个场景」。
            //   它把 posScene 指向的是**当前真正的那个场景**，而不是存档里之前记的值。
            //
            //   记在 Start 里而不是 OnEnable 里：保证 PlayerSpawner 那边的逻辑（判定要不要
            //   用存档位置覆盖出生点）已经跑完，我们这里拿到的是它摆好的最终位置，
            //   不会在它之前就把 posX / posY 刷成默认出生点。
            if (GameManager.Instance != null)
                player = GameManager.Instance.Player;

            string currentScene = SceneManager.GetActiveScene().name;

            if (player != null)
            {
                player.posScene = currentScene;

                // 回到大厅 = 「结束逛这个副本」了：重置副本问答。
                if (InstanceSceneTable.IsHall(currentScene))
                {
                    player.ResetInstanceQuizzes();
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so movement from this frame is clamped before the
        /// position is recorded.
        /// </summary>
        void LateUpdate()
        {
            // 限制在地图范围内。
            if (mapBoundary != null)
                transform.position = mapBoundary.ClampPosition(transform.position);

            // 持续记录自己在场景里的当前位置
            if (player != null)
            {
                // PlayerSpawner reads these when resuming in the same scene. If GameManager was
                // missing at Start, player stays null and nothing is recorded.
                player.posX = transform.position.x;
                player.posY = transform.position.y;
            }
        }
    }
}
