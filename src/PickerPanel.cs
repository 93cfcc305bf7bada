using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// The list an item pops open to: category tabs, pinned entries above them,
    /// and pooled rows built from the terminal's own list entry template where
    /// it is available.
    /// </summary>
    internal sealed class PickerPanel
    {
        public sealed class Entry
        {
            /// <summary>Shown above the tabs on every tab, outside any category.</summary>
            public bool Pinned;
            public string Name;
            public string Detail = "";
            public bool DetailBright;
            public Sprite Icon;
            public Color Accent = Ui.TextDim;
            public string Tag = "";
            public Color TagColor = Ui.Gold;
            /// <summary>Worn now: drawn as the active row.</summary>
            public bool Current;
            public bool Enabled = true;
            public bool Info;
            public string Category = "";
            public Client.Player.Interactions.ContextInfo Tooltip;
            public GUIDUnion TooltipGuid;
            /// <summary>The part's Localization code, kept verbatim alongside the
            /// shown Name so nothing that identifies it keys off presentation.</summary>
            public string Code;
            public Action OnPick;
        }

        /// <summary>
        /// Shared by every picker: rows released by one picker are reused by the next instead of
        /// being rebuilt.
        /// </summary>
        private static readonly Stack<Row> Pool = new();
        private sealed class Row
        {
            public VisualElement Root;
            public Label Title, Detail;
            public VisualElement Icon, Marker;
            public Label Tag;
            public PickerPanel Owner;
            public Entry Entry;
            public Color Background;
        }

        private const string AllTab = "ALL";
        private const int ManyRows = 100;

        private readonly VisualElement _host;
        private readonly VisualElement _backdrop;
        private readonly Label _subtitle;
        private readonly VisualElement _tabs;
        private readonly ScrollView _scroll;
        private readonly Dictionary<string, VisualElement> _tabButtons = new();
        private List<Entry> _entries;
        private List<string> _categories = new();
        private string _tab;
        private float _openedAt;
        private const float PickDelaySeconds = 0.35f;
        private const float RefreshPickDelaySeconds = 0.2f;
        /// <summary>
        /// Starts far in the past so the refresh hold never blocks a pick before the first Refresh.
        /// </summary>
        private float _refreshedAt = -100f;
        private readonly List<Row> _rows = new();
        private static VisualTreeAsset _poolTemplate;

        /// <summary>
        /// Open means the backdrop is still attached to a parent.
        /// </summary>
        public bool IsOpen => _backdrop.parent != null;
        public Vector2 ScrollOffset => _scroll.scrollOffset;

        /// <summary>Scroll back after the owner rebuilds this picker. Setting the
        /// offset right after a rebuild would be undone by its layout pass, so
        /// this lands on the next frame instead.</summary>
        public void ScrollTo(Vector2 offset) =>
            _scroll.schedule.Execute(() => _scroll.scrollOffset = offset).ExecuteLater(1);

        public PickerPanel(VisualElement host, string title, string subtitle,
            List<Entry> entries, string initialTab, Color? team)
        {
            _host = host;
            _entries = entries;
            _backdrop = new VisualElement { name = "ShipCustomizerPicker" };
            _backdrop.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only presses on the backdrop itself close it; presses inside the window land on
                // their own targets.
                if (e.target == _backdrop) Close();
            });

            var window = Ui.GameWindow(_backdrop, title, Close, team);

            _subtitle = Ui.GameText(subtitle ?? "");
            _subtitle.style.unityTextAlign = TextAnchor.MiddleCenter;
            _subtitle.style.flexShrink = 0;
            _subtitle.style.display = string.IsNullOrEmpty(subtitle)
                ? DisplayStyle.None : DisplayStyle.Flex;
            window.Add(_subtitle);

            _tabs = new VisualElement();
            _tabs.style.flexDirection = FlexDirection.Row;
            _tabs.style.flexWrap = Wrap.Wrap;
            _tabs.style.justifyContent = Justify.Center;
            _tabs.style.flexShrink = 0;
            _tabs.style.marginTop = 8;
            window.Add(_tabs);

            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.style.flexGrow = 1;
            _scroll.style.marginTop = 6;
            _scroll.mouseWheelScrollSize = 62;
            _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            window.Add(_scroll);

            MakeTabs(Categories(entries), initialTab);

            // The pick hold counts from this moment.
            _openedAt = Time.unscaledTime;
            host.Add(_backdrop);
            Ui.Announce(_backdrop);
            Rebuild();
        }

        private static List<string> Categories(List<Entry> entries) =>
            entries.Where(e => !e.Pinned && !string.IsNullOrEmpty(e.Category))
                .Select(e => e.Category).Distinct().ToList();

        private void MakeTabs(List<string> categories, string wantedTab)
        {
            _tabs.Clear();
            _tabButtons.Clear();
            _categories = categories;

            // ALL only makes sense with at least two categories to switch between.
            if (categories.Count > 1) AddTab(AllTab);
            foreach (string cat in categories) AddTab(cat);

            // A busy list opens narrowed to the first category rather than a
            // wall to scroll; small lists show everything.
            string defaultTab = _entries.Count(e => !e.Pinned) > ManyRows
                ? categories.FirstOrDefault() : AllTab;
            // With zero or one category there is no ALL tab and _tab stays null, which shows every
            // non-pinned entry. A wanted tab is kept only if it is ALL or a category that still
            // exists.
            _tab = categories.Count > 1
                ? (wantedTab == AllTab || categories.Contains(wantedTab)
                    ? wantedTab : defaultTab)
                : null;
            foreach (string name in _tabButtons.Keys) StyleTab(name);
        }

        public void Refresh(string subtitle, List<Entry> entries)
        {
            if (!IsOpen) return;
            var offset = _scroll.scrollOffset;
            // Must be taken before the subtitle text and _entries are overwritten just below.
            bool sameLook = (subtitle ?? "") == _subtitle.text
                && SameLook(_entries, entries);
            _subtitle.text = subtitle ?? "";
            _subtitle.style.display = string.IsNullOrEmpty(subtitle)
                ? DisplayStyle.None : DisplayStyle.Flex;
            _entries = entries;

            // The category tabs follow the set of entries.
            var categories = Categories(entries);
            // The current tab is passed on, so it survives if its category still exists and
            // otherwise falls back as on opening.
            if (!categories.SequenceEqual(_categories)) MakeTabs(categories, _tab);

            // A list whose look changed holds picks back for a moment, so a
            // click meant for the old rows does not land on the new ones.
            if (!sameLook) _refreshedAt = Time.unscaledTime;
            Rebuild();
            // The offset was captured before Rebuild cleared the scroll view.
            ScrollTo(offset);
        }

        /// <summary>Whether two entry lists would draw the same rows.</summary>
        internal static bool SameLook(List<Entry> a, List<Entry> b)
        {
            // Order matters, and a null list never matches. OnPick is compared only by presence,
            // so rebuilt lists with fresh delegates still count as the same look; Tooltip is not
            // compared.
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var x = a[i];
                var y = b[i];
                if (x.Name != y.Name || x.Detail != y.Detail
                    || x.DetailBright != y.DetailBright || x.Info != y.Info
                    || x.Icon != y.Icon || x.Accent != y.Accent
                    || x.Tag != y.Tag || x.TagColor != y.TagColor
                    || x.Enabled != y.Enabled || x.Current != y.Current
                    || x.Category != y.Category || x.Pinned != y.Pinned
                    || x.Code != y.Code
                    || (x.OnPick == null) != (y.OnPick == null))
                    return false;
            }
            return true;
        }

        /// <summary>Tells apart entries that would show the same name and
        /// detail: each gets its note appended, or a number where the note is
        /// missing or repeats within the group.</summary>
        internal static void TellApart(IList<Entry> entries, Func<Entry, string> noteOf)
        {
            // Pinned and info entries are never relabelled. Numbers are 1-based positions within
            // the group, so notes "red", null, "red" give "red (1)", "variant 2", "red (3)".
            // Detail is changed in place on the given entries.
            var groups = entries.Where(e => !e.Pinned && !e.Info)
                .GroupBy(e => e.Name + "\n" + e.Detail)
                .Where(g => g.Count() > 1).ToList();
            foreach (var group in groups)
            {
                var rows = group.ToList();
                var notes = rows.Select(e => noteOf(e) ?? "").ToList();
                for (int i = 0; i < rows.Count; i++)
                {
                    string note = notes[i];
                    if (note.Length == 0) note = "variant " + (i + 1);
                    else if (notes.Count(n => n == notes[i]) > 1)
                        note += " (" + (i + 1) + ")";
                    // Example: Detail "Mk II" with note "red" becomes "Mk II  ·  red"; an empty
                    // Detail becomes just the note.
                    rows[i].Detail = string.IsNullOrEmpty(rows[i].Detail)
                        ? note : rows[i].Detail + "  ·  " + note;
                }
            }
        }

        public static void ClearPool()
        {
            Pool.Clear();
            // Forgetting the template too keeps RowFor from treating the emptied pool as still
            // tied to it.
            _poolTemplate = null;
        }

        private void AddTab(string name)
        {
            var button = Ui.SmallGameButton(name, () =>
            {
                _tab = name;
                foreach (string key in _tabButtons.Keys) StyleTab(key);
                Rebuild();
                _scroll.scrollOffset = Vector2.zero;
            });
            button.style.marginBottom = 6;
            _tabButtons[name] = button;
            _tabs.Add(button);
            StyleTab(name);
        }

        private void StyleTab(string name)
        {
            if (_tabButtons.TryGetValue(name, out var button))
                button.EnableInClassList("metem-button-selected", name == _tab);
        }

        private void Rebuild()
        {
            // Rows go back to the pool before their elements are cleared from the scroll view.
            ReleaseRows();
            _scroll.Clear();
            // Picked out above the tabs on every tab: some fit almost anywhere,
            // and they belong one click away, not hidden behind a category.
            foreach (var entry in _entries.Where(e => e.Pinned))
                _scroll.Add(RowFor(entry));
            var rows = _entries.Where(e => !e.Pinned
                && (_tab == null || _tab == AllTab || e.Category == _tab));
            string current = null;
            int shown = 0;
            foreach (var entry in rows)
            {
                // A heading is added whenever the category differs from the previous row's, so
                // entries not grouped by category repeat headings. No headings appear when there
                // are no tabs at all.
                if ((_tab == null || _tab == AllTab)
                    && entry.Category != current
                    && !string.IsNullOrEmpty(entry.Category)
                    && _tabButtons.Count > 0)
                {
                    var heading = Ui.GameText(entry.Category);
                    // The first heading sits tight to the top; later ones get a gap above them.
                    Ui.Margin(heading, shown == 0 ? 2 : 14, 0, 4, 2);
                    _scroll.Add(heading);
                }
                current = entry.Category;
                _scroll.Add(RowFor(entry));
                shown++;
            }
            // The empty note appears only when neither pinned nor regular rows were shown.
            if (shown == 0 && !_entries.Any(e => e.Pinned))
            {
                var empty = Ui.GameText("Nothing fits here.");
                empty.style.opacity = 0.7f;
                _scroll.Add(empty);
            }
        }

        private VisualElement RowFor(Entry entry)
        {
            // Pooled rows were built from whichever list template was current then; when the
            // template changes (or appears after a cold start), they are dropped so no row of the
            // old kind is reused.
            if (_poolTemplate != Ui.ListEntryTemplate)
            {
                Pool.Clear();
                _poolTemplate = Ui.ListEntryTemplate;
            }
            Row row = Pool.Count > 0 ? Pool.Pop() : MakeRow();
            row.Owner = this;
            row.Entry = entry;
            Fill(row, entry);
            _rows.Add(row);
            return row.Root;
        }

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
            Row made = null;
            try { made = MakeGameRow(); }
            catch (Exception ex) { Log.WarnOnce("game row",
                "Could not build a list row from the terminal's own template, "
                + "so the lists use the customizer's own look: " + ex.Message); }
            // Covers both a failed build and a null result from MakeGameRow.
            made ??= MakeOwnRow();
            Ui.Click(made.Root, () =>
            {
                // The click handler is registered once for the row's whole pooled life, so it
                // reads Owner and Entry at click time; a released row has both cleared and ignores
                // the click.
                var owner = made.Owner;
                var entry = made.Entry;
                if (owner != null && entry != null) owner.Pick(entry);
            });
            Ui.Tooltip(made.Root, () => made.Entry != null && made.Entry.Tooltip != null
                ? new ContextHoverData(made.Entry.Tooltip, made.Entry.TooltipGuid,
                    ContextHoverData.ContextDisplay.Interaction)
                : null);
            return made;
        }

        private void Pick(Entry entry)
        {
            var pick = entry.OnPick;
            // Info and disabled entries are never picked, even if a click reaches them.
            if (pick == null || !entry.Enabled || entry.Info) return;
            // A press arriving right after the list opened was meant for what
            // was under the cursor before, not for a row.
            if (Time.unscaledTime - _openedAt < PickDelaySeconds) return;
            // Same shape, later: a pick accepted the instant after the list was
            // redrawn under the cursor would hit whatever sits there now.
            if (Time.unscaledTime - _refreshedAt < RefreshPickDelaySeconds) return;
            // Closing first runs the Closed handler and releases the rows before the pick runs.
            Close();
            pick();
        }

        /// <summary>The metem list entry itself: the terminal's real row, with
        /// its lock icon hidden so the row itself is the pick.</summary>
        private static Row MakeGameRow()
        {
            // Null here falls back to the customizer's own row in MakeRow.
            if (Ui.ListEntryTemplate == null) return null;
            var row = Ui.ListEntryTemplate.Instantiate();
            var title = row.Q<Label>("Title");
            var heading = title?.parent;
            // A template without a Title label whose parent exists cannot host the layout below.
            if (heading == null) return null;

            row.AddToClassList("metem-list-entry");
            row.style.width = new Length(100f, LengthUnit.Percent);
            // The entry's own mixin carries a fixed height; a two-line row must
            // be free to grow instead, or the detail line clips.
            row.style.height = StyleKeyword.Auto;
            heading.style.width = StyleKeyword.Auto;
            heading.style.flexGrow = 1;
            heading.style.height = StyleKeyword.Auto;
            heading.style.minHeight = 46;
            heading.style.alignItems = Align.Center;
            heading.style.paddingTop = 3;
            heading.style.paddingBottom = 3;

            // The game's lock lives on the row and belongs to a real item: here
            // the row itself is the pick, exactly like options and material tiles.
            var lockIcon = row.Q("LockIcon");
            if (lockIcon != null) lockIcon.style.display = DisplayStyle.None;

            int titleAt = heading.IndexOf(title);
            title.RemoveFromHierarchy();
            // The title moves into a column with the detail line beneath it.
            title.style.width = StyleKeyword.Auto;
            title.style.height = StyleKeyword.Auto;
            title.style.whiteSpace = WhiteSpace.Normal;
            var textColumn = new VisualElement();
            textColumn.style.flexGrow = 1;
            textColumn.style.flexShrink = 1;
            textColumn.style.justifyContent = Justify.Center;
            textColumn.Add(title);
            var detail = Ui.GameText("", "ui-text-size__small");
            textColumn.Add(detail);
            heading.Insert(titleAt, textColumn);

            var icon = Ui.Icon(null, 40);
            Ui.Margin(icon, 0, 10, 0, 4);
            // Inserted at the same index as the text column, so the icon ends up before it.
            heading.Insert(titleAt, icon);

            var tag = Ui.Label("", 17, Ui.Gold, true);
            Ui.Margin(tag, 0, 12, 0, 10);
            tag.style.flexShrink = 0;
            tag.style.maxWidth = new Length(40f, LengthUnit.Percent);
            tag.style.unityTextAlign = TextAnchor.MiddleRight;
            heading.Add(tag);

            // Children ignore the pointer so clicks, hover and tooltips always target the row
            // root.
            IgnorePointer(row);
            return new Row
            {
                Root = row, Title = title, Detail = detail, Icon = icon, Tag = tag,
                Marker = row.Q("RarityMarker"),
            };
        }

        /// <summary>A list row of the customizer's own, used where the game's
        /// list template does not build (no terminal open on a cold start).</summary>
        private static Row MakeOwnRow()
        {
            var root = new VisualElement();
            root.style.flexDirection = FlexDirection.Row;
            root.style.alignItems = Align.Center;
            root.style.minHeight = 58;
            root.style.marginBottom = 4;
            Ui.Padding(root, 4, 10);
            root.style.borderLeftWidth = 6;

            var icon = Ui.Icon(null, 48);
            icon.style.marginRight = 12;
            root.Add(icon);

            var textColumn = new VisualElement();
            textColumn.style.flexGrow = 1;
            textColumn.style.flexShrink = 1;
            var title = Ui.Label("", 23, Ui.Text, true);
            var detail = Ui.Label("", 16, Ui.TextDim, false);
            textColumn.Add(title);
            textColumn.Add(detail);
            root.Add(textColumn);

            var tag = Ui.Label("", 17, Ui.Gold, true);
            tag.style.marginLeft = 10;
            tag.style.flexShrink = 0;
            tag.style.maxWidth = new Length(40f, LengthUnit.Percent);
            tag.style.unityTextAlign = TextAnchor.MiddleRight;
            root.Add(tag);

            IgnorePointer(root);
            var row = new Row { Root = root, Title = title, Detail = detail, Icon = icon, Tag = tag };
            root.RegisterCallback<PointerEnterEvent>(e =>
            {
                // Hover highlight only on rows that can actually be picked.
                if (root.enabledInHierarchy && root.pickingMode == PickingMode.Position)
                    root.style.backgroundColor = Ui.RowHover;
            });
            root.RegisterCallback<PointerLeaveEvent>(e =>
                root.style.backgroundColor = row.Background);
            return row;
        }

        private static void IgnorePointer(VisualElement row)
        {
            foreach (var child in row.Query<VisualElement>().ToList())
            {
                if (child != row) child.pickingMode = PickingMode.Ignore;
            }
        }

        /// <summary>Fills either row kind from an entry.</summary>
        private static void Fill(Row row, Entry entry)
        {
            row.Title.text = entry.Name ?? "";
            bool hasDetail = !string.IsNullOrEmpty(entry.Detail);
            row.Detail.text = hasDetail ? entry.Detail : "";
            row.Detail.style.display = hasDetail ? DisplayStyle.Flex : DisplayStyle.None;

            // Marker is set only on game rows whose template has a RarityMarker; any other row
            // takes the customizer's own styling below.
            if (row.Marker != null)
            {
                // The detail line reads softer than the name unless marked
                // bright; the current entry drops the accent marker and takes
                // the game's own active-item class.
                row.Detail.style.opacity = entry.DetailBright ? 1f : 0.75f;
                if (entry.Current) row.Marker.style.backgroundColor = StyleKeyword.Null;
                else row.Marker.style.backgroundColor = entry.Accent;
                row.Root.EnableInClassList("list-item__active", entry.Current);
            }
            else
            {
                row.Detail.style.color = entry.DetailBright ? Ui.Text : Ui.TextDim;
                // Stored so the pointer-leave handler can restore it after a hover highlight.
                row.Background = entry.Current
                    ? new Color(0.24f, 0.20f, 0.10f, 1f) : Ui.Row;
                row.Root.style.backgroundColor = row.Background;
                row.Root.style.borderLeftColor = entry.Accent;
                Ui.Border(row.Root, entry.Current ? 2 : 0, Ui.Gold);
                row.Root.style.borderLeftWidth = 6;
                row.Root.style.borderLeftColor = entry.Accent;
            }

            row.Icon.style.display = entry.Icon != null
                ? DisplayStyle.Flex : DisplayStyle.None;
            row.Icon.style.backgroundImage = entry.Icon != null
                ? new StyleBackground(entry.Icon)
                : new StyleBackground(StyleKeyword.None);

            bool hasTag = !string.IsNullOrEmpty(entry.Tag);
            row.Tag.text = hasTag ? entry.Tag : "";
            row.Tag.style.color = entry.TagColor;
            row.Tag.style.display = hasTag ? DisplayStyle.Flex : DisplayStyle.None;

            // Info rows cannot be clicked but stay enabled so they do not dim; an entry without
            // OnPick, or one not Enabled, is disabled.
            row.Root.pickingMode = entry.Info ? PickingMode.Ignore : PickingMode.Position;
            bool usable = entry.Info || (entry.Enabled && entry.OnPick != null);
            row.Root.SetEnabled(usable);
            // Own rows dim through opacity; game rows show the disabled state through their own
            // styles.
            if (row.Marker == null) row.Root.style.opacity = usable ? 1f : 0.45f;

        }

        public void Close()
        {
            // Closing twice is harmless. Closed is cleared before it is invoked, so the handler
            // runs once even if it closes again.
            if (_backdrop.parent == null) return;
            Ui.HideTooltip();
            ReleaseRows();
            _backdrop.RemoveFromHierarchy();
            var onClosed = Closed;
            Closed = null;
            onClosed?.Invoke();
        }

        public Action Closed;
    }
}
