// Stand-in for the CielaSpike thread-coroutine asset (third-party, not rebuilt): routines that hop between a worker thread and the frame loop.
using System;
using System.Collections;
using System.Threading;
using UnityEngine;

namespace CielaSpike
{
    public enum TaskState
    {
        Init,
        Running,
        RunningAsync,
        Done,
        Cancelled,
        Error
    }

    /// <summary>Values a thread routine yields to change thread.</summary>
    public static class Ninja
    {
        /// <summary>Continue on the frame loop's thread.</summary>
        public static readonly object JumpToUnity = new Marker("JumpToUnity");

        /// <summary>Continue on the worker thread.</summary>
        public static readonly object JumpBack = new Marker("JumpBack");

        private sealed class Marker
        {
            private readonly string m_Name;
            public Marker(string name) { m_Name = name; }
            public override string ToString() => "Ninja." + m_Name;
        }
    }

    public static class ThreadNinjaMonoBehaviourExtensions
    {
        /// <summary>
        /// Starts the routine on a worker thread. The returned engine coroutine carries the steps that run on the
        /// frame loop (after Ninja.JumpToUnity) and ends when the routine ends, so yielding it waits for the routine.
        /// </summary>
        public static Coroutine StartCoroutineAsync(this MonoBehaviour behaviour, IEnumerator routine, out Task task)
        {
            task = new Task(routine);
            task.StartOnWorker();
            return behaviour.StartCoroutine(task);
        }
    }

    /// <summary>
    /// A routine that runs partly on a worker thread (a dedicated background thread) and partly on the frame loop.
    /// On the worker, null and other yields just continue (WaitForSeconds sleeps); on the frame loop the usual
    /// coroutine yields apply. Cancel stops it at its next yield; an exception sets State to Error and is logged.
    /// </summary>
    public sealed class Task : IEnumerator
    {
        private readonly IEnumerator m_Routine;
        private readonly object m_Gate = new object();
        private readonly AutoResetEvent m_WakeWorker = new AutoResetEvent(false);
        private volatile TaskState m_State = TaskState.Init;
        private object m_Current;

        internal Task(IEnumerator routine)
        {
            m_Routine = routine ?? throw new ArgumentNullException(nameof(routine));
        }

        public TaskState State => m_State;
        public Exception Exception { get; private set; }

        public void Cancel()
        {
            lock (m_Gate)
            {
                if (m_State == TaskState.Done || m_State == TaskState.Error || m_State == TaskState.Cancelled) return;
                m_State = TaskState.Cancelled;
            }
            m_WakeWorker.Set();
        }

        internal void StartOnWorker()
        {
            m_State = TaskState.RunningAsync;
            var thread = new Thread(WorkerLoop) { IsBackground = true, Name = "CielaSpike task" };
            thread.Start();
        }

        private bool TrySwitch(TaskState from, TaskState to)
        {
            lock (m_Gate)
            {
                if (m_State != from) return false;
                m_State = to;
                return true;
            }
        }

        private void Fail(Exception e)
        {
            lock (m_Gate)
            {
                Exception = e;
                if (m_State != TaskState.Cancelled) m_State = TaskState.Error;
            }
            UnityEngine.Debug.LogError(e);
        }

        private void WorkerLoop()
        {
            while (true)
            {
                if (m_State != TaskState.RunningAsync) return;
                bool moved;
                try
                {
                    moved = m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Fail(e);
                    return;
                }
                if (!moved)
                {
                    TrySwitch(TaskState.RunningAsync, TaskState.Done);
                    return;
                }
                object yielded = m_Routine.Current;
                if (ReferenceEquals(yielded, Ninja.JumpToUnity))
                {
                    if (!TrySwitch(TaskState.RunningAsync, TaskState.Running)) return;
                    m_WakeWorker.WaitOne();
                }
                else if (yielded is WaitForSeconds wait && wait.m_Seconds > 0f)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait.m_Seconds));
                }
            }
        }

        // ---- the frame loop's side: the engine coroutine calls these -------------------------------

        public object Current => m_Current;

        public bool MoveNext()
        {
            m_Current = null;
            while (true)
            {
                switch (m_State)
                {
                    case TaskState.Init:
                    case TaskState.RunningAsync:
                        return true; // the worker has it: look again next frame
                    case TaskState.Running:
                        break;
                    default:
                        return false;
                }

                bool moved;
                try
                {
                    moved = m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Fail(e);
                    return false;
                }
                if (m_State != TaskState.Running) return false; // cancelled inside the step
                if (!moved)
                {
                    TrySwitch(TaskState.Running, TaskState.Done);
                    return false;
                }
                object yielded = m_Routine.Current;
                if (ReferenceEquals(yielded, Ninja.JumpBack))
                {
                    if (TrySwitch(TaskState.Running, TaskState.RunningAsync)) m_WakeWorker.Set();
                    return true;
                }
                if (ReferenceEquals(yielded, Ninja.JumpToUnity)) continue; // already here
                m_Current = yielded;
                return true;
            }
        }

        public void Reset() => throw new NotSupportedException();
    }
}
