/*
 * Instantiates one player prefab in Start, chosen by characterId and placed by the priority order
 * described below. It reads and then overwrites the GameManager player data, setting posScene,
 * posX and posY to where the player actually lands. A teleport target waits in static
 * SceneTeleporter fields and is consumed and cleared here before its point is looked up. Any early
 * return leaves the scene with no player and the data untouched.
 */
using MMO.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Gameplay
{
    /// <summary>
    /// 玩家生成器 ——「选的是哪个角色，就生成哪个形象」。
    ///
    /// 挂在 Game Scene 里的一个空物体上。运行时按 GameManager.Player.characterId（0 / 1 / 2）
    /// 从预制体列表里**取自己该取的那个**生成出来。
    ///
    /// 注意：角色选择是「进游戏前」挑的（characterId 存进存档），
    /// 所以这里**只按它生成**，不做选择，不弹角色选择界面。
    ///
    /// 出生**在哪儿**（优先级，从高到低）：
    ///   1. **传送点落地**（最高） —— 本场景正好有人在等着我们落脚：
    ///        先把目标写进 SceneTeleporter，进场景时直接取出来，落地后清掉它。
    ///        这是分支跳转最靠谱的来源：**位置是按下传送那一刻的精确状态**，
    ///        不像 posX/posY 那样靠自动保存「恰好」赶在切场景之前落盘，
    ///        所以**不能靠 posX/posY 做分支跳转**。
    ///        ★ 且「场景对得上」才用：SceneTeleporter 的静态字段跨场景存活，
    ///          上一回合留下的值进新场景时目标场景名对不上 → 自然被忽略。
    ///   2. **posScene == 本场景 的位置**   —— 「继续上次的探索」：自己就在这个场景里玩到一半
    ///        （断线重连、崩溃重开）→ 落回上次的位置。posX/posY 只被用于这一种续玩；
    ///        分支跳转走的是上面那条显式通道。
    ///   3. **默认出生点**（最低） —— posScene 不是这个场景（包括新号 posScene="" 的情况）：
    ///        从大厅走进副本、或第一次进游戏 → 落默认出生点，绝不靠 posX/posY 瞎猜。
    /// </summary>
    public class PlayerSpawner : MonoBehaviour
    {
        [Header("3 个玩家预制体（按 characterId：0=男 1=女 2=小孩）")]
        public GameObject boyPrefab;          // 男
        public GameObject girlPrefab;         // 女
        public GameObject childPrefab;        // 小孩（第三个角色）

        void Start()
        {
            var data = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (data == null)
            {
                Debug.LogWarning("[PlayerSpawner] 没有玩家数据（GameManager.Player 为空），不生成玩家");
                return;
            }

            GameObject prefab;
            // Only ids 0, 1 and 2 map to prefabs; any other id logs a warning and returns before
            // the position data is touched.
            switch (data.characterId)
            {
                case 0: prefab = boyPrefab; break;
                case 1: prefab = girlPrefab; break;
                case 2: prefab = childPrefab; break;
                default:
                    Debug.LogWarning($"[PlayerSpawner] 未知的 characterId = {data.characterId}，不生成玩家");
                    return;
            }

            if (prefab == null)
            {
                // Only reached with ids 0 to 2, so the final branch stands for id 2.
                string which = data.characterId == 0 ? "男孩(boyPrefab)"
                             : data.characterId == 1 ? "女孩(girlPrefab)"
                             : "小孩(childPrefab)";
                Debug.LogWarning($"[PlayerSpawner] {which} 预制体没拖，不生成玩家。请在 Game Scene 的 PlayerSpawner 上补拖");
                return;
            }

            Vector3 spawnPos;
            string currentScene = SceneManager.GetActiveScene().name;
            string spawnHow = "默认出生点";

            // A null pendingSceneName never equals the active scene's name, so without a pending
            // teleport this branch is skipped.
            if (SceneTeleporter.pendingSceneName == currentScene)
            {
                // 传送落地：用传送来前那一刻记下的落点名（ReturnPoint / RewardPoint / EntryPoint…）
                // 没记着就按 ReturnPoint
                string pointName = string.IsNullOrEmpty(SceneTeleporter.pendingPointName)
                    ? SceneTeleporter.DefaultReturnPointName : SceneTeleporter.pendingPointName;
                // Both fields are cleared before the Find, so a missing point still consumes the
                // teleport, and the next entry falls through to the saved or default position.
                SceneTeleporter.pendingSceneName = null;          // 用完清掉，免得影响下一次进入
                SceneTeleporter.pendingPointName = null;
                var target = GameObject.Find(pointName);
                if (target == null)
                {
                    Debug.LogWarning(
                        $"[PlayerSpawner] 在当前场景「{currentScene}」找不到落点物体「{pointName}」。"
                        + "请检查：① 落点物体在不在目标场景里；② 物体名和场景里的名字是否一字不差（含空格）；"
                        + "③ 落点物体是否处于激活状态（Inspector 顶部对勾没被取消）。"
                        + "本回先用默认出生点，不会卡住玩家");
                    // The spawner's own position serves as the default spawn point in every
                    // fallback.
                    spawnPos = transform.position;
                }
                else
                {
                    spawnPos = target.transform.position;
                    spawnHow = $"传送落点「{pointName}」";
                }
            }
            else if (data.posScene == currentScene)
            {
                // 自己在本场景里玩到一半 → 落回上次位置（续玩；存档坐标全为 0 时当没记过，用默认点）
                if (Mathf.Abs(data.posX) > 0.001f || Mathf.Abs(data.posY) > 0.001f)
                {
                    // Example: saved (0, 0.0005) counts as never recorded and takes the default
                    // point, while (3.2, 0) is restored, because either axis beyond 0.001 is
                    // enough.
                    spawnPos = new Vector3(data.posX, data.posY, 0f);
                    spawnHow = "断点续玩（存档位置）";
                }
                else
                {
                    spawnPos = transform.position;
                }
            }
            else
            {
                // 从大厅进副本 / 新号首次（posScene 为空或别的场景）→ 绝不靠 posX/posY 瞎猜
                spawnPos = transform.position;
            }

            // 落到实处：posScene **必须跟着实际落脚的场景走**，
            // 否则落点坐标会配上旧的 posScene 被存下，下次进场景被误判成「续玩」。
            data.posScene = currentScene;
            // Written before Instantiate, so the player data already matches the landing spot
            // whichever branch chose it.
            data.posX = spawnPos.x;          // 同步位置：自动存盘才会写对，退出/切场景才能续玩
            data.posY = spawnPos.y;

            // Rotation is reset to identity, and renaming drops the "(Clone)" suffix Unity gives
            // instantiated copies.
            var player = Instantiate(prefab, spawnPos, Quaternion.identity);
            player.name = prefab.name;
            Debug.Log($"[PlayerSpawner] 已生成玩家：{player.name}（characterId = {data.characterId}），出生方式：{spawnHow}，出生点 {spawnPos}", player);
        }
    }
}
