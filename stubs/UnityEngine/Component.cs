// Plain stand-in for Unity's Component, Behaviour and MonoBehaviour (and the DefaultExecutionOrder
// attribute): components belong to one GameObject and answer the usual component queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A part of a GameObject.</summary>
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject constructing;
        static int lastSeq;

        readonly GameObject owner;

        /// <summary>Creation order, which breaks ties in the frame loop.</summary>
        internal readonly int seq;

        public Component()
        {
            owner = constructing;
            seq = System.Threading.Interlocked.Increment(ref lastSeq);
        }

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner?.transform; } }

        internal override string GetName() { return owner != null ? owner.name : base.GetName(); }

        internal override void SetName(string value)
        {
            if (owner != null) owner.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>()
        {
            return owner != null ? owner.GetComponent<T>() : default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            if (owner != null)
                foreach (Component c in owner.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            return found.ToArray();
        }

        /// <summary>The first T on this object or a parent, looking only at active objects.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        /// <summary>Fills the list (cleared first) with T on this object and its children, depth first.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (owner != null) Gather(owner.transform, includeInactive, result);
        }

        static void Gather<T>(Transform at, bool includeInactive, List<T> result)
        {
            GameObject go = at.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed) result.Add(t);
            foreach (Transform child in at.Children())
                Gather(child, includeInactive, result);
        }

        /// <summary>Destroys just this component (OnDestroy first for behaviours that woke).</summary>
        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) Player.OnDestroyMessage(mb);
            owner?.Detached(this);
            OnDestroyed();
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy; } }
    }

    /// <summary>Base of scripts: the frame loop calls their Awake, Start, Update, LateUpdate, OnGUI, OnDestroy ...</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    /// <summary>Orders a script's Update and LateUpdate among others (lower first; default 0).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }
}
