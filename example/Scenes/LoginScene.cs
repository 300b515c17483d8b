using MMO.UI;
using UnityEngine;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>The first scene: the login panel, which in the single-player game is one 开始游戏 button.</summary>
    public static class LoginScene
    {
        [SceneBuilder("LoginScene", Order = 0)]
        static void Base()
        {
            GameObject canvas = Canvas();
            GameObject panel = Panel("LoginPanel", canvas.transform);
            Text("Title", panel.transform, "识字大冒险", 0, 250, 800, 120);
            // LoginPanel finds its button by the name LoginButton (a direct child) and its label inside it.
            Button("LoginButton", panel.transform, "登 录", 0, -80, 320, 90);
            var login = panel.AddComponent<LoginPanel>();
            login.tipText = Text("TipText", panel.transform, "", 0, -200, 800, 50);
            login.versionText = Text("VersionText", panel.transform, "", 860, -510, 200, 40);
            EventSystem();
        }
    }
}
