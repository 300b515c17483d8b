// Stand-in for the Unity engine (not the engine): coroutines and what they can wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// <summary>Resumes once Time.time (scaled) has moved on by the given seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Resumes in the first frame in which the predicate is true.</summary>
    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    /// <summary>A scene load; isDone turns true when the scene has been built (end of the frame).</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool done;

        public bool isDone => done;
        public float progress => done ? 1f : 0f;

        internal void Complete()
        {
            if (done) return;
            done = true;
        }
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside it) and what it waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;

        private int resumeFrame;
        private double resumeTime = double.NegativeInfinity;
        private Func<bool> until;
        private Coroutine waitFor;
        private AsyncOperation waitOp;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal void Stop() { finished = true; stack.Clear(); }

        /// <summary>True when what it waits on is over (checked once per frame, after Update).</summary>
        internal bool Ready()
        {
            if (finished) return false;
            if (Time.frameCount < resumeFrame) return false;
            if (Time.timeD + 1e-6 < resumeTime) return false;
            if (waitFor != null && !waitFor.finished) return false;
            if (waitOp != null && !waitOp.isDone) return false;
            if (until != null)
            {
                bool ok;
                try { ok = until(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return false; }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Runs the enumerators until one yields something to wait on, or all end.</summary>
        internal void Step()
        {
            resumeFrame = 0; resumeTime = double.NegativeInfinity; until = null; waitFor = null; waitOp = null;
            while (!finished && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (finished) return;   // stopped from inside
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                resumeFrame = Time.frameCount + 1;   // whatever it yields, it resumes in a later frame
                if (y is WaitForSeconds w) resumeTime = Time.timeD + w.seconds;
                else if (y is WaitUntil u) until = u.predicate;
                else if (y is Coroutine c) waitFor = c;
                else if (y is AsyncOperation op) waitOp = op;
                return;
            }
            finished = true;
        }
    }
}
