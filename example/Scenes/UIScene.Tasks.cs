using MMO.UI;
using UnityEngine;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// UIScene's task panel: the 任务 toggle button at the top left (next to the task line of the
    /// base HUD) and the panel it opens, with the village (村长任务) and cook (厨师任务) tabs side by
    /// side (the panel moves the running one first), the detail text and a close button.
    /// </summary>
    public static partial class UIScene
    {
        [SceneBuilder(Name, Order = 50)]
        static void BuildTaskPanel()
        {
            GameObject go = Stretch(Node("TaskPanel", Canvas.transform));
            Button("ToggleButton", go.transform, "任务", 80, -200, 120, 60, 0f, 1f);
            GameObject root = Panel("PanelRoot", go.transform, 0, 0, 900, 560);
            Text("TaskTitle", root.transform, "任务", 0, 240, 300, 50);
            GameObject tabs = Node("Tabs", root.transform, -320, 40, 200, 200);
            Button("VillageButton", tabs.transform, "村长任务", 0, 50, 200, 70);
            Button("CookButton", tabs.transform, "厨师任务", 0, -50, 200, 70);
            Text("DetailText", root.transform, "", 110, 0, 620, 420);
            Button("CloseButton", root.transform, "×", 420, 250, 50, 50);
            go.AddComponent<TaskPanel>();
        }
    }
}
