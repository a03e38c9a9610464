// Stand-in for UI Toolkit's runtime panel (UnityEngine.UIElements): the one panel the shown
// UIDocuments put their roots on, sorted by sortingOrder, with its focused element and the
// pointers held by elements.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public sealed class FocusController
    {
        private readonly Panel m_Panel;
        private Focusable m_Focused;

        internal FocusController(Panel panel) => m_Panel = panel;

        /// The focused element; the start sends the pressed keys' down events to it.
        public Focusable focusedElement
        {
            get
            {
                // An element taken off the panel has lost the focus.
                if (m_Focused is VisualElement e && e.panel != m_Panel)
                    m_Focused = null;
                return m_Focused;
            }
        }

        internal void SetFocus(Focusable element)
        {
            Focusable old = focusedElement;
            if (old == element)
                return;
            m_Focused = element;
            if (old != null)
            {
                FocusOutEvent e = FocusOutEvent.GetPooled();
                old.SendEvent(e);
            }
        }
    }

    internal sealed class Panel : IPanel
    {
        private static Panel s_Runtime;
        private readonly Dictionary<int, VisualElement> m_Captures = new Dictionary<int, VisualElement>();

        private Panel()
        {
            visualTree = new VisualElement { name = "runtime-panel", pickingMode = PickingMode.Ignore };
            visualTree.m_Panel = this;
            focusController = new FocusController(this);
        }

        /// The panel every UIDocument is shown on, as with Unity's one default PanelSettings.
        internal static Panel Runtime => s_Runtime ??= new Panel();

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        internal VisualElement Capturing(int pointerId)
        {
            if (m_Captures.TryGetValue(pointerId, out VisualElement e) && e.panel == this)
                return e;
            m_Captures.Remove(pointerId);
            return null;
        }

        internal void Capture(VisualElement element, int pointerId)
        {
            VisualElement old = Capturing(pointerId);
            if (old == element)
                return;
            m_Captures[pointerId] = element;
            if (old != null)
                SendCaptureOut(old);
        }

        internal void Release(VisualElement element, int pointerId)
        {
            if (Capturing(pointerId) != element)
                return;
            m_Captures.Remove(pointerId);
            SendCaptureOut(element);
        }

        private static void SendCaptureOut(VisualElement element)
        {
            PointerCaptureOutEvent e = PointerCaptureOutEvent.GetPooled();
            element.SendEvent(e);
        }
    }
}
