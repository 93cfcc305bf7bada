using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer;

/// The storage racks window: what the ship starts a mission carrying - one slot at a
/// time, or the whole cargo bay at once.
///
/// Clicking a slot opens the picker for it. Dragging a loaded slot onto another copies it -
/// the original stays put and the one you dropped it on takes the same item. Neither an empty
/// slot nor the one you started from counts as a target, and anything the host has marked
/// not allowed is drawn with a warning border rather than hidden.
internal sealed class StoragePanel
{
    private readonly VisualElement _backdrop;
    private readonly ScrollView _scroll;
    private readonly Label _summary;
    private readonly HullInfo _hull;
    private readonly Func<HullConfig> _config;
    private readonly Func<bool> _editable;
    private readonly Func<string> _viewOnlyReason;
    private readonly VisualElement _emptyAll;
    private readonly VisualElement _loadRacks;
    private readonly Func<string, bool> _notAllowed;
    private readonly Action<ShelfInfo, int> _onSlotClicked;
    private readonly Action<ShelfInfo, int, ShelfInfo, int, HullConfig> _onSlotCopied;

    /// The drawn rows, so a drag that starts on one can find what is under the pointer.
    private readonly List<Tile> _tiles = new();

    /// The drag in progress, if any.
    private Drag? _drag;

    /// What the slots were drawn from, so a drop can be checked against what was on screen.
    private HullConfig? _drawn;

    /// A refresh that arrived while a drag was under way. Redrawing then would cancel the
    /// drag's grip, so it is done once the drag has finished.
    private bool _refreshWaiting;

    /// Raised with "empty" or "copy". Both write a whole bay rather than a single slot.
    public Action<string>? OnAction;
    public Action? Closed;
    public bool IsOpen => _backdrop.parent != null;

