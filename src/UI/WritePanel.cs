/*
 * Runs a handwriting panel. The player draws with the mouse onto a square RGBA texture shown in a
 * RawImage, WriteRecognizer turns that texture into up to candidateCount matches, and picking one
 * trades one writing material for that word's card in the backpack. Setup runs once through
 * EnsureInit, called from both Awake and Open: it binds empty fields by child name, adds button
 * listeners and allocates the texture. Open wipes ink and candidates, stops the player and builds
 * the recognizer; Close hides the panel and fires the one-shot finished callback. A static list of
 * live panels lets other code ask Active or IsOpen without holding a reference.
 */
using System;
using System.Collections.Generic;
using MMO.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 练习本写字面板（玩家自己写，写出字再认）。
    ///
    /// 口味（项目负责人定）：
    /// - 字是「认出来的」，哪个字近就给哪个，可能认错。不求 100%，靠「写好容易认」引导。
    /// - 写完几个候选字，让玩家挑一个 = 哪个字就拿哪张卡。
    ///
    /// 流程：
    /// 1. 打开面板 → 玩家在画布区按住鼠标写一个字
    /// 2. 点「写好了」→ 拿 WriteRecognizer 分辨 → 显示 3 个候选字小卡
    /// 3. 玩家点一个 → 消耗 1 个《文房四宝》→ 获得那个字的字卡 → 关面板
    /// 4. 画错了点「擦掉重写」，文房四宝不扣
    ///
    /// 场景里要有（见各字段 Tooltip）：写字用的 RawImage 画布 / 两个按钮 / 一个候选字容器 / 提示文字。
    /// 画布、按钮、提示文字和候选字容器能自动找（名字带 Canvas / Confirm / Clear / Close / Hint / Candidate 的）；
    /// 候选小卡预制体没法自动找，场景建好后去 Inspector 拖一下。
    /// </summary>
    public class WritePanel : MonoBehaviour
    {
        [Tooltip("画布分辨率（正方形）。越大越精细，256 够用，不用改")]
        public int canvasSize = 256;
        [Tooltip("笔迹粗细 = 画布边长的百分之多少。调大 = 笔画粗，更容易认（0.05 = 5%）")]
        public float penWidthRatio = 0.05f;
        [Tooltip("一次给几个候选（默认 3 个）")]
        public int candidateCount = 3;

        [Header("=== 写字画布 ===")]
        [Tooltip("写字用的 RawImage（笔迹画在它上面）。名字含 Canvas / 画布 会自动绑定")]
        public RawImage inkCanvas;

        [Header("=== 按钮 ===")]
        [Tooltip("「写好了」按钮。名字含 Confirm / 写好 会自动绑定")]
        public Button confirmButton;
        [Tooltip("「擦掉重写」按钮。名字含 Clear / 清空 / 擦掉 会自动绑定")]
        public Button clearButton;
        [Tooltip("「关闭」按钮。名字含 Close / 关闭 会自动绑定")]
        public Button closeButton;

        [Header("=== 候选字 ===")]
        [Tooltip("候选字容器（挂 HorizontalLayoutGroup 让它们排一排）")]
        public RectTransform candidateRoot;
        [Tooltip("候选小卡预制体：Button + 子物体 Image（字图）+ 子物体 TMP（字）")]
        public GameObject candidatePrefab;

        [Header("=== 提示 ===")]
        [Tooltip("提示文字（名字含 Hint / 提示 会自动绑定）")]
        public TextMeshProUGUI hintText;

        [Tooltip("打开面板时的提示语")]
        public string hintStart = "在框里写一个字，写完点「写好了」。";
        [Tooltip("没认出来时的提示语（材料不扣）")]
        public string hintUnknown = "这个没认出来，擦掉重写吧（文房四宝没扣）。";
        [Tooltip("认出来了，让你挑一个是哪个字")]
        public string hintPickOne = "写得挺像！点一下你写的是哪个字。";
        [Tooltip("拿到字卡的提示，{0} = 那个字")]
        public string hintGotCardFormat = "写好啦，获得字卡「{0}」×1。";
        [Tooltip("背包满了，字卡放不下（材料不扣）")]
        public string hintBagFull = "背包满了，字卡放不下（文房四宝没扣）。";
        [Tooltip("一笔没画就点写好了")]
        public string hintEmpty = "还没写字呢，先在框里写一笔。";
        [Tooltip("文房四宝不够了")]
        public string hintNoMaterial = "文房四宝用完了，去副本打怪能掉。";

        static readonly List<WritePanel> allPanels = new List<WritePanel>();

        public static WritePanel Active
        {
            get
            {
                // The first registered live panel wins. Awake does not run on a panel that starts
                // inactive, so the list may be empty; the fallback search includes inactive
                // objects and registers what it finds.
                for (int i = 0; i < allPanels.Count; i++)
                    if (allPanels[i] != null) return allPanels[i];
                var f = FindObjectOfType<WritePanel>(true);
                if (f != null && !allPanels.Contains(f)) allPanels.Add(f);
                return f;
            }
        }

        public static bool IsOpen
        {
            get
            {
                var p = Active;
                // Uses activeSelf, so a panel switched on under an inactive parent still counts as
                // open.
                return p != null && p.gameObject.activeSelf;
            }
        }

        Texture2D ink;
        /// <summary>
        /// Default Color32 values are fully transparent, so copying this array over the texture
        /// wipes it in one SetPixels32 call.
        /// </summary>
        Color32[] blank;
        /// <summary>
        /// Set by DrawDot so that Update uploads the texture at most once per frame, however many
        /// dots were stamped.
        /// </summary>
        bool dirty;
        bool drawing;
        Vector2 lastPos;
        /// <summary>
        /// True at start and after ClearInk; DrawDot sets it false, and OnConfirmClicked refuses to
        /// recognize while it is true.
        /// </summary>
        bool inkCleared = true;
        /// <summary>
        /// Keeps listeners from being added twice, since both Awake and Open call EnsureInit.
        /// </summary>
        bool initialized;

        System.Action onFinished;
        // 认出来、拿到字卡后会调它，把那行提示交出去。
        // 放空 = 只记进物品栏。
        public Action<string> onResult;
        readonly List<GameObject> spawned = new List<GameObject>();
        PlayerController player;

        void Awake()
        {
            if (!allPanels.Contains(this)) allPanels.Add(this);
            EnsureInit();
        }

        void EnsureInit()
        {
            if (initialized) return;
            initialized = true;
            AutoBind();
            BindButtons();
            CreateInk();
        }

        void OnDestroy()
        {
            allPanels.Remove(this);
            if (ink != null) Destroy(ink);
        }

        // ---------------- 流程 ----------------

        void Update()
        {
            if (inkCanvas == null || !gameObject.activeSelf) return;
            // Mouse input is read directly rather than through UI events; a press outside the
            // canvas starts no stroke because ScreenToInk rejects it.
            if (Input.GetMouseButtonDown(0))
            {
                if (ScreenToInk(Input.mousePosition, out var p))
                {
                    drawing = true;
                    lastPos = p;
                    DrawDot((int)p.x, (int)p.y);
                }
            }
            else if (Input.GetMouseButton(0) && drawing)
            {
                // Frames spent outside the canvas are skipped without ending the stroke, so
                // re-entering draws a straight line from the last point that was inside.
                if (ScreenToInk(Input.mousePosition, out var p))
                {
                    DrawLine(lastPos, p);
                    lastPos = p;
                }
            }
            else if (Input.GetMouseButtonUp(0))
            {
                drawing = false;
            }

            if (dirty)
            {
                // Apply(false) uploads the pixels without regenerating mipmaps, which this texture
                // does not have.
                ink.Apply(false);
                dirty = false;
            }
        }

        public void Open(System.Action finished = null)
        {
            // Replaces any stored callback, so one left by an earlier Open that never reached
            // Close is dropped uncalled.
            onFinished = finished;
            EnsureInit();
            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();

            ClearCandidates();
            ClearInk();
            gameObject.SetActive(true);
            // Build runs on every Open; when the recognizer is not Ready the panel still opens and
            // shows a fallback hint.
            WriteRecognizer.Build();
            SetHint(WriteRecognizer.Ready ? hintStart : "字库没加载（Resources/WordIcons 下没图），暂时写不了字。");
        }

        public void Close()
        {
            ClearCandidates();
            gameObject.SetActive(false);
            // Cleared before invoking, so a callback that reopens the panel with a new callback
            // keeps that new one.
            var done = onFinished;
            onFinished = null;
            done?.Invoke();
        }

        void OnConfirmClicked()
        {
            if (inkCleared)
            {
                SetHint(hintEmpty);
                return;
            }
            ClearCandidates();
            var matches = WriteRecognizer.Recognize(ink, candidateCount);
            // With no match the ink is kept, so the player can add strokes or clear it, and no
            // material is taken.
            if (matches.Count == 0)
            {
                SetHint(hintUnknown);
                return;
            }
            SetHint(hintPickOne);
            ShowCandidates(matches);
        }

        void OnClearClicked()
        {
            ClearCandidates();
            ClearInk();
            SetHint(hintStart);
        }

        void OnCandidateChosen(string word)
        {
            var data = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Without player data the click does nothing and the candidates stay on screen.
            if (data == null) return;

            // Material is taken before the card is granted; if the backpack then refuses the card,
            // one material is added back, so a full bag costs nothing.
            if (!data.RemoveItemById(WriteMaterialTable.ID, 1))
            {
                SetHint(hintNoMaterial);
                ClearCandidates();
                return;
            }

            string itemId = WordCardTable.WordToItemId(word);
            if (!data.AddItemToBackpack(itemId, word, "", WordCardTable.MAX_STACK))
            {
                // 拿不到字卡 → 文房四宝退回去，别让玩家写了半天白扣。
                data.AddItemToBackpack(WriteMaterialTable.ID,
                    WriteMaterialTable.NAME, WriteMaterialTable.Description, WriteMaterialTable.MAX_STACK);
                SetHint(hintBagFull);
                ClearCandidates();
                return;
            }

            string tip = string.Format(hintGotCardFormat, word);
            SetHint(tip);
            // onResult receives the same text shown as the hint; for example, the word 水 gives
            // 写好啦，获得字卡「水」×1。 Close then fires onFinished.
            onResult?.Invoke(tip);
            Close();
        }

        // ---------------- 候选字 ----------------

        void ShowCandidates(List<WriteMatch> matches)
        {
            if (candidatePrefab == null)
            {
                Debug.LogError("[WritePanel] 没配 candidatePrefab（候选小卡预制体），认出来也没地方显示。"
                               + "请在 Inspector 上把候选卡预制体拖到 Candidate Prefab", this);
                return;
            }
            if (candidateRoot == null)
            {
                Debug.LogError("[WritePanel] 没配 candidateRoot（候选字容器），候选字没地方放。"
                               + "请在面板下放一个空物体（挂 HorizontalLayoutGroup）并拖到 Candidate Root", this);
                return;
            }
            // Each match becomes one card; cards from the previous Confirm were already removed by
            // ClearCandidates in OnConfirmClicked.
            foreach (var m in matches)
            {
                var go = Instantiate(candidatePrefab, candidateRoot);
                go.SetActive(true);
                spawned.Add(go);

                // The word icon is the child Image; the card's own background Image keeps its sprite.
                var img = Array.Find(go.GetComponentsInChildren<Image>(), i => i.gameObject != go);
                if (img != null)
                {
                    var sprite = WordCardTable.GetIcon(m.word);
                    if (sprite != null) img.sprite = sprite;
                }
                var txt = go.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null) txt.text = m.word;

                var btn = go.GetComponent<Button>();
                if (btn != null)
                {
                    string captured = m.word;
                    btn.onClick.AddListener(() => OnCandidateChosen(captured));
                }
            }
        }

        void ClearCandidates()
        {
            // Destroy takes effect at the end of the frame, so the list is emptied now while the
            // cards vanish later; entries already destroyed are skipped.
            foreach (var go in spawned)
                if (go != null) Destroy(go);
            spawned.Clear();
        }

        // ---------------- 画布 ----------------

        void CreateInk()
        {
            // A non-positive size falls back to 256 before the texture and blank array are
            // allocated.
            if (canvasSize <= 0) canvasSize = 256;
            ink = new Texture2D(canvasSize, canvasSize, TextureFormat.RGBA32, false);
            blank = new Color32[canvasSize * canvasSize];
            ink.SetPixels32(blank);
            ink.Apply(false);
            if (inkCanvas != null)
            {
                inkCanvas.texture = ink;
                // RawImage 没贴图时会显示成白方块——贴上自己那张就不会了。
                inkCanvas.gameObject.SetActive(true);
            }
        }

        void ClearInk()
        {
            if (ink == null) return;
            ink.SetPixels32(blank);
            ink.Apply(false);
            inkCleared = true;
        }

        bool ScreenToInk(Vector2 screen, out Vector2 pixel)
        {
            pixel = Vector2.zero;
            if (inkCanvas == null) return false;
            var rt = inkCanvas.rectTransform;
            // A null camera is what this call expects for a Screen Space Overlay canvas; the call
            // returns false when the point can't be mapped.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out var local))
                return false;
            Rect r = rt.rect;
            // Example: on a 512x512 rect centred on its pivot, local (128, -128) gives u = 0.75
            // and v = 0.25, which is pixel (192, 64) on a 256 canvas; u or v outside 0 to 1 means
            // the point is off the canvas.
            float u = (local.x - r.xMin) / r.width;
            float v = (local.y - r.yMin) / r.height;
            if (u < 0f || u > 1f || v < 0f || v > 1f) return false;
            pixel = new Vector2(u * canvasSize, v * canvasSize);
            return true;
        }

        void DrawDot(int cx, int cy)
        {
            // The radius is half the pen width: 256 × 0.05 × 0.5 = 6.4 rounds to 6, giving a disc
            // 13 pixels across; the floor of 1 keeps very small ratios visible.
            int r = Mathf.Max(1, Mathf.RoundToInt(canvasSize * penWidthRatio * 0.5f));
            int r2 = r * r;
            for (int dy = -r; dy <= r; dy++)
            {
                int y = cy + dy;
                if (y < 0 || y >= canvasSize) continue;
                for (int dx = -r; dx <= r; dx++)
                {
                    int x = cx + dx;
                    if (x < 0 || x >= canvasSize) continue;
                    // Skips the corners of the square that fall outside the circle; pixels past
                    // the texture edge are clipped rather than wrapped.
                    if (dx * dx + dy * dy > r2) continue;
                    // SetPixel changes only the CPU copy; Update's Apply sends it to the GPU.
                    ink.SetPixel(x, y, Color.black);
                }
            }
            dirty = true;
            inkCleared = false;
        }

        void DrawLine(Vector2 from, Vector2 to)
        {
            int x0 = (int)from.x, y0 = (int)from.y;
            int x1 = (int)to.x, y1 = (int)to.y;
            // The step count is the longer axis distance, so neighbouring dots are at most one
            // pixel apart. Example: (10,10) to (13,20) takes 10 steps and stamps 11 dots.
            int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
            // When both points fall on the same pixel, a single dot is still stamped.
            if (steps == 0)
            {
                DrawDot(x1, y1);
                return;
            }
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                DrawDot(Mathf.RoundToInt(Mathf.Lerp(x0, x1, t)),
                        Mathf.RoundToInt(Mathf.Lerp(y0, y1, t)));
            }
        }

        // ---------------- 自动绑定 / 按钮 ----------------

        void AutoBind()
        {
            // Each lookup runs only when the Inspector field is empty. It takes the first
            // component whose name contains any key, ignoring case and including inactive
            // children.
            if (inkCanvas == null) inkCanvas = FindInChildren<RawImage>("Canvas", "画布", "Ink");
            if (hintText == null) hintText = FindInChildren<TextMeshProUGUI>("Hint", "提示");
            if (confirmButton == null) confirmButton = FindButton("Confirm", "写好");
            if (clearButton == null) clearButton = FindButton("Clear", "清空", "擦掉");
            if (closeButton == null) closeButton = FindButton("Close", "关闭");
            if (candidateRoot == null)
            {
                var root = FindChild("Candidate", "候选");
                // If the matched transform is not a RectTransform, the cast leaves candidateRoot
                // null.
                if (root != null) candidateRoot = root as RectTransform;
            }
        }

        void BindButtons()
        {
            if (confirmButton != null) confirmButton.onClick.AddListener(OnConfirmClicked);
            if (clearButton != null) clearButton.onClick.AddListener(OnClearClicked);
            if (closeButton != null) closeButton.onClick.AddListener(Close);

            // 写字最关键的两个按钮要是绑不上，玩家会以为「点了没反应」——报出来。
            if (confirmButton == null)
                Debug.LogError("[WritePanel] 找不到「写好了」按钮。请在面板下放一个名字含 Confirm 或 写好 的 Button", this);
            if (clearButton == null)
                Debug.LogError("[WritePanel] 找不到「擦掉重写」按钮。请在面板下放一个名字含 Clear 或 清空 的 Button", this);
        }

        void SetHint(string text)
        {
            // Null text is shown as empty; with no hint label bound, every hint is silently
            // dropped.
            if (hintText != null) hintText.text = text ?? "";
        }

        T FindInChildren<T>(params string[] keys) where T : Component
        {
            // GetComponentsInChildren also returns components on this object itself, so the
            // panel's own name can match before any child.
            var all = GetComponentsInChildren<T>(true);
            foreach (var c in all)
            {
                string n = c.name;
                foreach (var k in keys)
                    if (!string.IsNullOrEmpty(k) && n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        return c;
            }
            return null;
        }

        Button FindButton(params string[] keys)
        {
            var all = GetComponentsInChildren<Button>(true);
            foreach (var b in all)
            {
                string n = b.name;
                foreach (var k in keys)
                    if (!string.IsNullOrEmpty(k) && n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        return b;
            }
            return null;
        }

        Transform FindChild(params string[] keys)
        {
            // Returns a plain Transform, so AutoBind casts it to RectTransform itself.
            var all = GetComponentsInChildren<Transform>(true);
            foreach (var t in all)
            {
                string n = t.name;
                foreach (var k in keys)
                    if (!string.IsNullOrEmpty(k) && n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        return t;
            }
            return null;
        }
    }
}
