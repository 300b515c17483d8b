using MMO.Battle;
using MMO.Gameplay;
using UnityEngine;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// The village's ways into the instance hall (hmxjScene): the teleporter NPC 秘境引路人 at
    /// (-2, -4), within reach of where the hero starts (0, -1) and lands (2, -3), and a walk-on
    /// portal (SceneTeleporter, a trigger) at (-3, -7), z = 1 like the encounter zones. Both land at
    /// the hall's ReturnPoint.
    /// </summary>
    public static partial class GameScene
    {
        [SceneBuilder(Name, Order = 50)]
        static void BuildInstanceWay()
        {
            GameObject npc = Npc("HallTeleporterNpc", "秘境引路人", "语文秘境就在前面，要我送你过去吗？",
                                 -2f, -4f, Map.transform);
            var tele = npc.AddComponent<TeleporterNPC>();
            tele.targetSceneName = InstanceScenes.Hall;
            tele.dialogPrefab = InstanceScenes.TeleportConfirmPrefab();

            GameObject portal = World("HallPortal", -3f, -7f, Map.transform);
            portal.transform.position = new Vector3(-3f, -7f, 1f);
            Sprite(portal, "portal");
            Box(portal, 2f, 1f, trigger: true);
            portal.AddComponent<SceneTeleporter>().targetSceneName = InstanceScenes.Hall;
        }
    }
}
