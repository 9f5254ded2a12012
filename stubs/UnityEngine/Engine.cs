// Stand-in for the Unity engine's player loop: one call to Engine.RunFrame runs one frame (pending
// Starts, Update, coroutines, LateUpdate, end-of-frame Destroy) and moves the clock by a fixed step.
// Engine is not a Unity type; hosts (the example, the tests) call it where Unity would run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float Step = 0.02f;

        internal static readonly List<Component> components = new();
        private static readonly List<Object> pendingDestroy = new();
        private static readonly List<Coroutine> coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static int suspended;

        public static int frameCount { get; private set; }

        public static void RunFrame()
        {
            frameCount++;
            // The clock here moves by exactly Step per RunFrame, so Time.time is 1.0 after 50
            // frames, whereas Unity's time follows how long each frame really took.
            Time.time = frameCount * Step;
            foreach (MonoBehaviour b in Live())
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (Coroutine c in coroutines.ToList()) c.Resume();
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            foreach (Object o in pendingDestroy.ToList()) DestroyNow(o);
            pendingDestroy.Clear();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        private static List<MonoBehaviour> Live() => components.OfType<MonoBehaviour>().ToList();

        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Refresh(GameObject go)
        {
            if (suspended > 0) return;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList()) Refresh(b);
            foreach (Transform child in go.transform.children.ToList()) Refresh(child.gameObject);
        }

        internal static void Refresh(MonoBehaviour b)
        {
            if (suspended > 0) return;
            if (!b.destroyed && !b.awoken && b.gameObject.activeInHierarchy)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            bool on = b.isActiveAndEnabled && b.awoken;
            if (on != b.onEnableCalled)
            {
                b.onEnableCalled = on;
                Send(b, on ? "OnEnable" : "OnDisable");
            }
        }

        internal static void DestroyLater(Object o)
        {
            if (o is not null && !pendingDestroy.Contains(o)) pendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.Where(c => c is not Transform).ToList()) DestroyNow(c);
                go.transform.SetParent(null, false);
                components.Remove(go.transform);
                go.transform.destroyed = go.destroyed = true;
                return;
            }
            var component = (Component)o;
            component.destroyed = true;
            components.Remove(component);
            component.gameObject.components.Remove(component);
            if (component is MonoBehaviour b)
            {
                if (b.onEnableCalled) Send(b, "OnDisable");
                b.onEnableCalled = false;
                if (b.awoken) Send(b, "OnDestroy");
                coroutines.ForEach(c => { if (c.owner == b) c.done = true; });
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            c.Resume();
            if (!c.done) coroutines.Add(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c != null) c.done = true;
        }
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool finished;

        public bool isDone { get => finished; internal set => finished = value; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float seconds;
        private float until = -1;

        public WaitForSecondsRealtime(float time) => seconds = time;

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + seconds;
                return Time.realtimeSinceStartup < until;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        private object waitingOn;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Resume()
        {
            if (done || waitingOn is AsyncOperation op && !op.isDone || waitingOn is Coroutine c && !c.done) return;
            waitingOn = null;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = top.Current;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Real time equals Time.time in this stub, unlike Unity, where realtimeSinceStartup
        /// follows the wall clock, so WaitForSecondsRealtime(1) ends after 50 RunFrame calls rather
        /// than after one real second.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }
}
