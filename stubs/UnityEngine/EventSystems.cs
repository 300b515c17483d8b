// Stand-in for the Unity engine (not the engine): UnityEngine.EventSystems (EventSystem, pointer events, UI raycasts).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive()
        {
            return this != null && enabled && gameObject.activeInHierarchy;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            pointerId = -1;
            button = InputButton.Left;
        }

        /// <summary>Mouse pointers have negative ids (-1 left, -2 right, -3 middle); touches use their fingerId.</summary>
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);

        private static List<T> Handlers<T>(GameObject go) where T : class
        {
            List<T> list = new List<T>();
            if (go == null || !go.activeInHierarchy) return list;
            foreach (Component c in go.GetComponents<Component>())
            {
                T h = c as T;
                if (h == null) continue;
                Behaviour b = c as Behaviour;
                if (b != null && !b.enabled) continue;
                list.Add(h);
            }
            return list;
        }

        /// <summary>Calls functor on every enabled handler of type T on target. Exceptions are logged, as Unity does.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : class, IEventSystemHandler
        {
            List<T> handlers = Handlers<T>(target);
            foreach (T h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
            return handlers.Count > 0;
        }

        /// <summary>The object that would handle T: target or its nearest ancestor with an enabled handler.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            Transform t = root != null ? root.transform : null;
            while (t != null)
            {
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
                t = t.parent;
            }
            return null;
        }

        /// <summary>Sends the event to the first object from root upwards that handles it; returns that object.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : class, IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, functor);
            return handler;
        }
    }

    /// <summary>
    /// current = the first enabled EventSystem on an active object (added in OnEnable, removed in OnDisable).
    /// UI raycasts: every enabled, active Graphic with raycastTarget under enabled Canvases whose screen
    /// rect holds the point; topmost first (higher Canvas.sortingOrder, then later in hierarchy order).
    /// The host drives pointer events through PointerClick / PointerEnter / BeginDrag / Drag / EndDrag.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        private GameObject selected;
        private GameObject hovered;
        private PointerEventData dragData;

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                foreach (EventSystem s in systems)
                    if (s.enabled && s.gameObject.activeInHierarchy) return s;
                return null;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!systems.Contains(this)) systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }

        public GameObject currentSelectedGameObject
        {
            get { return selected != null ? selected : null; }
        }

        public void SetSelectedGameObject(GameObject go)
        {
            selected = go;
        }

        public bool IsPointerOverGameObject()
        {
            return IsPointerOverGameObject(-1);
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            Vector2 pos;
            if (pointerId >= 0)
            {
                int i = 0;
                for (; i < Input.touchCount; i++)
                    if (Input.GetTouch(i).fingerId == pointerId) break;
                if (i >= Input.touchCount) return false;
                pos = Input.GetTouch(i).position;
            }
            else
            {
                Vector3 m = Input.mousePosition;
                pos = new Vector2(m.x, m.y);
            }
            return Hits(pos).Count > 0;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (Graphic g in Hits(eventData.position))
                raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
        }

        // ---------- UI raycast ----------

        private sealed class Hit
        {
            public Graphic graphic;
            public int order;
            public List<int> path;
        }

        internal static List<Graphic> Hits(Vector2 screenPos)
        {
            Dictionary<GameObject, int[]> rootIndex = new Dictionary<GameObject, int[]>(ReferenceEqualityComparer.Instance);
            int sceneIdx = 0;
            foreach (SceneManagement.Scene scene in EngineHost.LoadedScenes)
            {
                GameObject[] roots = scene.GetRootGameObjects();
                for (int r = 0; r < roots.Length; r++)
                    if (roots[r] != null && !rootIndex.ContainsKey(roots[r])) rootIndex[roots[r]] = new[] { sceneIdx, r };
                sceneIdx++;
            }

            List<Hit> hits = new List<Hit>();
            foreach (Graphic g in EngineHost.Live<Graphic>(false))
            {
                if (g == null || !g.raycastTarget || !g.enabled || !g.gameObject.activeInHierarchy) continue;
                RectTransform rt = g.transform as RectTransform;
                if (rt == null) continue;
                int order;
                if (!UnderEnabledCanvas(g.transform, out order)) continue;
                if (!rt.GetScreenRect().Contains(screenPos)) continue;
                hits.Add(new Hit { graphic = g, order = order, path = DrawPath(g.transform, rootIndex) });
            }
            hits.Sort((a, b) =>
            {
                if (a.order != b.order) return b.order.CompareTo(a.order);
                return -ComparePaths(a.path, b.path);
            });
            List<Graphic> result = new List<Graphic>(hits.Count);
            foreach (Hit h in hits) result.Add(h.graphic);
            return result;
        }

        /// <summary>True when some Canvas holds t and none of its Canvases is disabled; order = highest sortingOrder among them.</summary>
        private static bool UnderEnabledCanvas(Transform t, out int order)
        {
            order = int.MinValue;
            bool any = false;
            for (Transform p = t; p != null; p = p.parent)
            {
                Canvas c = p.gameObject.GetComponent<Canvas>();
                if (c == null) continue;
                if (!c.enabled) return false;
                any = true;
                if (c.sortingOrder > order) order = c.sortingOrder;
            }
            return any;
        }

        /// <summary>[scene index, root index, child index, ...]: later paths draw on top of earlier ones, children on top of parents.</summary>
        private static List<int> DrawPath(Transform t, Dictionary<GameObject, int[]> rootIndex)
        {
            List<int> path = new List<int>();
            Transform p = t;
            while (p.parent != null)
            {
                path.Add(p.GetSiblingIndex());
                p = p.parent;
            }
            int[] root;
            if (!rootIndex.TryGetValue(p.gameObject, out root)) root = new[] { int.MaxValue, int.MaxValue };
            path.Add(root[1]);
            path.Add(root[0]);
            path.Reverse();
            return path;
        }

        private static int ComparePaths(List<int> a, List<int> b)
        {
            int n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }

        // ---------- host hooks (not Unity API): pointer events as Unity's input module sends them ----------

        private static Vector2 CenterOf(GameObject go)
        {
            RectTransform rt = go != null ? go.transform as RectTransform : null;
            if (rt != null)
            {
                Rect r = rt.GetScreenRect();
                return new Vector2(r.xMin + r.width * 0.5f, r.yMin + r.height * 0.5f);
            }
            Vector3 m = Input.mousePosition;
            return new Vector2(m.x, m.y);
        }

        private static Camera EventCamera(GameObject go)
        {
            Canvas c = go != null ? go.GetComponentInParent<Canvas>() : null;
            if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return c.worldCamera != null ? c.worldCamera : Camera.main;
        }

        private PointerEventData NewData(GameObject target, Vector2 pos, PointerEventData.InputButton button)
        {
            return new PointerEventData(this)
            {
                pointerId = -1 - (int)button,
                position = pos,
                button = button,
                pressEventCamera = EventCamera(target),
                pointerCurrentRaycast = new RaycastResult { gameObject = target },
                pointerEnter = hovered,
            };
        }

        /// <summary>
        /// The pointer moves onto target (null = onto nothing): pointer-exit goes to the previously
        /// hovered object and its ancestors that don't hold target, pointer-enter to target and its
        /// ancestors that weren't hovered already (as Unity's HandlePointerExitAndEnter).
        /// </summary>
        public void PointerEnter(GameObject target)
        {
            if (hovered == null) hovered = null; // Object == null: a destroyed object is forgotten
            if (hovered == target && target != null) return;
            PointerEventData data = NewData(target, CenterOf(target), PointerEventData.InputButton.Left);
            Transform common = null;
            if (hovered != null && target != null)
            {
                for (Transform a = hovered.transform; a != null && common == null; a = a.parent)
                    if (target.transform.IsChildOf(a)) common = a;
            }
            for (Transform a = hovered != null ? hovered.transform : null; a != null && a != common; a = a.parent)
                ExecuteEvents.Execute(a.gameObject, data, ExecuteEvents.pointerExitHandler);
            hovered = target;
            data.pointerEnter = target;
            for (Transform a = target != null ? target.transform : null; a != null && a != common; a = a.parent)
                ExecuteEvents.Execute(a.gameObject, data, ExecuteEvents.pointerEnterHandler);
        }

        /// <summary>
        /// A click on target with button: the pointer moves onto it (PointerEnter), then the click goes to
        /// target or its nearest ancestor with an IPointerClickHandler (a Button invokes onClick when
        /// interactable and the button is Left). pointerCurrentRaycast.gameObject is target; position is
        /// the centre of its screen rect. Returns the object that handled the click, or null.
        /// </summary>
        public GameObject PointerClick(GameObject target, PointerEventData.InputButton button)
        {
            if (target == null) return null;
            PointerEnter(target);
            PointerEventData data = NewData(target, CenterOf(target), button);
            return ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
        }

        /// <summary>Starts a left-button drag on target (its nearest IDragHandler, as Unity picks it) at screenPos.
        /// Returns the drag object, or null when nothing there handles dragging.</summary>
        public GameObject BeginDrag(GameObject target, Vector2 screenPos)
        {
            EndDrag(screenPos);
            GameObject dragObj = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (dragObj == null) return null;
            dragData = NewData(target, screenPos, PointerEventData.InputButton.Left);
            dragData.pointerDrag = dragObj;
            dragData.dragging = true;
            ExecuteEvents.Execute(dragObj, dragData, ExecuteEvents.beginDragHandler);
            return dragObj;
        }

        /// <summary>Moves the current drag to screenPos (delta = the move since the last position).</summary>
        public void Drag(Vector2 screenPos)
        {
            if (dragData == null || dragData.pointerDrag == null) return;
            dragData.delta = screenPos - dragData.position;
            dragData.position = screenPos;
            ExecuteEvents.Execute(dragData.pointerDrag, dragData, ExecuteEvents.dragHandler);
        }

        /// <summary>Ends the current drag at screenPos.</summary>
        public void EndDrag(Vector2 screenPos)
        {
            if (dragData == null) return;
            PointerEventData data = dragData;
            dragData = null;
            if (data.pointerDrag == null) return;
            data.delta = screenPos - data.position;
            data.position = screenPos;
            data.dragging = false;
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
        }
    }
}
