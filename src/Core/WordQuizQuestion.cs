/*
 * Defines the quiz data. A serializable question holds a prompt, an answer string whose characters
 * each become one slot, optional space-separated slot hints and a memo. A ScriptableObject bank
 * holds a list of these questions and picks one at random, choosing uniformly among valid
 * questions only and skipping null entries and entries with no answer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 单道题：一句话 + 一个空。
    /// </summary>
    [Serializable]
    public class WordQuizQuestion
    {
        [Tooltip("题目（显示在对话框里）。用「( )」表示要填的空")]
        [TextArea(1, 3)]
        public string dialogText = "";

        [Tooltip("正确答案：玩家要填进去的字，按顺序写。写几个字，面板就生成几个空槽 ——\n" +
                 "填空题写 1 个字（如「晴」），成语题写完整的 4 个字（如「胸有成竹」）。\n" +
                 "中间可以加空格方便看（会被忽略）。每个字都必须有对应的字卡图（WordIcons 里的 晴.png）")]
        public string correctAnswer = "";

        [Tooltip("空槽里显示的提示（一般是拼音）。有几个槽就写几个，中间用空格隔开 ——\n" +
                 "填空题 1 个槽：写「qing」；成语题 4 个槽：一般【留空不给提示】（给了等于报答案）。\n" +
                 "注意：项目字体不含带声调的字母（ī 之类），请写 qing 这种纯字母，否则那个字显示不出来")]
        public string slotHintText = "";

        [Tooltip("备注（选填，给自己看的，不影响逻辑）。比如标个难度、出处")]
        public string memo = "";

        /// <summary>有没有答案。没写答案的题目整条跳过</summary>
        public bool IsValid()
        {
            // Only checks that the answer string is non-empty.
            return !string.IsNullOrEmpty(correctAnswer);
        }

        /// <summary>正确答案的每个字拆成数组（按顺序）。「胸有成竹」→ [胸][有][成][竹]</summary>
        public string[] GetAnswers()
        {
            if (string.IsNullOrEmpty(correctAnswer))
                return new string[0];
            List<string> chars = new List<string>();
            // Splits per char and drops whitespace, so an answer written with a space in the
            // middle, such as two characters, a space, then two more, still yields 4 slots.
            foreach (char c in correctAnswer)
            {
                if (char.IsWhiteSpace(c))
                    continue;
                chars.Add(c.ToString());
            }
            return chars.ToArray();
        }

        /// <summary>空槽里显示的提示，按空格拆开。没写提示返回空数组（槽里就空着）</summary>
        public string[] GetHints()
        {
            if (string.IsNullOrEmpty(slotHintText))
                return new string[0];
            List<string> parts = new List<string>();
            // Splits only on the space character; runs of spaces produce no empty entries.
            foreach (string p in slotHintText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                parts.Add(p);
            return parts.ToArray();
        }
    }

    /// <summary>
    /// 题库：一定义 = 一关的一个题目池。Inspector 里整个序列化进 .asset，想改直接填这个文件，不用改代码。
    ///
    /// 出题方式：NPC 每次进关随机抽 1 道。答错还是同一道，答对后 NPC 消失。
    /// </summary>
    [CreateAssetMenu(fileName = "题库", menuName = "语文答题/题库", order = 1)]
    public class WordQuizBank : ScriptableObject
    {
        [Tooltip("本关的所有题目。NPC 每次进关随机抽 1 道；答错还是同一道，答对后 NPC 消失")]
        public List<WordQuizQuestion> questions = new List<WordQuizQuestion>();

        /// <summary>
        /// A null list counts as 0 questions.
        /// </summary>
        public int Count { get { return questions == null ? 0 : questions.Count; } }

        /// <summary>随机抽一道有效的题目。没有可出的题返回 null</summary>
        public WordQuizQuestion PickRandom()
        {
            int idx = PickRandomIndex();
            return idx < 0 ? null : questions[idx];
        }

        /// <summary>
        /// 随机抽一道有效题，返回它在 questions 里的下标。没有可出的题返回 -1。
        /// </summary>
        public int PickRandomIndex()
        {
            if (questions == null || questions.Count == 0)
                return -1;
            // Uses two passes: count the valid questions, pick a rank among them, then walk to
            // that rank. For [valid, null, valid, invalid, valid], validCount is 3, and a pick of
            // 1 returns index 2.
            int validCount = 0;
            foreach (WordQuizQuestion q in questions)
                if (q != null && q.IsValid())
                    validCount++;
            if (validCount == 0)
                return -1;
            // The int overload excludes the upper bound, so pick lies in 0..validCount-1.
            int pick = UnityEngine.Random.Range(0, validCount);
            int seen = 0;
            for (int i = 0; i < questions.Count; i++)
            {
                WordQuizQuestion q = questions[i];
                if (q == null || !q.IsValid())
                    continue;
                if (seen == pick)
                    return i;
                seen++;
            }
            return -1;
        }
    }
}
