// Plain stand-in for Unity's GameObject: a named holder of components with a layer, a tag, an
// active flag and a Transform; AddComponent calls Awake at once (when active), as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A scene object: components, layer, active flag, and its place in the scene graph.</summary>
    public sealed class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;
        bool selfActive = true;
        internal bool kept;

        public GameObject(string name)
        {
            this.name = name;
            GameObject was = Component.constructing;
            Component.constructing = this;
            try { ownTransform = new Transform(); }
            finally { Component.constructing = was; }
            components.Add(ownTransform);
            all.Add(this);
        }

        /// <summary>Every GameObject not yet destroyed, in creation order (a copy).</summary>
        internal static List<GameObject> All() { return new List<GameObject>(all); }

        internal static void ForgetAll() { all.Clear(); }

        public Transform transform { get { return ownTransform; } }

        /// <summary>Layer 0 to 31.</summary>
        public int layer { get; set; }

        /// <summary>Unity's tag; "MainCamera" marks Camera.main.</summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get { return selfActive; } }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !selfActive) return false;
                Transform p = ownTransform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            if (value && activeInHierarchy) Player.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component of the given type and calls its Awake if the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (destroyed) return null;
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                StandInLog.Error("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) { StandInLog.Error("A GameObject has only one Transform."); return null; }
            GameObject was = Component.constructing;
            Component.constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { Component.constructing = was; }
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Player.Awake(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default(T);
        }

        internal void Detached(Component c) { components.Remove(c); }

        /// <summary>Destroys this object, its components and its children (OnDestroy on behaviours that woke).</summary>
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) Player.OnDestroyMessage(mb);
            foreach (Transform child in ownTransform.Children())
                child.gameObject.DestroyTree();
            if (ownTransform.parent != null) ownTransform.SetParent(null, true);
            foreach (Component c in components) c.OnDestroyed();
            all.Remove(this);
            OnDestroyed();
        }
    }
}
