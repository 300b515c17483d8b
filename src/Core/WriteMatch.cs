using UnityEngine;

namespace MMO.Core
{

    /// <summary>
    /// Value type: an assigned copy doesn't share edits with the original.
    /// </summary>
    public struct WriteMatch
    {
        public string word;          // 写的字
        public float score;         // OCR 原始分
        public float coverage;         // 模板覆盖率
        public float completeness;         // 完成度 0~1
    }
}
