using MMO.Gameplay;
using MMO.UI;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// The village's task NPCs: a villager (help tasks: VillagerNPC with its dialog prefab), two
    /// students whose names QuizBank knows (study tasks: StudentNPC with its dialog and the shared
    /// quiz prefab; only the one the task names gets a quiz) and the cook (CookNPC with the CookPanel
    /// prefab). Each is an NPC of <see cref="VillageParts.Npc"/> (NpcInteraction for the name, line and
    /// hover light, a NpcNameLabel) whose own script takes the click. All stand within reach of the
    /// hero's landing point (0, -1).
    /// </summary>
    public static partial class GameScene
    {
        [SceneBuilder(Name, Order = 40)]
        static void BuildTaskNpcs()
        {
            Npc("VillagerNpc", "王大妈", "今天天气真好，村口的菜又新鲜又便宜。", 0.5f, -4.5f, Map.transform)
                .AddComponent<VillagerNPC>().villagerDialogPrefab = TaskParts.VillagerDialog();

            GameObject quiz = TaskParts.Quiz();
            GameObject studentDialog = TaskParts.StudentDialog();
            foreach (var (obj, student, x, y) in new[] { ("StudentNpc", "明轩", 3f, -4f), ("Student2Npc", "静雯", 0f, 3.5f) })
            {
                var s = Npc(obj, student, "我在写作业呢。", x, y, Map.transform).AddComponent<StudentNPC>();
                s.studentDialogPrefab = studentDialog;
                s.quizPrefab = quiz;
            }

            Npc("CookNpc", "厨师", "厨房忙不过来啦！", -4.5f, -1f, Map.transform)
                .AddComponent<CookNPC>().cookDialogPrefab = TaskParts.CookDialog();
        }
    }

    /// <summary>The prefabs the task NPCs' fields point at; the code finds their children by name.</summary>
    static class TaskParts
    {
        /// <summary>A dialog box at the bottom of the screen (the root is the panel the code switches).</summary>
        static GameObject Box(string name, float w = 1100, float h = 340)
        {
            GameObject root = Prefab(name, typeof(RectTransform));
            var rt = (RectTransform)root.transform;
            rt.anchoredPosition = new Vector2(0, -300);
            rt.sizeDelta = new Vector2(w, h);
            root.AddComponent<Image>();
            return root;
        }

        static void Talk(Transform box)
        {
            Image("PortraitImage", box, null, -420, 0, 200, 240);
            Text("NpcNameText", box, "", -120, 120, 300, 50);
            Text("DialogText", box, "", 120, 40, 700, 100);
        }

        /// <summary>The villager's dialog: portrait, name, line; give (给她) and leave.</summary>
        public static GameObject VillagerDialog()
        {
            GameObject root = Box("VillagerDialog");
            Talk(root.transform);
            Button("GiveButton", root.transform, "给她", 160, -100, 180, 60);
            Button("LeaveButton", root.transform, "离开", 400, -100, 180, 60);
            root.AddComponent<VillagerDialogPanel>();
            return root;
        }

        /// <summary>The student's dialog: portrait, name, line; tutor (辅导) and leave.</summary>
        public static GameObject StudentDialog()
        {
            GameObject root = Box("StudentDialog");
            Talk(root.transform);
            Button("TutorButton", root.transform, "辅导", 160, -100, 180, 60);
            Button("LeaveButton", root.transform, "离开", 400, -100, 180, 60);
            root.AddComponent<StudentDialogPanel>();
            return root;
        }

        /// <summary>The quiz: the question and four option buttons.</summary>
        public static GameObject Quiz()
        {
            GameObject root = Prefab("QuizPanel", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(900, 620);
            root.AddComponent<Image>();
            Text("QuestionText", root.transform, "", 0, 220, 840, 120);
            for (int i = 0; i < 4; i++)
                Button("OptionButton" + (i + 1), root.transform, "", 0, 90 - i * 90, 760, 70);
            root.AddComponent<QuizPanel>();
            return root;
        }

        /// <summary>The cook's panel: help (claim), deliver, leave.</summary>
        public static GameObject CookDialog()
        {
            GameObject root = Box("CookDialog");
            Text("CookName", root.transform, "厨师", -120, 120, 300, 50);
            Text("CookLine", root.transform, "厨房忙不过来啦！帮我买齐食材，或者把老鼠叼走的调料夺回来。", 120, 40, 700, 100);
            Button("HelpButton", root.transform, "我来帮帮你", -120, -100, 200, 60);
            Button("DeliverButton", root.transform, "做好了给你", 120, -100, 200, 60);
            Button("LeaveButton", root.transform, "离开", 360, -100, 180, 60);
            root.AddComponent<CookPanel>();
            return root;
        }
    }
}
