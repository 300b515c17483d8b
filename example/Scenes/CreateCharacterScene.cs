/*
 * Builds the character creation scene at build time. For each look index from 0 to 2 it makes a
 * thumbnail button with a highlight child that ignores the pointer, and a large portrait image
 * driven by a UIPortraitAnimator, filling four arrays in the same index order. A
 * CreateCharacterPanel receives those arrays along with the name input, the enter and back buttons
 * and the tip text. An EventSystem is added last.
 */
using MMO.UI;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// Character creation: three head thumbnails (0 boy, 1 girl, 2 child) with their highlights,
    /// one big animated portrait per look, the name field, enter and back buttons.
    /// </summary>
    public static class CreateCharacterScene
    {
        /// <summary>
        /// These three tables run in parallel: index i picks the sprite key, the thumbnail name and
        /// the portrait name of one look, so they must keep the same length and order.
        /// </summary>
        static readonly string[] Looks = { "boy", "girl", "child" };
        static readonly string[] Thumbs = { "BoyThumb", "GirlThumb", "ChildThumb" };
        static readonly string[] Bigs = { "BoyPortrait", "GirlPortrait", "ChildPortrait" };

        [SceneBuilder("CreateCharacterScene", Order = 0)]
        static void Base()
        {
            GameObject canvas = Canvas();
            GameObject panel = Panel("CreateCharacterPanel", canvas.transform);
            var thumbButtons = new Button[3];
            var highlights = new GameObject[3];
            var bigPortraits = new UIPortraitAnimator[3];
            var thumbs = new Sprite[3];
            for (int i = 0; i < 3; i++)
            {
                thumbs[i] = Blank("thumb_" + Looks[i]);
                // Thumbnails sit 200 apart starting at x = -200, so i = 2 lands at x = 200.
                thumbButtons[i] = Button(Thumbs[i], panel.transform, null, -200 + i * 200, 380, 160, 160);
                thumbButtons[i].GetComponent<Image>().sprite = thumbs[i];
                Image hl = Image("Highlight", thumbButtons[i].transform, "thumb_highlight", 0, 0, 176, 176);
                hl.raycastTarget = false;
                highlights[i] = hl.gameObject;
                // Each big portrait has its own place; the one picked plays its idle frames.
                Image big = Image(Bigs[i], panel.transform, "portrait_" + Looks[i], -500, -50, 420, 620);
                big.raycastTarget = false;
                var anim = big.gameObject.AddComponent<UIPortraitAnimator>();
                // For i = 1 this asks Frames for four frames from the key girl_idle, which the
                // animator shows at 8 per second.
                anim.frames = Frames(Looks[i] + "_idle", 4);
                anim.fps = 8f;
                bigPortraits[i] = anim;
            }
            var create = panel.AddComponent<CreateCharacterPanel>();
            create.thumbButtons = thumbButtons;
            create.thumbHighlights = highlights;
            create.bigPortraits = bigPortraits;
            create.thumbs = thumbs;
            create.nameInput = InputField("NameInput", panel.transform, "请输入角色名", 300, 0, 480, 70);
            create.enterGameButton = Button("EnterGameButton", panel.transform, "进入游戏", 300, -300, 260, 80);
            create.backButton = Button("BackButton", panel.transform, "返回", -800, -480, 200, 80);
            create.tipText = Text("TipText", panel.transform, "", 300, -150, 800, 50);
            EventSystem();
        }
    }
}
