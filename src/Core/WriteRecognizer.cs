/*
 * Recognizes a handwritten character by comparing the player's drawing against each word card icon
 * as a 64×64 binary mask. Build runs once: it turns each icon into a cropped and rescaled ink mask
 * (a film), a dilated copy and an ink count. Recognize builds the same kind of mask for the
 * drawing, scores it against every template as coverage times completeness, drops scores under
 * MIN_SCORE and returns the best topN. Build depends on WordCardTable having loaded its icons.
 * Because built is set before the loop, a Build that found no words is never retried.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    // =========================================================
    //  写字识别
    // =========================================================
    //
    // 把每个字的提示图（8-bit 像素风）直接当识别模板，
    // 拿玩家写的那张图和它做模糊匹配，挑最像的前三个。
    //
    // 把字形栅格化，用图像做识别。
    //
    // 【关键定位】
    // 1) 玩家的字可能不占满整张画布：写在画布中间，只占中间 35%。
    //    直接匹配会拿到一大块空白的交集，而提示图是满画布的，得分天花板被压死。
    // 2) 所以先把非透明像素的包围盒切出来，等比拉伸撑满画布，再和模板比。
    //
    public class WriteMatch
    {
        public string word;

        /// <summary>综合得分 0~1，越高越像</summary>
        public float score;

        /// <summary>玩家笔画落在模板笔画里的比例（写多了会压这个值）</summary>
        public float coverage;

        /// <summary>模板笔画被玩家写到的比例（漏写会压这个值）</summary>
        public float completeness;
    }

    public static class WriteRecognizer
    {
        // 底片边长（64×64）。
        public const int SIZE = 64;

        // 提示图是 8-bit 像素风，笔锋的走向不一样、单格大小也不一样，
        // 略微加粗再比，才能忽略这些差别，只留下「字的骨架」。
        public const int DILATE_TIMES = 2;

        // 透明度阈值：比这更淡的像素只是抗锯齿 fringe，不算笔迹。
        public const float INK_ALPHA = 0.35f;

        // 低于它不当候选——基本没有字的时候，最像的那个也是噪点。
        public const float MIN_SCORE = 0.2f;

        /// <summary>
        /// Keyed by word. films, fatFilms and filmCounts are filled together in Build, so they
        /// always share the same keys.
        /// </summary>
        static readonly Dictionary<string, bool[]> films = new Dictionary<string, bool[]>();
        static readonly Dictionary<string, bool[]> fatFilms = new Dictionary<string, bool[]>();
        static readonly Dictionary<string, int> filmCounts = new Dictionary<string, int>();

        static bool built;

        /// <summary>底片是否已经建好</summary>
        public static bool Ready { get { return built && films.Count > 0; } }

        /// <summary>当前字库里有多少个字（没图或空白的提示图不算）</summary>
        public static int TemplateCount { get { return films.Count; } }

        /// <summary>建底片。同一批图反复调只建一次。</summary>
        public static void Build()
        {
            if (built)
                return;
            built = true;

            films.Clear();
            fatFilms.Clear();
            filmCounts.Clear();

            // With no words, every Recognize call returns an empty list.
            if (WordCardTable.WordCount == 0)
            {
                Debug.LogWarning("[WriteRecognizer] 字库是空的（Resources/" +
                                 WordCardTable.ICON_DIR + " 下没图），写字识别不可用");
                return;
            }

            foreach (string word in WordCardTable.AllWords)
            {
                Sprite spr = WordCardTable.GetIcon(word);
                if (spr == null || spr.texture == null)
                    continue;

                // The mask is made from the sprite's whole texture.
                bool[] film = MakeFilm(spr.texture);
                if (film == null)
                    continue;

                int c = CountOf(film);
                // Blank icons are skipped, so the completeness denominator below is never zero.
                if (c == 0)
                    continue;

                films[word] = film;
                filmCounts[word] = c;
                fatFilms[word] = Dilate(film, DILATE_TIMES);
            }

            Debug.Log($"[WriteRecognizer] 字模底片建好了：{films.Count} 个字（{SIZE}×{SIZE}，" +
                      $"容差 {DILATE_TIMES} 格）");
        }

        /// <summary>
        /// 识别玩家写的那张画布图（白字透明底，墨迹占画布的一小块）。
        /// 结果已按 score 降序排好。
        /// </summary>
        public static List<WriteMatch> Recognize(Texture2D ink, int topN = 3)
        {
            List<WriteMatch> result = new List<WriteMatch>();

            if (ink == null)
                return result;

            // Builds the templates lazily on the first recognition.
            Build();

            // 玩家的字往往只占画布一小块 —— 居中 35%，直接匹配会拿到一大块
            // 空白的交集，而提示图是满画布的，得分天花板被压死。先切包围盒
            // 再等比拉伸撑满画布，这样居中写小字 ≡ 撑满画布写，得分一样。
            bool[] raw = MakeFilm(ink);
            if (raw == null)
                return result;

            // A blank canvas returns an empty list before any scoring.
            int inkPixels = CountOf(raw);
            if (inkPixels == 0)
                return result;

            // The player's own ink is dilated by the same amount as the templates, so both
            // directions of the comparison allow 2 pixels of slack.
            bool[] own = Dilate(raw, DILATE_TIMES);

            foreach (KeyValuePair<string, bool[]> pair in films)
            {
                bool[] tpl = pair.Value;
                bool[] fat = fatFilms[pair.Key];
                int tplCount = filmCounts[pair.Key];

                int inter = 0;   // 玩家写在模板笔画里的点数（看出界）
                int reached = 0;   // 模板笔画被玩家写到的点数（看漏写）
                // inter counts raw player pixels that fall inside the dilated template; reached
                // counts raw template pixels that fall inside the dilated player ink.
                for (int i = 0; i < tpl.Length; i++)
                {
                    if (raw[i] && fat[i])
                        inter++;
                    if (tpl[i] && own[i])
                        reached++;
                }

                // 覆盖率：玩家的笔画有多少落在了模板里（写多了会压这个值）。
                // 完整度：模板笔画有多少被玩家写到（漏写会压这个值）。
                // 只看其中一个走向会错：只看覆盖率，漏写不扣分；
                // 只看完整度，多写不扣分。所以乘起来。
                float coverage = (float)inter / inkPixels;
                float completeness = (float)reached / tplCount;
                // Example: coverage 0.8 and completeness 0.5 give 0.4, which is kept; 0.5 × 0.3
                // gives 0.15, which falls below MIN_SCORE and is dropped.
                float score = coverage * completeness;

                if (score < MIN_SCORE)
                    continue;

                result.Add(new WriteMatch
                {
                    word = pair.Key,
                    score = score,
                    coverage = coverage,
                    completeness = completeness
                });
            }

            // Sorts in descending score order; a topN of 0 empties the list.
            result.Sort((a, b) => b.score.CompareTo(a.score));
            if (result.Count > topN)
                result.RemoveRange(topN, result.Count - topN);

            return result;
        }

        // -------------------------------------------------
        //  建底片
        // -------------------------------------------------

        /// <summary>
        /// 把一张图栅格化成白字透明底的底片，等比撑满画布。
        ///
        /// 对提示图（满画布、墨迹填满）做这个，结果跟不切一样。
        /// </summary>
        static bool[] MakeFilm(Texture src)
        {
            // Works in two passes: the first samples the whole image to find the ink's bounding
            // box on the 64 grid, and the second samples the source again through that box at full
            // resolution instead of enlarging the coarse 64×64 result.
            if (src == null)
                return null;

            // 先按原图输出一遍，扫出墨迹包围盒
            bool[] raw = Grab(src, Vector2.one, Vector2.zero);
            if (raw == null)
                return null;

            // The min values start at SIZE and the max values at -1, so maxX stays -1 only when no
            // pixel is ink.
            int minX = SIZE, minY = SIZE, maxX = -1, maxY = -1;
            for (int y = 0; y < SIZE; y++)
            for (int x = 0; x < SIZE; x++)
            {
                if (!raw[y * SIZE + x])
                    continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // 空白图（没写）—— 原样返回，匹配的时候自然得 0 分
            if (maxX < 0)
                return raw;

            // 包围盒 → 再放大成正方形（非方形拉伸会把比例压扁）
            float bw = maxX - minX + 1f;
            float bh = maxY - minY + 1f;
            // Uses the longer edge as the side of a square centred on the box. Example: x spans
            // 20..39 and y spans 10..49, so side is 40, the centre is (29.5, 29.5), scale is
            // 0.625, and both UV offsets are 9.5/64 ≈ 0.148.
            float side = Mathf.Max(bw, bh);
            float cx = (minX + maxX) * 0.5f;
            float cy = (minY + maxY) * 0.5f;

            // Blit 采样：uv = texcoord * scale + offset，offset 是正方形左下角的 UV
            float scale = side / SIZE;
            float minUvX = (cx - side * 0.5f) / SIZE;
            float minUvY = (cy - side * 0.5f) / SIZE;

            return Grab(src, new Vector2(scale, scale), new Vector2(minUvX, minUvY));
        }

        /// <summary>按 scale/offset 把图缩放到 64×64 再读像素</summary>
        static bool[] Grab(Texture src, Vector2 scale, Vector2 offset)
        {
            // Draws the source into a temporary 64×64 render texture with the given UV scale and
            // offset, reads it back, and marks each pixel as ink by its alpha.
            RenderTexture rt = RenderTexture.GetTemporary(SIZE, SIZE, 0, RenderTextureFormat.ARGB32);
            if (rt == null)
                return null;

            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt, scale, offset);

                RenderTexture.active = rt;
                Texture2D read = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, SIZE, SIZE), 0, 0);
                read.Apply();
                // Restores the previously active render texture once the pixels have been read.
                RenderTexture.active = prev;

                Color32[] px = read.GetPixels32();
                bool[] film = new bool[SIZE * SIZE];
                // 0.35 × 255 + 0.5 = 89.75 truncates to 89, so a pixel counts as ink only when its
                // alpha is 90 or more.
                byte minAlpha = (byte)(INK_ALPHA * 255f + 0.5f);
                for (int i = 0; i < film.Length; i++)
                    film[i] = px[i].a > minAlpha;

                // Destroys the readback texture so each Grab does not leave a Texture2D behind.
                Object.Destroy(read);
                return film;
            }
            finally
            {
                // Runs in finally, so the temporary render texture goes back to the pool even if
                // reading fails.
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // -------------------------------------------------
        //  底层：膨胀 / 计数
        // -------------------------------------------------

        static int CountOf(bool[] film)
        {
            int n = 0;
            for (int i = 0; i < film.Length; i++)
                if (film[i])
                    n++;
            return n;
        }

        /// <summary>膨胀 times 格（8 邻域，整张图上造一条"模糊边界"）</summary>
        static bool[] Dilate(bool[] src, int times)
        {
            // A times of 0 returns the same array, not a copy.
            bool[] cur = src;
            for (int i = 0; i < times; i++)
                cur = DilateOnce(cur);
            return cur;
        }

        /// <summary>
        /// A pixel becomes set when it or any of its 8 neighbours is set, with cells off the edge
        /// ignored. Two passes grow a single dot into a 5×5 square.
        /// </summary>
        static bool[] DilateOnce(bool[] src)
        {
            bool[] dst = new bool[src.Length];
            for (int y = 0; y < SIZE; y++)
            for (int x = 0; x < SIZE; x++)
            {
                bool any = false;
                // The outer loop stops once a neighbour is found, and the inner break ends the
                // current row.
                for (int dy = -1; dy <= 1 && !any; dy++)
                {
                    int yy = y + dy;
                    if (yy < 0 || yy >= SIZE)
                        continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int xx = x + dx;
                        if (xx < 0 || xx >= SIZE)
                            continue;
                        if (src[yy * SIZE + xx])
                        {
                            any = true;
                            break;
                        }
                    }
                }
                dst[y * SIZE + x] = any;
            }
            return dst;
        }
    }
}
