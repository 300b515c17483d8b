// Stand-in for the Unity engine (not the engine): scenes built by host-registered builders, SceneManager.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>A loaded scene: its name and its root objects in order.</summary>
    internal sealed class SceneData
    {
        private static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal readonly string name;
        internal bool isLoaded = true;
        internal readonly bool isPrefabStore;
        internal readonly List<GameObject> roots = new List<GameObject>();

        internal SceneData(string name, bool isPrefabStore = false)
        {
            this.name = name;
            this.isPrefabStore = isPrefabStore;
        }
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data) { this.data = data; }

        public string name => data?.name;
        public bool isLoaded => data != null && data.isLoaded;
        public int handle => data != null ? data.handle : 0;
        public bool IsValid() => data != null && data.isLoaded && !data.isPrefabStore;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            if (data != null)
                foreach (GameObject g in data.roots)
                    if (g != null) list.Add(g);
            return list.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => ReferenceEquals(a.data, b.data);
        public static bool operator !=(Scene a, Scene b) => !ReferenceEquals(a.data, b.data);
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    /// <summary>Scene loads run at the end of the frame (EngineHost.Frame); a single load replaces every loaded
    /// scene except the DontDestroyOnLoad objects, an additive one adds a scene.</summary>
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(EngineHost.ActiveScene());

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in EngineHost.loadedScenes)
                if (s.name == name) return new Scene(s);
            return default;
        }

        public static void LoadScene(string sceneName) { EngineHost.RequestLoad(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode) { EngineHost.RequestLoad(sceneName, mode); }

        public static AsyncOperation LoadSceneAsync(string sceneName) => EngineHost.RequestLoad(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => EngineHost.RequestLoad(sceneName, mode);
    }
}
