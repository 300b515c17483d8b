// Stand-in for the Unity engine (not the engine): GameObject (components, active state, scene, Find).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal bool activeSelfFlag = true;
        /// <summary>The scene this object belongs to while it is a root (children take their root's).</summary>
        internal SceneData rootScene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        /// <summary>A new root object in the scene being built (or the active scene); with typeof(RectTransform)
        /// in the list its transform is a RectTransform. The other components are added in order.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = false;
            if (components != null)
                foreach (Type t in components)
                    if (t == typeof(RectTransform)) rect = true;
            AttachTransform(rect ? new RectTransform() : new Transform());
            EngineHost.AddRoot(this, EngineHost.SceneForNewObjects());
            EngineHost.Register(this);
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        /// <summary>For Instantiate and prefabs: no scene, no registration yet.</summary>
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            AttachTransform(rect ? new RectTransform() : new Transform());
        }

        private void AttachTransform(Transform t)
        {
            t.go = this;
            transformRef = t;
            components.Add(t);
        }

        public GameObject gameObject => this;
        public Transform transform => transformRef;
        public int layer { get; set; }
        public bool activeSelf => activeSelfFlag;

        /// <summary>Active itself and all its parents, in a loaded scene (prefabs never are).</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                Transform t = transformRef;
                while (true)
                {
                    if (!t.go.activeSelfFlag) return false;
                    if (t.parentRef == null) break;
                    t = t.parentRef;
                }
                SceneData s = t.go.rootScene;
                return s != null && s.isLoaded && !s.isPrefabStore;
            }
        }

        /// <summary>activeSelf of it and its parents, ignoring the prefab flag (GetComponentInChildren on prefabs).</summary>
        internal bool ActiveChain()
        {
            for (Transform t = transformRef; t != null; t = t.parentRef)
                if (!t.go.activeSelfFlag) return false;
            return true;
        }

        internal SceneData OwnerScene => transformRef.root.go.rootScene;

        public Scene scene
        {
            get
            {
                SceneData s = OwnerScene;
                return s == null || s.isPrefabStore ? default(Scene) : new Scene(s);
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            EngineHost.SyncTree(this);
        }

        // ---------- components ----------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds its [RequireComponent]s first; UI components turn the Transform into a RectTransform.
        /// Outside a scene build the new MonoBehaviour gets Awake/OnEnable at once (if the object is active).</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transformRef;
            if (componentType == typeof(RectTransform)) return EngineHost.ToRectTransform(this);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (EngineHost.NeedsRectTransform(componentType)) EngineHost.ToRectTransform(this);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.SyncBehaviour(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        /// <summary>Depth first, this object first; inactive objects only with includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject g in EngineHost.Preorder(this))
            {
                if (!includeInactive && !g.ActiveChain()) continue;
                T t = g.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            foreach (GameObject g in EngineHost.Preorder(this))
            {
                if (!includeInactive && !g.ActiveChain()) continue;
                foreach (Component c in g.components)
                    if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformRef; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.go.ActiveChain()) continue;
                T c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---------- messages, Find ----------

        /// <summary>For the other stub files: calls <paramref name="methodName"/> on each enabled MonoBehaviour
        /// of this object if it is active (arg null = no-argument call).</summary>
        internal void SendMessageInternal(string methodName, object arg)
        {
            if (destroyed || !activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed && activeInHierarchy)
                    EngineHost.SendMessage(mb, methodName, arg);
        }

        /// <summary>The first active object in the loaded scenes with this name, or whose hierarchy ends with the path "A/B".</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            bool absolute = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject g in EngineHost.LiveObjects(false))
            {
                Transform t = g.transformRef;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.go.name == parts[i]) { t = t.parentRef; i--; }
                if (i < 0 && (!absolute || t == null)) return g;
            }
            return null;
        }
    }
}
