/*
 * Serializable data for one multiple-choice question; correctIndex selects the right entry in
 * options.
 */
using System;

namespace MMO.UI
{
    /// <summary>一道选择题：提问的学生、题目、选项和正确选项下标</summary>
    [Serializable]
    public class QuizQuestion
    {
        public string student;
        public string question;
        public string[] options;
        public int correctIndex;
    }
}
