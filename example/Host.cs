using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MMO.Host
{
    /// <summary>
    /// Does the engine's part of starting and playing the game: boot hooks, the first scene, and
    /// one command a line standing for what the player does (see shared/DESIGN.md, "The host").
    /// </summary>
    public static class Host
    {
        public static bool Quit { get; private set; }

        // ───────────── boot ─────────────

        /// <summary>Starts the game as Unity would (fresh engine, boot hooks, LoginScene).</summary>
        public static void Boot()
        {
            Capture(() =>
            {
                EngineHost.Reset();
                Quit = false;
                scenesSeen = "";
                RegisterScenes();
                Assembly game = typeof(MMO.Core.PlayerData).Assembly;
                EngineHost.RunInitHooks(RuntimeInitializeLoadType.SubsystemRegistration, game);
                EngineHost.RunInitHooks(RuntimeInitializeLoadType.BeforeSceneLoad, game);
                EngineHost.LoadFirstScene("LoginScene");
                EngineHost.RunInitHooks(RuntimeInitializeLoadType.AfterSceneLoad, game);
                EngineHost.Frame();
                Settle();
                Quit = EngineHost.QuitRequested;
            });
        }

        /// <summary>Every [SceneBuilder] method of this assembly, grouped into one builder per scene.</summary>
        static void RegisterScenes()
        {
            var parts = new List<(string scene, int order, MethodInfo m)>();
            foreach (Type t in typeof(Host).Assembly.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (SceneBuilderAttribute a in m.GetCustomAttributes<SceneBuilderAttribute>())
                        parts.Add((a.Scene, a.Order, m));
            foreach (var group in parts.GroupBy(p => p.scene))
            {
                MethodInfo[] steps = group.OrderBy(p => p.order).ThenBy(p => p.m.DeclaringType.Name + "." + p.m.Name,
                    StringComparer.Ordinal).Select(p => p.m).ToArray();
                EngineHost.RegisterScene(group.Key, () =>
                {
                    foreach (MethodInfo m in steps)
                    {
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { throw e.InnerException; }
                    }
                });
            }
        }

        // ───────────── commands ─────────────

        /// <summary>Runs one command line; returns what it printed (it also goes to Console.Out).</summary>
        public static string Run(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            return Capture(() =>
            {
                Console.Out.WriteLine("> " + line);
                if (Quit) { Console.Out.WriteLine("(the game has quit)"); return; }
                try { Execute(line); }
                catch (HostError e) { Console.Out.WriteLine("?? " + e.Message); EngineHost.Frame(); }
                Settle();
                Quit = EngineHost.QuitRequested;
            });
        }

        /// <summary>Quits as the end of input does (Application.Quit, then a last frame).</summary>
        public static string End()
        {
            if (Quit) return "";
            return Capture(() =>
            {
                Application.Quit();
                EngineHost.Frame();
                Quit = true;
            });
        }

        static string scenesSeen = "";

        /// <summary>
        /// A scene loaded at the end of the last frame hasn't run a frame of its own yet (Start,
        /// Update): run frames until the set of loaded scenes stays the same, as a player waits for
        /// the screen to come up.
        /// </summary>
        static void Settle()
        {
            for (int i = 0; i < 8 && !EngineHost.QuitRequested; i++)
            {
                string now = string.Join("|", EngineHost.LoadedScenes.Select(sc => sc.name));
                if (now == scenesSeen) return;
                scenesSeen = now;
                EngineHost.Frame();
            }
        }

        sealed class HostError : Exception { public HostError(string m) : base(m) { } }

        static void Execute(string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string cmd = w[0].ToLowerInvariant();
            string Arg(int i) => i < w.Length ? w[i] : throw new HostError("usage: " + Usage(cmd));
            switch (cmd)
            {
                case "show": Show(w.Length > 1 ? Find(w[1]) : null); EngineHost.Frame(); break;
                case "click": Click(Arg(1), PointerEventData.InputButton.Left); break;
                case "rclick": Click(Arg(1), PointerEventData.InputButton.Right); break;
                case "hover": Hover(Find(Arg(1))); break;
                case "type": Type(Find(Arg(1)), RestAfter(line, 2)); break;
                case "key": Key(Arg(1)); break;
                case "clickat": ClickWorld(new Vector3(Num(Arg(1)), Num(Arg(2)), 0f), 0); break;
                case "draw": Draw(Find(Arg(1)), w.Skip(2).Select(Num).ToArray()); break;
                case "wait": EngineHost.Advance(Num(Arg(1))); break;
                case "quit": Application.Quit(); EngineHost.Frame(); break;
                default: throw new HostError("unknown command " + w[0] +
                    " (show, click, rclick, hover, type, key, clickat, draw, wait, quit)");
            }
        }

        static string Usage(string cmd)
        {
            switch (cmd)
            {
                case "type": return "type NAME TEXT";
                case "clickat": return "clickat X Y";
                case "draw": return "draw NAME X1 Y1 X2 Y2 ...";
                case "wait": return "wait SECONDS";
                case "key": return "key KEYCODE";
                default: return cmd + " NAME";
            }
        }

        static float Num(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                throw new HostError("not a number: " + s);
            return f;
        }

        /// <summary>The rest of the line after the first n words (spaces inside kept).</summary>
        static string RestAfter(string line, int n)
        {
            int i = 0;
            for (int k = 0; k < n; k++)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
            }
            if (i < line.Length) i++;   // the one separating space
            return i < line.Length ? line.Substring(i) : "";
        }

        // ───────────── finding objects ─────────────

        static IEnumerable<GameObject> Roots()
        {
            foreach (Scene s in EngineHost.LoadedScenes)
                foreach (GameObject g in s.GetRootGameObjects())
                    yield return g;
        }

        static IEnumerable<GameObject> ActiveDepthFirst(GameObject g)
        {
            if (!g.activeInHierarchy) yield break;
            yield return g;
            for (int i = 0; i < g.transform.childCount; i++)
                foreach (GameObject c in ActiveDepthFirst(g.transform.GetChild(i).gameObject))
                    yield return c;
        }

        /// <summary>The first active object named NAME, or the path A/B (B an active descendant of A by path);
        /// NAME#N picks the Nth of several with that name.</summary>
        public static GameObject Find(string path)
        {
            int nth = 1, hash = path.LastIndexOf('#');
            if (hash > 0 && int.TryParse(path.Substring(hash + 1), out nth)) path = path.Substring(0, hash);
            else nth = 1;
            string[] parts = path.Split('/');
            foreach (GameObject root in Roots())
                foreach (GameObject g in ActiveDepthFirst(root))
                {
                    if (g.name != parts[0]) continue;
                    GameObject cur = g;
                    for (int i = 1; i < parts.Length && cur != null; i++)
                    {
                        Transform t = cur.transform.Find(parts[i]);
                        cur = t != null && t.gameObject.activeInHierarchy ? t.gameObject : null;
                    }
                    if (cur != null && --nth == 0) return cur;
                }
            throw new HostError("no active object named " + path);
        }

        static bool IsUI(GameObject g) => g.transform is RectTransform && g.GetComponentInParent<Canvas>() != null;

        /// <summary>The object's rect in screen pixels (overlay canvas).</summary>
        static Rect ScreenRect(GameObject g)
        {
            var rt = (RectTransform)g.transform;
            Rect r = rt.rect;
            Vector3 s = Vector3.one;
            for (Transform t = rt; t != null; t = t.parent)
                s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, 1f);
            Vector3 p = rt.position;
            return new Rect(p.x + r.xMin * s.x, p.y + r.yMin * s.y, r.width * s.x, r.height * s.y);
        }

        static Vector3 Centre(Rect r) => new Vector3(r.xMin + r.width / 2f, r.yMin + r.height / 2f, 0f);

        /// <summary>Where a world object is on screen: its collider's centre, else its position.</summary>
        static Vector3 WorldPoint(GameObject g)
        {
            Collider2D col = g.GetComponentInChildren<Collider2D>();
            return col != null ? col.bounds.center : g.transform.position;
        }

        static Vector3 ToScreen(Vector3 world)
        {
            Camera cam = Camera.main;
            if (cam == null) throw new HostError("no main camera in the loaded scenes");
            Vector3 s = cam.WorldToScreenPoint(world);
            return new Vector3(s.x, s.y, 0f);
        }

        // ───────────── pointer ─────────────

        static EventSystem Events()
        {
            EventSystem es = EventSystem.current;
            if (es == null) throw new HostError("no EventSystem in the loaded scenes");
            return es;
        }

        /// <summary>
        /// UI: the pointer moves to the element's centre and the button goes down for a frame (world
        /// code sees the press, over UI), then up: the click goes to the element or its nearest
        /// ancestor that handles clicks (a Button invokes onClick if interactable). World objects are
        /// clicked through the mouse.
        /// </summary>
        static void Click(string name, PointerEventData.InputButton button)
        {
            GameObject g = Find(name);
            int b = button == PointerEventData.InputButton.Left ? 0 : 1;
            if (!IsUI(g)) { ClickWorld(WorldPoint(g), b); return; }
            EventSystem es = Events();
            EngineHost.SetMousePosition(Centre(ScreenRect(g)));
            EngineHost.SetMouseButton(b, true);
            EngineHost.Frame();
            EngineHost.SetMouseButton(b, false);
            // A panel that rebuilt itself during that frame put a new element in the old one's place.
            if (g == null) g = Find(name);
            Button btn = ExecuteEvents.GetEventHandler<IPointerClickHandler>(g)?.GetComponent<Button>();
            if (btn != null && !btn.interactable) Console.Out.WriteLine("(" + btn.name + " is not interactable)");
            if (ReferenceEquals(es.PointerClick(g, button), null)) Console.Out.WriteLine("(nothing on " + g.name + " takes a click)");
            EngineHost.Frame();
        }

        /// <summary>Mouse over a world point, button down for a frame (OnMouseDown), then up.</summary>
        static void ClickWorld(Vector3 world, int button)
        {
            Vector3 at = ToScreen(world);
            EventSystem.current?.PointerEnter(null);
            EngineHost.SetMousePosition(at);
            EngineHost.SetMouseButton(button, true);
            EngineHost.Frame();
            EngineHost.SetMouseButton(button, false);
            EngineHost.Frame();
        }

        /// <summary>The pointer moves onto g: pointer-exit/enter for UI, OnMouseEnter for world objects.</summary>
        static void Hover(GameObject g)
        {
            if (IsUI(g))
            {
                EngineHost.SetMousePosition(Centre(ScreenRect(g)));
                Events().PointerEnter(g);
            }
            else
            {
                EventSystem.current?.PointerEnter(null);
                EngineHost.SetMousePosition(ToScreen(WorldPoint(g)));
            }
            EngineHost.Frame();
        }

        // ───────────── keyboard and text ─────────────

        static void Key(string name)
        {
            if (!Enum.TryParse(name, true, out KeyCode key))
                throw new HostError("no such KeyCode: " + name);
            EngineHost.PressKey(key);
            EngineHost.Frame();
        }

        static void Type(GameObject g, string text)
        {
            TMP_InputField input = g.GetComponentInChildren<TMP_InputField>();
            if (input == null) throw new HostError(g.name + " has no TMP_InputField");
            input.AppendInput(text);
            EngineHost.Frame();
        }

        // ───────────── drawing ─────────────

        static void Draw(GameObject g, float[] xy)
        {
            if (xy.Length < 2 || xy.Length % 2 != 0) throw new HostError("usage: draw NAME X1 Y1 X2 Y2 ...");
            Rect r = IsUI(g) ? ScreenRect(g) : throw new HostError(g.name + " is not a UI object");
            var pts = new List<Vector3>();
            for (int i = 0; i < xy.Length; i += 2)
                pts.Add(new Vector3(r.xMin + xy[i] * r.width, r.yMin + xy[i + 1] * r.height, 0f));

            EventSystem es = Events();
            EngineHost.SetMousePosition(pts[0]);
            EngineHost.SetMouseButton(0, true);
            EngineHost.Frame();
            es.BeginDrag(g, pts[0]);
            for (int i = 1; i < pts.Count; i++)
            {
                EngineHost.SetMousePosition(pts[i]);
                es.Drag(pts[i]);
                EngineHost.Frame();
            }
            EngineHost.SetMouseButton(0, false);
            es.EndDrag(pts[pts.Count - 1]);
            EngineHost.Frame();
        }

        // ───────────── show ─────────────

        static void Show(GameObject under)
        {
            var sb = new StringBuilder();
            if (under != null) Describe(under, 0, sb);
            else
                foreach (Scene s in EngineHost.LoadedScenes)
                {
                    sb.Append('[').Append(s.name).Append("]\n");
                    foreach (GameObject g in s.GetRootGameObjects())
                        if (g.activeInHierarchy) Describe(g, 1, sb);
                }
            Console.Out.Write(sb.ToString());
        }

        static void Describe(GameObject g, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(g.name);
            foreach (string what in Seen(g)) sb.Append("  ").Append(what);
            sb.Append('\n');
            for (int i = 0; i < g.transform.childCount; i++)
            {
                GameObject c = g.transform.GetChild(i).gameObject;
                if (c.activeSelf) Describe(c, depth + 1, sb);
            }
        }

        /// <summary>What a person would see of one object.</summary>
        static IEnumerable<string> Seen(GameObject g)
        {
            TMP_InputField input = g.GetComponent<TMP_InputField>();
            if (input != null) yield return input.interactable ? "[input]" : "[input, disabled]";
            TMP_Text text = g.GetComponent<TMP_Text>();
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
                yield return "\"" + text.text.Replace("\n", "\\n") + "\"";
            Button button = g.GetComponent<Button>();
            if (button != null) yield return button.interactable ? "[button]" : "[button, disabled]";
            Slider slider = g.GetComponent<Slider>();
            if (slider != null)
                yield return string.Format(CultureInfo.InvariantCulture, "[slider {0:0.##} of {1:0.##}..{2:0.##}]",
                                           slider.value, slider.minValue, slider.maxValue);
            Image image = g.GetComponent<Image>();
            if (image != null && image.enabled && image.sprite != null) yield return "<" + image.sprite.name + ">";
            SpriteRenderer sr = g.GetComponent<SpriteRenderer>();
            if (sr != null && sr.enabled && sr.sprite != null) yield return "<" + sr.sprite.name + ">";
            if (!(g.transform is RectTransform) && (g.transform.position != Vector3.zero
                || g.GetComponent<Renderer>() != null || g.GetComponent<Collider2D>() != null))
            {
                Vector3 p = g.transform.position;
                yield return string.Format(CultureInfo.InvariantCulture, "@({0:0.##}, {1:0.##})", p.x, p.y);
            }
        }

        // ───────────── output ─────────────

        /// <summary>Runs action with Console.Out teed into a buffer; returns what was written.</summary>
        static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            var tee = new Tee(original);
            Console.SetOut(tee);
            try { action(); }
            finally { Console.SetOut(original); }
            return tee.Captured.ToString();
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter inner;
            public readonly StringBuilder Captured = new StringBuilder();
            public Tee(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { Captured.Append(value); inner.Write(value); }
            public override void Write(string value) { Captured.Append(value); inner.Write(value); }
            public override void WriteLine(string value) { Captured.Append(value).Append('\n'); inner.WriteLine(value); }
            public override void Flush() => inner.Flush();
        }
    }
}
