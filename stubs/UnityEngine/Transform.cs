// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [SerializeField]
        private Vector3 m_LocalPosition;

        [SerializeField]
        private Quaternion m_LocalRotation = Quaternion.identity;

        [SerializeField]
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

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

        /// <summary>
        /// Setting it keeps the world position, rotation and scale, as in Unity.
        /// </summary>
        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        /// <summary>
        /// The world position, through the parent chain's positions, rotations and scales.
        /// </summary>
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        /// <summary>
        /// Internal and read-only here, while Unity's Transform.rotation is public and can be set.
        /// </summary>
        internal Quaternion rotation => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;

        /// <summary>
        /// Internal here, while Unity's Transform.lossyScale is public.
        /// </summary>
        internal Vector3 lossyScale => m_Parent == null ? m_LocalScale : Multiply(m_Parent.lossyScale, m_LocalScale);

        /// <summary>
        /// Internal here, while Unity's SetParent is public and also has a one-argument form that
        /// keeps world values.
        /// </summary>
        internal void SetParent(Transform parent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;

            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                m_LocalRotation = parent == null ? worldRotation : Quaternion.Inverse(parent.rotation) * worldRotation;
                m_LocalScale = parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }

            gameObject.Sync();
        }

        /// <summary>
        /// Private here, as is InverseTransformPoint, while Unity exposes both publicly.
        /// </summary>
        private Vector3 TransformPoint(Vector3 point)
        {
            var local = m_LocalRotation * Multiply(m_LocalScale, point);
            var world = new Vector3(local.x + m_LocalPosition.x, local.y + m_LocalPosition.y, local.z + m_LocalPosition.z);
            return m_Parent == null ? world : m_Parent.TransformPoint(world);
        }

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = m_Parent == null ? point : m_Parent.InverseTransformPoint(point);
            local = Quaternion.Inverse(m_LocalRotation) * new Vector3(local.x - m_LocalPosition.x, local.y - m_LocalPosition.y, local.z - m_LocalPosition.z);
            return Divide(local, m_LocalScale);
        }

        private static Vector3 Multiply(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }
}
