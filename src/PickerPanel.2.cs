using System;
using System.Collections.Generic;
using System.Linq;
using Client.Player.Interactions;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
    // A full-screen, scrollable list of picks, with a wrapping row of category buttons when the
    // entries fall into more than one category. Rows are built from the game's own terminal
    // list-entry template (Ui.ListEntryTemplate) when it can be used, and from the plugin's own
    // row otherwise. Rows are pooled and reused between rebuilds.
    internal sealed class PickerPanel
    {
        public sealed class Entry
        {
            public string Name;
            public string Detail = "";

            // shows the detail line at full brightness instead of dimmed
            public bool DetailBright;
            public Color Accent = Ui.TextDim;
            public string Tag = "";
            public Color TagColor = Ui.Gold;
            public bool Info;
            public Sprite Icon;
            public bool Enabled = true;
            public bool Current;
            public bool Pinned;
            public string Category = "";
            public ContextInfo Tooltip;
            public GUIDUnion TooltipGuid;
            public Action OnPick;
        }

        private sealed class Row
        {
            public VisualElement Root;
            public Label Title;
            public Label Detail;
            public VisualElement Icon;
            public Label Tag;
            public VisualElement Marker;
            public PickerPanel Owner;
            public Entry Entry;
            public Color Background;
        }

        // The category shown all at once before the player has picked one.
        private const string AllTab = "ALL";

        // The list-entry template asset the pooled rows were built from, so rows built from an
        // older template are never reused.
        private static VisualTreeAsset _poolTemplate;

        private readonly VisualElement _host;
        private readonly VisualElement _backdrop;
        private readonly VisualElement _tabs;
        private readonly ScrollView _scroll;
        private readonly List<Entry> _entries;

        // the one open category button, "ALL" or a category name
        private string _tab;
        public Action Closed;

        public bool IsOpen => _backdrop.parent != null;

        // the inner scroll offset, remembered when the panel is shut so the player comes back to
        // the list where they were
        public Vector2 ScrollOffset => _scroll.scrollOffset;

        // Restores a remembered offset next frame, once the rows have laid out and the scroller
        // knows its content height; ScrollView clamps the offset to the content it was sized for.
        public void ScrollTo(Vector2 offset)
        {
            // Setting the offset straight away would be clamped against a content height of zero
            // and land at the top.
            _scroll.schedule.Execute(() => _scroll.scrollOffset = offset).ExecuteLater(1L);
        }

        public PickerPanel(VisualElement host, string title, string subtitle, List<Entry> entries,
                           string initialTab = null, Color? team = null)
        {
            _host = host;
            _entries = entries;

            _backdrop = new VisualElement { name = "ShipCustomizerPicker" };
            // close without applying on a click that lands on the dim area outside the pane
            _backdrop.RegisterCallback<PointerDownEvent>(e => { if (e.target == _backdrop) Close(); });
            var pane = Ui.GameWindow(_backdrop, title, Close, team, 17f, 6f);

            if (!string.IsNullOrEmpty(subtitle))
            {
                var label = Ui.GameText(subtitle, "ui-text-size__medium");
                label.style.unityTextAlign = TextAnchor.MiddleCenter;
                label.style.flexShrink = 0f;
                pane.Add(label);
            }

            // A wrapping row of category buttons; "ALL" is added only when there is more than one
            // category to switch between, so a picker whose entries all share a category keeps
            // showing exactly those.
            _tabs = new VisualElement();
            _tabs.style.flexDirection = FlexDirection.Row;
            _tabs.style.flexWrap = Wrap.Wrap;
            _tabs.style.justifyContent = Justify.Center;
            _tabs.style.flexShrink = 0f;
            _tabs.style.marginTop = 8f;
            pane.Add(_tabs);

            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.style.flexGrow = 1f;
            _scroll.style.marginTop = 6f;
            _scroll.mouseWheelScrollSize = 62f;
            _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            pane.Add(_scroll);

            // Only unpinned entries with a category make tabs; pinned entries show above every
            // tab. Distinct keeps first-seen order, so the tab order follows the entry order.
            var tabs = entries.Where(e => !e.Pinned && !string.IsNullOrEmpty(e.Category))
                              .Select(e => e.Category).Distinct().ToList();
            if (tabs.Count > 1) AddTab(AllTab);
            foreach (var tab in tabs) AddTab(tab);
            // With one category or none, _tab stays null and every entry shows; an initialTab that
            // names no existing tab falls back to ALL.
            _tab = tabs.Count > 1 ? (tabs.Contains(initialTab) ? initialTab : AllTab) : null;
            // Tabs were styled as they were added, before _tab was set, so they are styled again
            // now that the open tab is known.
            foreach (var key in _tabButtons.Keys) StyleTab(key);

            host.Add(_backdrop);
            Ui.Announce(_backdrop);
            Rebuild();
        }

        // Empties the row pool and forgets the template it was built from.
        public static void ClearPool()
        {
            Pool.Clear();
            _poolTemplate = null;
        }

        private readonly Dictionary<string, VisualElement> _tabButtons = new Dictionary<string, VisualElement>();

        private void AddTab(string name)
        {
            var button = Ui.SmallGameButton(name, () =>
            {
                _tab = name;
                foreach (var key in _tabButtons.Keys) StyleTab(key);
                Rebuild();
            });
            // the row wraps, so tabs must not push into one line
            button.style.marginBottom = 6f;
            _tabButtons[name] = button;
            _tabs.Add(button);
            StyleTab(name);
        }

        // the chosen button wears the game terminal's own selected-button colours; the rest stay
        // the stock look the instancing made them
        private void StyleTab(string name)
        {
            if (!_tabButtons.TryGetValue(name, out var button)) return;
            button.EnableInClassList("metem-button-selected", name == _tab);
        }

        private readonly List<Row> _rows = new List<Row>();

        // Rows are pooled: returned on rebuild and reused, so a large category list does not mean
        // thousands of live elements.
        private static readonly Stack<Row> Pool = new Stack<Row>();

        private void Rebuild()
        {
            // Rows go back to the pool before the clear, so each pooled row is detached exactly
            // once and no row sits in two lists.
            ReleaseRows();
            _scroll.Clear();
            foreach (var e in _entries.Where(e => e.Pinned)) _scroll.Add(RowFor(e));
            var shown = _entries.Where(e => !e.Pinned && (_tab == null || _tab == AllTab || e.Category == _tab));
            string shownCategory = null;
            int shownInCategory = 0;
            foreach (var e in shown)
            {
                // Headers appear only in the unfiltered view, and only when tabs exist, at each
                // change of category; entries of one category that are not adjacent get a header
                // per run.
                if ((_tab == null || _tab == AllTab) && e.Category != shownCategory
                    && !string.IsNullOrEmpty(e.Category) && _tabButtons.Count > 0)
                {
                    var header = Ui.GameText(e.Category, "ui-text-size__medium");
                    // The first header sits close under the tabs; later ones get a wider gap to
                    // split the groups.
                    Ui.Margin(header, shownInCategory == 0 ? 2f : 14f, 0f, 4f, 2f);
                    _scroll.Add(header);
                }
                shownCategory = e.Category;
                _scroll.Add(RowFor(e));
                shownInCategory++;
            }
            // The placeholder shows only when the list would be fully empty; pinned rows alone
            // count as content.
            if (shownInCategory == 0 && !_entries.Any(e => e.Pinned))
            {
                var none = Ui.GameText("Nothing fits here.", "ui-text-size__medium");
                none.style.opacity = 0.7f;
                _scroll.Add(none);
            }
        }

        private VisualElement RowFor(Entry entry)
        {
            // A changed template means every pooled row has the old shape, so the whole pool is
            // dropped rather than mixing shapes.
            if (_poolTemplate != Ui.ListEntryTemplate)
            {
                Pool.Clear();
                _poolTemplate = Ui.ListEntryTemplate;
            }
            var row = Pool.Count > 0 ? Pool.Pop() : MakeRow();
            // Owner and Entry are set on every reuse because the click and tooltip handlers read
            // them at event time, not at build time.
            row.Owner = this;
            row.Entry = entry;
            Fill(row, entry);
            _rows.Add(row);
            return row.Root;
        }

        // detach the currently showing rows back to the pool (rebuild or close)
        private void ReleaseRows()
        {
            foreach (var row in _rows)
            {
                row.Owner = null;
                row.Entry = null;
                row.Root.RemoveFromHierarchy();
                Pool.Push(row);
            }
            _rows.Clear();
        }

        private Row MakeRow()
        {
            Row row = null;
            try { row = MakeGameRow(); }
            catch (Exception e)
            {
                Log.WarnOnce("game row", "Could not build a list row from the terminal's own template, so the "
                                        + "lists use the customizer's own look: " + e.Message);
            }
            // A null from MakeGameRow (no template, no title) also falls back here, without a
            // warning.
            row = row ?? MakeOwnRow();
            // The closure captures this local so each handler stays bound to its own row object
            // through every reuse.
            var made = row;
            Ui.Click(made.Root, () =>
            {
                var owner = made.Owner;
                var entry = made.Entry;
                // A pooled row released by ReleaseRows has both cleared, so a late click on it
                // does nothing.
                if (owner != null && entry != null) owner.Pick(entry);
            });
            Ui.Tooltip(made.Root, () => made.Entry != null && made.Entry.Tooltip != null
                                      ? new ContextHoverData(made.Entry.Tooltip, made.Entry.TooltipGuid)
                                      : null);
            return row;
        }

        // a disabled row, an info strip or a handler-less row stays inert
        private void Pick(Entry entry)
        {
            var action = entry.OnPick;
            if (action == null || !entry.Enabled || entry.Info) return;
            // Close runs first so the action may open a new picker or rebuild the host without
            // this panel still attached.
            Close();
            action();
        }

        // A row built from the game's list-entry template: full width, the title and the detail
        // line in a centred block where the title was, an icon in front of that block and the tag
        // at the end of the text column. Returns null when the template is missing or has no
        // title label.
        private static Row MakeGameRow()
        {
            if (Ui.ListEntryTemplate == null) return null;
            var root = Ui.ListEntryTemplate.Instantiate();
            var title = root.Q<Label>("Title");
            // The title's parent is the column everything else is inserted into; a template
            // without it cannot be reshaped.
            var textColumn = title?.parent;
            if (textColumn == null) return null;

            root.AddToClassList("metem-list-entry");
            root.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
            root.style.height = StyleKeyword.Auto;

            textColumn.style.width = StyleKeyword.Auto;
            textColumn.style.flexGrow = 1f;
            textColumn.style.height = StyleKeyword.Auto;
            textColumn.style.minHeight = 46f;
            textColumn.style.alignItems = Align.Center;
            textColumn.style.paddingTop = 3f;
            textColumn.style.paddingBottom = 3f;

            // the template's lock icon is not used
            var lockIcon = root.Q("LockIcon");
            if (lockIcon != null) lockIcon.style.display = DisplayStyle.None;

            // the title moves into a centred block that also holds the detail line
            int titleIndex = textColumn.IndexOf(title);
            title.RemoveFromHierarchy();
            title.style.width = StyleKeyword.Auto;
            title.style.height = StyleKeyword.Auto;
            title.style.whiteSpace = WhiteSpace.Normal;
            var titleRow = new VisualElement();
            titleRow.style.flexGrow = 1f;
            titleRow.style.flexShrink = 1f;
            titleRow.style.justifyContent = Justify.Center;
            titleRow.Add(title);
            var detail = Ui.GameText("", "ui-text-size__small");
            titleRow.Add(detail);
            // Inserted at the title's old index so the column's other children keep their order.
            textColumn.Insert(titleIndex, titleRow);

            // The icon goes into the column in front of the title block; the role chip is the
            // column's last child.
            var icon = Ui.Icon(null, 40f);
            Ui.Margin(icon, 0f, 10f, 0f, 4f);
            // Same index as the title block, so the icon lands just in front of it.
            textColumn.Insert(titleIndex, icon);
            var tag = Ui.Label("", 17, Ui.Gold, true);
            Ui.Margin(tag, 0f, 12f, 0f, 10f);
            tag.style.flexShrink = 0f;
            tag.style.maxWidth = new StyleLength(new Length(40f, LengthUnit.Percent));
            tag.style.unityTextAlign = TextAnchor.MiddleRight;
            textColumn.Add(tag);

            // rows are buttons only: labels, the rarity marker and the icon never catch the pointer,
            // so a pointer event's target is the row itself
            IgnorePointer(root);
            return new Row
            {
                Root = root,
                Title = title,
                Detail = detail,
                Icon = icon,
                Tag = tag,
                Marker = root.Q("RarityMarker")
            };
        }

        // The plugin's own row, the fallback when the game's template is missing or has changed
        // shape. Hover uses the pointer enter and leave events.
        private static Row MakeOwnRow()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Row;
            root.style.alignItems = Align.Center;
            root.style.minHeight = 58f;
            root.style.marginBottom = 4f;
            Ui.Padding(root, 4f, 10f);
            root.style.borderLeftWidth = 6f;
            var icon = Ui.Icon(null, 48f);
            icon.style.marginRight = 12f;
            root.Add(icon);
            var labels = new VisualElement();
            labels.style.flexGrow = 1f;
            labels.style.flexShrink = 1f;
            var title = Ui.Label("", 23, Ui.Text, true);
            var detail = Ui.Label("", 16, Ui.TextDim, false);
            labels.Add(title);
            labels.Add(detail);
            root.Add(labels);
            var tag = Ui.Label("", 17, Ui.Gold, true);
            tag.style.marginLeft = 10f;
            tag.style.flexShrink = 0f;
            tag.style.maxWidth = new StyleLength(new Length(40f, LengthUnit.Percent));
            tag.style.unityTextAlign = TextAnchor.MiddleRight;
            root.Add(tag);
            IgnorePointer(root);
            var row = new Row { Root = root, Title = title, Detail = detail, Icon = icon, Tag = tag };
            root.RegisterCallback<PointerEnterEvent>(e =>
            {
                // Disabled and info rows get no hover highlight.
                if (root.enabledInHierarchy && root.pickingMode == PickingMode.Position)
                    root.style.backgroundColor = Ui.RowHover;
            });
            // Leave restores the stored colour, so Fill must set Background before the pointer can
            // leave.
            root.RegisterCallback<PointerLeaveEvent>(e => root.style.backgroundColor = row.Background);
            return row;
        }

        // Every piece of a row except the root is ignore-picking, so a pointer event's target is
        // always the row root and pick handling needs no ancestor walk.
        private static void IgnorePointer(VisualElement row)
        {
            // ToList takes a snapshot before the picking modes change; the query includes the root
            // itself, which is skipped.
            foreach (var child in row.Query<VisualElement>().ToList())
                if (child != row) child.pickingMode = PickingMode.Ignore;
        }

        private static void Fill(Row row, Entry entry)
        {
            row.Title.text = entry.Name ?? "";
            bool hasDetail = !string.IsNullOrEmpty(entry.Detail);
            row.Detail.text = hasDetail ? entry.Detail : "";
            row.Detail.style.display = hasDetail ? DisplayStyle.Flex : DisplayStyle.None;
            // A marker exists only on rows built from the game template, so it tells the two row
            // kinds apart.
            if (row.Marker != null)
            {
                row.Detail.style.opacity = entry.DetailBright ? 1f : 0.75f;
                // the current entry keeps the marker's own style and is marked active instead
                if (entry.Current) row.Marker.style.backgroundColor = StyleKeyword.Null;
                else row.Marker.style.backgroundColor = entry.Accent;
                row.Root.EnableInClassList("list-item__active", entry.Current);
            }
            else
            {
                row.Detail.style.color = entry.DetailBright ? Ui.Text : Ui.TextDim;
                row.Background = entry.Current ? new Color(0.24f, 0.20f, 0.10f, 1f) : Ui.Row;
                row.Root.style.backgroundColor = row.Background;
                row.Root.style.borderLeftColor = entry.Accent;
                // Current rows get a gold border all round, which also resets the left edge, so
                // its width and colour are set again below.
                Ui.Border(row.Root, entry.Current ? 2 : 0, Ui.Gold);
                row.Root.style.borderLeftWidth = 6;
                row.Root.style.borderLeftColor = entry.Accent;
            }
            row.Icon.style.display = entry.Icon != null ? DisplayStyle.Flex : DisplayStyle.None;
            row.Icon.style.backgroundImage = entry.Icon != null ? new StyleBackground(entry.Icon)
                                                                : new StyleBackground(StyleKeyword.None);
            bool hasTag = !string.IsNullOrEmpty(entry.Tag);
            row.Tag.text = hasTag ? entry.Tag : "";
            row.Tag.style.color = entry.TagColor;
            row.Tag.style.display = hasTag ? DisplayStyle.Flex : DisplayStyle.None;
            // Info rows ignore the pointer but stay enabled, so they read at full brightness
            // without ever being picked.
            row.Root.pickingMode = entry.Info ? PickingMode.Ignore : PickingMode.Position;
            // Example: an enabled entry with no OnPick is not live and is greyed; an info strip is
            // always live.
            bool live = entry.Info || (entry.Enabled && entry.OnPick != null);
            row.Root.SetEnabled(live);
            // own rows dim by opacity; the game's rows are dimmed by their disabled style
            if (row.Marker == null) row.Root.style.opacity = live ? 1f : 0.45f;
        }

        public void Close()
        {
            // A second Close on a panel already shut returns here and does nothing.
            if (_backdrop.parent == null) return;
            Ui.HideTooltip();
            ReleaseRows();
            _backdrop.RemoveFromHierarchy();
            // Closed is cleared before it is called, so a handler that closes again or opens a new
            // picker never runs twice.
            var closed = Closed;
            Closed = null;
            if (closed != null) closed();
        }
    }
}
