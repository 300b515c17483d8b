// Stand-in for the Unity engine (not the engine): Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transformRef;

        public override string name
        {
            get => go != null ? go.name : base.name;
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        /// <summary>Turning a MonoBehaviour on or off sends OnEnable/OnDisable (when its object is active).</summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && go != null) EngineHost.SyncBehaviour(mb);
            }
        }
    }

    /// <summary>Messages (Awake, OnEnable, Start, Update, ...) are found by reflection and sent by EngineHost.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enableSent, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null");
                return null;
            }
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (go != null ? go.name : "?") + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine) { EngineHost.StopCoroutines(this, routine); }

        /// <summary>Calls the named method (no arguments) after <paramref name="time"/> seconds of scaled time.</summary>
        public void Invoke(string methodName, float time) { EngineHost.AddInvoke(this, methodName, time); }

        public void CancelInvoke(string methodName) { EngineHost.CancelInvoke(this, methodName); }

        public void CancelInvoke() { EngineHost.CancelInvoke(this, null); }
    }

    /// <summary>A data asset. Listed by Resources.FindObjectsOfTypeAll and FindObjectsOfType while not destroyed.</summary>
    public class ScriptableObject : Object
    {
        [ThreadStatic] internal static bool quietCtor;

        /// <summary>As Unity's CreateInstance: registers the asset and sends Awake and OnEnable.</summary>
        public ScriptableObject()
        {
            EngineHost.RegisterAsset(this);
            if (!quietCtor)
            {
                EngineHost.SendMessage(this, "Awake");
                EngineHost.SendMessage(this, "OnEnable");
            }
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }
}
