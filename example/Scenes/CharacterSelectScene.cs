/*
 * Builds the character select scene as its order-0 scene builder. It makes a canvas and a panel,
 * then six slot buttons, each with a CharacterSlotUI wired to its frame, highlight, portrait and
 * two text lines. A CharacterSelectPanel on the panel receives the slots, three portrait sprites,
 * the three buttons and the tip text, and an EventSystem is added last.
 */
using MMO.UI;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>Character select: six slot frames (Slot1..Slot6), enter, create and back buttons.</summary>
    public static class CharacterSelectScene
    {
        [SceneBuilder("CharacterSelectScene", Order = 0)]
        static void Base()
        {
            GameObject canvas = Canvas();
            GameObject panel = Panel("CharacterSelectPanel", canvas.transform);
            var slots = new CharacterSlotUI[6];
            for (int i = 0; i < 6; i++)
            {
                // Two rows of three frames.
                float x = -600 + (i % 3) * 600, y = 220 - (i / 3) * 420;
                // The column is i % 3 and the row is i / 3. For i = 4, x = -600 + 600 = 0 and y =
                // 220 - 420 = -200, which is the middle frame of the lower row.
                Button b = Button("Slot" + (i + 1), panel.transform, null, x, y, 360, 380);
                var slot = b.gameObject.AddComponent<CharacterSlotUI>();
                slot.frame = b.GetComponent<Image>();
                slot.frame.sprite = Blank("slot_frame");
                slot.highlight = Image("Highlight", b.transform, "slot_highlight", 0, 0, 380, 400);
                // The overlay images are not raycast targets, so the pointer reaches the slot's
                // own button.
                slot.highlight.raycastTarget = false;
                slot.portrait = Image("Portrait", b.transform, null, 0, 30, 240, 280);
                slot.portrait.raycastTarget = false;
                slot.nameText = Text("NameText", b.transform, "", 0, -140, 300, 40);
                slot.infoText = Text("InfoText", b.transform, "", 0, -175, 300, 30);
                slots[i] = slot;
            }
            var select = panel.AddComponent<CharacterSelectPanel>();
            select.slots = slots;
            select.portraits = new[] { Blank("portrait_boy"), Blank("portrait_girl"), Blank("portrait_child") };
            select.enterGameButton = Button("EnterGameButton", panel.transform, "进入游戏", 700, -480, 260, 80);
            select.createButton = Button("CreateButton", panel.transform, "创建角色", 400, -480, 260, 80);
            select.backButton = Button("BackButton", panel.transform, "返回", -800, -480, 200, 80);
            select.tipText = Text("TipText", panel.transform, "", 0, -400, 800, 50);
            EventSystem();
        }
    }
}
