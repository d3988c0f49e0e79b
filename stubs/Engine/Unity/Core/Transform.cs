// Stand-in for the Unity engine (Transform, RectTransform): plain hierarchy with real math; not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a parent/child tree of local position, rotation and scale and derives world values by
    /// walking up it, as Unity's Transform does, and a RectTransform derives its local position
    /// from its anchors and the parent's rect.
    /// </summary>
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 v) => m_LocalPosition = v;

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 worldToLocalMatrix => AffineFrom(InverseTransformPoint);

        private static Matrix4x4 AffineFrom(System.Func<Vector3, Vector3> map)
        {
            Vector3 o = map(Vector3.zero);
            Vector3 x = map(Vector3.right) - o;
            Vector3 y = map(Vector3.up) - o;
            Vector3 z = map(Vector3.forward) - o;
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z,
                m01 = y.x, m11 = y.y, m21 = y.z,
                m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = o.x, m13 = o.y, m23 = o.z, m33 = 1f
            };
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (local - localPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            GameObject go = m_GameObject;
            bool wasLive = go != null && go.IsLive;
            SetParentNoActivation(p, worldPositionStays);
            bool live = go != null && go.IsLive;
            if (wasLive && !live) go.Deactivate();
            else if (!wasLive && live) go.Activate();
        }

        internal void SetParentNoActivation(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            for (Transform t = p; t != null; t = t.m_Parent)
            {
                if (t == this) return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_Children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (t == p) return true;
            }
            return false;
        }

        public void SetSiblingIndex(int index)
        {
            // A root Transform keeps its place in this stub, while Unity's SetSiblingIndex also
            // reorders root objects within their scene.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual void CopyTransformTo(Transform dst)
        {
            dst.m_LocalPosition = m_LocalPosition;
            dst.m_LocalRotation = m_LocalRotation;
            dst.m_LocalScale = m_LocalScale;
        }

        // Moves this Transform's place in the hierarchy to its replacement (AddComponent<RectTransform>).
        internal void ReplaceWith(Transform t)
        {
            CopyTransformTo(t);
            t.m_GameObject = m_GameObject;
            t.m_Parent = m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = t;
            foreach (Transform c in m_Children)
            {
                c.m_Parent = t;
                t.m_Children.Add(c);
            }
            m_Children.Clear();
            t.SetLocalPosition(GetLocalPosition());
            m_Parent = null;
            Unregister(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        private Rect ParentRect => m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = m_SizeDelta + Vector2.Scale(pr.size, m_AnchorMax - m_AnchorMin);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // The anchor reference point in the parent's local space; localPosition = it + anchoredPosition.
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = Vector2.Lerp(m_AnchorMin, m_AnchorMax, 0f) + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
                return pr.position + Vector2.Scale(pr.size, a);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 p = AnchorReference + m_AnchoredPosition;
            return new Vector3(p.x, p.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            m_AnchoredPosition = (Vector2)v - AnchorReference;
            m_LocalPosition.z = v.z;
        }

        internal override void CopyTransformTo(Transform dst)
        {
            base.CopyTransformTo(dst);
            if (dst is RectTransform r)
            {
                r.m_AnchoredPosition = m_AnchoredPosition;
                r.m_SizeDelta = m_SizeDelta;
                r.m_AnchorMin = m_AnchorMin;
                r.m_AnchorMax = m_AnchorMax;
                r.m_Pivot = m_Pivot;
            }
        }

    }
}
