// Stand-in for UI Toolkit's events (UnityEngine.UIElements): the event types the game handles,
// dispatched by VisualElement.SendEvent with a trickle-down phase, then the target, then bubbling up.
using System;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum MouseButton { LeftMouse }

    public interface IEventHandler
    {
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        // Pooling is not kept: GetPooled makes a fresh event, Dispose lets it go.
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// Pointer events carry where (panel coordinates, y down), which button and which pointer.
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; protected set; }
        public int button { get; protected set; }
        public int pointerId { get; protected set; }

        /// Stand-in only: Unity builds pointer events from the platform's input; the start and
        /// the tests build them from a panel position, a button (0 left) and a pointer id.
        public static T GetPooled(Vector2 position, int button = 0, int pointerId = 0)
        {
            T e = new T();
            e.position = position;
            e.button = button;
            e.pointerId = pointerId;
            return e;
        }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; private set; }

        /// Stand-in only: Unity builds key events from the platform's input; the start builds
        /// them from the pressed key.
        public static KeyDownEvent GetPooled(KeyCode keyCode) => new KeyDownEvent { keyCode = keyCode };
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
            => new ChangeEvent<T> { newValue = newValue };
    }

    /// Pointer capture: while an element holds a pointer, that pointer's events go to it.
    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement e && e.panel is Panel panel)
                panel.Capture(e, pointerId);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement e && e.panel is Panel panel)
                panel.Release(e, pointerId);
        }
    }
}
