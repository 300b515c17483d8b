// Stand-in for the Unity engine (not the engine): UnityEngine.Object (null once destroyed, Destroy, Instantiate, Find*).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        private string m_Name;

        /// <summary>Set when the object has really been destroyed (end of frame); from then on it compares equal to null.</summary>
        internal bool destroyed;

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public override string ToString() => (destroyed ? "null" : name) + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>A shallow copy with its own identity (for Instantiate of plain assets).</summary>
        internal Object ShallowClone()
        {
            Object c = (Object)MemberwiseClone();
            c.destroyed = false;
            return c;
        }

        // ---------- Destroy ----------

        /// <summary>Destroys at the end of the frame (OnDisable, OnDestroy), or after t seconds of scaled time.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineHost.QueueDestroy(obj, t);
        }

        /// <summary>Moves a root object (or the root object of a component) to the DontDestroyOnLoad scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            EngineHost.MoveToDontDestroyOnLoad(go);
        }

        // ---------- Instantiate ----------

        public static T Instantiate<T>(T original) where T : Object
            => (T)EngineHost.Instantiate(original, null, false, false, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)EngineHost.Instantiate(original, parent, false, false, default);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)EngineHost.Instantiate(original, parent, worldPositionStays, false, default);

        /// <summary>
        /// The rotation argument is ignored in this stub, unlike Unity, which gives the copy that
        /// rotation; only the position is applied.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)EngineHost.Instantiate(original, null, true, true, position);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)EngineHost.Instantiate(original, parent, true, true, position);

        // ---------- Find ----------

        private static IEnumerable<T> Found<T>(bool includeInactive) where T : Object
        {
            if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
                foreach (GameObject g in EngineHost.LiveObjects(includeInactive))
                    if (g is T t) yield return t;
            if (typeof(T) != typeof(GameObject))
                foreach (Component c in EngineHost.Live<Component>(includeInactive))
                    if (c is T t) yield return t;
            if (typeof(T).IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
                foreach (ScriptableObject s in EngineHost.Assets())
                    if (s is T t) yield return t;
        }

        private static T First<T>(bool includeInactive) where T : Object
        {
            foreach (T t in Found<T>(includeInactive)) return t;
            return null;
        }

        public static T FindObjectOfType<T>() where T : Object => First<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => First<T>(includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(Found<T>(false)).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => new List<T>(Found<T>(includeInactive)).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => First<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => First<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => First<T>(false);
        /// <summary>
        /// The sort mode is ignored in this stub, so FindObjectsSortMode.InstanceID gives the same
        /// unsorted order as None, unlike Unity, which sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// The sort mode is ignored here too, unlike Unity, which sorts by instance ID for
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
    }
}
