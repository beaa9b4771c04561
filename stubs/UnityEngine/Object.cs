// Plain stand-in for Unity's UnityEngine.Object: names, instance ids, the "destroyed equals null"
// comparison, Destroy at the end of the frame, scene queries and DontDestroyOnLoad.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        static int lastId;
        static readonly List<Object> pending = new List<Object>();

        readonly int id;
        string ownName = "";
        internal bool destroyed;

        public Object()
        {
            // Objects made while the game runs get negative ids in Unity.
            id = System.Threading.Interlocked.Decrement(ref lastId);
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return ownName; }

        internal virtual void SetName(string value) { ownName = value ?? ""; }

        public int GetInstanceID() { return id; }

        public override int GetHashCode() { return id; }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Same(this, other as Object);
        }

        public override string ToString()
        {
            return destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        static bool Same(Object x, Object y)
        {
            bool xDead = Dead(x), yDead = Dead(y);
            if (xDead || yDead) return xDead && yDead;
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y) { return Same(x, y); }

        public static bool operator !=(Object x, Object y) { return !Same(x, y); }

        /// <summary>Destroys the object at the end of the frame (Player.Frame step 6).</summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is Transform) { StandInLog.Error("Can't destroy Transform component of '" + obj.name + "'."); return; }
            lock (pending) { if (!pending.Contains(obj)) pending.Add(obj); }
        }

        /// <summary>Keeps a root GameObject (or a component's) through Player.UnloadScene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Dead(go)) return;
            if (go.transform.parent != null) { StandInLog.Warning("DontDestroyOnLoad only works for root GameObjects."); return; }
            go.kept = true;
        }

        /// <summary>Components (or GameObjects) of type T on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>Destroys everything given to Destroy so far; called by the frame loop.</summary>
        internal static void DestroyPending()
        {
            while (true)
            {
                Object next;
                lock (pending)
                {
                    if (pending.Count == 0) return;
                    next = pending[0];
                    pending.RemoveAt(0);
                }
                DestroyNow(next);
            }
        }

        internal static void ForgetPending()
        {
            lock (pending) pending.Clear();
        }

        /// <summary>Destroys at once: GameObjects with their children, components, or assets.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.OnDestroyed();
        }

        /// <summary>Marks the object destroyed; subclasses free what they hold.</summary>
        internal virtual void OnDestroyed() { destroyed = true; }
    }

    /// <summary>Exception Unity throws for engine-side misuse (e.g. reading a non-readable texture).</summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>Stand-in logging: written to the console (Unity's Debug is not called by the plug-in).</summary>
    internal static class StandInLog
    {
        public static void Error(string message) { Console.Error.WriteLine("[Unity] error: " + message); }

        public static void Warning(string message) { Console.Error.WriteLine("[Unity] warning: " + message); }

        public static void Exception(Exception e) { Console.Error.WriteLine("[Unity] exception: " + e); }
    }
}
