// Stand-in for the Unity engine (not the engine): UnityEngine.Events (UnityEvent, UnityAction).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Listeners come in two lists, as in Unity: persistent ones (what a scene wires in the inspector;
    /// scene builders add them with AddPersistentListener, Instantiate copies them) and runtime ones
    /// (AddListener; RemoveAllListeners clears only these). Invoke calls persistent ones first, over a
    /// snapshot, so listeners added or removed during a call take effect on the next call.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<Delegate> persistentCalls = new List<Delegate>();
        [NonSerialized] internal List<Delegate> runtimeCalls = new List<Delegate>();

        public void RemoveAllListeners()
        {
            runtimeCalls.Clear();
        }

        internal void AddCall(Delegate d, bool persistent)
        {
            if (d == null) return;
            (persistent ? persistentCalls : runtimeCalls).Add(d);
        }

        internal void RemoveCall(Delegate d)
        {
            if (d == null) return;
            // Unity removes runtime listeners matching target and method.
            runtimeCalls.RemoveAll(x => x.Target == d.Target && x.Method == d.Method);
        }

        internal Delegate[] Snapshot()
        {
            Delegate[] all = new Delegate[persistentCalls.Count + runtimeCalls.Count];
            persistentCalls.CopyTo(all, 0);
            runtimeCalls.CopyTo(all, persistentCalls.Count);
            return all;
        }

        /// <summary>
        /// For Instantiate (CORE): a copy of this event with the persistent listeners only (runtime
        /// ones are not serialized in Unity). A listener whose target is a UnityEngine.Object is
        /// re-bound to remap(target) when remap returns another object of a compatible type.
        /// </summary>
        internal UnityEventBase CloneForInstantiate(Func<Object, Object> remap)
        {
            UnityEventBase copy = (UnityEventBase)MemberwiseClone();
            copy.runtimeCalls = new List<Delegate>();
            copy.persistentCalls = new List<Delegate>(persistentCalls.Count);
            foreach (Delegate d in persistentCalls)
            {
                Delegate nd = d;
                Object target = d.Target as Object;
                if (remap != null && !ReferenceEquals(target, null) && !d.Method.IsStatic)
                {
                    Object mapped = remap(target);
                    if (!ReferenceEquals(mapped, null) && !ReferenceEquals(mapped, target)
                        && d.Method.DeclaringType.IsInstanceOfType(mapped))
                        nd = Delegate.CreateDelegate(d.GetType(), mapped, d.Method);
                }
                copy.persistentCalls.Add(nd);
            }
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call, false); }
        public void RemoveListener(UnityAction call) { RemoveCall(call); }

        /// <summary>Stand-in for the inspector wiring (UnityEventTools.AddPersistentListener).</summary>
        public void AddPersistentListener(UnityAction call) { AddCall(call, true); }

        public void Invoke()
        {
            foreach (Delegate d in Snapshot()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call, false); }
        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

        /// <summary>Stand-in for the inspector wiring (UnityEventTools.AddPersistentListener).</summary>
        public void AddPersistentListener(UnityAction<T0> call) { AddCall(call, true); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }
}
