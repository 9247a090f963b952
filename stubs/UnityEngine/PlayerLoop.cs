// Stand-in for the Unity engine's frame loop: not Unity itself. PlayerLoop is the stand-in's own entry for the
// host program and the tests (run until quit, step a frame, clear the scene, advance the clock); it is not Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Invocation> invocations = new List<Invocation>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double clockOffset;
        private static int frame;
        internal static volatile bool quitRequested;

        internal static float Now => (float)(clock.Elapsed.TotalSeconds + clockOffset);

        /// <summary>Moves the clock on, so that a 30 s timeout need not take 30 s.</summary>
        public static void AdvanceTime(float seconds) => clockOffset += seconds;

        /// <summary>Runs frames at Application.targetFrameRate until Application.Quit, or until the condition holds or the timeout passes.</summary>
        public static bool Run(Func<bool> until = null, float timeoutSeconds = float.PositiveInfinity)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < timeoutSeconds)
            {
                if (quitRequested)
                {
                    Shutdown();
                    SpinWait.SpinUntil(() => UnityWebRequest.inFlight == 0, 3000);
                    return until == null || until();
                }
                long frameStart = watch.ElapsedMilliseconds;
                Step();
                if (until != null && until())
                {
                    return true;
                }
                int frameMs = 1000 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                Thread.Sleep((int)Math.Max(1, frameMs - (watch.ElapsedMilliseconds - frameStart)));
            }
            return false;
        }

        /// <summary>One frame: Start, Update, Invoke, coroutines, then what was destroyed.</summary>
        public static void Step()
        {
            frame++;
            // Time comes from a Stopwatch started with this class, plus AdvanceTime offsets, and
            // deltaTime is not capped. In Unity, Time.time counts from the start of the game and
            // deltaTime is capped by Time.maximumDeltaTime.
            Time.deltaTime = Now - Time.time;
            Time.time = Now;
            List<MonoBehaviour> behaviours = Behaviours().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            // No FixedUpdate, LateUpdate, OnEnable or OnDisable is ever sent by this loop, while
            // Unity sends all four.
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.enabled && b.gameObject.activeInHierarchy))
            {
                Call(behaviour, "Update");
            }
            foreach (Invocation invocation in invocations.ToList().Where(i => Time.time >= i.time))
            {
                if (invocation.rate > 0f)
                {
                    invocation.time = Math.Max(invocation.time + invocation.rate, Time.time);
                }
                else
                {
                    invocations.Remove(invocation);
                }
                if (!invocation.owner.destroyed)
                {
                    // A method the owner's type lacks is skipped by Call without a word; Unity
                    // logs an error that the Invoke couldn't be called.
                    Call(invocation.owner, invocation.method);
                }
            }
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    coroutine.done = true;
                }
                else if (!coroutine.done && IsReady(coroutine))
                {
                    MoveNext(coroutine);
                }
            }
            FlushDestroyed();
            coroutines.RemoveAll(c => c.done);
            invocations.RemoveAll(i => i.owner.destroyed);
        }

        /// <summary>Clears the scene between tests, as leaving play mode and a domain reload would.</summary>
        public static void Reset()
        {
            Shutdown();
            coroutines.Clear();
            invocations.Clear();
            quitRequested = false;
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")).SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(MonoBehaviour)) && !t.ContainsGenericParameters))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!field.IsInitOnly && !field.IsLiteral && !field.FieldType.IsValueType)
                    {
                        field.SetValue(null, null);
                    }
                }
            }
        }

        // Quitting: OnApplicationQuit, then every object destroyed with OnDestroy
        private static void Shutdown()
        {
            foreach (MonoBehaviour behaviour in Behaviours().ToList())
            {
                Call(behaviour, "OnApplicationQuit");
            }
            pendingDestroy.AddRange(objects);
            FlushDestroyed();
        }

        private static IEnumerable<MonoBehaviour> Behaviours() => objects.ToList().SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.awoken);

        internal static void Awake(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Call(component, "Awake");
            }
        }

        internal static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null) && !pendingDestroy.Contains(obj))
            {
                pendingDestroy.Add(obj);
            }
        }

        private static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (obj.destroyed)
                {
                    continue;
                }
                // A Transform passed on its own is skipped below without a message; Unity refuses
                // to destroy it and logs an error.
                if (obj is GameObject gameObject)
                {
                    foreach (GameObject part in gameObject.Hierarchy().ToList())
                    {
                        part.components.ForEach(DestroyComponent);
                        part.destroyed = true;
                        objects.Remove(part);
                    }
                    gameObject.transform.SetParent(null);
                }
                else if (obj is Component component && !(component is Transform))
                {
                    DestroyComponent(component);
                    component.gameObject.components.Remove(component);
                }
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component.awoken)
            {
                Call(component, "OnDestroy");
            }
            component.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            MoveNext(coroutine);
            return coroutine;
        }

        private static void MoveNext(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    coroutine.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                coroutine.done = true;
                return;
            }
            coroutine.waitingOn = coroutine.routine.Current;
            coroutine.resumeFrame = frame + 1;
            // A yielded IEnumerator waits one frame only here, like any value other than
            // WaitForSeconds, a Coroutine or an AsyncOperation. Unity runs a yielded IEnumerator
            // as a nested coroutine.
            coroutine.resumeAt = coroutine.waitingOn is WaitForSeconds wait ? Now + wait.seconds : 0f;
        }

        private static bool IsReady(Coroutine coroutine) =>
            frame >= coroutine.resumeFrame && Time.time >= coroutine.resumeAt &&
            !(coroutine.waitingOn is Coroutine nested && !nested.done) &&
            !(coroutine.waitingOn is AsyncOperation operation && !operation.isDone);

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float rate) =>
            invocations.Add(new Invocation { owner = owner, method = method, time = Now + delay, rate = rate });

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            invocations.RemoveAll(i => ReferenceEquals(i.owner, owner) && i.method == method);

        // Unity's messages (Awake, Start, Update, OnDestroy, ...) by name; an exception is logged and the loop goes on
        private static void Call(Component target, string method)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    try
                    {
                        info.Invoke(target, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogError(e.InnerException);
                    }
                    return;
                }
            }
        }

        private sealed class Invocation
        {
            public MonoBehaviour owner;
            public string method;
            public float time;
            public float rate;
        }
    }
}
