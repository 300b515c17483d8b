/*
 * Holds the state of one fill-in cell: the placed word, a locked flag and any running flash
 * coroutine, shown through a frame Image, an icon Image and a hint text. Awake binds missing parts
 * by child name and then calls Reset; the panel calls Reset and SetHint when preparing a question,
 * SetWord followed by MarkCorrect for an accepted card, and FlashWrong for a rejected one.
 * IsFilled depends only on the word, while locked is set only by MarkCorrect and cleared only by
 * Reset.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO.UI
{
    /// <summary>
    /// 一个填字格子（填字面板里的一个空格）。
    ///
    /// 搭法（单格预制体的样子）：
    ///   根物体（挂 WordFillSlot）
    ///         ├ Frame（Image，格子外框）
    ///         ├ Icon（Image，填进去的字图，空格时隐藏）
    ///         └ Hint（TextMeshProUGUI，提示文字，可留空；填了字后隐藏）
    ///
    ///   做法：在 Project 窗口找到这个预制体的「根物体」→ Inspector 最下面 Add Component → 搜「WordFillSlot」。
    /// </summary>
    public class WordFillSlot : MonoBehaviour
    {
        // ===================================================================
        //  Inspector 字段（留空则按子物体名字自动绑定）
        // ===================================================================
        [Header("=== 组件（留空则按子物体名字自动绑定）===")]
        [Tooltip("格子外框")]
        public Image frame;
        [Tooltip("填进去的字图")]
        public Image icon;
        [Tooltip("格子里的提示文字（目前不用，可留空）")]
        public TextMeshProUGUI hint;

        [Header("=== 颜色 ===")]
        [Tooltip("空槽的颜色")]
        public Color emptyColor = Color.white;
        [Tooltip("填对之后格子的颜色")]
        public Color correctColor = new Color(0.55f, 1f, 0.55f);
        [Tooltip("放错时闪一下的颜色")]
        public Color wrongColor = new Color(1f, 0.45f, 0.45f);
        [Tooltip("放错时闪烁持续几秒")]
        public float wrongFlashTime = 0.3f;

        // ===================================================================
        //  运行时状态
        // ===================================================================
        string word = "";
        bool locked = false;
        Coroutine flashRoutine;

        public string Word      { get { return word; } }

        /// <summary>格子里已经放了一个字</summary>
        public bool   IsFilled  { get { return !string.IsNullOrEmpty(word); } }

        /// <summary>已经判对、锁死不可再放</summary>
        public bool   IsLocked  { get { return locked; } }

        // ===================================================================
        //  生命周期
        // ===================================================================

        void Awake()
        {
            AutoBind();
            // Reset runs after binding, so the cell starts empty, with icon and hint hidden and
            // the frame in emptyColor.
            Reset();
        }

        /// <summary>按子物体名字模糊找组件</summary>
        void AutoBind()
        {
            if (frame == null) frame = FindChild<Image>("Frame");
            if (icon  == null) icon  = FindChild<Image>("Icon");
            if (hint  == null) hint  = FindChild<TextMeshProUGUI>("Hint");
        }

        T FindChild<T>(string namePart) where T : Component
        {
            // The same case-insensitive substring search over inactive objects that the panel
            // uses; the root object is searched as well.
            T[] comps = GetComponentsInChildren<T>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i].gameObject.name.IndexOf(namePart, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return comps[i];
            }
            return null;
        }

        /// <summary>清空格子（换一题用）</summary>
        public void Reset()
        {
            word = "";
            locked = false;
            // Stopping a running flash keeps an old DoFlash from repainting the frame after the
            // cell is reused.
            if (flashRoutine != null) { StopCoroutine(flashRoutine); flashRoutine = null; }

            if (icon != null)
            {
                icon.sprite = null;
                icon.enabled = false;
            }
            if (frame != null) frame.color = emptyColor;
            if (hint  != null) hint.gameObject.SetActive(false);
        }

        /// <summary>放入一个字（sp 为空时字照样记下，只是不显示字图）</summary>
        public void SetWord(string w, Sprite sp)
        {
            word = w;
            if (icon != null)
            {
                icon.sprite = sp;
                // A null sprite disables the icon while the word stays stored; the color goes back
                // to white so the sprite shows untinted.
                icon.enabled = (sp != null);
                icon.color = Color.white;
            }
            // 填进去之后不显示提示
            if (hint != null) hint.gameObject.SetActive(false);
        }

        /// <summary>设置提示文字（古诗面板用：空槽时显示「床」「前」等线索）</summary>
        public void SetHint(string hintText)
        {
            if (hint == null) return;
            // An empty hint hides the text object rather than showing a blank label.
            if (string.IsNullOrEmpty(hintText))
            {
                hint.gameObject.SetActive(false);
                return;
            }
            hint.text = hintText;
            hint.gameObject.SetActive(true);
        }

        /// <summary>判对：锁死格子，外框变色</summary>
        public void MarkCorrect()
        {
            locked = true;
            // Only the flag and frame change. The word has to be set separately through SetWord.
            // A running wrong flash is stopped so it cannot repaint the frame afterwards.
            if (flashRoutine != null) { StopCoroutine(flashRoutine); flashRoutine = null; }
            if (frame != null) frame.color = correctColor;
        }

        /// <summary>判错：闪一下提示</summary>
        public void FlashWrong()
        {
            // Without a frame there is nothing to color, so no coroutine starts, which also keeps
            // DoFlash from using a null frame.
            if (frame == null) return;
            // A second rejected card restarts the flash, so the full wrongFlashTime counts from
            // the latest drop.
            if (flashRoutine != null) StopCoroutine(flashRoutine);
            flashRoutine = StartCoroutine(DoFlash());
        }

        IEnumerator DoFlash()
        {
            frame.color = wrongColor;
            // Ends on emptyColor rather than correctColor because the panel triggers it only on an
            // empty cell; clearing flashRoutine records that no flash is running.
            yield return new WaitForSeconds(wrongFlashTime);
            // 回到空槽色
            frame.color = emptyColor;
            flashRoutine = null;
        }
    }
}
