using MMO.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// UIScene's writing panel (练习本): right-clicking 文房四宝 in the bag opens it. The player
    /// writes one character on the ink canvas, 写好了 lists up to three candidates, picking one
    /// turns a 文房四宝 into that word card. Hidden at load, as the scene keeps it.
    /// </summary>
    public static partial class UIScene
    {
        [SceneBuilder(Name, Order = 40)]
        static void BuildWritePanel()
        {
            GameObject panel = Panel("WritePanel", Canvas.transform, 0, 0, 640, 720);
            panel.GetComponent<Image>().sprite = Blank("write_panel_background");
            Text("Title", panel.transform, "练习本", 0, 320, 300, 50);

            // The ink canvas: a real 420x420 rect that the pen maps onto its 256x256 texture.
            RawImage ink = Node("InkCanvas", panel.transform, 0, 60, 420, 420).AddComponent<RawImage>();
            TextMeshProUGUI hint = Text("HintText", panel.transform, "", 0, -175, 600, 50);

            // Candidate cards are laid out in this row (a layout group in the Unity scene).
            var candidates = (RectTransform)Node("CandidateRoot", panel.transform, 0, -240, 600, 90).transform;

            Button confirm = Button("ConfirmButton", panel.transform, "写好了", -150, -310, 200, 60);
            Button clear = Button("ClearButton", panel.transform, "擦掉重写", 150, -310, 200, 60);
            Button close = Button("CloseButton", panel.transform, "×", 290, 330, 50, 50);

            var write = panel.AddComponent<WritePanel>();
            write.inkCanvas = ink;
            write.hintText = hint;
            write.confirmButton = confirm;
            write.clearButton = clear;
            write.closeButton = close;
            write.candidateRoot = candidates;
            write.candidatePrefab = CandidateCard();
            panel.SetActive(false);
        }

        /// <summary>A candidate card: a standard Button with its own background Image, the word's icon and the word below it.</summary>
        static GameObject CandidateCard()
        {
            GameObject card = Prefab("CandidateCard", typeof(RectTransform));
            ((RectTransform)card.transform).sizeDelta = new Vector2(90, 90);
            card.AddComponent<Image>().sprite = Blank("candidate_background");
            Image("Icon", card.transform, "word_placeholder", 0, 10, 64, 64);
            Text("Word", card.transform, "", 0, -35, 90, 30);
            card.AddComponent<Button>();
            return card;
        }
    }
}
