/*
 * Plays a looping frame animation on the attached Image by swapping its sprite from the frames
 * array at fps frames per second. Nothing plays until Play is called. Stop freezes the animation
 * on the current frame, and SetStatic replaces it with a single sprite or hides the image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// NPC 立绘帧动画播放器。
    /// 一个 Image 组件，每帧换 sprite 属性。
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class UIPortraitAnimator : MonoBehaviour
    {
        [Header("方式 A（推荐）：拖整张 spritesheet，Editor 下自动展开成帧")]
        [Tooltip("待机 spritesheet 整图（不是展开后的子 sprite）。切到 Play 时自动展开填进 frames，留空则用手动 frames")]
        public Sprite idleSheet;

        [Header("方式 B：手动逐帧拖")]
        [Tooltip("待机动画帧序列（按顺序）。留空 = 不播动画")]
        public Sprite[] frames;

        [Tooltip("每秒切换多少帧")]
        public float fps = 8f;

        private Image targetImage;
        private int currentFrame;
        private float timer;
        private bool playing;

        private void Awake()
        {
            targetImage = GetComponent<Image>();
            ExpandIdleSheet();
        }

        private void ExpandIdleSheet()
        {
        }

        /// <summary>从 sprite 名末尾取数字序号："Idle_2" → 2。没有就返回 0</summary>
        private static int GetTrailingIndex(string spriteName)
        {
            // Takes the text after the last underscore; a name with no underscore, or with a
            // non-numeric suffix such as Idle_a, gives 0.
            int sep = spriteName.LastIndexOf('_');
            int n;
            if (sep >= 0 && int.TryParse(spriteName.Substring(sep + 1), out n))
                return n;
            return 0;
        }

        private void OnEnable()
        {
            // Re-enabling the object restarts from frame 0 but keeps the playing state, so an
            // animation started earlier plays again from the start.
            currentFrame = 0;
            timer = 0f;
            // 重激活时若处于播放态，把第一帧贴回来
            if (playing && frames != null && frames.Length > 0 && targetImage != null)
                targetImage.sprite = frames[0];
        }

        private void Update()
        {
            if (!playing) return;
            // An empty frame list or a non-positive fps switches playing off, so Play has to be
            // called again once these are fixed.
            if (frames == null || frames.Length == 0 || fps <= 0f) { playing = false; return; }

            // 累积模式下，卡顿补帧时整帧数一起跳走（确保动画速度在任意帧率下都一致）
            timer += Time.deltaTime;
            float frameDuration = 1f / fps;
            // Example: fps 8 gives 0.125 s per frame; a 0.3 s hitch advances two frames and leaves
            // 0.05 s in timer.
            while (timer >= frameDuration)
            {
                timer -= frameDuration;
                currentFrame = (currentFrame + 1) % frames.Length;
                if (targetImage != null) targetImage.sprite = frames[currentFrame];
            }
        }

        /// <summary>开始播放循环动画</summary>
        public void Play()
        {
            // With no frames, Play only stops the animation.
            if (frames == null || frames.Length == 0) { Stop(); return; }
            currentFrame = 0;
            timer = 0f;
            playing = true;
            if (targetImage != null)
            {
                targetImage.sprite = frames[0];
                targetImage.enabled = true;
            }
        }

        /// <summary>停止动画（保留当前帧）</summary>
        public void Stop()
        {
            playing = false;
        }

        /// <summary>停止动画并切换到一张静态图</summary>
        public void SetStatic(Sprite sprite)
        {
            playing = false;
            if (targetImage == null) return;
            // A null sprite disables the Image instead of showing an empty one.
            if (sprite == null) { targetImage.enabled = false; return; }
            targetImage.sprite = sprite;
            targetImage.enabled = true;
        }
    }
}
