// Stand-in for the Unity engine (UnityEngine): Component, Behaviour and MonoBehaviour (lifecycle messages, coroutines); only the members the client calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public abstract partial class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();

        /// <summary>Engine hook: after the component is added to a GameObject (also for clones made by Instantiate).</summary>
        internal virtual void OnAttached() { }
        /// <summary>Engine hook: when the component or its GameObject is destroyed.</summary>
        internal virtual void OnDetached() { }
        /// <summary>Engine: brings Awake/OnEnable/OnDisable up to date with the active and enabled flags (MonoBehaviour).</summary>
        internal virtual void SyncState() { }
    }

    public partial class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (go != null && !IsDestroyed) SyncState(); }
        }
        public bool isActiveAndEnabled => isEnabled && go != null && !IsDestroyed && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledFired, destroyFired;
        internal StandIn.Messages Msg => StandIn.Messages.For(GetType());

        internal override void SyncState()
        {
            if (IsDestroyed || go == null) return;
            bool active = go.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Msg.Call(Msg.Awake, this);
                if (IsDestroyed || go == null) return;
                active = go.activeInHierarchy;
            }
            bool want = active && enabled;
            if (want && !enabledFired) { enabledFired = true; Msg.Call(Msg.OnEnable, this); }
            else if (!want && enabledFired) { enabledFired = false; Msg.Call(Msg.OnDisable, this); }
            if (!active) StandIn.Coroutines.StopAll(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Coroutines.Start(this, routine, null);
        public Coroutine StartCoroutine(string methodName)
        {
            var m = StandIn.Messages.Find(GetType(), methodName);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            return StandIn.Coroutines.Start(this, m.Invoke(this, null) as IEnumerator, methodName);
        }
        public void StopCoroutine(Coroutine routine) => StandIn.Coroutines.Stop(this, routine);
        public void StopCoroutine(IEnumerator routine) => StandIn.Coroutines.Stop(this, routine);
        public void StopCoroutine(string methodName) => StandIn.Coroutines.Stop(this, methodName);
        public void StopAllCoroutines() => StandIn.Coroutines.StopAll(this);
    }
}
