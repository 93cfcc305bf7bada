// Stand-in for UI Toolkit's events (UnityEngine.UIElements): the event classes the plug-in,
// the stand-in game and the host use, callback registration, dispatch through the tree and
// pointer capture. Nothing makes events by itself: the host or a test creates them with new,
// sets their data and sends them with SendEvent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public abstract class EventBase
    {
        /// <summary>The element the event was sent to (the capturing one for a captured pointer).</summary>
        public IEventHandler target { get; set; }

        /// <summary>The element whose callbacks are running; null outside dispatch.</summary>
        public IEventHandler currentTarget { get; internal set; }

        public bool isPropagationStopped { get; private set; }

        /// <summary>The callbacks of the current element still run; no other element's do.</summary>
        public void StopPropagation() => isPropagationStopped = true;

        internal void Restart() => isPropagationStopped = false;

        /// <summary>False for events that go to their target alone (enter, leave, capture out).</summary>
        internal virtual bool Propagates => true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public interface IPointerEvent
    {
        Vector2 position { get; }
        int pointerId { get; }
        int button { get; }
    }

    /// <summary>A pointer event: position in panel space, pointer id and button (0 = left).</summary>
    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public Vector2 position { get; set; }
        public int pointerId { get; set; }
        public int button { get; set; }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public class ClickEvent : PointerEventBase<ClickEvent> { }

    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Propagates => false;
    }

    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Propagates => false;
    }

    /// <summary>Sent to an element when it loses the capture of a pointer.</summary>
    public class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
        internal override bool Propagates => false;
    }

    /// <summary>A mouse event: position (also as mousePosition), pointerId 0 unless set, button.</summary>
    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 position { get; set; }

        public Vector2 mousePosition
        {
            get => position;
            set => position = value;
        }

        public int pointerId { get; set; }
        public int button { get; set; }
    }

    public class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }

    public class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        internal override bool Propagates => false;
    }

    public class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        internal override bool Propagates => false;
    }

    public partial class VisualElement
    {
        private sealed class Registration
        {
            public Type EventType;
            public Delegate Callback;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
        }

        private readonly List<Registration> _callbacks = new List<Registration>();

        /// <summary>A callback already registered for the same event and phase is not added twice.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("The callback is null.", nameof(callback));
            if (FindCallback(typeof(TEventType), callback, useTrickleDown) >= 0) return;
            _callbacks.Add(new Registration
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Phase = useTrickleDown,
                Invoke = e => callback((TEventType)e)
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            int index = FindCallback(typeof(TEventType), callback, useTrickleDown);
            if (index >= 0) _callbacks.RemoveAt(index);
        }

        /// <summary>Whether a callback for this event type is registered here (the start uses it to find what a click reaches).</summary>
        public bool HasCallback<TEventType>() where TEventType : EventBase<TEventType>, new() =>
            _callbacks.Any(r => r.EventType == typeof(TEventType));

        private int FindCallback(Type eventType, Delegate callback, TrickleDown phase) =>
            _callbacks.FindIndex(r => r.EventType == eventType && r.Phase == phase && Equals(r.Callback, callback));

        /// <summary>
        /// Dispatches the event with this element as its target: the trickle-down callbacks of the
        /// ancestors from the root down, then the target's own callbacks (trickle-down ones first),
        /// then the bubbling callbacks of the ancestors up to the root. Enter, leave and capture-out
        /// events go to the target alone. A pointer event (down, up, move, cancel, click) whose
        /// pointer is captured goes to the capturing element instead. Disabled elements
        /// (enabledInHierarchy false) are skipped, and a callback that throws is logged.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            var dispatchTarget = this;
            if (e.Propagates && e is IPointerEvent pointer)
            {
                var holder = PointerCaptures.Holder(pointer.pointerId);
                if (holder != null) dispatchTarget = holder;
            }
            dispatchTarget.Dispatch(e);
        }

        private void Dispatch(EventBase e)
        {
            e.target = this;
            e.Restart();
            var ancestors = new List<VisualElement>();
            for (var up = _parent; up != null; up = up._parent) ancestors.Add(up);
            try
            {
                if (e.Propagates)
                {
                    for (int i = ancestors.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                        ancestors[i].Invoke(e, TrickleDown.TrickleDown);
                    if (e.isPropagationStopped) return;
                }
                Invoke(e, TrickleDown.TrickleDown);
                Invoke(e, TrickleDown.NoTrickleDown);
                if (e.Propagates)
                {
                    for (int i = 0; i < ancestors.Count && !e.isPropagationStopped; i++)
                        ancestors[i].Invoke(e, TrickleDown.NoTrickleDown);
                }
            }
            finally
            {
                e.currentTarget = null;
            }
        }

        private void Invoke(EventBase e, TrickleDown phase)
        {
            if (!enabledInHierarchy) return;
            var type = e.GetType();
            foreach (var registration in _callbacks.ToArray())
            {
                if (registration.EventType != type || registration.Phase != phase) continue;
                // Unregistered by an earlier callback of this same dispatch.
                if (!_callbacks.Contains(registration)) continue;
                e.currentTarget = this;
                try { registration.Invoke(e); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }
    }

    /// <summary>Which element holds each pointer id; one holder per pointer across all panels.</summary>
    internal static class PointerCaptures
    {
        private static readonly Dictionary<int, VisualElement> Holders = new Dictionary<int, VisualElement>();

        internal static VisualElement Holder(int pointerId) =>
            Holders.TryGetValue(pointerId, out var holder) ? holder : null;

        internal static void Capture(VisualElement element, int pointerId)
        {
            var old = Holder(pointerId);
            if (old == element) return;
            Holders[pointerId] = element;
            if (old != null) old.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        internal static void Release(VisualElement element, int pointerId)
        {
            if (Holder(pointerId) != element) return;
            Holders.Remove(pointerId);
            element.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        /// <summary>An element taken out of the tree loses the captures it and its children held.</summary>
        internal static void ReleaseUnder(VisualElement removed)
        {
            if (Holders.Count == 0) return;
            foreach (var pair in new List<KeyValuePair<int, VisualElement>>(Holders))
            {
                for (var up = pair.Value; up != null; up = up.parent)
                {
                    if (up != removed) continue;
                    Release(pair.Value, pair.Key);
                    break;
                }
            }
        }
    }

    public static class PointerCaptureHelper
    {
        /// <summary>Takes the pointer: its pointer events go to this element until released.
        /// An element that held it before gets a PointerCaptureOutEvent.</summary>
        public static void CapturePointer(this VisualElement handler, int pointerId)
        {
            if (handler != null) PointerCaptures.Capture(handler, pointerId);
        }

        /// <summary>Lets the pointer go, if this element holds it, and sends it a PointerCaptureOutEvent.</summary>
        public static void ReleasePointer(this VisualElement handler, int pointerId)
        {
            if (handler != null) PointerCaptures.Release(handler, pointerId);
        }

        public static bool HasPointerCapture(this VisualElement handler, int pointerId) =>
            handler != null && PointerCaptures.Holder(pointerId) == handler;
    }
}
