/*
 * Tests handwriting twice over: the writing panel through the host, turning strokes into word
 * cards and quiz answers, then WriteRecognizer directly on textures painted by Ink. Both halves
 * use the same Strokes table, written as fractions of the canvas. Recognize runs the engine's init
 * hooks and rebuilds the recognizer before each call, so the rule tests work without booting the
 * host.
 */
using System.Collections.Generic;
using System.Linq;
using MMO.Core;
using MMO.Gameplay;
using MMO.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    /// <summary>Handwriting: the writing panel's jobs, then WriteRecognizer's rules on real pixels.</summary>
    public class WriteTests : GameTest
    {
        // Strokes as fractions of the canvas, x right and y up (as the host's draw takes them).
        static readonly Dictionary<string, string> Strokes = new Dictionary<string, string>
        {
            ["十"] = "0.12 0.55 0.88 0.55|0.5 0.88 0.5 0.1",
            ["大"] = "0.12 0.62 0.88 0.62|0.5 0.9 0.48 0.5 0.15 0.1|0.5 0.5 0.88 0.1",
            ["人"] = "0.5 0.88 0.45 0.5 0.15 0.12|0.48 0.5 0.88 0.12",
            ["口"] = "0.2 0.82 0.2 0.15|0.2 0.82 0.8 0.82 0.8 0.15|0.2 0.2 0.8 0.2",
            ["日"] = "0.25 0.88 0.25 0.1|0.25 0.88 0.75 0.88 0.75 0.1|0.25 0.5 0.75 0.5|0.25 0.12 0.75 0.12",
            ["月"] = "0.3 0.88 0.3 0.4 0.15 0.1|0.3 0.88 0.75 0.88 0.75 0.1 0.65 0.12|0.3 0.62 0.75 0.62|0.3 0.38 0.75 0.38",
            ["小"] = "0.5 0.9 0.5 0.12 0.42 0.18|0.3 0.62 0.15 0.3|0.7 0.62 0.88 0.3",
        };
        /// <summary>
        /// 十 and 大 are used by several tests: 十 for placement and partial strokes, 大 for ranking,
        /// because it resembles several characters.
        /// </summary>
        static readonly string Shi = Strokes["十"], Da = Strokes["大"];
        const string Vee = "0.1 0.9 0.5 0.1 0.9 0.9";   // a scribble like no character

        // ───────────── the jobs, through the host ─────────────

        static string Play(params string[] lines) => string.Concat(lines.Select(Host.Host.Run));
        static string Text(string name) => Host.Host.Find(name).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Each stroke becomes its own draw command made of x y pairs, so the lifts between strokes
        /// are kept.
        /// </summary>
        static void Draw(string strokes) => Play(strokes.Split('|').Select(s => "draw InkCanvas " + s).ToArray());

        /// <summary>Start, create 小明, enter the village; 文房四宝 as won level battles give them.</summary>
        static PlayerData Village()
        {
            Host.Host.Boot();
            Play("click LoginButton", "click CreateButton", "click BoyThumb", "type NameInput 小明", "click EnterGameButton", "wait 1");
            return GameManager.Instance.Player;
        }

        /// <summary>
        /// One 文房四宝 is used up per written character, so tests give one for each character they
        /// write.
        /// </summary>
        static void Give(PlayerData pd, int n) { for (int i = 0; i < n; i++) pd.AddItemToBackpack("文房四宝", "文房四宝", "", 99); }

        [Fact]
        public void Job1_WriteACharacterAndPickItForItsWordCard()
        {
            PlayerData pd = Village();
            Give(pd, 2);
            Transform hero = Object.FindObjectOfType<PlayerController>().transform;
            // Starts a walk right, then opens the writing panel from the bag while the hero is
            // still moving.
            Play("clickat 6 -1", "click BagButton", "rclick Slot_文房四宝");
            Vector3 stopped = hero.position;
            Play("wait 1");
            Assert.True(WritePanel.IsOpen);
            // x > 0.1 proves the hero moved toward the target; the unchanged position a second
            // later proves the panel stopped the walk.
            Assert.True(stopped.x > 0.1f && Vector3.Distance(stopped, hero.position) < 0.01f);   // it walked, then stopped

            Play("click ConfirmButton");
            Assert.Contains("还没写字", Text("WritePanel/HintText"));
            Draw(Vee);
            Play("click ConfirmButton");
            Assert.Contains("没认出来", Text("WritePanel/HintText"));
            // Clear erases the ink, so a confirm afterwards sees an empty canvas again.
            Play("click ClearButton", "click ConfirmButton");                    // the ink is gone
            Assert.Contains("还没写字", Text("WritePanel/HintText"));

            Draw(Da);
            Play("click ConfirmButton");
            string[] words = Host.Host.Find("CandidateRoot").GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
            // Between one and three candidates are offered, with the best match first.
            Assert.InRange(words.Length, 1, 3);
            Assert.Equal("大", words[0]);
            string card = Play("show CandidateCard(Clone)");
            Assert.Contains("CandidateCard(Clone)  [button]  <candidate_background>", card);   // the button keeps its background
            Assert.Contains("Icon  <大>", card);                                                // the word goes on the icon
            Play("click CandidateCard(Clone)");
            Assert.False(WritePanel.IsOpen);
            // Picking a card uses one of the two materials and closes the panel.
            Assert.Equal(1, pd.CountIngredientInBag(WriteMaterialTable.ID));
            Assert.Equal(1, pd.CountIngredientInBag("字卡_大"));
            Assert.Contains("获得字卡「大」", Text("BagHint"));
            // Find throws if the card's slot is missing, so this line proves the bag grid was
            // rebuilt.
            Host.Host.Find("BagGrid/Slot_字卡_大");                                 // the bag was redrawn
        }

        [Fact]
        public void Job2_WrittenCardsFillTheWordFillSlots()
        {
            PlayerData pd = Village();
            Play("click HallTeleporterNpc", "click TeleportButton", "wait 1", "click LevelTeleporterNpc", "click TeleportButton",
                 "wait 1", "click QuizNpc", "click TeleportButton");
            // Reads the quiz NPC's non-public answers; each answer needs an entry in Strokes, or
            // the lookup throws.
            var answers = (string[])Host.Build.Get(Object.FindObjectOfType<WordFillNPC>(), "answers");
            Give(pd, answers.Length);
            Play("click BagButton");
            foreach (string a in answers)
            {
                Play("rclick Slot_文房四宝");
                Draw(Strokes[a]);
                // Writes the answer, takes the top card and right-clicks it from the bag to fill
                // the next slot.
                Play("click ConfirmButton", "click CandidateCard(Clone)", "rclick Slot_字卡_" + a);
                Assert.Contains("填对了", Text("BagHint"));
            }
            Play("click WordSubmitButton");
            // Submitting a full set of correct answers gives one tick item.
            Assert.Equal(1, pd.CountIngredientInBag(PlayerData.TICK_ITEM_ID));
        }

        // ───────────── the recogniser's rules ─────────────

        /// <summary>A 256x256 transparent canvas with black strokes of a 13-pixel round pen (as WritePanel paints).</summary>
        static Texture2D Ink(string strokes, float scale = 1f, float dx = 0f, float dy = 0f)
        {
            // A radius of 6 gives the 13-pixel pen width, 2 * 6 + 1.
            const int n = 256, r = 6;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // A zeroed Color32 array is fully transparent, so only the strokes have alpha.
            tex.SetPixels32(new Color32[n * n]);
            foreach (string stroke in strokes.Split('|'))
            {
                // Invariant culture keeps the decimal point independent of the machine's locale.
                float[] v = stroke.Split(' ').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                for (int i = 0; i < v.Length; i += 2)
                {
                    // Each point draws to the next one; the last point maps to itself and is
                    // stamped as a dot. With four values, i = 0 gives j = 2, and i = 2 gives j =
                    // 2.
                    int j = i + 3 < v.Length ? i + 2 : i;   // the segment to the next point, or a dot
                    // Scale and offset apply in fractions of the canvas before converting to
                    // pixels, so 0.5 with dy 0.5 puts the character in the upper half.
                    Vector2 a = new Vector2(v[i] * scale + dx, v[i + 1] * scale + dy) * n;
                    Vector2 b = new Vector2(v[j] * scale + dx, v[j + 1] * scale + dy) * n;
                    // About one stamp per pixel of length, with at least one so a dot doesn't
                    // divide by zero.
                    int steps = Mathf.Max(1, (int)Vector2.Distance(a, b));
                    for (int s = 0; s <= steps; s++)
                    {
                        Vector2 p = Vector2.Lerp(a, b, (float)s / steps);
                        for (int y = -r; y <= r; y++)
                            for (int x = -r; x <= r; x++)
                                if (x * x + y * y <= r * r) tex.SetPixel((int)p.x + x, (int)p.y + y, Color.black);
                    }
                }
            }
            // Commits the SetPixel writes to the texture before it is returned.
            tex.Apply();
            return tex;
        }

        static List<WriteMatch> Recognize(Texture2D ink, int topN = 3)
        {
            // Runs the before-scene-load hooks of the game assembly so the recognizer's tables
            // exist before Build.
            EngineHost.RunInitHooks(RuntimeInitializeLoadType.BeforeSceneLoad, typeof(WordCardTable).Assembly);
            WriteRecognizer.Build();
            return WriteRecognizer.Recognize(ink, topN);
        }

        /// <summary>
        /// topN 99 asks for every match above the threshold, so the score for the given word can be
        /// found.
        /// </summary>
        static WriteMatch Score(Texture2D ink, string word) => Recognize(ink, 99).FirstOrDefault(m => m.word == word);

        [Fact]
        public void InkIsCroppedAndScaledSoSizeAndPlaceDoNotMatter()
        {
            WriteMatch big = Recognize(Ink(Shi))[0];
            // The same 十 at half size in the top-left and bottom-right quarters; cropping should
            // make them score the same.
            WriteMatch topLeft = Recognize(Ink(Shi, 0.5f, 0f, 0.5f))[0];
            WriteMatch bottomRight = Recognize(Ink(Shi, 0.5f, 0.5f, 0f))[0];
            Assert.Equal(("十", "十", "十"), (big.word, topLeft.word, bottomRight.word));
            // Equal to two decimals: the placement alone changes nothing.
            Assert.Equal(topLeft.score, bottomRight.score, 2);
            // Half the size: the same pen is thicker next to the character, so a little less alike.
            Assert.InRange(topLeft.score, 0.8f, big.score);
        }

        [Fact]
        public void ScoreIsCoverageTimesCompleteness()
        {
            // Half of 十 (its bar): all of it lies on 十, but half of 十 is missing.
            WriteMatch half = Score(Ink("0.12 0.55 0.88 0.55"), "十");
            // The message shows both values if the assertion fails.
            Assert.True(half.coverage > 0.9f && half.completeness < 0.7f, half.coverage + " " + half.completeness);
            // 大 written where 人 is asked: all of 人 is there, but the bar lies outside it.
            WriteMatch more = Score(Ink(Da), "人");
            Assert.True(more.completeness > 0.9f && more.coverage < 0.8f, more.coverage + " " + more.completeness);
            // The score is the product of the two measures, to four decimal places.
            foreach (WriteMatch m in new[] { half, more })
                Assert.Equal(m.coverage * m.completeness, m.score, 4);
        }

        [Fact]
        public void NothingBelowTheThresholdAndNothingOnAnEmptyCanvas()
        {
            // The scribble, an unpainted texture and null all return an empty list rather than
            // throwing.
            Assert.Empty(Recognize(Ink(Vee), 99));
            Assert.Empty(Recognize(new Texture2D(256, 256, TextureFormat.RGBA32, false)));
            Assert.Empty(Recognize(null));
            // Every match returned meets MIN_SCORE.
            Assert.All(Recognize(Ink(Da), 99), m => Assert.True(m.score >= WriteRecognizer.MIN_SCORE));
        }

        [Fact]
        public void TopNBestFirst()
        {
            List<WriteMatch> all = Recognize(Ink(Da), 99);
            Assert.True(all.Count > 3);
            // Results come sorted by score, best first.
            Assert.Equal(all.OrderByDescending(m => m.score).Select(m => m.word), all.Select(m => m.word));
            // The default topN of 3 returns the first three entries of the full ranking.
            Assert.Equal(all.Take(3).Select(m => m.word), Recognize(Ink(Da)).Select(m => m.word));
            Assert.Equal("大", Recognize(Ink(Da), 1).Single().word);
            // A topN of 0 returns nothing.
            Assert.Empty(Recognize(Ink(Da), 0));
        }
    }
}