    public StoragePanel(VisualElement host, HullInfo hull, Func<HullConfig> config,
                        Func<bool> editable, Func<string> viewOnlyReason,
                        Color? team, Func<string, bool>? notAllowed,
                        Action<ShelfInfo, int> onSlotClicked,
                        Action<ShelfInfo, int, ShelfInfo, int, HullConfig> onSlotCopied,
                        Action<string> onAction)
    {
        _hull = hull;
        _config = config;
        _editable = editable;
        _viewOnlyReason = viewOnlyReason;
        _notAllowed = notAllowed;
        _onSlotClicked = onSlotClicked;
        _onSlotCopied = onSlotCopied;
        OnAction = onAction;
        _backdrop = new VisualElement { name = "ShipCustomizerStorage" };
        // Only a press on the bare backdrop closes the window; a press inside the window has a
        // different target and leaves it open.
        _backdrop.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == _backdrop) Close(); });

        // The buttons that write a whole bay at once go with the window's title rather than
        // in a bottom row.
        _emptyAll = Ui.SmallGameButton("EMPTY ALL", () => Act("empty"));
        _loadRacks = Ui.SmallGameButton("LOAD RACKS", () => Act("copy"));
        var inner = Ui.GameWindow(_backdrop, $"STORAGE RACKS · {hull.Name.ToUpperInvariant()}",
                                  Close, team, 10f, 5f, _emptyAll, _loadRacks);

        _summary = Ui.GameText("", "ui-text-size__medium");
        _summary.style.unityTextAlign = TextAnchor.MiddleCenter;
        _summary.style.flexShrink = 0f;
        inner.Add(_summary);

        _scroll = new ScrollView(ScrollViewMode.Vertical);
        _scroll.style.flexGrow = 1;
        _scroll.style.marginTop = 6f;
        _scroll.mouseWheelScrollSize = 70f;
        // The rows wrap, so there is nothing to scroll sideways to.
        _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        inner.Add(_scroll);

        host.Add(_backdrop);
        Ui.Announce(_backdrop);
        Refresh();
    }

    private void Act(string action)
    {
        // Editability is checked again at click time, because it can change after the last refresh
        // drew the buttons.
        if (OnAction != null && _editable()) OnAction(action);
    }

    public void Refresh()
    {
        // Only a drag that has passed the threshold holds a refresh back. A press still under the
        // threshold does not, and the next press or release discards it.
        if (_drag is { Started: true })
        {
            // Redrawing now clears the scroll view, which cancels the grip it is holding.
            _refreshWaiting = true;
            return;
        }
        _refreshWaiting = false;
        _scroll.Clear();
        _tiles.Clear();
        var cfg = _config();
        // The snapshot is kept apart from `_config()`, so a later drop can be judged against the
        // slots as drawn and not as they are by then.
        _drawn = cfg.Clone();

        bool editable = _editable();
        // The whole-bay buttons only show while the racks can be edited.
        _emptyAll.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;
        _loadRacks.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;

        int totalSlots = 0;
        foreach (var shelf in _hull.Shelves) totalSlots += shelf.Slots.Count;
        // Racks stored as null are skipped, and the count is zero when no rule is given. Every
        // entry in the stored racks is counted, not only the drawn ones.
        int barred = _notAllowed == null ? 0 : cfg.Storage.Values
            .Where(rack => rack != null).Sum(rack => rack!.Count(_notAllowed));
        _summary.text = _hull.Shelves.Count == 0
            ? "This ship has no storage racks the customizer can fill."
            : $"{cfg.StoredCount} of {totalSlots} slots filled. " +
              (editable
                  ? "Click a slot to choose what the ship starts with there, or drag an item onto another slot to copy it."
                  : _viewOnlyReason()) +
              (barred > 0
                  ? $" {barred} marked NOT ALLOWED break this match's rules and come off when the mission starts."
                  : "");

        foreach (var shelf in _hull.Shelves)
        {
            // A shelf with no stored entry leaves `contents` null, so all of its slots draw empty.
            cfg.Storage.TryGetValue(shelf.CoreIndex, out var contents);
            var title = Ui.GameText($"{shelf.Name}  ·  {shelf.Slots.Count} SLOTS", "ui-text-size__medium");
            Ui.Margin(title, 8f, 0f, 2f, 2f);
            _scroll.Add(title);
            var rule = Ui.Decoration("metem-decorative__box-border", 8f);
            rule.style.marginBottom = 6f;
            _scroll.Add(rule);

            var grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            for (int i = 0; i < shelf.Slots.Count; i++)
            {
                // A stored list shorter than the shelf fills the rest with empty slots. Entries
                // past the shelf's slot count are never drawn.
                var saved = contents is not null && i < contents.Count ? contents[i] : "";
                grid.Add(MakeTile(shelf, i, saved, editable));
            }
            _scroll.Add(grid);
        }
    }

    /// One numbered slot. Empty ones are still listed: saying where something sits is what
    /// tells you a bay is bigger than what you filled.
    private VisualElement MakeTile(ShelfInfo shelf, int index, string code, bool editable)
    {
        // Anything the catalog still resolves is named; a slot holding anything else is
        // shown as UNKNOWN.
        Option? item = null;
        // `item` is set only when the catalog resolves the code. A non-empty code it cannot
        // resolve counts as unfilled and is shown as UNKNOWN.
        bool filled = !string.IsNullOrEmpty(code) && Catalog.TryGetOption(code, out item);
        // Only resolved items are checked, so an UNKNOWN slot never gets the NOT ALLOWED mark.
        bool notAllowed = filled && _notAllowed != null && _notAllowed(code);

        // Items the host does not allow are drawn with a warning border rather than hidden.
        Color frame = filled ? Ui.RarityColor(item!.Rarity) : new Color(1f, 1f, 1f, 0.12f);
        // The warning replaces the rarity colour. Because it is stored in `Frame`, `Unlight`
        // restores the warning after a drag passes over.
        if (notAllowed) frame = Ui.Warning;

        var box = Box(filled);
        Ui.Border(box, 2f, frame);
        var tile = new Tile
        {
            Root = box,
            Shelf = shelf,
            Index = index,
            Item = filled ? item : null,
            Frame = frame,
        };
        _tiles.Add(tile);

        if (filled)
        {
            AddItem(box, item!);
            if (item!.Context != null)
            {
                var card = new ContextHoverData(item.Context, item.Guid, ContextHoverData.ContextDisplay.Inspect);
                // The tooltip is resolved each time it would show, and nothing shows while a
                // started drag is in hand.
                Ui.Tooltip(box, () => _drag is { Started: true } ? null : card);
            }
        }
        else
        {
            box.Add(Ui.Label(string.IsNullOrEmpty(code) ? "+" : "?", 44, new Color(1f, 1f, 1f, 0.35f), bold: true));
            var caption = Ui.GameText(string.IsNullOrEmpty(code) ? "EMPTY" : "UNKNOWN ITEM", "ui-text-size__small");
            caption.style.opacity = 0.6f;
            caption.style.unityTextAlign = TextAnchor.MiddleCenter;
            box.Add(caption);
        }

        // The number belongs to the slot, not the item in it, so it does not move when the
        // box is dragged out from under it.
        var corner = new VisualElement { pickingMode = PickingMode.Ignore };
        corner.style.position = Position.Absolute;
        corner.style.left = 6f; corner.style.right = 5f; corner.style.top = 1f;
        corner.style.flexDirection = FlexDirection.Row;
        corner.style.justifyContent = Justify.SpaceBetween;
        corner.style.alignItems = Align.Center;
        var slotNumber = Ui.GameText((index + 1).ToString(), "ui-text-size__small");
        slotNumber.style.opacity = 0.6f;
        slotNumber.style.flexShrink = 0f;
        slotNumber.style.marginLeft = 0f;
        corner.Add(slotNumber);
        if (notAllowed)
        {
            var warning = Ui.Label("NOT ALLOWED", 11, Ui.Warning, bold: true);
            warning.style.marginLeft = 4f;
            // Kept to one line so it never wraps down over the item's icon.
            warning.style.whiteSpace = WhiteSpace.NoWrap;
            warning.style.overflow = Overflow.Hidden;
            warning.style.flexShrink = 1f;
            corner.Add(warning);
        }
        box.Add(corner);

        if (editable) Ui.Hover(box, Background(filled), Ui.RowHover);

        // The click is registered even for an empty one: an empty slot is how something
        // gets put there.
        if (editable) Ui.Click(box, () => _onSlotClicked(shelf, index));
        // Only filled slots can start a drag, since the ghost and the copy both need an item.
        if (editable && filled && _onSlotCopied != null) WatchForDrag(tile);

        return box;
    }

    // --- copying with a drag -------------------------------------------------------------
    //
    // The drag is tracked here with pointer events and pointer capture rather than through
    // UIToolkit's own drag-and-drop.

    private sealed class Tile
    {
        public VisualElement Root = null!;
        public ShelfInfo Shelf = null!;
        public int Index;
        public Option? Item;
        public Color Frame;
    }

    /// One press-move-release on a slot.
    ///
    /// `Seen` is the configuration as it was drawn when the drag began, so a drop can be held
    /// to what was actually on screen even if the racks changed mid-drag.
    private sealed class Drag
    {
        public Tile From = null!;
        public int PointerId;
        public Vector2 Start, Pointer;
        public bool Started, OwnsCapture;
        public HullConfig? Seen;
        public VisualElement? Ghost;
        public Label? Why;
        public Tile? Over;
        public IVisualElementScheduledItem? Scroller;
    }

    /// <summary>
    /// `PastDragThreshold` compares squared distances with 16 squared, so no square root is taken.
    /// Moving 10 across and 13 down gives 100 + 169 = 269, which reaches 256 and starts a drag.
    /// Moving 10 and 12 gives 244 and leaves the press a click.
    /// </summary>
    internal const float DragThreshold = 16f;

    /// Shown under the dragged item when the rack under the pointer cannot hold it.
    internal const string DoesntFitTag = "DOESN'T FIT THIS RACK";

    /// Whether the pointer has moved far enough from the press to start a drag.
    internal static bool PastDragThreshold(float dx, float dy) => dx * dx + dy * dy >= DragThreshold * DragThreshold;

    private static readonly Color DropHere = new(0.741f, 0.906f, 0.984f, 1f);
    private const float TileSize = 132f;
    private const float GhostScale = 0.76f;
    private void WatchForDrag(Tile tile)
    {
        var root = tile.Root;
        // TrickleDown lets the tile see events aimed at its icon and labels before those children
        // handle them.
        root.RegisterCallback<PointerDownEvent>(evt => OnPress(tile, evt), TrickleDown.TrickleDown);
        root.RegisterCallback<PointerMoveEvent>(evt => OnMove(tile, evt), TrickleDown.TrickleDown);
        root.RegisterCallback<PointerUpEvent>(evt => OnRelease(tile, evt), TrickleDown.TrickleDown);
        // A cancelled pointer or a lost capture ends the drag rather than leaving it hanging.
        root.RegisterCallback<PointerCancelEvent>(evt => OnLost(tile, evt.pointerId), TrickleDown.TrickleDown);
        root.RegisterCallback<PointerCaptureOutEvent>(evt => OnLost(tile, evt.pointerId), TrickleDown.TrickleDown);
    }

    private void OnPress(Tile tile, PointerDownEvent evt)
    {
        // Only the primary button starts a drag.
        if (evt.button != 0) return;
        try
        {
            // A new press while an earlier drag is still held: a started drag of another
            // pointer is left alone, anything else is dropped first.
            if (_drag is { } earlier)
            {
                // The new press is ignored outright here and starts no drag of its own.
                if (earlier.Started && earlier.PointerId != evt.pointerId) return;  // another drag's grip, not ours to take
                StopDrag();
            }
            _drag = new Drag
            {
                From = tile,
                PointerId = evt.pointerId,
                Start = evt.position,
                Pointer = evt.position,
                // Against what is being looked at now.
                Seen = _drawn,
            };
        }
        catch (Exception e) { DragFailed(e); }
    }

    private void OnMove(Tile tile, PointerMoveEvent evt)
    {
        var drag = _drag;
        // Events for another tile or another pointer are not this drag's.
        if (drag == null || drag.From != tile || evt.pointerId != drag.PointerId) return;
        try
        {
            drag.Pointer = evt.position;
            if (!drag.Started)
            {
                float dx = drag.Pointer.x - drag.Start.x;
                float dy = drag.Pointer.y - drag.Start.y;
                if (!PastDragThreshold(dx, dy)) return;
                StartDrag(drag);
            }
            Follow(drag);
        }
        catch (Exception e) { DragFailed(e); }
    }

    private void OnRelease(Tile tile, PointerUpEvent evt)
    {
        var drag = _drag;
        if (drag == null || drag.From != tile || evt.pointerId != drag.PointerId) return;
        try
        {
            drag.Pointer = evt.position;
            // An unstarted press has no target, so a plain click never copies anything.
            var target = drag.Started ? TileAt(drag.Pointer) : null;
            // The drag is stopped before the copy is queued. That way `AfterDrag` sees no drag
            // held and can run the waiting refresh.
            StopDrag();
            // Dropping back onto the slot it came from copies nothing.
            AfterDrag(target != null && target != drag.From ? drag : null, target);
        }
        catch (Exception e) { DragFailed(e); }
    }

    private void OnLost(Tile tile, int pointerId)
    {
        var drag = _drag;
        if (drag == null || drag.From != tile || pointerId != drag.PointerId) return;
        try
        {
            StopDrag();
            AfterDrag(null, null);
        }
        catch (Exception e) { DragFailed(e); }
    }

    private void DragFailed(Exception e)
    {
        Log.Failure("Dragging a storage rack slot", e);
        // Tidying up runs in its own try, so a second failure is logged quietly and not raised
        // from an event callback.
        try { StopDrag(); AfterDrag(null, null); }
        catch (Exception tidyError) { Log.Verbose($"Could not tidy up after a failed drag: {tidyError.Message}"); }
    }

    private void StartDrag(Drag drag)
    {
        drag.Started = true;
        // Capture the pointer so the moves and the release keep arriving here.
        var source = drag.From.Root;
        // The capture is only released later if this drag took it, and `OwnsCapture` records that.
        if (!source.HasPointerCapture(drag.PointerId))
        {
            source.CapturePointer(drag.PointerId);
            drag.OwnsCapture = true;
        }
        // Hides any tooltip already open, because the tooltip getter only suppresses new ones.
        Ui.HideTooltip();

        drag.Ghost = MakeGhost(drag.From, out drag.Why);
        _backdrop.Add(drag.Ghost);
        // Scrolls at the edges for as long as the drag is held.
        drag.Scroller = _backdrop.schedule.Execute(() => KeepScrolling(drag)).Every(ScrollTickMs);
    }

    private static VisualElement MakeGhost(Tile from, out Label why)
    {
        var root = new VisualElement
        {
            name = "ShipCustomizerDraggedItem",
            // The ghost must never be what answers the pointer.
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                width = TileSize,
                alignItems = Align.Center,
            },
        };
        var box = Box(true);
        box.pickingMode = PickingMode.Ignore;
        Ui.Margin(box, 0f, 0f, 0f, 0f);
        Ui.Border(box, 2f, from.Frame);
        AddItem(box, from.Item!);
        box.style.opacity = 0.9f;
        box.style.scale = new Scale(new Vector3(GhostScale, GhostScale, 1f));
        root.Add(box);

        why = Ui.GameText("", "ui-text-size__small");
        why.style.color = Ui.Warning;
        why.style.unityFontStyleAndWeight = FontStyle.Bold;
        why.style.whiteSpace = WhiteSpace.NoWrap;
        why.style.flexShrink = 0f;
        // Scaling does not shrink the box's layout. At 0.76 a 132 box is drawn 100.32 wide,
        // leaving (132 − 100.32) / 2 = 15.84 blank below it. Pulling up 13.84 sits the label 2 px
        // under the visible edge.
        why.style.marginTop = -13.84f;
        why.style.backgroundColor = new Color(0.188f, 0.188f, 0.188f, 0.96f);
        Ui.Padding(why, 2f, 8f);
        why.style.display = DisplayStyle.None;
        root.Add(why);
        return root;
    }

    /// Keeps the ghost centred on the pointer and lights the tile under it.
    private void Follow(Drag drag)
    {
        if (drag.Ghost == null) return;
        // The ghost is absolutely positioned inside the backdrop, so the panel-space pointer is
        // converted first. Subtracting 66 on each axis centres the 132 box.
        var point = _backdrop.WorldToLocal(drag.Pointer);
        drag.Ghost.style.left = point.x - TileSize / 2f;
        drag.Ghost.style.top = point.y - TileSize / 2f;

        SetOver(drag, TileAt(drag.Pointer));
    }

    private void SetOver(Drag drag, Tile? over)
    {
        // The source tile never counts as under the pointer.
        if (over == drag.From) over = null;
        // With no change of tile, nothing is redrawn.
        if (ReferenceEquals(over, drag.Over)) return;
        Unlight(drag.Over);
        drag.Over = over;
        var why = over != null ? WhyNot(drag.From.Item!, over.Shelf) : null;
        if (over != null)
        {
            // Light where the item can go, warning colour where it cannot.
            Ui.Border(over.Root, 2f, why == null ? DropHere : Ui.Warning);
            over.Root.style.backgroundColor = Ui.RowHover;
        }
        // Without a label there is nothing to show, but the highlight above still applies.
        if (drag.Why == null) return;
        drag.Why.text = why ?? "";
        drag.Why.style.display = why != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static void Unlight(Tile? tile)
    {
        if (tile == null) return;
        Ui.Border(tile.Root, 2f, tile.Frame);
        tile.Root.style.backgroundColor = Background(tile.Item != null);
    }

    /// The reason a dragged item cannot be copied there, or null when it can.
    private string WhyNot(Option item, ShelfInfo shelf)
    {
        bool notAllowed = _notAllowed != null && _notAllowed(item.Code);
        // The any-rack setting skips only the fit check. A not-allowed item is still refused, and
        // that reason is shown first.
        bool fits = Settings.AnyItemOnAnyRack.Value || Catalog.ShelfAccepts(shelf, item);
        return RefusalTag(notAllowed, fits);
    }

    /// The tag shown for a refused drop, or null when the drop is allowed.
    internal static string? RefusalTag(bool notAllowed, bool fits) =>
        notAllowed ? "NOT ALLOWED IN THIS MATCH" : !fits ? DoesntFitTag : null;

    /// The tile at the pointer, as long as the pointer is inside the visible part of the
    /// scroll view.
    private Tile? TileAt(Vector2 point)
    {
        // A tile scrolled out of view can still hold the point in its bounds, so the viewport is
        // tested first.
        if (!_scroll.contentViewport.worldBound.Contains(point)) return null;
        foreach (var tile in _tiles)
            // A tile only has a meaningful `worldBound` while it is in the panel.
            if (tile.Root.panel != null && tile.Root.worldBound.Contains(point)) return tile;
        return null;
    }

    /// Scrolls the racks while a drag is held near the top or bottom edge of the scroll view.
    internal const float EdgeZone = 40f;
    internal const float MaxScrollStep = 16f;
    private const long ScrollTickMs = 30;

    private void KeepScrolling(Drag drag)
    {
        // Ticks left over from a finished drag, or arriving after the window closed, do nothing.
        if (ReferenceEquals(_drag, drag) == false || !IsOpen) return;
        try
        {
            var area = _scroll.contentViewport.worldBound;
            // Edge scrolling only happens while the pointer is over the viewport's width.
            if (drag.Pointer.x >= area.xMin && drag.Pointer.x <= area.xMax)
            {
                float step = EdgeScrollStep(drag.Pointer.y, area.yMin, area.yMax);
                if (step != 0f)
                {
                    // The very bottom row is only reachable by going all the way down.
                    var bar = _scroll.verticalScroller;
                    // The scroller's low and high values are ordered here, so the clamp holds
                    // whichever way round they are.
                    float floor = Mathf.Min(bar.lowValue, bar.highValue);
                    float ceiling = Mathf.Max(bar.lowValue, bar.highValue);
                    var offset = _scroll.scrollOffset;
                    _scroll.scrollOffset = new Vector2(offset.x, Mathf.Clamp(offset.y + step, floor, ceiling));
                }
            }
            // The pointer may not move while the content scrolls under it, so the lit tile is
            // checked on every tick.
            SetOver(drag, TileAt(drag.Pointer));
        }
        catch (Exception e) { DragFailed(e); }
    }

    /// How far to scroll while the pointer is within `EdgeZone` pixels of either end of
    /// the window's scrolling area.
    internal static float EdgeScrollStep(float y, float top, float bottom)
    {
        // With top = 100 and y = 120 the step is −16 × (140 − 120) / 40 = −8. A pointer above the
        // top edge is capped at −16, which at one step every 30 ms is about 533 px a second.
        if (y < top + EdgeZone) return -MaxScrollStep * Mathf.Min(1f, (top + EdgeZone - y) / EdgeZone);
        if (y > bottom - EdgeZone) return MaxScrollStep * Mathf.Min(1f, (y - (bottom - EdgeZone)) / EdgeZone);
        return 0f;
    }

    private void StopDrag()
    {
        var drag = _drag;
        if (drag == null) return;
        // `_drag` is cleared first, so the capture-out that releasing the pointer raises finds no
        // drag and `OnLost` returns.
        _drag = null;
        // Pausing stops the repeating edge scroll for this drag.
        if (drag.Scroller != null) drag.Scroller.Pause();
        Unlight(drag.Over);
        drag.Over = null;
        drag.Ghost?.RemoveFromHierarchy();
        // Only a capture this drag took and still holds is released.
        if (drag.OwnsCapture && drag.From.Root.HasPointerCapture(drag.PointerId))
            drag.From.Root.ReleasePointer(drag.PointerId);
    }

    /// Carries out a copy and any refresh held back during the drag. A drag that copied
    /// nothing and left no refresh waiting does nothing.
    private void AfterDrag(Drag? copied, Tile? target)
    {
        // Nothing is scheduled when there is nothing to do.
        if (copied == null && !_refreshWaiting) return;
        // After the release has finished with the tiles - `Refresh` discards them
        // and the host can answer at once.
        _backdrop.schedule.Execute(() =>
        {
            // The window may have closed before the scheduled step runs.
            if (!IsOpen) return;
            if (copied != null && target != null)
            {
                // The copy is given the configuration seen at the press. A failure in the host's
                // handler is logged, so the waiting refresh below still runs.
                try { _onSlotCopied(copied.From.Shelf, copied.From.Index, target.Shelf, target.Index, copied.Seen!); }
                catch (Exception e) { Log.Failure("Copying a storage rack slot", e); }
            }
            // A drag started in the meantime keeps the refresh waiting until it ends.
            if (_refreshWaiting && _drag is not { Started: true }) Refresh();
        });
    }

    /// The item's icon and name inside a tile.
    private static void AddItem(VisualElement box, Option item)
    {
        box.Add(Ui.Icon(item.Icon, 52f));
        var name = Ui.GameText(item.Name, "ui-text-size__small");
        name.style.fontSize = NameFontSize(RichText.Plain(item.Name));
        name.style.unityTextAlign = TextAnchor.UpperCenter;
        name.style.marginTop = 4f; name.style.marginLeft = 0f;
        name.style.marginRight = 0f;
        name.style.maxHeight = 48f; name.style.overflow = Overflow.Hidden;
        name.style.flexShrink = 0f;
        box.Add(name);
    }

    /// Smaller type for longer names, so they fit inside the tile.
    internal static int NameFontSize(string plainName)
    {
        int length = plainName?.Length ?? 0;
        // The length is measured on `RichText.Plain` of the name. Up to 16 characters gives 18, up
        // to 24 gives 15, and anything longer gives 13. A null name gets 18.
        return length <= 16 ? 18 : length <= 24 ? 15 : 13;
    }

    /// A slot's box, with the background for a filled or an empty slot.
    private static VisualElement Box(bool filled)
    {
        var box = new VisualElement { style = { width = TileSize, height = TileSize } };
        Ui.Margin(box, 0f, 8f, 8f, 0f);
        Ui.Padding(box, 4f, 6f);
        box.style.paddingTop = 18f;  // room for the slot number pinned to the corner
        box.style.alignItems = Align.Center;
        box.style.justifyContent = Justify.Center;
        box.style.backgroundColor = Background(filled);
        return box;
    }

    /// A filled slot is drawn a little lighter than an empty one.
    private static Color Background(bool filled) =>
        filled ? new Color(0.10f, 0.105f, 0.11f, 0.95f) : new Color(0.05f, 0.055f, 0.06f, 0.90f);


    public void Close()
    {
        // Closing twice does nothing the second time.
        if (_backdrop.parent == null) return;
        StopDrag();
        // A refresh left over from a drag is dropped along with the window.
        _refreshWaiting = false;
        Ui.HideTooltip();
        _backdrop.RemoveFromHierarchy();
        // `Closed` is cleared before it is called, so it runs once even if the callback calls
        // `Close` again.
        var callback = Closed;
        Closed = null;
        callback?.Invoke();
    }
}
