// Stand-in for the game engine's Transform (outside code, not rebuilt): parent/child tree with local and world pose, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, rotation and scale of a GameObject, local to its parent. World values are computed from the parent
    /// chain: world point = parentRotation * (parentScale * localPoint) + parentPosition, applied up to the root.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = ((object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).Normalized();
        }

        /// <summary>Setting it keeps the world pose (as SetParent(value, true)).</summary>
        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            for (Transform t = p; (object)t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("SetParent: a transform cannot be parented to itself or to one of its children.");
                    return;
                }
            }
            var before = GameObject.SnapshotActivity(gameObject);
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = LossyScale();
            AttachTo(p);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                localScale = (object)p == null ? worldScale : Vector3.InverseScale(worldScale, p.LossyScale());
            }
            GameObject.ApplyActivity(before);
        }

        public int childCount
        {
            get { lock (EngineLoop.s_Lock) return m_Children.Count; }
        }

        public Transform GetChild(int index)
        {
            lock (EngineLoop.s_Lock) return m_Children[index];
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place in this stub; in Unity, SetSiblingIndex also
            // reorders root objects among the others in their scene.
            if ((object)m_Parent == null) return;
            lock (EngineLoop.s_Lock)
            {
                List<Transform> siblings = m_Parent.m_Children;
                siblings.Remove(this);
                if (index < 0) index = 0;
                if (index > siblings.Count) index = siblings.Count;
                siblings.Insert(index, this);
            }
        }

        public IEnumerator GetEnumerator() => SnapshotChildren().GetEnumerator();

        // ---- engine internals (also for the other stand-ins in this assembly) ----------------------

        internal Transform[] SnapshotChildren()
        {
            lock (EngineLoop.s_Lock) return m_Children.ToArray();
        }

        /// <summary>Re-links the tree only: no pose change, no lifecycle calls.</summary>
        internal void AttachTo(Transform p)
        {
            lock (EngineLoop.s_Lock)
            {
                if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
                m_Parent = p;
                if ((object)p != null) p.m_Children.Add(this);
            }
        }

        /// <summary>Local point of this transform to world space.</summary>
        internal Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return (object)m_Parent == null ? inParent : m_Parent.TransformPoint(inParent);
        }

        /// <summary>World point to this transform's local space.</summary>
        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = (object)m_Parent == null ? point : m_Parent.InverseTransformPoint(point);
            return Vector3.InverseScale(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition), m_LocalScale);
        }

        /// <summary>
        /// Unity offers this as the public property lossyScale; this stub has it only as an
        /// internal method, the product of the local scales up the parent chain.
        /// </summary>
        internal Vector3 LossyScale()
            => (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.LossyScale(), m_LocalScale);
    }
}
