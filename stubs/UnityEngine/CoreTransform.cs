// Stand-in for the engine's Transform hierarchy (local TRS, world space derived through the parents).
namespace UnityEngine
{
    using System.Collections;
    using System.Collections.Generic;

    public class Transform : Component, IEnumerable
    {
        internal Transform parentInternal;
        internal readonly List<Transform> children = new();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        // Bumped by every local pose or parent change, so physics can reuse collider shapes while nothing moved.
        internal static int Changes;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set
            {
                m_LocalPosition = value;
                Changes++;
            }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set
            {
                m_LocalRotation = Quaternion.Normalize(value);
                Changes++;
            }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set
            {
                m_LocalScale = value;
                Changes++;
            }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentInternal is null ? m_LocalPosition : parentInternal.TransformPoint(m_LocalPosition);
            set => localPosition = parentInternal is null ? value : parentInternal.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentInternal is null ? m_LocalRotation : parentInternal.rotation * m_LocalRotation;
            set => localRotation = parentInternal is null ? value : Quaternion.Inverse(parentInternal.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        // Component-wise product of the scales: exact without skew, like the engine's approximation.
        public Vector3 lossyScale => parentInternal is null ? m_LocalScale : Vector3.Scale(parentInternal.lossyScale, m_LocalScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return parentInternal is null ? local : parentInternal.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform parent
        {
            get => parentInternal;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentInternal is not null)
                {
                    t = t.parentInternal;
                }

                return t;
            }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentInternal))
            {
                return;
            }

            for (var t = p; t is not null; t = t.parentInternal)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Cannot make a transform a child of itself.");
                    return;
                }
            }

            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            var wasScene = gameObject.scene;
            parentInternal?.children.Remove(this);
            parentInternal = p;
            p?.children.Add(this);
            if (p is null)
            {
                // A new root stays in the scene it was in.
                gameObject.m_Scene = wasScene;
            }

            if (worldPositionStays)
            {
                m_LocalPosition = p is null ? pos : p.InverseTransformPoint(pos);
                m_LocalRotation = p is null ? rot : Quaternion.Normalize(Quaternion.Inverse(p.rotation) * rot);
                var ps = p is null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }

            Changes++;
            if (p is not null && p.gameObject.m_IsAsset && !gameObject.m_IsAsset)
            {
                // Parts parented under a prefab become part of the prefab asset.
                foreach (var t in GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.m_IsAsset = true;
                    t.gameObject.m_Scene = default;
                }
            }

            Engine.RefreshActivation(gameObject);
            Engine.SendMessageToSubtree(gameObject, "OnTransformParentChanged");
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            rotation = rot;
            position = pos;
        }

        public void SetLocalPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            localRotation = rot;
            localPosition = pos;
        }

        // Composed level by level (exactly the matrix product, without building matrices).
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return parentInternal is null ? local : parentInternal.TransformPoint(local);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v)
        {
            var local = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return parentInternal is null ? local : parentInternal.TransformVector(local);
        }

        static Vector3 Unscale(Vector3 v, Vector3 s) => new(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentInternal is null ? p : parentInternal.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition), m_LocalScale);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var inParent = parentInternal is null ? v : parentInternal.InverseTransformVector(v);
            return Unscale(Quaternion.Inverse(m_LocalRotation) * inParent, m_LocalScale);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t.parentInternal)
            {
                if (ReferenceEquals(t, p))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks a snapshot of the children taken when the enumeration starts, so a foreach that
        /// reparents children still visits each original child once. Unity's enumerator reads the
        /// live child list by index, so removing a child during the loop shifts the rest and one is
        /// skipped.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
