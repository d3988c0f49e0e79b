// Stand-in for the Unity engine (Transform, RectTransform): plain hierarchy with real math; not the real engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component, IEnumerable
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
        public bool hasChanged { get; set; }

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

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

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

        public Matrix4x4 localToWorldMatrix => AffineFrom(TransformPoint);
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

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (local - localPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(d, worldUp);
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
                Transform next = null;
                foreach (Transform c in t.m_Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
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

        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (Transform c in m_Children.ToArray()) c.SetParent(null, true);
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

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

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set
            {
                m_AnchoredPosition = value;
                m_LocalPosition.z = value.z;
            }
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

        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            Vector2 s = m_SizeDelta;
            Vector2 ps = ParentRect.size;
            int i = (int)axis;
            s[i] = size - ps[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = s;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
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

        public enum Axis
        {
            Horizontal,
            Vertical
        }
    }
}
