// Stand-in for UI Toolkit's VisualElement (UnityEngine.UIElements): a real element tree with names,
// classes, inline style, enabled state, focus, event callbacks, schedules and repaint requests.
// There is no layout engine: layout is read from the inline sizes (see layout).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : IEventHandler
    {
        private struct Callback
        {
            public Type Type;
            public Delegate Handler;
            public bool Trickle;
            public Action<EventBase> Invoke;
        }

        private readonly List<Callback> m_Callbacks = new List<Callback>();

        public virtual bool focusable { get; set; }

        public abstract void Focus();
        public abstract void Blur();
        public abstract void SendEvent(EventBase e);

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where T : EventBase<T>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (Callback c in m_Callbacks)
            {
                // Registering the same callback twice keeps one, as in Unity.
                if (c.Type == typeof(T) && c.Trickle == trickle && c.Handler.Equals(callback))
                    return;
            }
            m_Callbacks.Add(new Callback { Type = typeof(T), Handler = callback, Trickle = trickle, Invoke = e => callback((T)e) });
        }

        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where T : EventBase<T>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            m_Callbacks.RemoveAll(c => c.Type == typeof(T) && c.Trickle == trickle && c.Handler.Equals(callback));
        }

        /// Runs this element's callbacks of one phase for the event.
        internal bool Invoke(EventBase e, bool trickle)
        {
            Type type = e.GetType();
            foreach (Callback c in m_Callbacks.ToArray())
            {
                if (c.Type != type || c.Trickle != trickle)
                    continue;
                c.Invoke(e);
            }
            return true;
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> m_Children = new List<VisualElement>();
        private readonly List<string> m_Classes = new List<string>();
        private readonly InlineStyle m_Style = new InlineStyle();
        private readonly ResolvedStyle m_Resolved;
        private bool m_EnabledSelf = true;
        private bool m_Stretched;
        internal readonly List<StyleSheet> m_StyleSheets = new List<StyleSheet>();
        /// Set on a panel's own root only.
        internal Panel m_Panel;
        /// Set on a UIDocument's root only.
        internal UIDocument m_Document;

        public VisualElement()
        {
            m_Resolved = new ResolvedStyle(this);
            schedule = new ElementScheduler(this);
        }

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => m_Resolved;
        public IVisualElementScheduler schedule { get; }
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        /// Called with a Painter2D on the frame after MarkDirtyRepaint; the stand-in draws nothing.
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public void MarkDirtyRepaint() => Scheduler.Repaint(this);

        // ---- hierarchy ----

        public VisualElement parent { get; private set; }
        public int childCount => m_Children.Count;
        public VisualElement this[int index] => m_Children[index];
        public IEnumerable<VisualElement> Children() => m_Children.ToArray();

        public void Add(VisualElement child) => Insert(m_Children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            if (child.parent == this && m_Children.IndexOf(child) < index)
                index--;
            child.RemoveFromHierarchy();
            child.parent = this;
            m_Children.Insert(Math.Min(index, m_Children.Count), child);
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child.parent != this)
                throw new ArgumentException("This VisualElement is not my child");
            m_Children.Remove(child);
            child.parent = null;
        }

        public void Clear()
        {
            foreach (VisualElement child in m_Children)
                child.parent = null;
            m_Children.Clear();
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        /// The panel the element is shown on: set once it is under a shown document's root.
        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e.parent != null)
                    e = e.parent;
                return e.m_Panel;
            }
        }

        /// The nearest of the element itself and its ancestors of the type.
        public T GetFirstOfType<T>() where T : class
        {
            for (VisualElement e = this; e != null; e = e.parent)
            {
                if (e is T t)
                    return t;
            }
            return null;
        }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className))
                m_Classes.Add(className);
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
                AddToClassList(className);
            else
                RemoveFromClassList(className);
        }

        public bool ClassListContains(string className) => m_Classes.Contains(className);
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        // ---- state ----

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.parent)
                {
                    if (!e.m_EnabledSelf)
                        return false;
                }
                return true;
            }
        }

        public void SetEnabled(bool value) => m_EnabledSelf = value;

        /// Absolute, with every edge on the parent's: the element takes the parent's whole size.
        public void StretchToParentSize() => m_Stretched = true;

        /// No layout engine: sizes come from the inline width and height (px, or % of the
        /// parent's), a stretched element or a panel takes its parent's (the screen's) size, and
        /// any other size is NaN, as before Unity's first layout. x and y are the inline left and
        /// top; without a top, children stack down their parent, unknown heights counting as zero.
        public Rect layout
        {
            get
            {
                if (m_Panel != null)
                    return new Rect(0f, 0f, Screen.width, Screen.height);
                float x = Offset(m_Style.left, true);
                float y = m_Style.top.keyword == StyleKeyword.Undefined || m_Stretched ? Offset(m_Style.top, false) : Stacked();
                return new Rect(x, y, Size(m_Style.width, true), Size(m_Style.height, false));
            }
        }

        /// The layout less padding and border, which the stand-in does not have.
        public Rect contentRect
        {
            get
            {
                Rect r = layout;
                return new Rect(0f, 0f, r.width, r.height);
            }
        }

        private float ParentSize(bool horizontal)
        {
            if (parent == null)
                return float.NaN;
            Rect r = parent.layout;
            return horizontal ? r.width : r.height;
        }

        private float Size(StyleLength length, bool horizontal)
        {
            if (length.keyword == StyleKeyword.Undefined)
                return length.value.unit == LengthUnit.Percent ? ParentSize(horizontal) * length.value.value / 100f : length.value.value;
            // A document's root fills the panel.
            if (m_Stretched || parent != null && parent.m_Panel != null)
                return ParentSize(horizontal);
            return float.NaN;
        }

        private float Offset(StyleLength length, bool horizontal)
        {
            if (length.keyword != StyleKeyword.Undefined)
                return 0f;
            return length.value.unit == LengthUnit.Percent ? ParentSize(horizontal) * length.value.value / 100f : length.value.value;
        }

        private float Stacked()
        {
            if (parent == null)
                return 0f;
            float y = 0f;
            foreach (VisualElement sibling in parent.m_Children)
            {
                if (sibling == this)
                    break;
                if (sibling.m_Stretched || sibling.m_Style.top.keyword == StyleKeyword.Undefined
                    || sibling.resolvedStyle.display == DisplayStyle.None)
                    continue;
                float h = sibling.layout.height;
                if (!float.IsNaN(h))
                    y += h;
            }
            return y;
        }

        // ---- focus and events ----

        public override void Focus()
        {
            if (panel is Panel p && focusable && enabledInHierarchy)
                p.focusController.SetFocus(this);
        }

        public override void Blur()
        {
            if (panel is Panel p && p.focusController.focusedElement == this)
                p.focusController.SetFocus(null);
        }

        /// Dispatches the event to its target (this element when none is set): the trickle-down
        /// callbacks from the root down, those of the target, then the bubble-up ones to the
        /// root. As in Unity, an element off any panel gets no events.
        public override void SendEvent(EventBase e)
        {
            if (e.target == null)
                e.target = this;
            if (!(e.target is VisualElement target) || !(target.panel is Panel p))
                return;
            int pointerId = -1;
            if (e is PointerDownEvent down) pointerId = down.pointerId;
            else if (e is PointerMoveEvent move) pointerId = move.pointerId;
            else if (e is PointerUpEvent up) pointerId = up.pointerId;
            // A captured pointer's events go to the element holding it.
            VisualElement capturing = pointerId >= 0 ? p.Capturing(pointerId) : null;
            if (capturing != null)
                e.target = target = capturing;
            Dispatch(e, target);
            // Pressing the pointer moves the focus to the nearest focusable element, as in Unity.
            if (e is PointerDownEvent)
            {
                VisualElement f = target;
                while (f != null && !(f.focusable && f.enabledInHierarchy))
                    f = f.parent;
                p.focusController.SetFocus(f);
            }
        }

        internal static void Dispatch(EventBase e, VisualElement target)
        {
            var path = new List<VisualElement>();
            for (VisualElement a = target.parent; a != null; a = a.parent)
                path.Add(a);
            for (int i = path.Count - 1; i >= 0; i--)
            {
                path[i].Invoke(e, true);
                if (e.isPropagationStopped)
                    return;
            }
            if (target.Invoke(e, true))
                target.Invoke(e, false);
            if (e.isPropagationStopped)
                return;
            foreach (VisualElement a in path)
            {
                a.Invoke(e, false);
                if (e.isPropagationStopped)
                    return;
            }
        }

        public override string ToString()
        {
            var s = new StringBuilder(GetType().Name);
            if (!string.IsNullOrEmpty(name))
                s.Append(" #").Append(name);
            foreach (string c in m_Classes)
                s.Append(" .").Append(c);
            return s.ToString();
        }
    }

    /// The style sheets attached to an element; they apply to it and everything under it.
    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement m_Element;

        internal VisualElementStyleSheetSet(VisualElement element) => m_Element = element;

        public void Add(StyleSheet sheet)
        {
            if (sheet != null && !m_Element.m_StyleSheets.Contains(sheet))
                m_Element.m_StyleSheets.Add(sheet);
        }
        public void Clear() => m_Element.m_StyleSheets.Clear();
    }

    /// The element itself and its descendants, depth first, matching a name and a class.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement m_Root;
        private readonly string m_Name;
        private readonly string m_Class;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            m_Root = root;
            m_Name = name;
            m_Class = className;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            ToList(list);
            return list;
        }

        public void ToList(List<T> results) => Collect(m_Root, results, false);

        public T First()
        {
            var list = new List<T>();
            Collect(m_Root, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        private bool Collect(VisualElement e, List<T> results, bool first)
        {
            if (e is T t && (string.IsNullOrEmpty(m_Name) || e.name == m_Name)
                && (string.IsNullOrEmpty(m_Class) || e.ClassListContains(m_Class)))
            {
                results.Add(t);
                if (first)
                    return true;
            }
            for (int i = 0; i < e.childCount; i++)
            {
                if (Collect(e[i], results, first))
                    return true;
            }
            return false;
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className);
    }
}
