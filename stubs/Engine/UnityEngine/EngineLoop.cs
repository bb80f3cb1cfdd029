// Stand-in for the game engine's player loop (outside code, not rebuilt): the frame loop the start and the tests drive, no rendering.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Not engine API: the host's handle on the frame loop. Each Tick is one frame: time advances, actions posted
    /// from other threads run, pending Start calls run, then Update, coroutines and LateUpdate of the active,
    /// enabled MonoBehaviours.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly object s_Lock = new object();
        private static readonly List<GameObject> s_World = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        /// <summary>Managed id of the thread that last ran Tick or Run.</summary>
        public static int MainThreadId { get; private set; } = -1;

        /// <summary>Queues an action to run on the frame loop's thread at the next Tick. Safe from any thread.</summary>
        public static void Post(Action action)
        {
            if (action != null) s_Posted.Enqueue(action);
        }

        /// <summary>Runs one frame.</summary>
        public static void Tick(float deltaTime = 1f / 60f)
        {
            MainThreadId = Environment.CurrentManagedThreadId;
            Time.frameCount = Time.frameCount + 1;
            Time.deltaTime = deltaTime;
            Time.time = Time.time + deltaTime;

            RunPosted();
            RunPendingStarts();

            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (mb.m_Live && mb.m_Started && !mb.m_Destroyed) Invoke(mb, "Update");
            }

            RunCoroutines();

            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (mb.m_Live && mb.m_Started && !mb.m_Destroyed) Invoke(mb, "LateUpdate");
            }
        }

        /// <summary>Ticks about every frameMs milliseconds, with the real time between frames as deltaTime, until cancelled.</summary>
        public static void Run(CancellationToken token, int frameMs = 16)
        {
            MainThreadId = Environment.CurrentManagedThreadId;
            var clock = Stopwatch.StartNew();
            float delta = frameMs / 1000f;
            while (!token.IsCancellationRequested)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                try
                {
                    Tick(delta);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                int sleep = frameMs - (int)((clock.Elapsed.TotalSeconds - frameStart) * 1000.0);
                if (sleep > 0) token.WaitHandle.WaitOne(sleep);
                delta = (float)Math.Min(clock.Elapsed.TotalSeconds - frameStart, 1.0 / 3.0);
            }
        }

        /// <summary>Destroys every live GameObject (OnDisable/OnDestroy run), clears the queues and resets Time.</summary>
        public static void Reset()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var roots = new List<GameObject>();
                lock (s_Lock)
                {
                    foreach (GameObject go in s_World)
                        if ((object)go.transform.m_Parent == null) roots.Add(go);
                    if (s_World.Count == 0) break;
                    if (roots.Count == 0) roots.AddRange(s_World);
                }
                foreach (GameObject go in roots)
                {
                    try
                    {
                        Object.Destroy(go);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            lock (s_Lock)
            {
                foreach (GameObject go in s_World) go.m_Destroyed = true;
                s_World.Clear();
                s_PendingStart.Clear();
                foreach (Coroutine co in s_Coroutines) co.m_Done = true;
                s_Coroutines.Clear();
            }
            while (s_Posted.TryDequeue(out _)) { }
            AssetBundle.UnloadAllBundles();
            Time.Reset();
        }

        // ---- world -------------------------------------------------------------------------------

        internal static void Register(GameObject go)
        {
            lock (s_Lock) s_World.Add(go);
        }

        internal static void Unregister(GameObject go)
        {
            lock (s_Lock) s_World.Remove(go);
        }

        internal static GameObject[] SnapshotWorld()
        {
            lock (s_Lock) return s_World.ToArray();
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in SnapshotWorld())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.SnapshotComponents())
                    if (c is MonoBehaviour mb && mb.m_Live) list.Add(mb);
            }
            return list;
        }

        // ---- lifecycle messages ------------------------------------------------------------------

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.m_Awoken || mb.m_Destroyed) return;
            mb.m_Awoken = true;
            Invoke(mb, "Awake");
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.m_Live || !mb.m_Enabled || mb.m_Destroyed || mb.m_BeingDestroyed) return;
            GameObject go = mb.m_GameObject;
            if ((object)go == null || go.m_Destroyed || !go.activeInHierarchy) return;
            mb.m_Live = true;
            Invoke(mb, "OnEnable");
            if (!mb.m_Started && !mb.m_StartQueued)
            {
                mb.m_StartQueued = true;
                lock (s_Lock) s_PendingStart.Add(mb);
            }
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_Live) return;
            mb.m_Live = false;
            Invoke(mb, "OnDisable");
        }

        private static void RunPendingStarts()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                MonoBehaviour[] batch;
                lock (s_Lock)
                {
                    if (s_PendingStart.Count == 0) return;
                    batch = s_PendingStart.ToArray();
                    s_PendingStart.Clear();
                }
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Started || mb.m_Destroyed || !mb.m_Live) continue;
                    mb.m_Started = true;
                    if (Invoke(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
            }
        }

        /// <summary>Calls the named parameterless method (any access, declared on the type or a base) if it exists.</summary>
        internal static object Invoke(MonoBehaviour mb, string message)
        {
            MethodInfo method = s_Messages.GetOrAdd((mb.GetType(), message), key => FindMessage(key.Item1, key.Item2));
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        // ---- posted actions ----------------------------------------------------------------------

        private static void RunPosted()
        {
            int count = s_Posted.Count;
            for (int i = 0; i < count && s_Posted.TryDequeue(out Action action); i++)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---- coroutines --------------------------------------------------------------------------

        internal static void AddCoroutine(Coroutine co)
        {
            lock (s_Lock) s_Coroutines.Add(co);
        }

        private static void RunCoroutines()
        {
            Coroutine[] batch;
            lock (s_Lock) batch = s_Coroutines.ToArray();
            foreach (Coroutine co in batch)
            {
                if (co.m_Done) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || (object)owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
                {
                    co.Finish();
                    continue;
                }
                if (!IsReady(co)) continue;
                StepCoroutine(co);
            }
            lock (s_Lock) s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static bool IsReady(Coroutine co)
        {
            if (co.m_WaitFor != null) return co.m_WaitFor.m_Done;
            return Time.frameCount >= co.m_ResumeFrame && Time.time >= co.m_ResumeTime;
        }

        /// <summary>Runs the coroutine to its next yield; nested IEnumerators run inline, as a stack.</summary>
        internal static void StepCoroutine(Coroutine co)
        {
            co.m_WaitFor = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Finish();
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        co.Finish();
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                // Any other yielded value, null included, only resumes in the next frame's
                // coroutine step after Update. Unity handles some yields differently: it resumes
                // WaitForEndOfFrame at the end of the same frame and WaitForFixedUpdate after the
                // physics step. No timing in this stub waits for either point.
                co.m_ResumeFrame = Time.frameCount + 1;
                co.m_ResumeTime = 0f;
                if (yielded is WaitForSeconds wait) co.m_ResumeTime = Time.time + wait.m_Seconds;
                else if (yielded is Coroutine other && !other.m_Done) co.m_WaitFor = other;
                return;
            }
        }
    }
}
