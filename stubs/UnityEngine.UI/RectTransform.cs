// Stand-in for Unity's RectTransform (UnityEngine): a Transform with a rectangle. Added to an object
// it takes the place of its Transform, as in Unity. rect is sizeDelta (plus the anchors' share of
// the parent's rect) around the pivot; anchoredPosition is the local position from the anchors.
using UnityEngine;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (m_Parent is RectTransform p)
                {
                    Rect pr = p.rect;
                    size += new Vector2((anchorMax.x - anchorMin.x) * pr.width, (anchorMax.y - anchorMin.y) * pr.height);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint();
            set
            {
                Vector2 p = AnchorPoint() + value;
                localPosition = new Vector3(p.x, p.y, localPosition.z);
            }
        }

        /// Where in the parent's space the anchors put the pivot when anchoredPosition is zero.
        private Vector2 AnchorPoint()
        {
            if (!(m_Parent is RectTransform p))
                return Vector2.zero;
            Rect pr = p.rect;
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
            float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector2(pr.x + ax * pr.width, pr.y + ay * pr.height);
        }

        /// Takes the place of the object's Transform: same pose, parent and children.
        internal override void Attached()
        {
            var components = gameObject.Components;
            if (!(components[0] is Transform old) || old == this || old is RectTransform)
                return;
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            if (m_Parent != null)
                m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = this;
                m_Children.Add(child);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            components.Remove(this);
            components[0] = this;
        }
    }
}
