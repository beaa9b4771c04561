// Plain stand-in for Unity's player loop (stand-in only, no Unity type of this name): runs one
// frame at a time, sends the script messages found by reflection, and resets the world for tests.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Drives frames: Start, Update, LateUpdate, camera callbacks, OnGUI, destruction, time.</summary>
    public static class Player
    {
        /// <summary>Seconds of game time each frame adds (Time.deltaTime).</summary>
        public static float Step = 0.02f;

        /// <summary>Exceptions thrown by script messages and callbacks; Unity logs them and goes on, so does this.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        /// <summary>One frame, in the order CONTRACT.md gives.</summary>
        public static void Frame()
        {
            // Before the scripts: what the last frame's readbacks gave, and a fresh list of drawn meshes.
            AsyncGPUReadback.CompletePending();
            Graphics.drawn.Clear();

            // 1. Start on enabled behaviours that have not started.
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.started || !mb.awoken || !Runs(mb)) continue;
                mb.started = true;
                Send(mb, "Start");
            }

            // 2. Update and 3. LateUpdate.
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && Runs(mb)) Send(mb, "Update");
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && Runs(mb)) Send(mb, "LateUpdate");

            // 4. Each camera that draws, by depth.
            foreach (Renderer r in Renderers()) r.visible = false;
            foreach (Camera cam in Camera.allCameras)
                if (cam != null && cam.isActiveAndEnabled) cam.Pass();

            // 5. OnGUI.
            GUILayout.Shown.Clear();
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && Runs(mb)) Send(mb, "OnGUI");

            // 6. What was given to Destroy.
            Object.DestroyPending();

            // 7. Time.
            Time.Advance(Step);
        }

        /// <summary>Destroys every root GameObject not kept by DontDestroyOnLoad (OnDestroy called).</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.All())
                if (go != null && go.transform.parent == null && !go.kept) Object.DestroyNow(go);
            Time.LevelLoaded();
        }

        /// <summary>Destroys everything and clears the engine's statics, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All())
                if (go != null && go.transform.parent == null) Object.DestroyNow(go);
            Object.ForgetPending();
            GameObject.ForgetAll();
            Camera.onPreCull = null;
            Camera.onPreRender = null;
            Camera.current = null;
            RenderSettings.Reset();
            QualitySettings.Reset();
            SystemInfo.Reset();
            Application.Reset();
            Screen.Reset();
            Time.Reset();
            Shader.Reset();
            RenderTexture.Reset();
            AsyncGPUReadback.Reset();
            AssetBundle.Reset();
            Graphics.drawn.Clear();
            GUILayout.Shown.Clear();
            Errors.Clear();
        }

        static bool Runs(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        /// <summary>Every live behaviour, by execution order and then creation.</summary>
        static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> found = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.All())
                foreach (Component c in go.components)
                    if (c is MonoBehaviour mb && !mb.destroyed) found.Add(mb);
            found.Sort((a, b) =>
            {
                int byOrder = Order(a.GetType()).CompareTo(Order(b.GetType()));
                return byOrder != 0 ? byOrder : a.seq.CompareTo(b.seq);
            });
            return found;
        }

        internal static List<Renderer> Renderers()
        {
            List<Renderer> found = new List<Renderer>();
            foreach (GameObject go in GameObject.All())
                foreach (Component c in go.components)
                    if (c is Renderer r && !r.destroyed) found.Add(r);
            return found;
        }

        static int Order(Type t)
        {
            lock (orders)
            {
                if (!orders.TryGetValue(t, out int order))
                {
                    DefaultExecutionOrder a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                    order = a != null ? a.order : 0;
                    orders[t] = order;
                }
                return order;
            }
        }

        /// <summary>The parameterless instance method of that name, private or public, on the type or a base.</summary>
        static MethodInfo Message(Type type, string name)
        {
            lock (messages)
            {
                if (!messages.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
                    messages[type] = byName = new Dictionary<string, MethodInfo>();
                if (!byName.TryGetValue(name, out MethodInfo found))
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                        found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    byName[name] = found;
                }
                return found;
            }
        }

        /// <summary>Calls the message if the behaviour has it; an exception is logged and kept, as Unity logs it.</summary>
        internal static void Send(MonoBehaviour mb, string name)
        {
            MethodInfo m = Message(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Failed(e.InnerException ?? e); }
        }

        /// <summary>Runs a callback into script code the way Unity does: an exception is logged, not thrown on.</summary>
        internal static void Guard(Action call)
        {
            try { call(); }
            catch (Exception e) { Failed(e); }
        }

        static void Failed(Exception e)
        {
            Errors.Add(e);
            StandInLog.Exception(e);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Send(mb, "Awake");
        }

        /// <summary>Awake on behaviours in this object and its children that are now active and have not woken.</summary>
        internal static void AwakeTree(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb) Awake(mb);
            foreach (Transform child in go.transform.Children())
                AwakeTree(child.gameObject);
        }

        internal static void OnDestroyMessage(MonoBehaviour mb)
        {
            if (mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
        }

        /// <summary>OnWillRenderObject on the enabled behaviours of an object a camera is about to draw.</summary>
        internal static void WillRender(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && Runs(mb)) Send(mb, "OnWillRenderObject");
        }
    }
}
