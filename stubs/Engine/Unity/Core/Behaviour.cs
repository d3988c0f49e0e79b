// Stand-in for the Unity engine (Behaviour, MonoBehaviour life cycle, coroutines, frame loop, Time): plain; not the real engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.IsLive;
    }

    public class MonoBehaviour : Behaviour
    {
        private sealed class Messages
        {
            /// <summary>
            /// Unity also sends many other messages, such as collision, trigger and GUI messages.
            /// This stub looks up only these nine, and only their parameterless forms, so a method
            /// such as OnTriggerEnter is never called.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        }

        private static readonly ConcurrentDictionary<Type, Messages> messageCache = new ConcurrentDictionary<Type, Messages>();

        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;
        private Messages messages;

        private Messages Msg => messages ??= messageCache.GetOrAdd(GetType(), BuildMessages);

        private static Messages BuildMessages(Type type)
        {
            return new Messages
            {
                Awake = FindMessage(type, "Awake"),
                OnEnable = FindMessage(type, "OnEnable"),
                Start = FindMessage(type, "Start"),
                Update = FindMessage(type, "Update"),
                LateUpdate = FindMessage(type, "LateUpdate"),
                FixedUpdate = FindMessage(type, "FixedUpdate"),
                OnDisable = FindMessage(type, "OnDisable"),
                OnDestroy = FindMessage(type, "OnDestroy"),
                OnApplicationQuit = FindMessage(type, "OnApplicationQuit")
            };
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract) return m;
            }
            return null;
        }

        private void Call(MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object result = m.Invoke(this, null);
                if (result is IEnumerator routine && m.Name == "Start") StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal void EnableBehaviour()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.AddBehaviour(this);
                Call(Msg.Awake);
                if (m_Destroyed || m_GameObject == null || !m_GameObject.IsLive) return;
            }
            if (m_Enabled && !m_OnEnableCalled)
            {
                m_OnEnableCalled = true;
                Call(Msg.OnEnable);
            }
        }

        internal void DisableBehaviour()
        {
            StopAllCoroutines();
            if (m_OnEnableCalled)
            {
                m_OnEnableCalled = false;
                Call(Msg.OnDisable);
            }
        }

        internal void EnabledChanged()
        {
            if (m_Enabled && m_Awoken && !m_OnEnableCalled && m_GameObject != null && m_GameObject.IsLive)
            {
                m_OnEnableCalled = true;
                Call(Msg.OnEnable);
            }
            else if (!m_Enabled && m_OnEnableCalled)
            {
                m_OnEnableCalled = false;
                Call(Msg.OnDisable);
            }
        }

        internal void DestroyBehaviour()
        {
            if (m_Destroyed) return;
            DisableBehaviour();
            if (m_Awoken) Call(Msg.OnDestroy);
            EngineLoop.RemoveBehaviour(this);
        }

        internal void RunStart()
        {
            if (m_Started || !m_OnEnableCalled || m_Destroyed) return;
            m_Started = true;
            Call(Msg.Start);
        }

        internal bool Running => m_Started && m_OnEnableCalled && !m_Destroyed;
        internal void RunUpdate() => Call(Msg.Update);
        internal void RunLateUpdate() => Call(Msg.LateUpdate);
        internal void RunFixedUpdate() => Call(Msg.FixedUpdate);
        internal void RunApplicationQuit() => Call(Msg.OnApplicationQuit);
        internal bool HasUpdate => Msg.Update != null;
        internal bool HasLateUpdate => Msg.LateUpdate != null;
        internal bool HasFixedUpdate => Msg.FixedUpdate != null;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.IsLive || m_Destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            EngineLoop.AddCoroutine(c);
            c.Step();
            return c;
        }

        /// <summary>
        /// Unity also lets you stop a coroutine by its IEnumerator or by a method name, but this
        /// stub takes only the Coroutine handle.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.Stop();
        }

        /// <summary>
        /// Unity's StopAllCoroutines is public, but here it is internal, so game code outside this
        /// assembly cannot call it.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.CoroutinesOf(this)) c.Stop();
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitTime;
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f) waitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < waitUntil) return true;
                waitUntil = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            Custom,
            Other,
            Fixed
        }

        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        private float resumeAt;
        private CustomYieldInstruction custom;
        private Coroutine other;
        private int yieldFrame;
        private int yieldFixedStep;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
        }

        internal bool Ready(Wait phase)
        {
            if (done) return false;
            switch (wait)
            {
                case Wait.Fixed:
                    return phase == Wait.Fixed && yieldFixedStep < EngineLoop.fixedStep;
                default:
                    if (phase != Wait.NextFrame || yieldFrame >= Time.frameCount) return false;
                    switch (wait)
                    {
                        case Wait.Seconds:
                            return Time.time >= resumeAt;
                        case Wait.Custom:
                            return !custom.keepWaiting;
                        case Wait.Other:
                            return other.done;
                        default:
                            return true;
                    }
            }
        }

        internal void Step()
        {
            while (!done)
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
                    Stop();
                    return;
                }
                if (done) return;
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                yieldFrame = Time.frameCount;
                yieldFixedStep = EngineLoop.fixedStep;
                switch (y)
                {
                    case null:
                        wait = Wait.NextFrame;
                        return;
                    case WaitForSeconds w:
                        wait = Wait.Seconds;
                        resumeAt = Time.time + w.m_Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        wait = Wait.Fixed;
                        return;
                    case CustomYieldInstruction cy:
                        if (!cy.keepWaiting) continue;
                        wait = Wait.Custom;
                        custom = cy;
                        return;
                    case Coroutine c:
                        if (c.done) continue;
                        wait = Wait.Other;
                        other = c;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    default:
                        wait = Wait.NextFrame;
                        return;
                }
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static float m_Time;
        internal static float m_DeltaTime;
        internal static float m_UnscaledTime;
        internal static float m_UnscaledDeltaTime;
        internal static float m_FixedTime;
        internal static bool inFixedStep;

        public static float time => inFixedStep ? m_FixedTime : m_Time;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : m_DeltaTime;
        public static float unscaledTime => m_UnscaledTime;
        public static float unscaledDeltaTime => m_UnscaledDeltaTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// In Unity maximumDeltaTime is a settable property. Here it is a fixed internal constant
        /// that RunFrame uses to cap each frame's delta.
        /// </summary>
        internal const float maximumDeltaTime = 0.3333333f;
    }

    // Runs the engine's frames. The host (or game stand-in) calls RunFrame once per frame from its main thread.
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        private static float fixedAccumulator;
        internal static int fixedStep;

        public static Thread MainThread { get; private set; }
        public static bool IsMainThread => Thread.CurrentThread == MainThread;
        private static bool shutDown;
        // Runs first in every frame, on the main thread (the network applies what arrived).
        internal static Action FrameStarted;

        internal static void NoteMainThread()
        {
            if (MainThread == null) MainThread = Thread.CurrentThread;
        }

        internal static void AddBehaviour(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void RemoveBehaviour(MonoBehaviour mb) => behaviours.Remove(mb);
        internal static void AddCoroutine(Coroutine c) => coroutines.Add(c);

        internal static List<Coroutine> CoroutinesOf(MonoBehaviour mb)
        {
            List<Coroutine> result = new List<Coroutine>();
            foreach (Coroutine c in coroutines)
            {
                if (c.owner == (object)mb && !c.done) result.Add(c);
            }
            return result;
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            lock (destroyQueue)
            {
                destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
            }
        }

        public static void RunFrame(float deltaSeconds = 1f / 60f)
        {
            MainThread = Thread.CurrentThread;
            Time.frameCount++;
            float dt = Math.Min(deltaSeconds, Time.maximumDeltaTime);
            Time.m_UnscaledDeltaTime = deltaSeconds;
            Time.m_UnscaledTime += deltaSeconds;
            Time.m_DeltaTime = dt * Time.timeScale;
            Time.m_Time += Time.m_DeltaTime;
            Application.FlushLogs();
            FrameStarted?.Invoke();

            RunStarts();
            fixedAccumulator += Time.m_DeltaTime;
            int steps = 0;
            // Unity runs as many fixed steps as the capped delta needs, but this loop stops after
            // 8 and drops the rest. With fixedDeltaTime 0.02 and a 0.5 s frame, the delta is
            // capped to 0.3333, which would need 16 steps. Only 8 run (0.16 s of fixed time), and
            // the remaining 0.1733 is discarded.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime && steps < 8)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                Time.m_FixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    foreach (MonoBehaviour mb in behaviours.ToArray())
                    {
                        if (mb.Running && mb.HasFixedUpdate) mb.RunFixedUpdate();
                    }
                    fixedStep++;
                    RunCoroutines(Coroutine.Wait.Fixed);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
            if (steps == 8) fixedAccumulator = 0f;

            RunStarts();
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.Running && mb.HasUpdate) mb.RunUpdate();
            }
            RunCoroutines(Coroutine.Wait.NextFrame);
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.Running && mb.HasLateUpdate) mb.RunLateUpdate();
            }
            ProcessDestroys();
            coroutines.RemoveAll(c => c.done);
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.m_Started && mb.m_OnEnableCalled) mb.RunStart();
            }
        }

        private static void RunCoroutines(Coroutine.Wait phase)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!Object.IsAlive(c.owner) || c.owner.m_GameObject == null || !c.owner.m_GameObject.IsLive)
                {
                    c.Stop();
                    continue;
                }
                if (c.Ready(phase)) c.Step();
            }
        }

        private static void ProcessDestroys()
        {
            List<Object> due = new List<Object>();
            lock (destroyQueue)
            {
                for (int i = destroyQueue.Count - 1; i >= 0; i--)
                {
                    if (destroyQueue[i].Value <= Time.time)
                    {
                        due.Insert(0, destroyQueue[i].Key);
                        destroyQueue.RemoveAt(i);
                    }
                }
            }
            foreach (Object o in due) Object.DestroyNow(o);
        }

        // Destroys the root objects of a scene that is being replaced (LoadSceneMode.Single).
        internal static void UnloadScene(Scene scene)
        {
            foreach (Object o in Object.AllLive())
            {
                if (o is GameObject go && !go.m_Destroyed && go.transform.m_Parent == null && !go.m_IsAsset && go.m_Scene == scene) Object.DestroyNow(go);
            }
        }

        public static void Shutdown()
        {
            if (shutDown) return;
            shutDown = true;
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.m_OnEnableCalled && !mb.m_Destroyed) mb.RunApplicationQuit();
            }
            Application.RaiseQuitting();
            foreach (Object o in Object.AllLive())
            {
                if (o is GameObject go && !go.m_Destroyed && go.transform.m_Parent == null && !go.m_IsAsset) Object.DestroyNow(go);
            }
            Application.FlushLogs();
        }
    }
}
