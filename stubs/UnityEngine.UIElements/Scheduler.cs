// Stand-in for UI Toolkit's scheduler (UnityEngine.UIElements): schedule.Execute items and the
// repaints asked by MarkDirtyRepaint, run once a frame by Engine.Step through Scheduler.Tick on
// Time.unscaledTime in milliseconds. Items of elements off any panel wait, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only ExecuteLater and StartingIn are declared on this interface, while Unity's
    /// IVisualElementScheduledItem also has Every, Until, ForDuration, Pause, Resume, isActive and
    /// element.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action action);
    }

    internal sealed class ElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement m_Element;

        internal ElementScheduler(VisualElement element) => m_Element = element;

        public IVisualElementScheduledItem Execute(Action action)
        {
            var item = new ScheduledItem(m_Element, action);
            item.Resume();
            return item;
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action m_Action;
        private long m_Delay;
        internal long m_Start;
        internal bool m_Ran;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            m_Action = action;
            m_Start = Scheduler.Now;
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        internal long Due => m_Ran ? m_Start : m_Start + m_Delay;

        /// Cancels a pending run and runs once, delayMs from now.
        public IVisualElementScheduledItem ExecuteLater(long delayMs)
        {
            m_Delay = delayMs;
            m_Ran = false;
            m_Start = Scheduler.Now;
            Resume();
            return this;
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            m_Delay = delayMs;
            return this;
        }

        public void Pause()
        {
            isActive = false;
            Scheduler.Remove(this);
        }

        public void Resume()
        {
            if (isActive)
                return;
            isActive = true;
            Scheduler.Add(this);
        }

        internal void Run()
        {
            m_Ran = true;
            m_Start = Scheduler.Now;
            m_Action();
        }
    }

    internal static class Scheduler
    {
        private static readonly List<ScheduledItem> s_Items = new List<ScheduledItem>();
        private static readonly List<VisualElement> s_Dirty = new List<VisualElement>();
        private static int s_LastFrame;

        internal static long Now => (long)(Time.unscaledTime * 1000.0);

        internal static void Add(ScheduledItem item) => s_Items.Add(item);
        internal static void Remove(ScheduledItem item) => s_Items.Remove(item);

        internal static void Repaint(VisualElement element)
        {
            if (!s_Dirty.Contains(element))
                s_Dirty.Add(element);
        }

        /// Runs the items that are due, then the repaints; called once a frame after Update.
        internal static void Tick()
        {
            // The frame count going back means Engine.Reset started a new scene: drop the old one's.
            if (Time.frameCount < s_LastFrame)
            {
                s_Items.Clear();
                s_Dirty.Clear();
            }
            s_LastFrame = Time.frameCount;
            long now = Now;
            foreach (ScheduledItem item in s_Items.ToArray())
            {
                if (!item.isActive || item.element.panel == null || now < item.Due)
                    continue;
                item.Pause();
                try
                {
                    item.Run();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            foreach (VisualElement element in s_Dirty.ToArray())
            {
                if (element.panel == null)
                    continue;
                s_Dirty.Remove(element);
                if (element.generateVisualContent == null)
                    continue;
                try
                {
                    // Here generateVisualContent runs from Tick with a fresh context whose
                    // Painter2D records nothing, whereas in Unity the panel's repaint calls it and
                    // the painted mesh is drawn.
                    element.generateVisualContent(new MeshGenerationContext());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
