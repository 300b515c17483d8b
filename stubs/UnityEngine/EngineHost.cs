// Stand-in for the Unity engine (not the engine): the player loop, scenes, messages, Instantiate, and the host API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// What Unity's player does, driven by the host: scene builders registered by name, frames stepped
    /// one at a time (EngineHost.Frame), input set between frames. Also the hooks the other stub files use
    /// (Live, All).
    /// </summary>
    public static class EngineHost
    {
        // ---------- state ----------

        /// <summary>Every GameObject not yet destroyed, in creation order (prefabs too).</summary>
        internal static readonly List<GameObject> objects = new List<GameObject>();
        /// <summary>Loaded scenes in load order (without the DontDestroyOnLoad scene).</summary>
        internal static readonly List<SceneData> loadedScenes = new List<SceneData>();
        private static SceneData ddol, prefabStore, active, building;
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, double>> delayedDestroys = new List<KeyValuePair<Object, double>>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<PendingLoad> pendingLoads = new List<PendingLoad>();
        private static readonly List<ScriptableObject> assets = new List<ScriptableObject>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> methodCache = new Dictionary<(Type, string, Type), MethodInfo>();
        private static GameObject hovered;
        private static bool inFrame, teardownPending;

        private sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public double due;
        }

        private sealed class PendingLoad
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation op;
        }

        // ---------- host API ----------

        /// <summary>Real seconds per frame (default 1/60); game time advances by FrameTime * Time.timeScale.</summary>
        public static float FrameTime { get; set; } = 1f / 60f;

        /// <summary>Set by Application.Quit: the host should stop after this frame.</summary>
        public static bool QuitRequested => Application.quitRequested;

        /// <summary>The loaded scenes in load order, then the DontDestroyOnLoad scene when it holds objects.</summary>
        public static IReadOnlyList<Scene> LoadedScenes
        {
            get
            {
                List<Scene> list = new List<Scene>();
                foreach (SceneData s in ScenesWithDdol()) list.Add(new Scene(s));
                return list;
            }
        }

        public static void RegisterScene(string name, Action build)
        {
            if (name == null || build == null) throw new ArgumentNullException(name == null ? nameof(name) : nameof(build));
            builders[name] = build;
        }

        /// <summary>Builds the scene now as the only (and active) scene.</summary>
        public static void LoadFirstScene(string name)
        {
            if (!builders.ContainsKey(name)) throw new ArgumentException("No scene builder registered for '" + name + "'.");
            UnloadScenes();
            BuildScene(name, true);
        }

        /// <summary>A GameObject outside every scene: never sent messages, never found, activeInHierarchy false.
        /// Instantiate it to get a live copy.</summary>
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            bool rect = components != null && components.Contains(typeof(RectTransform));
            GameObject g = new GameObject(name, rect);
            Register(g);
            AddRoot(g, PrefabStore());
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) g.AddComponent(t);
            return g;
        }

        /// <summary>Calls the static methods marked [RuntimeInitializeOnLoadMethod(when)] in the assemblies.</summary>
        public static void RunInitHooks(RuntimeInitializeLoadType when, params Assembly[] assemblies)
        {
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != when || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
            }
        }

        public static void SetMousePosition(Vector3 screen) { Input.SetMouse(screen); }

        /// <summary>Held state of a mouse button (0 left, 1 right, 2 middle); a change makes GetMouseButtonDown/Up
        /// true during the next frame.</summary>
        public static void SetMouseButton(int button, bool held) { Input.SetButton(button, held); }

        /// <summary>GetKeyDown(key) is true during the next frame only.</summary>
        public static void PressKey(KeyCode key) { Input.PressKey(key); }

        /// <summary>Runs frames until <paramref name="seconds"/> of frame time (unscaled) have passed.</summary>
        public static void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            int n = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 1e-4));
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>
        /// One frame, in Unity's order: clock; Start for new behaviours; fixed steps (FixedUpdate + Physics2D);
        /// mouse messages; Update; coroutines; Invoke timers and timed Destroys; LateUpdate; destroy queue;
        /// scene loads; input flags cleared.
        /// </summary>
        public static void Frame()
        {
            inFrame = true;
            try
            {
                Time.frames++;
                Time.unscaledTimeD += FrameTime;
                Time.delta = FrameTime * Time.timeScale;
                Time.timeD += Time.delta;
                Input.BeginFrame();

                RunStarts();
                FixedSteps();
                MouseMessages();
                RunUpdate("Update");
                RunCoroutines();
                RunTimers();
                RunUpdate("LateUpdate");
                ProcessDestroyQueue();
                ProcessLoads();
                Input.EndFrame();
                if (teardownPending) { teardownPending = false; Teardown(); }
                objects.RemoveAll(g => g.destroyed);
            }
            finally { inFrame = false; }
        }

        /// <summary>For tests: destroys everything (live objects get OnDisable/OnDestroy), forgets scenes, builders,
        /// time, input, the quit flag and the stub's cached state.</summary>
        public static void Reset()
        {
            building = null;
            foreach (SceneData s in ScenesWithDdol().ToList())
                foreach (GameObject g in s.roots.ToList()) DestroyTree(g);
            foreach (GameObject g in objects) { g.destroyed = true; foreach (Component c in g.components) c.destroyed = true; }
            foreach (ScriptableObject a in assets) a.destroyed = true;
            objects.Clear(); loadedScenes.Clear(); assets.Clear();
            ddol = prefabStore = active = null;
            builders.Clear(); coroutines.Clear(); invokes.Clear(); delayedDestroys.Clear(); destroyQueue.Clear(); pendingLoads.Clear();
            hovered = null; inFrame = teardownPending = false;
            FrameTime = 1f / 60f;
            Time.ResetClock();
            Input.ResetInput();
            Application.ResetApp();
            Cursor.visible = true;
            PlayerPrefs.ResetCache();
            Physics2D.ResetState();
        }

        // ---------- hooks for the other stub files ----------

        /// <summary>Components of type T on the objects of the loaded scenes (and DontDestroyOnLoad), hierarchy order; no prefabs.</summary>
        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : class
        {
            List<T> list = new List<T>();
            Walk(includeInactive, g =>
            {
                foreach (Component c in g.components)
                    if (c is T t && !c.destroyed) list.Add(t);
            });
            return list;
        }

        /// <summary>Everything not destroyed of type T: components and GameObjects (prefabs and inactive too), and assets.</summary>
        internal static IEnumerable<T> All<T>() where T : class
        {
            List<T> list = new List<T>();
            foreach (GameObject g in objects)
            {
                if (g.destroyed) continue;
                if (g is T gt) list.Add(gt);
                foreach (Component c in g.components)
                    if (c is T t && !c.destroyed) list.Add(t);
            }
            foreach (ScriptableObject a in assets)
                if (a is T t && !a.destroyed) list.Add(t);
            return list;
        }

        /// <summary>Objects of the loaded scenes (DontDestroyOnLoad last) in hierarchy order.</summary>
        internal static List<GameObject> LiveObjects(bool includeInactive)
        {
            List<GameObject> list = new List<GameObject>();
            Walk(includeInactive, list.Add);
            return list;
        }

        /// <summary>Visits the objects of the loaded scenes (DontDestroyOnLoad last) in hierarchy order;
        /// without includeInactive, inactive objects and everything under them are skipped.</summary>
        private static void Walk(bool includeInactive, Action<GameObject> visit)
        {
            Stack<Transform> stack = new Stack<Transform>();
            foreach (SceneData s in ScenesWithDdol().ToList())
            {
                for (int r = s.roots.Count - 1; r >= 0; r--) stack.Push(s.roots[r].transformRef);
                while (stack.Count > 0)
                {
                    Transform t = stack.Pop();
                    GameObject g = t.go;
                    if (g.destroyed || (!includeInactive && !g.activeSelfFlag)) continue;
                    visit(g);
                    for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
                }
            }
        }

        internal static IEnumerable<ScriptableObject> Assets() => assets.Where(a => !a.destroyed).ToList();

        private static IEnumerable<SceneData> ScenesWithDdol()
        {
            foreach (SceneData s in loadedScenes) yield return s;
            if (ddol != null && ddol.roots.Count > 0) yield return ddol;
        }

        internal static List<GameObject> Preorder(GameObject root)
        {
            List<GameObject> list = new List<GameObject>();
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root.transformRef);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                list.Add(t.go);
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
            return list;
        }

        // ---------- objects and scenes ----------

        internal static void Register(GameObject g) { objects.Add(g); }

        internal static void AddRoot(GameObject g, SceneData scene)
        {
            g.rootScene = scene;
            scene?.roots.Add(g);
        }

        internal static SceneData SceneForNewObjects() => building ?? ActiveScene();

        /// <summary>The active scene; an empty "Untitled" one when nothing is loaded (as Unity always has one).</summary>
        internal static SceneData ActiveScene()
        {
            if (active == null || !active.isLoaded)
            {
                active = loadedScenes.FirstOrDefault();
                if (active == null)
                {
                    active = new SceneData("Untitled");
                    loadedScenes.Add(active);
                }
            }
            return active;
        }

        private static SceneData PrefabStore() => prefabStore ?? (prefabStore = new SceneData("Prefabs", true));

        internal static void MoveToDontDestroyOnLoad(GameObject g)
        {
            SceneData from = g.rootScene;
            if (from == null || from.isPrefabStore) return;
            if (ddol == null) ddol = new SceneData("DontDestroyOnLoad");
            if (from == ddol) return;
            from.roots.Remove(g);
            AddRoot(g, ddol);
        }

        internal static bool Deferred => building != null;

        internal static AsyncOperation RequestLoad(string name, LoadSceneMode mode)
        {
            if (name == null || !builders.ContainsKey(name))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            pendingLoads.Add(new PendingLoad { name = name, mode = mode, op = op });
            return op;
        }

        private static void ProcessLoads()
        {
            while (pendingLoads.Count > 0)
            {
                PendingLoad p = pendingLoads[0];
                pendingLoads.RemoveAt(0);
                if (p.mode == LoadSceneMode.Single) UnloadScenes();
                BuildScene(p.name, p.mode == LoadSceneMode.Single);
                p.op.Complete();
            }
        }

        /// <summary>Destroys the objects of every loaded scene except DontDestroyOnLoad (OnDisable, OnDestroy).</summary>
        private static void UnloadScenes()
        {
            foreach (SceneData s in loadedScenes.ToList())
            {
                foreach (GameObject g in s.roots.ToList()) DestroyTree(g);
                s.isLoaded = false;
            }
            loadedScenes.Clear();
            active = null;
            objects.RemoveAll(g => g.destroyed);
        }

        /// <summary>Runs the builder with messages deferred, then Awake/OnEnable for every active object in creation order.</summary>
        private static void BuildScene(string name, bool makeActive)
        {
            SceneData s = new SceneData(name);
            loadedScenes.Add(s);
            if (makeActive) active = s;
            SceneData outer = building;
            building = s;
            try { builders[name](); }
            finally { building = outer; }
            if (building != null) return;
            foreach (GameObject g in objects.ToArray()) SyncObject(g);
        }

        // ---------- messages ----------

        /// <summary>Sends a message to every enabled behaviour of every active object (OnApplicationQuit).</summary>
        internal static void SendToAllLive(string method)
        {
            foreach (GameObject g in LiveObjects(false)) g.SendMessageInternal(method, null);
        }

        private static MethodInfo FindMethod(Type type, string name, Type argType)
        {
            var key = (type, name, argType);
            if (methodCache.TryGetValue(key, out MethodInfo found)) return found;
            MethodInfo result = null;
            for (Type t = type; result == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                                 && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (argType == null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(argType))
                    {
                        result = m;
                        break;
                    }
                }
            }
            if (result == null && argType != null) result = FindMethod(type, name, null);
            methodCache[key] = result;
            return result;
        }

        internal static bool HasMessage(Object target, string name) => FindMethod(target.GetType(), name, null) != null;

        /// <summary>Calls the message (private or inherited) if the object has it; exceptions are logged, as Unity does.
        /// A message returning IEnumerator (e.g. Start) runs as a coroutine.</summary>
        internal static bool SendMessage(Object target, string name, object arg = null)
        {
            MethodInfo m = FindMethod(target.GetType(), name, arg?.GetType());
            if (m == null) return false;
            object r;
            try { r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return true; }
            if (r is IEnumerator routine && target is MonoBehaviour mb && mb.go != null && mb.go.activeInHierarchy)
                StartCoroutine(mb, routine);
            return true;
        }

        internal static void SyncTree(GameObject root)
        {
            if (Deferred) return;
            foreach (GameObject g in Preorder(root)) SyncObject(g);
        }

        private static void SyncObject(GameObject g)
        {
            if (g.destroyed) return;
            foreach (Component c in g.components.ToArray())
                if (c is MonoBehaviour mb) SyncBehaviour(mb);
        }

        /// <summary>Brings a behaviour's messages in line with its state: Awake the first time its object is active,
        /// OnEnable/OnDisable as (active and enabled) changes; coroutines stop while the object is inactive.</summary>
        internal static void SyncBehaviour(MonoBehaviour mb)
        {
            if (Deferred || mb.destroyed || mb.go == null || mb.go.destroyed) return;
            GameObject g = mb.go;
            if (g.activeInHierarchy && !mb.awoken)
            {
                mb.awoken = true;
                SendMessage(mb, "Awake");
                if (mb.destroyed) return;
            }
            bool want = g.activeInHierarchy && mb.m_Enabled && mb.awoken;
            if (want && !mb.enableSent)
            {
                mb.enableSent = true;
                SendMessage(mb, "OnEnable");
            }
            else if (!want && mb.enableSent)
            {
                mb.enableSent = false;
                SendMessage(mb, "OnDisable");
            }
            if (!g.activeInHierarchy) StopCoroutines(mb, null);
        }

        /// <summary>The behaviours of the active objects, in hierarchy order.</summary>
        private static List<MonoBehaviour> ActiveBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            Walk(false, g =>
            {
                foreach (Component c in g.components)
                    if (c is MonoBehaviour mb) list.Add(mb);
            });
            return list;
        }

        private static bool Runnable(MonoBehaviour mb) =>
            !mb.destroyed && mb.enableSent && mb.m_Enabled && mb.go != null && mb.go.activeInHierarchy;

        private static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in ActiveBehaviours())
                {
                    if (mb.started || !Runnable(mb)) continue;
                    mb.started = true;
                    any = true;
                    SendMessage(mb, "Start");
                }
                if (!any) break;
            }
        }

        private static void RunUpdate(string message)
        {
            foreach (MonoBehaviour mb in ActiveBehaviours())
            {
                if (!Runnable(mb)) continue;
                if (!mb.started)
                {
                    mb.started = true;
                    SendMessage(mb, "Start");
                    if (!Runnable(mb)) continue;
                }
                SendMessage(mb, message);
            }
        }

        private static void FixedSteps()
        {
            // Each frame, this loop runs every fixed step owed up to the game time. Unity caps how
            // much fixed time one frame may catch up (Time.maximumDeltaTime), but this loop has no
            // cap. So a long FrameTime, or a large Time.timeScale, runs every owed FixedUpdate and
            // Physics2D step in that one frame.
            while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.timeD + 1e-7)
            {
                Time.fixedTimeD += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    RunUpdate("FixedUpdate");
                    Physics2D.Simulate(Time.fixedDeltaTime);
                }
                finally { Time.inFixedStep = false; }
            }
        }

        /// <summary>OnMouseEnter/Exit/Down on the collider under the mouse (world point through Camera.main):
        /// one whose object has an OnMouseDown handler first, else the first one found.</summary>
        private static void MouseMessages()
        {
            // Only OnMouseEnter, OnMouseExit and OnMouseDown are sent here, while Unity also sends
            // OnMouseOver, OnMouseDrag, OnMouseUp and OnMouseUpAsButton. The target is also chosen
            // differently: among the colliders at the mouse point, this stub prefers one whose
            // object has an OnMouseDown handler. Unity takes the collider the ray hits, whatever
            // its handlers.
            GameObject hit = null;
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 m = Input.mousePosition;
                Vector3 w = cam.ScreenToWorldPoint(new Vector3(m.x, m.y, 0f));
                GameObject any = null;
                foreach (Collider2D c in Physics2D.OverlapPointAll(new Vector2(w.x, w.y)))
                {
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || c.gameObject.layer == 2) continue;
                    GameObject g = c.gameObject;
                    if (any == null) any = g;
                    if (g.components.Any(x => x is MonoBehaviour mb && mb.m_Enabled && HasMessage(mb, "OnMouseDown"))) { hit = g; break; }
                }
                if (hit == null) hit = any;
            }
            if (!ReferenceEquals(hit, hovered))
            {
                GameObject old = hovered;
                hovered = hit;
                if (old != null) old.SendMessageInternal("OnMouseExit", null);
                if (hit != null) hit.SendMessageInternal("OnMouseEnter", null);
            }
            if (hit != null && Input.GetMouseButtonDown(0)) hit.SendMessageInternal("OnMouseDown", null);
        }

        // ---------- coroutines and timers ----------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines)
                if (ReferenceEquals(c.owner, owner) && (routine == null || ReferenceEquals(c.routine, routine))) c.Stop();
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.finished) continue;
                if (c.owner.destroyed || c.owner.go == null || !c.owner.go.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready()) c.Step();
            }
            coroutines.RemoveAll(c => c.finished);
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay)
        {
            invokes.Add(new InvokeEntry { owner = owner, method = method, due = Time.timeD + Math.Max(0f, delay) });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            invokes.RemoveAll(e => ReferenceEquals(e.owner, owner) && (method == null || e.method == method));
        }

        private static void RunTimers()
        {
            List<InvokeEntry> due = invokes.Where(e => Time.timeD + 1e-6 >= e.due).OrderBy(e => e.due).ToList();
            foreach (InvokeEntry e in due)
            {
                if (!invokes.Remove(e)) continue;   // cancelled by an earlier one
                if (e.owner.destroyed) continue;
                if (!SendMessage(e.owner, e.method))
                    Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
            }
            for (int i = delayedDestroys.Count - 1; i >= 0; i--)
                if (Time.timeD + 1e-6 >= delayedDestroys[i].Value)
                {
                    destroyQueue.Add(delayedDestroys[i].Key);
                    delayedDestroys.RemoveAt(i);
                }
        }

        // ---------- destroy ----------

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) delayedDestroys.Add(new KeyValuePair<Object, double>(obj, Time.timeD + t));
            else if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        private static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        private static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    DestroyTree(g);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) Retire(mb);
                    c.go?.components.Remove(c);
                    c.destroyed = true;
                    break;
                case ScriptableObject so:
                    SendMessage(so, "OnDisable");
                    SendMessage(so, "OnDestroy");
                    assets.Remove(so);
                    so.destroyed = true;
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        private static void Retire(MonoBehaviour mb)
        {
            if (mb.enableSent) { mb.enableSent = false; SendMessage(mb, "OnDisable"); }
            if (mb.awoken && !mb.destroyed) SendMessage(mb, "OnDestroy");
            StopCoroutines(mb, null);
            CancelInvoke(mb, null);
        }

        /// <summary>Destroys an object and its children now: OnDisable on all, then OnDestroy on all, then detached.</summary>
        private static void DestroyTree(GameObject g)
        {
            if (g.destroyed) return;
            List<GameObject> nodes = Preorder(g);
            foreach (GameObject n in nodes)
                foreach (Component c in n.components.ToArray())
                    if (c is MonoBehaviour mb && mb.enableSent) { mb.enableSent = false; SendMessage(mb, "OnDisable"); }
            foreach (GameObject n in nodes)
                foreach (Component c in n.components.ToArray())
                    if (c is MonoBehaviour mb) Retire(mb);
            Transform t = g.transformRef;
            if (t.parentRef != null) t.parentRef.children.Remove(t);
            else g.rootScene?.roots.Remove(g);
            foreach (GameObject n in nodes)
            {
                n.destroyed = true;
                foreach (Component c in n.components) c.destroyed = true;
                if (ReferenceEquals(n, hovered)) hovered = null;
            }
        }

        internal static void OnQuitRequested()
        {
            if (inFrame) teardownPending = true;
            else Teardown();
        }

        /// <summary>The player shutting down: every loaded object (DontDestroyOnLoad too) gets OnDisable and OnDestroy.</summary>
        private static void Teardown()
        {
            foreach (SceneData s in ScenesWithDdol().ToList())
                foreach (GameObject g in s.roots.ToList()) DestroyTree(g);
            coroutines.Clear();
            invokes.Clear();
            objects.RemoveAll(g => g.destroyed);
        }

        // ---------- ScriptableObjects ----------

        internal static void RegisterAsset(ScriptableObject so) { assets.Add(so); }

        // ---------- RectTransform conversion ----------

        /// <summary>UI components live on RectTransforms: UnityEngine.UI and TMPro components and Canvas.</summary>
        internal static bool NeedsRectTransform(Type t)
        {
            for (Type b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                if (b.Namespace == "UnityEngine.UI" || b.Namespace == "TMPro" || b == typeof(Canvas)) return true;
            return false;
        }

        /// <summary>Replaces a plain Transform by a RectTransform in place (parent, sibling index, children, position kept).</summary>
        internal static RectTransform ToRectTransform(GameObject g)
        {
            if (g.transformRef is RectTransform existing) return existing;
            Transform old = g.transformRef;
            Vector3 pos = old.localPos;
            RectTransform rt = new RectTransform();
            rt.go = g;
            rt.localScl = old.localScl;
            rt.parentRef = old.parentRef;
            if (old.parentRef != null) old.parentRef.children[old.parentRef.children.IndexOf(old)] = rt;
            foreach (Transform c in old.children) { c.parentRef = rt; rt.children.Add(c); }
            old.children.Clear();
            g.components[g.components.IndexOf(old)] = rt;
            g.transformRef = rt;
            old.destroyed = true;
            rt.localPosition = pos;
            return rt;
        }

        // ---------- Instantiate ----------

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool hasPosition, Vector3 position)
        {
            if (ReferenceEquals(original, null) || original.destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);

            if (original is ScriptableObject so)
            {
                ScriptableObject copy;
                ScriptableObject.quietCtor = true;
                try { copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true); }
                finally { ScriptableObject.quietCtor = false; }
                map[so] = copy;
                CopyFields(so, copy, typeof(ScriptableObject), map);
                copy.name = so.name + "(Clone)";
                SendMessage(copy, "Awake");
                SendMessage(copy, "OnEnable");
                return copy;
            }
            if (!(original is GameObject) && !(original is Component))
            {
                Object c = original.ShallowClone();
                c.name = original.name + "(Clone)";
                return c;
            }

            GameObject src = original as GameObject ?? ((Component)original).go;
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            List<GameObject> created = new List<GameObject>();
            GameObject root = CloneTree(src, map, pairs, created);
            foreach (KeyValuePair<Component, Component> p in pairs)
            {
                CopyFields(p.Key, p.Value, null, map);
                if (p.Key is Behaviour b) ((Behaviour)p.Value).m_Enabled = b.m_Enabled;
            }
            root.name = src.name + "(Clone)";

            Transform rt = root.transformRef;
            Vector3 srcWorld = src.transformRef.position;
            Vector3 srcLossy = src.transformRef.lossyScale;
            if (parent != null)
            {
                rt.parentRef = parent;
                parent.children.Add(rt);
            }
            else AddRoot(root, SceneForNewObjects());
            if (hasPosition) rt.position = position;
            else if (parent == null || worldPositionStays)
            {
                rt.position = srcWorld;
                if (parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    rt.localScl = new Vector3(ps.x == 0 ? 0 : srcLossy.x / ps.x, ps.y == 0 ? 0 : srcLossy.y / ps.y, ps.z == 0 ? 0 : srcLossy.z / ps.z);
                }
            }
            foreach (GameObject g in created) Register(g);
            SyncTree(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> pairs, List<GameObject> created)
        {
            GameObject g = new GameObject(src.name, src.transformRef is RectTransform);
            g.activeSelfFlag = src.activeSelfFlag;
            g.layer = src.layer;
            created.Add(g);
            map[src] = g;
            map[src.transformRef] = g.transformRef;
            g.transformRef.localPos = src.transformRef.localPos;
            g.transformRef.localScl = src.transformRef.localScl;
            if (src.transformRef is RectTransform srt) ((RectTransform)g.transformRef).CopyLayoutFrom(srt);
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g;
                g.components.Add(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (Transform child in src.transformRef.children)
            {
                GameObject cg = CloneTree(child.go, map, pairs, created);
                cg.transformRef.parentRef = g.transformRef;
                g.transformRef.children.Add(cg.transformRef);
            }
            return g;
        }

        /// <summary>
        /// Copies the instance fields declared below the engine base classes (public and private).
        /// UnityEngine.Object references are re-pointed at the copy when they point inside the original;
        /// value types and strings are copied; UnityEvents are copied with their persistent listeners;
        /// arrays, lists and [Serializable] classes are deep-copied, as Unity's serialization does. Other
        /// references (delegates, dictionaries, plain runtime objects, which Unity does not serialize) keep
        /// the copy's own initial value, so a clone never shares runtime state with its original.
        /// </summary>
        private static void CopyFields(object src, object dst, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != stopAt && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                                         && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    // Unity's Instantiate carries over only serialized fields: public ones not
                    // marked [NonSerialized], and private ones marked [SerializeField]. This stub
                    // copies every non-readonly instance field, private and [NonSerialized]
                    // included, whenever CopyValue keeps the value (value types, strings,
                    // references, lists, arrays, [Serializable] classes). So a clone can keep
                    // values that Unity would reset to the clone's own initial ones.
                    f.SetValue(dst, CopyValue(f.GetValue(src), f.GetValue(dst), map, 0));
                }
            }
        }

        private static Object Remap(Object o, Dictionary<Object, Object> map) => map.TryGetValue(o, out Object m) ? m : o;

        private static object CopyValue(object v, object own, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return Remap(o, map);
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (v is UnityEventBase e) return e.CloneForInstantiate(x => Remap(x, map));
            if (v is Delegate) return own;
            if (depth > 10) return v;
            if (t.IsArray)
            {
                Array a = (Array)v;
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), null, map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList n = (IList)Activator.CreateInstance(t);
                foreach (object x in (IList)v) n.Add(CopyValue(x, null, map, depth + 1));
                return n;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
            {
                object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : RuntimeHelpers.GetUninitializedObject(t);
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral) continue;
                        f.SetValue(n, CopyValue(f.GetValue(v), f.GetValue(n), map, depth + 1));
                    }
                return n;
            }
            return own;
        }
    }
}
