// Stand-in for the game engine's Component, Behaviour, MonoBehaviour and coroutine types (outside code, not rebuilt): plain, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        internal override string GetObjectName() => m_GameObject?.name;
        internal override void SetObjectName(string value)
        {
            if ((object)m_GameObject != null) m_GameObject.name = value;
        }

        public T GetComponent<T>() => (object)m_GameObject == null ? default : m_GameObject.GetComponent<T>();
    }

    /// <summary>A component that can be switched on and off.</summary>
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
                if (this is MonoBehaviour mb && !m_Destroyed && (object)m_GameObject != null)
                {
                    if (value) { if (mb.m_Awoken) EngineLoop.Enable(mb); }
                    else EngineLoop.Disable(mb);
                }
            }
        }
    }

    /// <summary>
    /// Base of scripts. The engine calls its private Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy
    /// methods by name (see EngineLoop) and runs its coroutines.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Live, m_Started, m_StartQueued;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>Runs the routine to its first yield now, then once a frame per its yields.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null");
                return null;
            }
            if (m_Destroyed || (object)m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            lock (EngineLoop.s_Lock) m_Coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            EngineLoop.StepCoroutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Finish();
        }

        public void StopAllCoroutines()
        {
            Coroutine[] all;
            lock (EngineLoop.s_Lock) all = m_Coroutines.ToArray();
            foreach (Coroutine co in all) co.Finish();
        }
    }

    /// <summary>Base of the things a coroutine may yield to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Waits this many seconds of game time (Time.time).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal volatile bool m_Done;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal Coroutine m_WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Finish()
        {
            m_Done = true;
            lock (EngineLoop.s_Lock) m_Owner.m_Coroutines.Remove(this);
        }
    }
}
