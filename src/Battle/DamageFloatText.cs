/*
 * Shows one floating combat number that rises, pops, fades and then destroys its own GameObject.
 * Awake caches the child TMP_Text label and the object's starting local scale. PlayDamage or
 * PlayRecover picks the text, color and scale multiplier and hands them to Play, which nudges the
 * object sideways, styles the label and starts PlayRoutine. The coroutine eases the position
 * upward and shrinks the object from its pop size to the target scale. It lowers alpha during the
 * final fade window and destroys the object when the duration ends, so each instance plays once.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// 战斗飘字：伤害 / 暴击 / 治疗飘字。
    ///
    /// 用法：实例化预制体后调用
    /// PlayDamage(damage, isCrit)（治疗时调用 PlayRecover(amount, isMana)）。
    ///
    /// 预制体搭法（做进 BattleDamageFloatText.prefab，挂本组件）：
    /// 1. 根物体：RectTransform + Canvas（World Space）+ 本组件
    /// 2. 子物体："Label"：带 TextMeshProUGUI（需 TMP Essentials 已导入），
    ///    字号 28、粗体、居中、描边写 0~1（在本组件「颜色」分组的描边宽度里改）
    /// </summary>
    public class DamageFloatText : MonoBehaviour
    {
        /// <summary>
        /// 伤害飘字样式控制：
        /// - 暴击颜色：更亮/更红/带橙色，让玩家一眼看到暴击；
        /// - 颜色按飘字类型自动切换（绿色=回血、蓝色=回蓝）；
        /// - 描边让数字在任何背景上都清楚。
        /// </summary>
        [Header("颜色（按飘字类型自动切）")]
        [Tooltip("普通伤害颜色（默认红色）")]
        public Color normalDamageColor = new Color(1f, 0.15f, 0.1f, 1f);
        [Tooltip("暴击颜色（默认橙色）")]
        public Color critColor = new Color(1f, 0.6f, 0.1f, 1f);
        [Tooltip("回血颜色（默认绿色，显示 +N）")]
        public Color healColor = new Color(0.25f, 1f, 0.35f, 1f);
        [Tooltip("回蓝颜色（默认蓝色，显示 +N）")]
        public Color manaColor = new Color(0.35f, 0.7f, 1f, 1f);
        [Tooltip("暴击放大倍率（1.4 = 暴击比普通大 40%）")]
        public float critScaleMultiplier = 1.4f;
        [Tooltip("描边宽度（0 = 不描边；取值 0~1，相对字号的比例）")]
        public float outlineWidth = 0.15f;
        [Tooltip("描边颜色")]
        public Color outlineColor = new Color(0f, 0f, 0f, 1f);

        [Header("文字样式")]
        [Tooltip("伤害是否显示减号（如 -15）；false = 只显示数字")]
        public bool showMinusSign = false;

        [Header("动画")]
        [Tooltip("向上飘多高（世界单位）")]
        public float upHeight = 1.2f;
        [Tooltip("总显示时长（秒），播完自动销毁")]
        public float duration = 0.9f;
        [Tooltip("最后多少秒开始淡出（必须小于总显示时长）")]
        public float fadeOutTime = 0.35f;
        [Tooltip("开场弹出倍率（1.25 = 先放大 25% 再弹回原大小）")]
        public float popScale = 1.25f;
        [Tooltip("弹出回弹时长（秒）")]
        public float popTime = 0.15f;
        [Tooltip("左右随机偏移范围（世界单位）：连击时数字不叠在一起；0 = 不随机")]
        public float sideShake = 0.25f;

        private TMP_Text label;
        /// <summary>
        /// Captured in Awake so that crit scaling multiplies the prefab's own scale rather than
        /// Vector3.one.
        /// </summary>
        private Vector3 baseScale = Vector3.one;

        void Awake()
        {
            // Passing true also finds a Label child that starts inactive. With no label, Play
            // still runs the motion and the destroy, but nothing is visible.
            label = GetComponentInChildren<TMP_Text>(true);
            // Read here, before any Play call changes localScale.
            baseScale = transform.localScale;
            if (label == null)
            {
                Debug.LogWarning("[Battle] 飘字模板上没找到 TextMeshPro 文字，飘字不会显示。做法见 DamageFloatText 组件注释");
            }
            // 飘字必须飘在世界坐标的战斗画面上：如果做成了 Screen Space - Overlay，
            // transform.position 不起作用，会飘在屏幕固定位置或看不见。
            Canvas c = GetComponent<Canvas>();
            if (c != null && c.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                Debug.LogWarning("[Battle] 飘字模板的 Canvas 是 Screen Space - Overlay，飘在世界坐标上会错位/看不见，请改成 World Space");
            }
        }

        /// <summary>
        /// 设置伤害飘字：普通红字、暴击橙字放大，按 showMinusSign 控制是否显示减号。
        /// </summary>
        public void PlayDamage(int damage, bool isCrit)
        {
            // With showMinusSign on, a damage of 15 becomes "-15"; with it off, the text is just
            // "15".
            string text = (showMinusSign ? "-" : "") + damage.ToString();
            // A crit uses critColor and scales to critScaleMultiplier times baseScale, for example
            // 1.4 times.
            Play(text, isCrit ? critColor : normalDamageColor, isCrit ? critScaleMultiplier : 1f);
        }

        /// <summary>
        /// 设置回血 / 回蓝飘字：绿色/蓝色，显示 +N，不放大。
        /// </summary>
        public void PlayRecover(int amount, bool isMana)
        {
            string text = "+" + amount.ToString();
            Play(text, isMana ? manaColor : healColor, 1f);
        }

        void Play(string text, Color color, float scaleMultiplier)
        {
            if (sideShake > 0f)
            {
                // The offset is applied once, before PlayRoutine reads startPos, so the rise
                // starts from the shifted point. With sideShake 0.25, x moves by anywhere from
                // -0.25 to +0.25.
                transform.position += new Vector3(Random.Range(-sideShake, sideShake), 0f, 0f);
            }
            if (label != null)
            {
                label.text = text;
                label.color = color;
                // Forces full opacity at the start, whatever alpha the chosen color carries.
                label.alpha = 1f;
                label.raycastTarget = false;
                // When outlineWidth is 0 the label keeps whatever outline the prefab already had.
                if (outlineWidth > 0f)
                {
                    label.outlineWidth = outlineWidth;
                    label.outlineColor = outlineColor;
                }
            }
            StartCoroutine(PlayRoutine(scaleMultiplier));
        }

        IEnumerator PlayRoutine(float scaleMultiplier)
        {
            Vector3 startPos = transform.position;
            Vector3 endPos = startPos + Vector3.up * upHeight;
            Vector3 targetScale = baseScale * scaleMultiplier;
            // Floored at 0.01 so that elapsed / total below never divides by zero.
            float total = Mathf.Max(0.01f, duration);
            float fade = Mathf.Clamp(fadeOutTime, 0f, total);
            // The 0.01 floor keeps elapsed / pop defined, and the cap keeps the pop inside the
            // total duration.
            float pop = Mathf.Clamp(popTime, 0.01f, total);
            float elapsed = 0f;
            // Starts oversized so the first frames shrink back toward targetScale.
            transform.localScale = targetScale * popScale;
            while (elapsed < total)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / total);
                // A quadratic ease-out: at t = 0.5, ease = 0.75, so three quarters of the rise
                // happens in the first half.
                float ease = 1f - Mathf.Pow(1f - t, 2f);
                transform.position = Vector3.Lerp(startPos, endPos, ease);
                // With popScale 1.25 and pop 0.15, at elapsed 0.075 the scale is 1.125 times
                // targetScale. After pop ends it stays at targetScale.
                transform.localScale = elapsed < pop
                    ? targetScale * Mathf.Lerp(popScale, 1f, elapsed / pop)
                    : targetScale;
                if (label != null && elapsed > total - fade)
                {
                    // With total 0.9 and fade 0.35, fading begins after 0.55 s. At elapsed 0.725,
                    // alpha = 0.175 / 0.35 = 0.5.
                    label.alpha = Mathf.Clamp01((total - elapsed) / fade);
                }
                yield return null;
            }
            // Runs once the loop has covered the full duration, so the text removes itself without
            // any outside cleanup.
            Destroy(gameObject);
        }
    }
}
