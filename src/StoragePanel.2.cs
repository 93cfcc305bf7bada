/*
 * Builds a storage-rack window for one hull and fills it with a summary line and, for each shelf,
 * a header and a wrapping row of slot tiles. The constructor attaches the window to the host and
 * calls Refresh. Refresh rebuilds every tile from a config fetched anew and rereads editability
 * each time, so callers call it again after the config changes. The EMPTY ALL and LOAD RACKS
 * buttons send "empty" and "copy" through OnAction, and tile clicks report the shelf and slot
 * index to the slot callback; both happen only while editable. Close detaches the window and fires
 * Closed once.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
    // Storage racks: every shelf slot of the ship that the customizer can fill.
    internal sealed class StoragePanel
    {
        /// <summary>
        /// Root element: whether it has a parent is the sole test behind IsOpen and Close.
        /// </summary>
        private readonly VisualElement _backdrop;
        private readonly ScrollView _scroll;
        private readonly Label _summary;
        private readonly HullInfo _hull;
        /// <summary>
        /// Called on every Refresh, so the panel always shows the current config rather than one
        /// captured at construction.
        /// </summary>
        private readonly Func<HullConfig> _config;
        private readonly Func<bool> _editable;
        private readonly Func<string> _viewOnlyReason;
        private readonly VisualElement _emptyAll;
        private readonly VisualElement _loadRacks;
        /// <summary>
        /// Optional predicate on item codes; when null, no slot is flagged and the summary's
        /// not-allowed count is zero.
        /// </summary>
        private readonly Func<string, bool> _notAllowed;
        private readonly Action<ShelfInfo, int> _onSlotClicked;
        public Action<string> OnAction;
        /// <summary>
        /// Close clears this before invoking it, so a subscriber runs at most once per assignment.
        /// </summary>
        public Action Closed;

        public bool IsOpen => _backdrop.parent != null;

        public StoragePanel(VisualElement host, HullInfo hull, Func<HullConfig> config, Func<bool> editable,
            Func<string> viewOnlyReason, Color? team, Func<string, bool> notAllowed, Action<ShelfInfo, int> onSlotClicked, Action<string> onAction)
        {
            _hull = hull;
            _config = config;
            _editable = editable;
            _viewOnlyReason = viewOnlyReason;
            _notAllowed = notAllowed;
            _onSlotClicked = onSlotClicked;
            OnAction = onAction;

            _backdrop = new VisualElement { name = "ShipCustomizerStorage" };
            // Only a press whose target is the backdrop itself closes the panel; presses on the
            // window or its children don't.
            _backdrop.RegisterCallback<PointerDownEvent>(e => { if (e.target == _backdrop) Close(); }, TrickleDown.NoTrickleDown);

            _emptyAll = Ui.SmallGameButton("EMPTY ALL", () => Act("empty"));
            _loadRacks = Ui.SmallGameButton("LOAD RACKS", () => Act("copy"));
            var inner = Ui.GameWindow(_backdrop, "STORAGE RACKS · " + hull.Name.ToUpperInvariant(), () => Close(), team, 10f, 5f,
                _emptyAll, _loadRacks);

            _summary = Ui.GameText("", "ui-text-size__medium");
            _summary.style.unityTextAlign = TextAnchor.MiddleCenter;
            _summary.style.flexShrink = 0;
            inner.Add(_summary);

            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.style.flexGrow = 1;
            _scroll.style.marginTop = 6;
            _scroll.mouseWheelScrollSize = 70f;
            _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            inner.Add(_scroll);

            // Constructing the panel displays it at once, with content, because it attaches itself
            // to the host and refreshes here.
            host.Add(_backdrop);
            Ui.Announce(_backdrop);
            Refresh();
        }

        private void Act(string action)
        {
            // Editability is checked again when the button is clicked, not only when Refresh hides
            // or shows the buttons.
            if (OnAction != null && _editable()) OnAction(action);
        }

        public void Refresh()
        {
            // Every tile is rebuilt from scratch, so hover and click handlers from the previous
            // pass are dropped along with their elements.
            _scroll.Clear();
            var cfg = _config();
            bool editable = _editable();
            _emptyAll.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;
            _loadRacks.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;
            int total = 0;
            // The total comes from the hull's shelves, not the config. Two shelves of 4 and 6
            // slots give 10, shown as, for example, "3 of 10 slots filled."
            foreach (var shelf in _hull.Shelves) total += shelf.Slots.Count;
            // Counts every code in every non-null rack of the config that the predicate matches,
            // whether or not that rack belongs to a listed shelf.
            int notAllowed = _notAllowed == null ? 0 : cfg.Storage.Values.Where(rack => rack != null).Sum(rack => rack.Count(_notAllowed));

            _summary.text = _hull.Shelves.Count == 0
                ? "This ship has no storage racks the customizer can fill."
                : $"{cfg.StoredCount} of {total} slots filled. {(editable ? "Click a slot to choose what the ship starts with there." : _viewOnlyReason())}"
                    + (notAllowed > 0 ? $" {notAllowed} marked NOT ALLOWED break this match's rules and come off when the mission starts." : "");

            foreach (var shelf in _hull.Shelves)
            {
                // A shelf with no entry in the config leaves rack null, and all its slots render
                // empty.
                cfg.Storage.TryGetValue(shelf.CoreIndex, out var rack);
                var header = Ui.GameText(shelf.Name + "  ·  " + shelf.Slots.Count + " SLOTS", "ui-text-size__medium");
                Ui.Margin(header, 8, 0, 2, 2);
                _scroll.Add(header);
                var rule = Ui.Decoration("metem-decorative__box-border", 8, null);
                rule.style.marginBottom = 6;
                _scroll.Add(rule);

                var line = new VisualElement();
                line.style.flexDirection = FlexDirection.Row;
                line.style.flexWrap = Wrap.Wrap;
                for (int i = 0; i < shelf.Slots.Count; i++)
                {
                    // A rack shorter than the shelf pads the remaining slots with empty codes, and
                    // entries past the shelf's slot count are not shown.
                    string code = rack != null && i < rack.Count ? rack[i] : "";
                    line.Add(MakeTile(shelf, i, code, editable));
                }
                _scroll.Add(line);
            }
        }

        private VisualElement MakeTile(ShelfInfo shelf, int index, string code, bool editable)
        {
            Option opt = null;
            // An empty code counts as unfilled. A code the catalog doesn't know also counts as
            // unfilled and renders as an unknown item.
            bool filled = !string.IsNullOrEmpty(code) && Catalog.TryGetOption(code, out opt);
            // Only recognised items can be blocked, so an unknown code never gets the NOT ALLOWED
            // tag or the warning border.
            bool blocked = filled && _notAllowed != null && _notAllowed(code);

            var tile = new VisualElement();
            tile.style.width = 132;
            tile.style.height = 132;
            Ui.Margin(tile, 0, 8, 8, 0);
            Ui.Padding(tile, 4, 6);
            // The slot number sits in the top-left corner.
            tile.style.paddingTop = 18;
            tile.style.alignItems = Align.Center;
            tile.style.justifyContent = Justify.Center;
            Color bg = filled ? new Color(0.1f, 0.105f, 0.11f, 0.95f) : new Color(0.05f, 0.055f, 0.06f, 0.9f);
            tile.style.backgroundColor = bg;
            // A blocked item gets the warning border so it reads at a glance.
            Ui.Border(tile, 2f, blocked ? Ui.Warning : (filled ? Ui.RarityColor(opt.Rarity) : new Color(1, 1, 1, 0.12f)));
            if (filled)
            {
                tile.Add(Ui.Icon(opt.Icon, 52));
                var name = Ui.GameText(opt.Name, "ui-text-size__small");
                // Shrink the line as the name gets longer so even the longest fits inside
                // the tile, and allow up to two lines rather than clipping it mid-letter.
                name.style.fontSize = NameFontSize(RichText.Plain(opt.Name));
                name.style.unityTextAlign = TextAnchor.UpperCenter;
                name.style.marginTop = 4; name.style.marginLeft = 0; name.style.marginRight = 0;
                name.style.maxHeight = 48;
                name.style.overflow = Overflow.Hidden;
                name.style.flexShrink = 0;
                tile.Add(name);
                Ui.Tooltip(tile, opt.Context, opt.Guid);
            }
            else
            {
                // "+" marks an empty slot and "?" marks an unrecognised code.
                tile.Add(Ui.Label(string.IsNullOrEmpty(code) ? "+" : "?", 44, new Color(1, 1, 1, 0.35f), true));
                var empty = Ui.GameText(string.IsNullOrEmpty(code) ? "EMPTY" : "UNKNOWN ITEM", "ui-text-size__small");
                empty.style.opacity = 0.6f;
                empty.style.unityTextAlign = TextAnchor.MiddleCenter;
                tile.Add(empty);
            }
            // Absolutely positioned over the tile's top padding and ignored by picking, so clicks
            // on the number or tag still reach the tile.
            var slotTag = new VisualElement { pickingMode = PickingMode.Ignore };
            slotTag.style.position = Position.Absolute;
            slotTag.style.left = 6; slotTag.style.right = 5; slotTag.style.top = 1;
            slotTag.style.flexDirection = FlexDirection.Row;
            slotTag.style.justifyContent = Justify.SpaceBetween;
            slotTag.style.alignItems = Align.Center;
            // Shown one-based, while the click callback receives the zero-based index.
            var num = Ui.GameText((index + 1).ToString(), "ui-text-size__small");
            num.style.opacity = 0.6f;
            num.style.flexShrink = 0;
            num.style.marginLeft = 0;
            slotTag.Add(num);
            if (blocked)
            {
                // Sits opposite the slot number; the red border already says why.
                var tag = Ui.Label("NOT ALLOWED", 11, Ui.Warning, true);
                tag.style.marginLeft = 4;
                tag.style.whiteSpace = WhiteSpace.NoWrap;
                tag.style.overflow = Overflow.Hidden;
                tag.style.flexShrink = 1;
                slotTag.Add(tag);
            }
            tile.Add(slotTag);
            // View-only tiles get no hover or click handler, so they stay inert.
            if (editable)
            {
                Ui.Hover(tile, bg, Ui.RowHover);
                // The lambda captures this tile's shelf and index, and each tile gets its own
                // copies.
                Ui.Click(tile, () => _onSlotClicked(shelf, index));
            }
            return tile;
        }

        // The name's font size: 18px for a name of up to 16 characters, and longer names
        // step down. The tile lets a name take up to two lines rather than clipping it mid-letter.
        internal static int NameFontSize(string plainName)
        {
            // A null name counts as length zero and gets 18. Examples: 20 characters give 15, and
            // 30 characters give 13.
            int length = plainName == null ? 0 : plainName.Length;
            if (length <= 16) return 18;
            if (length <= 24) return 15;
            return 13;
        }

        public void Close()
        {
            // This guard makes repeated calls harmless, including a call from within a Closed
            // handler.
            if (_backdrop.parent == null) return;
            Ui.HideTooltip();
            _backdrop.RemoveFromHierarchy();
            // The delegate is copied and cleared before it is invoked, so a handler that sets
            // Closed again keeps its new value.
            var handler = Closed; Closed = null;
            handler?.Invoke();
        }
    }
}
