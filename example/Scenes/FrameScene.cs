using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>"FrameScene": the decorative frame the battle loads on top (nothing on it catches clicks).</summary>
    public static class FrameScene
    {
        [SceneBuilder("FrameScene", Order = 0)]
        static void Build()
        {
            Transform c = Canvas("FrameCanvas", 50).transform;
            Image frame = Image("Frame", c, "battle_frame", 0, 0, 1920, 1080);
            frame.raycastTarget = false;
        }
    }
}
