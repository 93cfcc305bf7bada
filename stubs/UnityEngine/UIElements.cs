// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the element tree, the elements,
// the panel, manipulators and the scheduler, with only the members the plug-in, the stand-in
// game and the host call. No renderer and no layout engine: an element's layout and worldBound
// are whatever the host or a test sets. Events are in UIElements.Events.cs, inline styles in
// UIElements.Styles.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>
    /// A node of the interface tree. Add, Insert, Remove, Clear, Children, childCount and IndexOf
    /// act on contentContainer (the element itself, except for a ScrollView); parent, Q, Query,
    /// RemoveFromHierarchy and BringToFront act on the real tree.
    /// </summary>
    public partial class VisualElement : IEventHandler
    {
        private VisualElement _parent;
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        private ResolvedStyle _resolvedStyle;
        private VisualElementStyleSheetSet _styleSheets;
        private bool _enabledSelf = true;

        /// <summary>Set on the root of a panel only.</summary>
        internal Panel OwnerPanel;

        public string name { get; set; } = "";
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public bool focusable { get; set; }

        /// <summary>Set by the host or a test; the stand-in lays nothing out.</summary>
        public Rect layout { get; set; }

        /// <summary>Set by the host or a test; the stand-in lays nothing out.</summary>
        public Rect worldBound { get; set; }

        public Vector2 WorldToLocal(Vector2 p) => new Vector2(p.x - worldBound.x, p.y - worldBound.y);

        public VisualElement parent => _parent;

        public virtual VisualElement contentContainer => this;

        /// <summary>The panel whose root this element is under, or null while detached.</summary>
        public IPanel panel
        {
            get
            {
                var top = this;
                while (top._parent != null) top = top._parent;
                return top.OwnerPanel;
            }
        }

        internal IReadOnlyList<VisualElement> HierarchyChildren => _children;

        // ---- the tree ----

        public void Add(VisualElement child)
        {
            var container = contentContainer;
            if (container == this) HierarchyInsert(_children.Count, child);
            else container.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            var container = contentContainer;
            if (container == this) HierarchyInsert(index, element);
            else container.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            var container = contentContainer;
            if (container != this)
            {
                container.Remove(element);
                return;
            }
            if (element == null || element._parent != this)
                throw new ArgumentException("The element is not a child of this element.");
            HierarchyRemove(element);
        }

        public void Clear()
        {
            var container = contentContainer;
            if (container != this)
            {
                container.Clear();
                return;
            }
            foreach (var child in _children.ToArray()) HierarchyRemove(child);
        }

        public int IndexOf(VisualElement element)
        {
            var container = contentContainer;
            return container == this ? _children.IndexOf(element) : container.IndexOf(element);
        }

        public int childCount
        {
            get
            {
                var container = contentContainer;
                return container == this ? _children.Count : container.childCount;
            }
        }

        /// <summary>A copy of the children, so the tree may change while it is walked.</summary>
        public IEnumerable<VisualElement> Children()
        {
            var container = contentContainer;
            return container == this ? _children.ToArray() : container.Children();
        }

        public void RemoveFromHierarchy() => _parent?.HierarchyRemove(this);

        /// <summary>Moves the element to the end of its parent's children, so it is drawn last.</summary>
        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (var up = this; up != null; up = up._parent)
                if (up == child) throw new InvalidOperationException("An element cannot be added under itself.");
            child._parent?.HierarchyRemove(child);
            if (index < 0 || index > _children.Count) index = _children.Count;
            _children.Insert(index, child);
            child._parent = this;
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (!_children.Remove(child)) return;
            child._parent = null;
            PointerCaptures.ReleaseUnder(child);
        }

        // ---- finding elements ----

        /// <summary>The first element, this one or below it depth first, of the type, name and class given.</summary>
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public T Q<T>(string name = null, string className = null) where T : VisualElement => Find<T>(this, name, className);

        /// <summary>Every element, this one and all below it depth first, of the type, name and class given.</summary>
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(this, name, className);

        internal bool Matches(string wantedName, string wantedClass) =>
            (wantedName == null || name == wantedName) && (wantedClass == null || _classes.Contains(wantedClass));

        private static T Find<T>(VisualElement element, string wantedName, string wantedClass) where T : VisualElement
        {
            if (element is T found && element.Matches(wantedName, wantedClass)) return found;
            foreach (var child in element._children)
            {
                var inner = Find<T>(child, wantedName, wantedClass);
                if (inner != null) return inner;
            }
            return null;
        }

        // ---- classes and styles ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public IEnumerable<string> GetClasses() => _classes.ToArray();

        /// <summary>The inline style; unset properties have the keyword Null.</summary>
        public IStyle style => _style;

        public IResolvedStyle resolvedStyle => _resolvedStyle ??= new ResolvedStyle(this);

        public VisualElementStyleSheetSet styleSheets => _styleSheets ??= new VisualElementStyleSheetSet();

        // ---- enabled state ----

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        public void SetEnabled(bool value) => _enabledSelf = value;

        // ---- scheduling ----

        public IVisualElementScheduler schedule => UIScheduler.For(this);

        public override string ToString() => GetType().Name + " " + name;
    }

    /// <summary>The result of VisualElement.Query.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        public UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public List<T> ToList()
        {
            var found = new List<T>();
            if (_root != null) Collect(_root, found);
            return found;
        }

        public T First()
        {
            var all = ToList();
            return all.Count > 0 ? all[0] : null;
        }

        private void Collect(VisualElement element, List<T> found)
        {
            if (element is T match && element.Matches(_name, _className)) found.Add(match);
            foreach (var child in element.HierarchyChildren) Collect(child, found);
        }
    }

    public class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets = new List<StyleSheet>();

        public void Add(StyleSheet styleSheet)
        {
            if (ReferenceEquals(styleSheet, null)) throw new ArgumentNullException(nameof(styleSheet));
            if (!_sheets.Contains(styleSheet)) _sheets.Add(styleSheet);
        }

        public bool Contains(StyleSheet styleSheet) => _sheets.Contains(styleSheet);
    }

    /// <summary>A style sheet asset. The stand-in draws nothing, so it holds no rules; it is
    /// listed as loaded, so Resources.FindObjectsOfTypeAll finds it.</summary>
    public class StyleSheet : ScriptableObject
    {
        public StyleSheet() => PlayerLoop.Register(this);
    }

    // ---- the elements ----

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>A button: a ClickEvent that reaches it runs clicked, through its own Clickable.</summary>
    public class Button : TextElement
    {
        private Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null) this.RemoveManipulator(_clickable);
                _clickable = value;
                if (_clickable != null) this.AddManipulator(_clickable);
            }
        }

        public event Action clicked
        {
            add
            {
                if (_clickable == null) clickable = new Clickable(null);
                _clickable.clicked += value;
            }
            remove
            {
                if (_clickable != null) _clickable.clicked -= value;
            }
        }
    }

    public class Scroller : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; }
    }

    /// <summary>
    /// A scrolling area: the viewport holds the content element, which is its contentContainer.
    /// scrollOffset is only stored; nothing moves.
    /// </summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.HierarchyInsert(0, _content);
            HierarchyInsert(0, contentViewport);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            HierarchyInsert(1, verticalScroller);
        }

        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Vector2 scrollOffset { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        public ScrollerVisibility horizontalScrollerVisibility { get; set; } = ScrollerVisibility.Auto;
    }

    public class TemplateContainer : VisualElement { }

    /// <summary>
    /// A UXML asset. The stand-in is built from a function, given by whoever makes the asset,
    /// that builds the tree; Instantiate puts what it builds in a new TemplateContainer.
    /// </summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private readonly Func<VisualElement> _build;

        public VisualTreeAsset(Func<VisualElement> build)
        {
            _build = build;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            var built = _build?.Invoke();
            if (built != null) container.Add(built);
            return container;
        }
    }

    // ---- the panel ----

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>One screen's interface: its root element and picking.</summary>
    public class Panel : IPanel
    {
        public Panel()
        {
            visualTree = new VisualElement { name = "root" };
            visualTree.OwnerPanel = this;
        }

        public VisualElement visualTree { get; }

        /// <summary>
        /// The topmost element at the point: later siblings are over earlier ones and children over
        /// their parent. Hidden elements (display None, or under one) and elements that ignore
        /// picking are passed over; the children of an element that ignores picking are not.
        /// </summary>
        public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

        private static VisualElement PickIn(VisualElement element, Vector2 point)
        {
            if (element.resolvedStyle.display == DisplayStyle.None) return null;
            var children = element.HierarchyChildren;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(children[i], point);
                if (hit != null) return hit;
            }
            return element.pickingMode == PickingMode.Position && element.worldBound.Contains(point) ? element : null;
        }
    }

    // ---- manipulators ----

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    /// <summary>Hooks itself onto the element it is set on, and off the one it leaves.</summary>
    public abstract class Manipulator : IManipulator
    {
        private VisualElement _target;

        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target == value) return;
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
    }

    /// <summary>
    /// Runs clicked when a ClickEvent reaches its target (sent to it or bubbling up from a child),
    /// the target is enabled and the click's button is one of the activators (left only, unless
    /// changed; an empty list takes any button). It does not stop the click's propagation.
    /// </summary>
    public class Clickable : Manipulator
    {
        public Clickable(Action handler)
        {
            clicked = handler;
        }

        public event Action clicked;

        public List<ManipulatorActivationFilter> activators { get; } =
            new List<ManipulatorActivationFilter> { new ManipulatorActivationFilter { button = MouseButton.LeftMouse } };

        protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);

        protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);

        private void OnClick(ClickEvent evt)
        {
            if (target == null || !target.enabledInHierarchy) return;
            if (activators.Count > 0 && !activators.Any(a => (int)a.button == evt.button)) return;
            clicked?.Invoke();
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele) manipulator.target = null;
        }
    }

    // ---- the scheduler ----

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    /// <summary>
    /// Runs scheduled items once per frame, after the scripts' Update, by Time.unscaledTime in
    /// whole milliseconds. An item runs in the first pass after it was scheduled whose time has
    /// reached its due time; one whose element is not on a panel waits. A repeating item is due
    /// again its interval after it last ran.
    /// </summary>
    internal static class UIScheduler
    {
        private static readonly List<Item> Items = new List<Item>();

        static UIScheduler()
        {
            PlayerLoop.AfterUpdate += Tick;
        }

        internal static IVisualElementScheduler For(VisualElement element) => new ElementScheduler(element);

        private static long NowMs => (long)Math.Round(Time.unscaledTime * 1000.0);

        private static void Tick()
        {
            long now = NowMs;
            foreach (var item in Items.ToArray())
            {
                if (!item.isActive || now < item.Due || item.element.panel == null) continue;
                if (item.Interval < 0)
                {
                    item.isActive = false;
                    Items.Remove(item);
                }
                else
                {
                    item.Due = now + item.Interval;
                }
                try { item.Action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private sealed class ElementScheduler : IVisualElementScheduler
        {
            private readonly VisualElement _element;
            public ElementScheduler(VisualElement element) { _element = element; }

            public IVisualElementScheduledItem Execute(Action updateEvent)
            {
                var item = new Item(_element, updateEvent);
                item.Resume();
                return item;
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action Action;
            internal long Delay;
            internal long Interval = -1;
            internal long Due;

            public Item(VisualElement element, Action action)
            {
                this.element = element;
                Action = action ?? (() => { });
            }

            public VisualElement element { get; }
            public bool isActive { get; internal set; }

            public void Resume()
            {
                isActive = true;
                Due = NowMs + Delay;
                if (!Items.Contains(this)) Items.Add(this);
            }

            public void Pause()
            {
                isActive = false;
                Items.Remove(this);
            }

            public void ExecuteLater(long delayMs)
            {
                Delay = delayMs;
                Resume();
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                Interval = Math.Max(0, intervalMs);
                return this;
            }
        }
    }
}
