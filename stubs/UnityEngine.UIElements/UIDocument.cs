// Stand-in for UI Toolkit's UIDocument (UnityEngine.UIElements): its root is built from the
// visualTreeAsset the first time it is read, and is on the runtime panel while the component is
// enabled, placed among the other documents by sortingOrder (higher on top).
using System;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        [SerializeField] private VisualTreeAsset m_VisualTreeAsset;
        [SerializeField] private float m_SortingOrder;
        [NonSerialized] private VisualElement m_Root;

        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set
            {
                m_VisualTreeAsset = value;
                // A new asset replaces the tree's contents, as in Unity.
                if (m_Root != null)
                {
                    m_Root.Clear();
                    m_Root.styleSheets.Clear();
                    m_VisualTreeAsset?.CloneTree(m_Root);
                }
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set
            {
                m_SortingOrder = value;
                if (m_Root != null && m_Root.parent != null)
                    Attach();
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Root = new TemplateContainer { name = gameObject.name + "-container" };
                    m_VisualTreeAsset?.CloneTree(m_Root);
                    m_Root.m_Document = this;
                }
                if (isActiveAndEnabled && m_Root.parent == null)
                    Attach();
                return m_Root;
            }
        }

        private void OnEnable() => _ = rootVisualElement;

        private void OnDisable() => m_Root?.RemoveFromHierarchy();

        internal override void Detached() => m_Root?.RemoveFromHierarchy();

        private void Attach()
        {
            VisualElement tree = Panel.Runtime.visualTree;
            m_Root.RemoveFromHierarchy();
            int index = 0;
            while (index < tree.childCount && tree[index].m_Document != null && tree[index].m_Document.m_SortingOrder <= m_SortingOrder)
                index++;
            tree.Insert(index, m_Root);
        }
    }

    /// The root a VisualTreeAsset is cloned into.
    public class TemplateContainer : VisualElement { }
}
