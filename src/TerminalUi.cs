/*
 * Runs the mod's layer over the ship loadout terminal. The public On... methods keep the current
 * terminal, root element, drawn slot elements, select button and anchor in static fields, and
 * every picker, toast and toolbar is built from those. A player's pick on a hardpoint, rack,
 * homunculus, fabricator or saved loadout builds a list of PickerPanel entries and opens it
 * through OpenPicker, which stores a snapshot of the configuration the list was drawn from. A
 * chosen entry runs Edit: it checks that snapshot against the current configuration, either sends
 * the change to the host or writes it locally, and then redraws the terminal. The redraw calls the
 * terminal's private Display method through reflection. Redraws and following the room's choice
 * are deferred to the root's scheduler and merged by flags, so they need a root element from
 * OnTerminalDisplayed before they can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ResourceAssets;
using UI.PowerTerminal;
using UI.ShipLoadoutTerminal;
using UnityEngine;
using UnityEngine.UIElements;
using VoidCrew.Level.Data.Entities;
using CG.Ship;
using GW.Settings;
using GW.Settings.UI;
using Scene;
using Photon.Pun;
using VoidCrewMenu;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// The mod's part of the game's ship loadout terminal: hardpoints, storage racks, the
    /// homunculus, the fabricator, and saved and shared loadouts.
    /// </summary>
    internal static class TerminalUi
    {
        /// <summary>
        /// Tag colour for picks that overwrite something: the REPLACES note on a hardpoint entry
        /// and the REPLACE tag on a filled save slot.
        /// </summary>
        private static readonly Color Orange = new Color(1f, 0.6f, 0.2f, 1f);

        /// <summary>
        /// Looked up by name through AccessTools, so it is null when the terminal type has no such
        /// method. ShowLoadout and Redisplay both check for null before invoking it.
        /// </summary>
        private static readonly MethodInfo DisplayMethod =
            AccessTools.Method(typeof(ShipLoadoutTerminal), "Display");

        /// <summary>
        /// Only ShowLoadout reads this field, and it treats a null field or a value of another type
        /// as "no list" and skips the list steps.
        /// </summary>
        private static readonly FieldInfo LoadoutListField =
            AccessTools.Field(typeof(ShipLoadoutTerminal), "loadoutList");

        /// <summary>
        /// The same name both creates the placeholder and finds it again with Q, so
        /// RemovePlaceholder finds only elements that MakePlaceholder made.
        /// </summary>
        private const string PlaceholderName = "ShipCustomizerEmptyHardpoint";
        /// <summary>
        /// LockSelect toggles this class on the select button. It is kept as a constant so that
        /// adding and removing use the same name.
        /// </summary>
        private const string LockedClass = "select-displayer__locked";

        /// <summary>
        /// Keyed by slot element, so a slot is hooked at most once. Unhook uses the stored
        /// callbacks to remove exactly what Hook added and to restore the slot's picking mode.
        /// </summary>
        private static readonly Dictionary<SlotVE, SlotHook> Hooks = new Dictionary<SlotVE, SlotHook>();

        /// <summary>
        /// The callbacks and the earlier picking mode that Hook attached to one slot. They are kept
        /// so they can be detached by reference later.
        /// </summary>
        private sealed class SlotHook
        {
            public Clickable Click;
            public EventCallback<PointerEnterEvent> Sound;
            public EventCallback<PointerEnterEvent> Enter;
            public EventCallback<PointerLeaveEvent> Leave;
            /// <summary>
            /// The slot's picking mode before Hook forced it to Position. Unhook restores this
            /// value.
            /// </summary>
            public PickingMode OriginalPicking;
        }

        private static ShipLoadoutTerminal _terminal;
        private static VisualElement _root;
        private static List<SlotVE> _slots;
        private static Button _selectButton;
        private static VisualElement _anchor;
        /// <summary>
        /// The loadout definition the terminal last displayed. Redisplay passes it back to Display,
        /// and FollowRoomChoice compares the room's choice against it.
        /// </summary>
        private static ShipLoadoutDataDef _shown;
        /// <summary>
        /// Non-null only while the displayed loadout is a CUSTOM one that CustomLoadouts.TryGetHull
        /// recognises. The toolbar, slot clicks and redraw requests all require it.
        /// </summary>
        private static HullInfo _shownHull;
        private static VisualElement _toolbar;
        /// <summary>
        /// True only while LockSelect has locked the button. Unlocking then undoes changes only
        /// when they were made, so a button the game itself styled is left as it is.
        /// </summary>
        private static bool _selectLocked;
        private static PickerPanel _picker;
        /// <summary>
        /// A clone of the configuration the open picker was drawn from, taken in OpenPicker. Edit
        /// compares the parts a pick changes against it to detect edits made by someone else.
        /// </summary>
        private static HullConfig _pickerSeen;
        /// <summary>
        /// The hull and terminal ship the open picker was drawn for. Edit refuses a pick when the
        /// terminal has moved to another ship since then.
        /// </summary>
        private static GUIDUnion _pickerSeenHull;
        private static int _pickerSeenShip;
        private static StoragePanel _storage;
        private static VisualElement _toast;
        private static Label _toastLabel;
        /// <summary>
        /// Increased for every toast shown. A pending hide timer acts only if its captured number
        /// is still the latest.
        /// </summary>
        private static int _toastVersion;
        private static bool _reportWritten;
        private static bool _redisplayAsked;
        /// <summary>
        /// Slot number and action armed by the first click of a two-click confirmation. Zero means
        /// nothing is armed, because save slots start at 1.
        /// </summary>
        private static int _askSlot;
        private static string _askAction;
        /// <summary>
        /// The unscaled time at which the confirmation was armed. Asking treats it as expired after
        /// eight seconds.
        /// </summary>
        private static float _askSince;

        /// <summary>
        /// Toolbar placement in the terminal's own layout units: distance from the right edge, top
        /// offset, width, header height and button height. ToolbarButtonHeight is also the
        /// placeholder's minimum size.
        /// </summary>
        private const float ToolbarRight = 29f;
        private const float ToolbarTop = 695f;
        private const float ToolbarWidth = 362f;
        private const float ToolbarHeaderHeight = 52f;
        private const float ToolbarButtonHeight = 30f;
        // The frame in which the game's own choice is being shown on the terminal.
        private static int _choiceFrame = -1;

        /// <summary>
        /// Called whenever the terminal displays a loadout. It updates the shared terminal, root
        /// and shown-loadout state, closes or refreshes overlays when the CUSTOM hull changes, then
        /// rebuilds the toolbar.
        /// </summary>
        public static void OnTerminalDisplayed(ShipLoadoutTerminal terminal, ShipLoadoutDataDef def,
                                               VisualElement root)
        {
            // A different terminal instance marks the current frame. Any display during this frame
            // counts as the game's own initial choice.
            if (terminal != _terminal)
            {
                // A new terminal opened: the game's own choice in it goes first.
                _choiceFrame = Time.frameCount;
            }
            _terminal = terminal;
            // The terminal's list entry prefab is shared with the Ui helpers so that picker rows
            // can copy the game's list look.
            if (terminal != null && terminal.ListEntryPrefab != null)
            {
                Ui.ListEntryTemplate = terminal.ListEntryPrefab;
            }
            // A null root keeps the previous one, so overlays stay attached to the last known
            // root.
            if (root != null)
            {
                _root = root;
            }
            _shown = def;
            // Only displays in the marked frame (a new terminal, or after ExpectChoiceShown) are
            // recorded as the choice shown. Later displays by the player leave _choiceShown alone,
            // which lets FollowRoomChoice tell the player's browsing from the room's choice.
            if (_choiceFrame == Time.frameCount)
            {
                _choiceShown = def;
            }
            HullInfo hull;
            var previousHull = _shownHull;
            // Overlays close when the new loadout is not a CUSTOM one, or when it is a CUSTOM one
            // for a different hull. For example, a redraw of the same hull keeps an open picker
            // and only refreshes an open storage panel.
            _shownHull = CustomLoadouts.TryGetHull(def, out hull) ? hull : null;
            if (_shownHull == null || (previousHull != null && previousHull != _shownHull))
            {
                CloseOverlays();
            }
            else if (_storage != null && _storage.IsOpen)
            {
                _storage.Refresh();
            }
            UpdateToolbar();
            // The report is written at most once per game session. It runs here because the
            // terminal is the first place a root element for scheduling is known.
            WriteReportOnce();
        }

        /// <summary>
        /// Called with the terminal's drawn slot elements once a layout is laid out. It decorates
        /// them for editing when the layout is a CUSTOM one and undecorates them otherwise, then
        /// sets the select button's lock and rebuilds the toolbar.
        /// </summary>
        public static void OnLayoutShown(ShipLoadout loadout, ShipLoadoutDataDef data,
                                         List<SlotVE> slots, Button selectButton, VisualElement anchor)
        {
            _slots = slots;
            _selectButton = selectButton;
            _anchor = anchor;

            // Release any slot that is no longer on screen.
            foreach (var slot in Hooks.Keys.Where(s => slots == null || !slots.Contains(s)).ToList())
            {
                // Only the dictionary entry is dropped, not the callbacks. A slot that is drawn
                // again later is hooked afresh by Hook.
                Hooks.Remove(slot);
            }
            // With no slot list, every hook was dropped above and nothing else can be decorated.
            if (slots == null)
            {
                return;
            }
            HullInfo hull;
            if (CustomLoadouts.TryGetHull(data, out hull))
            {
                // The shown loadout and hull are also set here, because this can run before or
                // without OnTerminalDisplayed for the same loadout.
                _shown = data;
                _shownHull = hull;
                DecorateSlots(hull, loadout);
                var inRoom = CustomLoadouts.RoomUses(hull);
                // The button is locked on a client whose host does not share layouts. When the
                // room does not use this hull, it also reads HOST ONLY and looks locked. When the
                // room does use it, only clicks are ignored and the text and look stay.
                LockSelect(!PhotonNetwork.IsMasterClient && !RoomSync.HostSharesLayouts(), inRoom ? null : "HOST ONLY", !inRoom);
            }
            else
            {
                // On a game loadout, placeholders and hooks are removed, and the select button is
                // unlocked only if this code had locked it.
                UndecorateSlots();
                LockSelect(false, null, false);
            }
            UpdateToolbar();
        }

        /// <summary>
        /// Ignores the destruction of a terminal other than the tracked one. For the tracked one it
        /// closes overlays, empties the picker pool and resets all per-terminal state, so the next
        /// terminal starts with nothing left over.
        /// </summary>
        public static void OnTerminalDestroyed(ShipLoadoutTerminal terminal)
        {
            if (terminal != _terminal)
            {
                return;
            }
            CloseOverlays();
            PickerPanel.ClearPool();
            _terminal = null;
            _root = null;
            _slots = null;
            _selectButton = null;
            _anchor = null;
            _shown = null;
            _shownHull = null;
            _toolbar = null;
            _toast = null;
            _redisplayAsked = false;
            _choiceShown = null;
            _followAsked = false;
            _followPending = false;
            // The once-per-ship-and-hull notice can be given again at the next terminal.
            ToldNotChosen.Clear();
            Hooks.Clear();
            // The space scene of the next game uses ship 1: the terminal's second-ship setting
            // must not leak into it.
            CustomLoadouts.ResetTerminalShip();
        }

        // The picked ship changed: the pickers are now wrong, and if a custom loadout is on
        // screen it is redrawn for the ship that was picked.
        public static void OnTerminalShipChanged()
        {
            CloseOverlays();
            // A CUSTOM loadout is redrawn for the new ship. Otherwise only the toolbar changes,
            // because the game loadout's drawing does not depend on the terminal ship.
            if (_shownHull != null)
            {
                RequestRedisplay();
            }
            else
            {
                UpdateToolbar();
            }
        }

        // Redraws the shown custom loadout once, on the next UI tick, and refreshes an open picker.
        private static void RequestRedisplay()
        {
            // The flag merges requests: any number of calls before the scheduled callback runs
            // lead to one redraw. Without a root or a CUSTOM on screen there is nothing to redraw.
            if (_redisplayAsked || _root == null || _shownHull == null)
            {
                return;
            }
            _redisplayAsked = true;
            _root.schedule.Execute(() =>
            {
                // The flag is cleared before the work runs, so a request made during the redraw
                // schedules a fresh one.
                _redisplayAsked = false;
                try
                {
                    // Checked again at run time, because the terminal may have switched to a game
                    // loadout since the request.
                    if (_shownHull == null)
                    {
                        return;
                    }
                    // The terminal is redrawn first, so the picker rebuilt next reads the
                    // configuration that is now shown.
                    Redisplay();
                    RefreshOpenPicker();
                }
                catch (Exception ex)
                {
                    Log.Failure("Refreshing the loadout terminal", ex);
                }
            });
        }

        /// <summary>The game's own choice in the terminal, sent now: do not follow the room yet.</summary>
        public static void ExpectChoiceShown()
        {
            // Marks this frame so the coming display is taken as the game's choice rather than
            // followed. Without a root, no terminal is up to mark.
            if (_root != null)
            {
                _choiceFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// The room's loadout choice changed: the terminal shows the ship being flown, so a
        /// change for it is followed.
        /// </summary>
        public static void OnRoomChoiceChanged(int ship)
        {
            // Changes for ships the terminal is not showing are ignored. They are picked up when
            // the terminal switches to that ship.
            if (ship == CustomLoadouts.TerminalShip)
            {
                RequestFollow();
            }
        }

        /// <summary>
        /// The terminal showed a choice for ship 1: when ship 1 is the one shown, the room's
        /// choice is followed.
        /// </summary>
        public static void OnShipOneChoiceShown(ShipLoadoutTerminal terminal)
        {
            // Displays from another terminal, or while a second ship is selected, do not trigger
            // following.
            if (terminal == _terminal && CustomLoadouts.TerminalShip == 1)
            {
                RequestFollow();
            }
        }

        /// <summary>The player entered the terminal: the room's choice is followed shortly after.</summary>
        public static void OnEnteredTerminal(ShipLoadoutTerminal terminal)
        {
            // The delayed follow passes entering as true, so a choice that changed while the
            // player was away replaces whatever the terminal shows.
            if (terminal != _terminal || _root == null)
            {
                return;
            }
            // Delayed: the game is still settling the terminal.
            _root.schedule.Execute(() =>
            {
                try
                {
                    // Entering permits replacing a loadout the player had browsed to, provided the
                    // room's choice differs from the last one followed.
                    FollowRoomChoice(true);
                }
                catch (Exception ex)
                {
                    Log.Failure("Showing the room's choice on the loadout terminal", ex);
                }
            }).ExecuteLater(200);
        }

        /// <summary>Picker closed: a change received while one was open takes effect now.</summary>
        public static void CatchUp()
        {
            // Used as the Closed callback of both the picker and the storage panel. It acts only
            // when nothing else is still open, for example when the storage panel closes while a
            // picker remains.
            if (_followPending && !OverlayOpen)
            {
                RequestFollow();
            }
        }

        /// <summary>
        /// True while the picker or the storage panel is open. Following is held back then, so the
        /// loadout under an open list does not change.
        /// </summary>
        private static bool OverlayOpen
        {
            get
            {
                return (_picker != null && _picker.IsOpen) || (_storage != null && _storage.IsOpen);
            }
        }

        /// <summary>
        /// Set while a follow is scheduled, so several room changes in one tick produce one follow.
        /// </summary>
        private static bool _followAsked;
        /// <summary>
        /// The room choice last shown or followed. FollowRoomChoice treats a shown loadout equal to
        /// this as the room's and therefore replaceable.
        /// </summary>
        private static ShipLoadoutDataDef _choiceShown;
        /// <summary>
        /// Set when a follow was held back by an open overlay. CatchUp requests the follow once the
        /// overlays close.
        /// </summary>
        private static bool _followPending;

        /// <summary>
        /// Schedules FollowRoomChoice(false) on the next UI tick, at most once per tick. Nothing is
        /// scheduled without both a root and a terminal.
        /// </summary>
        private static void RequestFollow()
        {
            if (_followAsked || _root == null || _terminal == null)
            {
                return;
            }
            _followAsked = true;
            _root.schedule.Execute(() =>
            {
                _followAsked = false;
                try
                {
                    FollowRoomChoice(false);
                }
                catch (Exception ex)
                {
                    Log.Failure("Showing the room's choice on the loadout terminal", ex);
                }
            });
        }

        /// <summary>
        /// The room's choice for the ship being flown, shown when it differs from what the
        /// terminal drew. A change made while a picker is open waits for CatchUp.
        /// </summary>
        private static void FollowRoomChoice(bool entering)
        {
            // Cleared at the start and set again only if an overlay is still open, so a pending
            // flag never outlives the follow it waits for.
            _followPending = false;
            if (_terminal == null)
            {
                return;
            }
            var choice = CustomLoadouts.RoomChoice(CustomLoadouts.TerminalShip);
            if (choice == null)
            {
                // No choice known: nothing to follow.
                return;
            }
            // The terminal already shows the choice. Recording it means a later change of choice
            // is recognised as replacing it.
            if (choice == _shown)
            {
                _choiceShown = choice;
                return;
            }
            if (!Follows(_shown == null, _shown == _choiceShown,
                         CustomLoadouts.IsStandInFor(_shown, choice), entering, choice != _choiceShown))
            {
                return;
            }
            // The change waits until the overlay closes, so a list the player is using is not
            // redrawn under them.
            if (OverlayOpen)
            {
                _followPending = true;
                return;
            }
            Log.Verbose("The terminal shows the room's choice for " + FleetLink.ShipName(CustomLoadouts.TerminalShip) +
                ": " + LoadoutStore.PresetName(choice) + ".");
            ShowLoadout(choice);
            _choiceShown = choice;
        }

        /// <summary>
        /// Whether the room's choice replaces what the terminal shows: when nothing is shown,
        /// when the last followed choice or a stand-in for the new one is shown, or on entering
        /// the terminal when the choice is new.
        /// </summary>
        internal static bool Follows(bool showsNothing, bool showsLastChoice, bool showsStandIn,
                                     bool entering, bool choiceIsNew)
        {
            // A pure decision. For example, (false, false, false, true, true) is true on entry
            // with a new choice, and (false, false, false, false, true) is false: an unrelated
            // loadout stays while the player is at the terminal.
            return showsNothing || showsLastChoice || showsStandIn || (entering && choiceIsNew);
        }

        /// <summary>
        /// Moves the game's loadout list to the definition, then displays it through Display.
        /// </summary>
        private static void ShowLoadout(ShipLoadoutDataDef def)
        {
            var list = LoadoutListField != null
                ? LoadoutListField.GetValue(_terminal) as ShipLoadoutList
                : null;
            if (list != null)
            {
                // A loadout missing from the list is first revealed by clicking its ship's entry.
                // It is checked again afterwards, because the click may not have added it.
                if (!list.ContainsLoadout(def))
                {
                    list.OnShipEntryClicked(def.ShipGuid);
                }
                if (list.ContainsLoadout(def))
                {
                    // Ship, loadout and row selection are all set, so the list matches what
                    // Display draws.
                    list.ShipListSelected(def.ShipGuid);
                    list.LoadoutPicked(def);
                    list.Select(def);
                }
            }
            if (DisplayMethod != null)
            {
                // Display runs even when the list could not be moved, so the drawing still follows
                // the choice.
                DisplayMethod.Invoke(_terminal, new object[] { def });
            }
        }

        /// <summary>
        /// Leaving the terminal closes the picker and storage panel but keeps all terminal state
        /// for the next entry.
        /// </summary>
        public static void OnLeftTerminal()
        {
            CloseOverlays();
        }

        /// <summary>
        /// Restyles a game list row as the CUSTOM entry: enabled and focusable whatever state the
        /// row had before, with both its name and title set to CUSTOM.
        /// </summary>
        public static void BindListEntry(VisualElement item, ShipLoadoutDataDef def)
        {
            item.AddToClassList("metem-list-entry");
            item.SetEnabled(true);
            item.focusable = true;
            item.name = "CUSTOM";
            var title = item.Q<Label>("Title");
            if (title != null)
            {
                title.text = "CUSTOM";
            }
        }

        /// <summary>
        /// A remote edit to the loadout redraws the shown CUSTOM on the next tick, and any open
        /// picker is rebuilt from the new data.
        /// </summary>
        public static void OnLoadoutChangedRemotely()
        {
            RequestRedisplay();
        }

        /// <summary>
        /// Re-sends the hub's currently selected ship guid to its NotifyShipSelected, then asks for
        /// a redraw. A failure in the first step is logged, and the redraw is still requested.
        /// </summary>
        public static void OnSelectionChangedRemotely()
        {
            try
            {
                if (HubShipManager.Instance != null)
                {
                    HubShipManager.Instance.NotifyShipSelected(HubShipManager.Instance.SelectedShipGuid.AsIntArray());
                }
            }
            catch (Exception ex)
            {
                Log.Failure("Showing the room's choice", ex);
            }
            RequestRedisplay();
        }

        #region Hardpoints

        /// <summary>
        /// Shows only the slots that hold a module or are offered as empty, adds a "+" placeholder
        /// to the offered ones, and hooks every non-null slot for clicks. The slot index in _slots
        /// is taken as the socket id.
        /// </summary>
        private static void DecorateSlots(HullInfo hull, ShipLoadout loadout)
        {
            if (_slots.Count < hull.Sockets.Count)
            {
                // Warns once per ship, keyed by its guid. Sockets beyond the drawn count cannot be
                // clicked, because no slot element stands for them.
                Log.WarnOnce("slot count " + hull.ShipGuid.ToString(),
                    "The terminal draws " + _slots.Count + " hardpoint positions for the " + hull.Name +
                    ", but the ship has " + hull.Sockets.Count + "; only the ones it draws can be changed.");
            }
            // Socket ids outside the hull's range, and null sockets, are ignored. Example: with 6
            // sockets, an id of 7 is dropped.
            var fitted = new HashSet<int>(loadout.Sockets
                .Where(s => s != null && s.SocketId >= 0 && s.SocketId < hull.Sockets.Count)
                .Select(s => s.SocketId));
            // The empty sockets offered for fitting, limited to the number of slots the terminal
            // draws.
            var offered = Hardpoints.OfferedEmpty(hull.Sockets, fitted, _slots.Count);

            for (var i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot == null)
                {
                    continue;
                }
                // Removed first every time, so repeated decorating never leaves two placeholders
                // in one slot.
                RemovePlaceholder(slot);
                var isFitted = fitted.Contains(i);
                var isOffered = offered.Contains(i);
                // For example, an empty socket that is not offered is hidden, because it is
                // covered by a fitted neighbour or not offered for another reason.
                slot.style.display = isFitted || isOffered ? DisplayStyle.Flex : DisplayStyle.None;
                if (isOffered)
                {
                    var container = slot.parent;
                    // True when any sibling slot in the same container holds a module. Only a
                    // container with no fitted sibling loses the game's red or green group colour.
                    var partFitted = container?.Children().OfType<SlotVE>().Any(s => fitted.Contains(_slots.IndexOf(s))) == true;
                    if (container != null && !partFitted)
                    {
                        container.RemoveFromClassList("slot-color__red");
                        container.RemoveFromClassList("slot-color__green");
                    }
                    slot.Add(MakePlaceholder());
                }
                // Every non-null slot is hooked, including hidden ones. Hook does nothing for
                // slots already hooked.
                Hook(slot, i);
            }
        }

        /// <summary>
        /// Reverses DecorateSlots for a game loadout. Slots left with no children, which the game
        /// did not fill, are hidden.
        /// </summary>
        private static void UndecorateSlots()
        {
            foreach (var slot in _slots)
            {
                if (slot == null)
                {
                    continue;
                }
                RemovePlaceholder(slot);
                Unhook(slot);
                if (slot.childCount == 0)
                {
                    slot.style.display = DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// The "+" box shown inside an offered empty slot. It fills the slot, with its minimum size
        /// matching a toolbar button's height.
        /// </summary>
        private static VisualElement MakePlaceholder()
        {
            var box = new VisualElement
            {
                name = PlaceholderName,
                style =
                {
                    flexGrow = 1,
                    width = new Length(100f, LengthUnit.Percent),
                    height = new Length(100f, LengthUnit.Percent),
                    minWidth = ToolbarButtonHeight,
                    minHeight = ToolbarButtonHeight,
                    alignItems = Align.Center,
                    justifyContent = Justify.Center,
                    backgroundColor = new Color(0.03f, 0.03f, 0.03f, 0.6f)
                }
            };
            Ui.Border(box, 2f, new Color(1f, 1f, 1f, 0.6f));
            Ui.Radius(box, 4f);
            box.Add(Ui.Label("+", 26, new Color(1f, 1f, 1f, 0.9f), true));
            return box;
        }

        private static void RemovePlaceholder(SlotVE slot)
        {
            var placeholder = slot.Q(PlaceholderName);
            if (placeholder != null)
            {
                placeholder.RemoveFromHierarchy();
            }
        }

        #endregion

        #region Picking hardpoints

        /// <summary>
        /// Makes a slot clickable and hoverable, and stores the callbacks so Unhook can remove
        /// them.
        /// </summary>
        private static void Hook(SlotVE slot, int index)
        {
            if (Hooks.ContainsKey(slot))
            {
                return;
            }
            var hook = new SlotHook
            {
                OriginalPicking = slot.pickingMode
            };
            // Position picking lets the slot receive pointer events even if the game had set it to
            // Ignore.
            slot.pickingMode = PickingMode.Position;
            // _shownHull is read at click time rather than hook time, so a click always refers to
            // the hull now shown. OnSlotClicked rejects a mismatch.
            hook.Click = Ui.ClickOnly(slot, () => OnSlotClicked(_shownHull, index, false));
            hook.Sound = Ui.HoverSound(slot, "list");
            // Hovering scales the slot by 1.2 in x and y, and leaving restores a scale of 1.
            hook.Enter = e => { slot.style.scale = new StyleScale(new Scale(new Vector3(1.2f, 1.2f, 1f))); };
            hook.Leave = e => { slot.style.scale = new StyleScale(new Scale(Vector3.one)); };
            slot.RegisterCallback(hook.Enter);
            slot.RegisterCallback(hook.Leave);
            Hooks[slot] = hook;
        }

        private static void Unhook(SlotVE slot)
        {
            SlotHook hook;
            if (!Hooks.TryGetValue(slot, out hook))
            {
                return;
            }
            slot.RemoveManipulator(hook.Click);
            slot.UnregisterCallback(hook.Sound);
            slot.UnregisterCallback(hook.Enter);
            slot.UnregisterCallback(hook.Leave);
            slot.pickingMode = hook.OriginalPicking;
            // StyleKeyword.Null removes the inline scale instead of setting one, so the
            // stylesheet's value applies again.
            slot.style.scale = StyleKeyword.Null;
            Hooks.Remove(slot);
        }

        /// <summary>
        /// Opens the picker for one socket after checking that the hull is still shown, the index
        /// is in range and the CUSTOM can be edited. A refusal shows a toast instead.
        /// </summary>
        private static void OnSlotClicked(HullInfo hull, int index, bool fromList)
        {
            if (hull == null || hull != _shownHull || index < 0 || index >= hull.Sockets.Count)
            {
                return;
            }
            if (!CustomLoadouts.CanEdit(hull))
            {
                Toast(CustomLoadouts.WhyNotEditable());
                return;
            }
            if (fromList && _picker != null)
            {
                // The hardpoint list's scroll position is kept, so the list opened again after a
                // pick lands at the same place.
                _hardpointListScroll = _picker.ScrollOffset;
            }
            OpenSlotPicker(hull, hull.Sockets[index], fromList);
        }

        private static Vector2 _hardpointListScroll;

        /// <summary>
        /// Builds the list of what can go on one socket. Each option is offered for the socket it
        /// would really take, marked when it is current, refused by match rules, limited to one per
        /// ship or would replace other modules, and the picks are wrapped to return to the
        /// hardpoint list when opened from it.
        /// </summary>
        private static void OpenSlotPicker(HullInfo hull, SocketInfo socket, bool fromList)
        {
            var config = CustomLoadouts.ConfigToShow(hull); // What is on screen may not be in the file yet (host's room own CUSTOM).
            string current;
            // A missing key leaves current null, meaning the socket is empty, and in that case no
            // EMPTY entry is added.
            config.Slots.TryGetValue(socket.Index, out current);
            Option currentOption = null;
            if (current != null)
            {
                Catalog.TryGetOption(current, out currentOption);
            }

            var entries = new List<PickerPanel.Entry>();
            if (current != null)
            {
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "EMPTY THIS HARDPOINT",
                    Detail = "Take out the " + (currentOption != null ? currentOption.Name : "module") + " and leave the hardpoint free.",
                    OnPick = () => Edit(hull, c => { c.Slots.Remove(socket.Index); c.Contents.Remove(socket.Index); },
                        LayoutMerge.HardpointPart(socket.Group))
                });
            }
            foreach (var option in Catalog.SlotOptions)
            {
                if (MatchRules.Hidden(option))
                {
                    continue; // match-only options
                }
                // The target can differ from the clicked socket. For example, a small module
                // clicked on a large hardpoint can take one smaller overlapping part of it.
                var target = TargetFor(option, socket, hull.Sockets, config);
                if (target == null)
                {
                    continue; // Will not fit any free hardpoint on this hull.
                }
                // The fitted socket keys that fitting at the target would clear.
                var displaced = Hardpoints.Displaced(target, config.Slots.Keys);
                // Current only when the option is on the clicked socket itself, not when it would
                // land on an overlapping part.
                var isCurrent = target.Index == socket.Index && current == option.Code;
                var refusedByMatchRules = MatchRules.WhyRefused(option) != null;
                var entry = new PickerPanel.Entry
                {
                    Name = option.Name,
                    Detail = DetailFor(option, socket, target),
                    Icon = option.Icon,
                    Accent = Ui.RarityColor(option.Rarity),
                    Category = option.Category,
                    Current = isCurrent,
                    Tooltip = option.Context,
                    TooltipGuid = option.Guid,
                    Code = option.Code
                };
                var singleBlocker = SingleInstanceBlocker(option, config, displaced);
                // The checks run in order: current first, then refused by match rules, then one
                // per ship. So a fitted module refused by the match still shows as FITTED with a
                // warning and stays pickable.
                if (isCurrent)
                {
                    entry.Tag = refusedByMatchRules ? "FITTED · NOT ALLOWED IN THIS MATCH" : "FITTED";
                    if (refusedByMatchRules)
                    {
                        entry.TagColor = Ui.Warning;
                    }
                    // A no-op pick keeps the current entry selectable. In list mode the wrapper
                    // below then just returns to the hardpoint list.
                    entry.OnPick = () => { };
                }
                else if (refusedByMatchRules)
                {
                    entry.Enabled = false;
                    entry.Tag = "NOT ALLOWED IN THIS MATCH";
                    entry.TagColor = Ui.Warning;
                }
                else if (singleBlocker != null)
                {
                    entry.Enabled = false;
                    entry.Tag = singleBlocker;
                    entry.TagColor = Ui.Warning;
                }
                else
                {
                    // The clicked socket is left out of the names. Example: replacing the module
                    // on the clicked socket alone adds no REPLACES tag, but also clearing a
                    // neighbour's module names that neighbour.
                    var displacedNames = displaced
                        .Where(k => k != socket.Index)
                        .Select(k => NameOf(config.Slots[k]))
                        .ToList();
                    if (displacedNames.Count > 0)
                    {
                        entry.Tag = "REPLACES " + string.Join(", ", displacedNames.ToArray()).ToUpperInvariant();
                        entry.TagColor = Orange;
                    }
                    // Loop-local copies, so each entry's pick uses its own option and target.
                    var chosen = option;
                    var chosenTarget = target;
                    entry.OnPick = () => Fit(hull, chosen, chosenTarget);
                }
                entries.Add(entry);
            }
            // Options that share a name are told apart.
            PickerPanel.TellApart(entries, VariantNote);

            // Only entries with a pick are wrapped. Disabled entries have none and stay as they
            // are.
            if (fromList)
            {
                // The player is managing every hardpoint: each pick (an empty, a fit, or a
                // replacement) lands back on the hardpoint list.
                foreach (var entry in entries.Where(e => e.OnPick != null))
                {
                    // The wrapped pick is captured before OnPick is replaced. Reading
                    // entry.OnPick inside the new lambda would make it call itself.
                    var pick = entry.OnPick;
                    entry.OnPick = () =>
                    {
                        pick();
                        OpenHardpointList(hull);
                        _picker?.ScrollTo(_hardpointListScroll);
                    };
                }
            }
            // Inserted at index one, right after the pinned EMPTY entry, which always exists when
            // a current option does. The Math.Min covers an empty list.
            if (currentOption != null && Catalog.ContentSlotsOf(currentOption).Count > 0)
            {
                entries.Insert(Math.Min(1, entries.Count), new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "CONTENTS",
                    Detail = "What the " + currentOption.Name + " starts loaded with" +
                        ContentsNote(hull, config, socket.Index, currentOption) + ".",
                    Tag = "CHOOSE",
                    OnPick = () => OpenContentsPicker(hull, socket)
                });
            }

            var subtitle = (currentOption != null ? "Fitted: " + currentOption.Name + ". Pick a replacement, or empty it." : "Empty. Pick what to fit here.") +
                " " + CustomLoadouts.PowerLine(hull, config) + ".";
            subtitle += BreaksRulesNote(currentOption);
            // Added when any overlapping socket is smaller, since a small module may then take
            // only a part.
            if (socket.Overlaps.Any(i => hull.Sockets[i].Size < socket.Size))
            {
                subtitle += " A smaller module takes one part of this hardpoint.";
            }
            if (Settings.AllowAnySize.Value)
            {
                subtitle += " (Any size allowed: see the AllowAnySize setting.)";
            }
            // The category of the fitted module becomes the opening tab. The reopen action lets
            // RefreshOpenPicker rebuild this same list after a redraw.
            OpenPicker(SizeTitle(socket.Size), subtitle, entries, currentOption != null ? currentOption.Category : null,
                true, () => OpenSlotPicker(hull, socket, fromList));
        }

        /// <summary>Why a placed option is refused in this match, as a sentence; empty when it is allowed.</summary>
        private static string BreaksRulesNote(Option current)
        {
            // Returns an empty string when nothing is refused, so it can be appended to a subtitle
            // unconditionally.
            var why = current != null ? MatchRules.WhyRefused(current) : null;
            return why == null ? "" : " Not allowed in this match (" + why.TrimEnd('.') +
                "), so it comes off when the mission starts.";
        }

        /// <summary>
        /// Which items the module at <paramref name="position"/> starts with, as a note for a
        /// picker line: the CUSTOM's choice when there is one, otherwise the game's usual.
        /// </summary>
        private static string ContentsNote(HullInfo hull, HullConfig config, int position, Option module)
        {
            // Lists the first two loaded item names and counts the rest. For example, four items
            // give "  ·  LOADED: A, B +2". Codes that are empty or unknown are skipped.
            if (module == null)
            {
                return "";
            }
            List<string> chosen = null;
            // A kept choice is a non-null list for this position. Without one, the module's usual
            // contents are described instead.
            var hasChoice = config.Contents != null && config.Contents.TryGetValue(position, out chosen) && chosen != null;
            if (!hasChoice)
            {
                chosen = Catalog.UsualContents(module);
            }
            var names = new List<string>();
            foreach (var code in chosen)
            {
                Option item;
                if (!string.IsNullOrEmpty(code) && Catalog.TryGetOption(code, out item))
                {
                    names.Add(RichText.Plain(item.Name));
                }
            }
            if (names.Count == 0)
            {
                // An all-empty kept choice says "nothing". An empty usual list gives no note at
                // all.
                return hasChoice ? "  ·  LOADED: nothing" : "";
            }
            return "  ·  LOADED: " + (names.Count <= 2
                ? string.Join(", ", names.ToArray())
                : names[0] + ", " + names[1] + " +" + (names.Count - 2));
        }

        /// <summary>
        /// What the module at this hardpoint starts loaded with: one picker row per slot, plus
        /// whether the CUSTOM's choice or the game's usual is being followed.
        /// </summary>
        private static void OpenContentsPicker(HullInfo hull, SocketInfo socket)
        {
            // Shows a pinned row for the usual contents, a pinned row for empty, and one row per
            // content slot with what it holds now. The rows use the kept choice when there is one,
            // otherwise the usual contents.
            var config = CustomLoadouts.ConfigToShow(hull);
            string code;
            Option module;
            if (!config.Slots.TryGetValue(socket.Index, out code) || !Catalog.TryGetHardpointOption(code, out module))
            {
                // Returns without a picker when the socket holds no hardpoint module.
                // RefreshOpenPicker then closes the picker, because this did not reopen it.
                return;
            }
            var slots = Catalog.ContentSlotsOf(module);
            List<string> kept;
            var custom = config.Contents.TryGetValue(socket.Index, out kept) && kept != null;
            var usual = Catalog.UsualContents(module);
            var shown = custom ? kept : usual;
            var part = LayoutMerge.HardpointPart(socket.Group);
            // A fresh HullConfig has no kept choice, so this always describes the usual contents,
            // whatever the CUSTOM holds.
            var why = ContentsNote(hull, new HullConfig(), socket.Index, module);

            var entries = new List<PickerPanel.Entry>
            {
                new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "USUAL CONTENTS",
                    Detail = why.Length > 0 ? "As the game's own loadouts load it" + why + "." :
                        "As the game's own loadouts load it: nothing.",
                    Current = !custom,
                    Tag = custom ? "" : "NOW",
                    OnPick = () => ChangeContents(hull, socket, c => c.Contents.Remove(socket.Index), part)
                },
                new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "EMPTY",
                    Detail = "Start with nothing loaded.",
                    Current = custom && kept.All(string.IsNullOrEmpty),
                    OnPick = () => ChangeContents(hull, socket,
                        c => c.Contents[socket.Index] = Enumerable.Repeat("", slots.Count).ToList(), part)
                }
            };
            for (var slot = 0; slot < slots.Count; slot++)
            {
                // A copy of the loop variable for the pick lambda, so each row opens its own slot.
                var slotIndex = slot;
                Option loaded = null;
                // True only when the shown list reaches this slot with a known code. A shorter
                // list, as usual contents can be, leaves later slots Empty.
                var hasLoaded = slot < shown.Count && !string.IsNullOrEmpty(shown[slot]) &&
                    Catalog.TryGetOption(shown[slot], out loaded);
                var refusedByMatchRules = hasLoaded ? MatchRules.WhyRefused(loaded) : null;
                entries.Add(new PickerPanel.Entry
                {
                    Name = "SLOT " + (slot + 1) + "  ·  " + Catalog.KindOf(slots[slot]),
                    Detail = hasLoaded ? loaded.Name + (refusedByMatchRules != null ? "  ·  not allowed in this match" : "") : "Empty",
                    Icon = hasLoaded ? loaded.Icon : null,
                    Accent = hasLoaded ? Ui.RarityColor(loaded.Rarity) : Ui.TextDim,
                    Tag = refusedByMatchRules != null ? "NOT ALLOWED" : "CHANGE",
                    TagColor = refusedByMatchRules != null ? Ui.Warning : Ui.Gold,
                    Tooltip = hasLoaded ? loaded.Context : null,
                    TooltipGuid = hasLoaded ? loaded.Guid : GUIDUnion.Empty(),
                    OnPick = () => OpenContentItemPicker(hull, socket, slotIndex)
                });
            }
            if (slots.Count == 0)
            {
                entries.Add(new PickerPanel.Entry { Name = "NO ITEM SLOTS", Detail = "The " + module.Name +
                    " doesn't hold any items.", Info = true });
            }

            var subtitle = "What the " + module.Name + " starts loaded with. Each slot only takes what fits it" +
                (custom ? "." : "; now its usual contents.") +
                (MatchRules.InMatch ? " In a Fleet Battle the match rules apply too." : "");
            OpenPicker("CONTENTS · " + RichText.Plain(module.Name).ToUpperInvariant(), subtitle, entries, null,
                true, () => OpenContentsPicker(hull, socket));
        }

        /// <summary>What goes in one slot of the module's contents.</summary>
        private static void OpenContentItemPicker(HullInfo hull, SocketInfo socket, int slotIndex)
        {
            // Lists the items that fit one content slot of the module on this socket, with an
            // EMPTY SLOT row pinned first.
            var config = CustomLoadouts.ConfigToShow(hull);
            string code;
            Option module;
            if (!config.Slots.TryGetValue(socket.Index, out code) || !Catalog.TryGetHardpointOption(code, out module))
            {
                return;
            }
            var slots = Catalog.ContentSlotsOf(module);
            // The module may have changed to one with fewer slots since the row was drawn. No
            // picker is opened then.
            if (slotIndex >= slots.Count)
            {
                return;
            }
            var slot = slots[slotIndex];
            List<string> kept;
            var shown = config.Contents.TryGetValue(socket.Index, out kept) && kept != null ? kept : Catalog.UsualContents(module);
            var current = slotIndex < shown.Count ? shown[slotIndex] : "";
            var part = LayoutMerge.HardpointPart(socket.Group);

            var entries = new List<PickerPanel.Entry>
            {
                new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "EMPTY SLOT",
                    Detail = "Nothing in this slot.",
                    Current = string.IsNullOrEmpty(current),
                    OnPick = () => SetContent(hull, socket, slotIndex, "", part)
                }
            };
            // Only options of kind Item are listed, leaving out options hidden by match rules and
            // items the slot does not accept.
            foreach (var item in Catalog.ItemOptions.Where(o => o.Kind == OptionKind.Item &&
                !MatchRules.Hidden(o) && Catalog.ContentSlotAccepts(slot, o)))
            {
                var isCurrent = item.Code == current;
                var refusedByMatchRules = MatchRules.WhyRefused(item);
                var itemCode = item.Code;
                var entry = new PickerPanel.Entry
                {
                    Name = item.Name,
                    Detail = Ui.RarityName(item.Rarity),
                    Icon = item.Icon,
                    Accent = Ui.RarityColor(item.Rarity),
                    Category = item.Category,
                    Current = isCurrent,
                    Tag = isCurrent ? (refusedByMatchRules != null ? "IN THIS SLOT · NOT ALLOWED IN THIS MATCH" :
                        "IN THIS SLOT") : (refusedByMatchRules != null ? "NOT ALLOWED IN THIS MATCH" : ""),
                    TagColor = refusedByMatchRules != null ? Ui.Warning : Ui.Gold,
                    Tooltip = item.Context,
                    TooltipGuid = item.Guid,
                    Code = item.Code,
                    OnPick = () => SetContent(hull, socket, slotIndex, itemCode, part)
                };
                // A refused item that is already in the slot stays pickable, so the current choice
                // is never greyed out.
                if (refusedByMatchRules != null && !isCurrent)
                {
                    entry.Enabled = false;
                }
                entries.Add(entry);
            }
            PickerPanel.TellApart(entries, VariantNote);

            string currentCategory;
            Option currentOption;
            currentCategory = !string.IsNullOrEmpty(current) && Catalog.TryGetOption(current, out currentOption)
                ? currentOption.Category : null;
            OpenPicker("SLOT " + (slotIndex + 1) + "  ·  " + Catalog.KindOf(slot) + "  ·  " +
                RichText.Plain(module.Name).ToUpperInvariant(),
                "What this slot of the " + module.Name + " starts with: only what fits it is listed.",
                entries, currentCategory, true, () => OpenContentItemPicker(hull, socket, slotIndex));
        }

        /// <summary>One slot of a module's contents, choosing any of what fits it.</summary>
        private static void SetContent(HullInfo hull, SocketInfo socket, int slotIndex, string code, string part)
        {
            // Writes one content slot inside the edit, using the configuration being changed
            // rather than the one shown, so the write matches what gets saved.
            ChangeContents(hull, socket, c =>
            {
                // Without a kept choice, the usual contents are written first, then the one slot changed.
                string modulePick;
                Option module;
                // Nothing changes if, in the configuration being edited, the socket no longer
                // holds a hardpoint module.
                if (!c.Slots.TryGetValue(socket.Index, out modulePick) ||
                    !Catalog.TryGetHardpointOption(modulePick, out module))
                {
                    return;
                }
                var slotCount = Catalog.ContentSlotsOf(module).Count;
                List<string> current;
                if (!c.Contents.TryGetValue(socket.Index, out current) || current == null)
                {
                    // Without a kept list, the usual contents become the starting point. Example:
                    // a module with 3 slots and usual ["a"] starts as ["a"], is padded to
                    // ["a","",""], and the chosen slot is then set.
                    current = Catalog.UsualContents(module).Take(slotCount).ToList();
                    c.Contents[socket.Index] = current;
                }
                while (current.Count < slotCount)
                {
                    current.Add("");
                }
                // A slot index beyond the padded length is ignored.
                if (slotIndex < current.Count)
                {
                    current[slotIndex] = code;
                }
            }, part);
        }

        /// <summary>Applies the contents picker's change and goes back to the contents picker.</summary>
        private static void ChangeContents(HullInfo hull, SocketInfo socket,
                                           Action<HullConfig> change, string part)
        {
            // The contents picker is opened again after the edit, even if Edit refused it, so the
            // rows show the true state.
            Edit(hull, change, part);
            OpenContentsPicker(hull, socket);
        }

        /// <summary>
        /// The hardpoint a module of this size would take, given the clicked one and the free
        /// hardpoints; null when it cannot fit the ship at all.
        /// </summary>
        private static SocketInfo TargetFor(Option option, SocketInfo clicked, List<SocketInfo> sockets, HullConfig config)
        {
            // Any size: force the module into the hardpoint that was clicked (no bundling onto a
            // larger one), however big it is.
            if (Settings.AllowAnySize.Value)
            {
                // No size check is made. A large module can go on a small socket, and it displaces
                // nothing beyond what the Hardpoints helper computes for that socket.
                return clicked;
            }
            // An option without a size cannot be matched to a socket, so it is left out of the
            // hardpoint picker.
            if (!option.HasSize)
            {
                return null;
            }
            // The drawn slot count limits targets to hardpoints the terminal can show. Before
            // slots are known, the hull's full socket count is used.
            return Hardpoints.TargetFor(option.Size, clicked, sockets, config.Slots.Keys, _slots != null ? _slots.Count : sockets.Count);
        }

        /// <summary>
        /// Returns ONE PER SHIP when another socket, not cleared by this fit, already holds a
        /// module of the same type. Replacing the only one is allowed because displaced sockets are
        /// skipped.
        /// </summary>
        private static string SingleInstanceBlocker(Option option, HullConfig config, List<int> displaced)
        {
            if (!option.SingleInstance || option.ModuleType == null)
            {
                return null;
            }
            foreach (var entry in config.Slots)
            {
                Option other;
                if (!displaced.Contains(entry.Key) && Catalog.TryGetOption(entry.Value, out other) &&
                    other.ModuleType == option.ModuleType)
                {
                    return "ONE PER SHIP";
                }
            }
            return null;
        }

        /// <summary>
        /// Joins size, rarity, power made and power used with separators. When the target differs
        /// from the clicked socket, it adds whether only a part or the whole hardpoint is taken, by
        /// comparing their sizes.
        /// </summary>
        private static string DetailFor(Option option, SocketInfo clicked, SocketInfo target)
        {
            var parts = new List<string>();
            if (option.HasSize)
            {
                parts.Add(Catalog.SizeName(option.Size));
            }
            var rarity = Ui.RarityName(option.Rarity);
            if (rarity.Length > 0)
            {
                parts.Add(rarity);
            }
            if (option.PowerMade > 0)
            {
                parts.Add("MAKES " + option.PowerMade + " POWER");
            }
            if (option.PowerUse > 0)
            {
                parts.Add("POWER " + option.PowerUse);
            }
            if (target != clicked)
            {
                parts.Add(target.Size < clicked.Size ? "takes part of this hardpoint" : "takes the whole hardpoint");
            }
            return string.Join("  ·  ", parts.ToArray());
        }

        /// <summary>
        /// Clears every socket the target covers, with their contents, then fits the option. The
        /// stale check in Edit covers only the target's group part.
        /// </summary>
        private static void Fit(HullInfo hull, Option option, SocketInfo target)
        {
            Edit(hull, c =>
            {
                foreach (var k in Hardpoints.Displaced(target, c.Slots.Keys))
                {
                    c.Slots.Remove(k);
                    c.Contents.Remove(k);
                }
                c.Slots[target.Index] = option.Code;
                // A new module starts with its usual contents.
                c.Contents.Remove(target.Index);
            }, LayoutMerge.HardpointPart(target.Group));
        }

        /// <summary>
        /// Any size other than Regular or Long is titled as large.
        /// </summary>
        private static string SizeTitle(CG.Ship.Hull.BuildSize size)
        {
            switch (size)
            {
                case CG.Ship.Hull.BuildSize.Regular: return "SMALL HARDPOINT (1x1)";
                case CG.Ship.Hull.BuildSize.Long: return "MEDIUM HARDPOINT (2x1)";
                default: return "LARGE HARDPOINT (2x2)";
            }
        }

        private static string NameOf(string code)
        {
            Option option;
            // Unknown codes are named "module", so a REPLACES tag still reads naturally.
            return Catalog.TryGetOption(code, out option) ? option.Name : "module";
        }

        #endregion

        #region Toolbar

        /// <summary>
        /// Rebuilds the button stack beside the terminal's anchor on each call. It is removed
        /// whenever no CUSTOM is shown or the anchor has no parent.
        /// </summary>
        private static void UpdateToolbar()
        {
            var parent = _anchor != null ? _anchor.parent : null;
            if (_shownHull == null || parent == null)
            {
                if (_toolbar != null)
                {
                    _toolbar.RemoveFromHierarchy();
                }
                return;
            }
            // Created once and then cleared and refilled, so one element stays in the tree across
            // redraws.
            if (_toolbar == null)
            {
                _toolbar = new VisualElement { name = "ShipCustomizerToolbar" };
                _toolbar.style.position = Position.Absolute;
                _toolbar.style.right = ToolbarRight;
                _toolbar.style.width = ToolbarWidth;
                _toolbar.style.flexDirection = FlexDirection.Row;
                _toolbar.style.flexWrap = Wrap.Wrap;
                _toolbar.style.justifyContent = Justify.SpaceBetween;
                // Ignore lets clicks through the toolbar's empty space. Only its buttons take
                // pointer events.
                _toolbar.pickingMode = PickingMode.Ignore;
            }
            _toolbar.Clear();
            var hull = _shownHull;
            var config = CustomLoadouts.ConfigToShow(hull);
            var editable = CustomLoadouts.CanEdit(hull);
            var inMatch = MatchRules.InMatch;
            // In a match the toolbar rises to make room for the MATCH RULES button.
            _toolbar.style.top = ToolbarTop - (inMatch ? 35f : 0f);

            if (inMatch)
            {
                // Counts rule breaks without removing anything (the last argument false). The
                // count appears in the button text and turns it to the warning colour.
                var broken = MatchRules.Check(hull, config, false).Count;
                var match = AddToolbarButton(broken > 0 ? "BREAKS MATCH RULES (" + broken + ")" : "MATCH RULES",
                    () => OpenRulesPicker(hull));
                // The match button spans the full width, while the other buttons are half width
                // and wrap in pairs.
                match.style.width = ToolbarWidth;
                if (broken > 0)
                {
                    match.style.color = Ui.Warning;
                }
            }
            var notes = new List<string>();
            var ship = CustomLoadouts.TerminalShip;
            // The ship's name is shown for a second ship or in a team match, where it is otherwise
            // ambiguous.
            if (ship >= 2 || FleetLink.IsTeamMatch)
            {
                notes.Add(FleetLink.ShipName(ship));
            }
            if (CustomLoadouts.WrongType(ship, hull) != null)
            {
                notes.Add("WRONG SHIP TYPE");
            }
            // An uneditable CUSTOM shows why (waiting for the host, or view only) and loses the
            // HOMUNCULUS, FABRICATOR and LOAD buttons below.
            if (!editable)
            {
                notes.Add(CustomLoadouts.WaitingForHost(hull) ? "WAITING FOR HOST" : "VIEW ONLY");
            }
            else if (CustomLoadouts.EditsGoToHost(hull) || RoomSync.SharingLayouts)
            {
                notes.Add("SHARED");
            }
            AddToolbarHeader("CUSTOM", string.Join(" · ", notes.ToArray()), TeamColor() ?? Ui.Gold);
            AddToolbarButton("HARDPOINTS", () => OpenHardpointList(hull));
            AddToolbarButton("STORAGE (" + config.StoredCount + ")",
                () => OpenStorage(hull));
            if (editable)
            {
                AddToolbarButton("HOMUNCULUS", () => OpenHomunculusPicker(hull));
                AddToolbarButton("FABRICATOR", () => OpenFabricatorPicker(hull));
            }
            AddToolbarButton("SAVE LOADOUT", () => OpenSavePicker(hull));
            if (editable)
            {
                AddToolbarButton("LOAD LOADOUT", () => OpenLoadPicker(hull, false));
            }

            // The toolbar is re-parented only when the anchor's parent changed, so it is not
            // removed and added on every redraw.
            if (_toolbar.parent != parent)
            {
                _toolbar.RemoveFromHierarchy();
                parent.Add(_toolbar);
            }
            _toolbar.BringToFront();
            foreach (var child in _toolbar.Children())
            {
                Ui.Announce(child);
            }
        }

        /// <summary>The colour of the ship being shown, if it has one.</summary>
        private static Color? TeamColor()
        {
            // The terminal ship's colour, or null. Callers fall back to gold or pass it on as an
            // optional accent.
            return FleetLink.ShipColor(CustomLoadouts.TerminalShip);
        }

        /// <summary>The one full-width header row of the button stack, as the game's menus draw theirs:
        /// a title in game text with drop shadow, the note at the end of the same row, and the
        /// underline the game's columns use under the header.</summary>
        private static void AddToolbarHeader(string title, string note, Color noteColor)
        {
            // Built from ignore-picking elements so the header never blocks clicks. The note
            // shrinks before the title does.
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.style.width = new Length(100f, LengthUnit.Percent);
            head.style.height = ToolbarHeaderHeight;
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.justifyContent = Justify.SpaceBetween;
            var label = Ui.GameLabel(title, "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow");
            label.style.flexShrink = 0;
            head.Add(label);
            if (!string.IsNullOrEmpty(note))
            {
                var state = Ui.Label(note, 17, noteColor, true);
                state.style.flexShrink = 1;
                state.style.marginLeft = 10f;
                state.style.unityTextAlign = TextAnchor.MiddleRight;
                head.Add(state);
            }
            _toolbar.Add(head);
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("metem-decorative__box-border");
            line.style.width = new Length(100f, LengthUnit.Percent);
            line.style.height = 10f;
            line.style.marginBottom = 4f;
            _toolbar.Add(line);
        }

        private static Button AddToolbarButton(string text, Action onClick)
        {
            // The game's own small button, made slimmer than its size class.
            var button = Ui.GameButton(text, onClick, "metem-button-size__small");
            button.style.width = 178f;
            button.style.height = ToolbarButtonHeight;
            button.style.minWidth = 0f;
            button.style.minHeight = 0f;
            Ui.Margin(button, 0, 0, 5f, 0);
            button.style.paddingLeft = 4f;
            button.style.paddingRight = 4f;
            button.style.paddingTop = 0f;
            button.style.paddingBottom = 0f;
            button.style.fontSize = 17f;
            button.style.whiteSpace = WhiteSpace.NoWrap;
            _toolbar.Add(button);
            return button; // For an extra state mark, e.g. MATCH RULES' warning colour.
        }

        // Jump from the MATCH RULES list to a broken part: hardpoints open their picker or their
        // contents, racks open their item picker, the rest open the homunculus or fabricator picker.
        private static void GoTo(HullInfo hull, MatchRules.Issue issue)
        {
            // A rule issue that names a hardpoint opens its contents picker when the location ends
            // with LOADED, and otherwise the hardpoint picker.
            if (issue.Hardpoint >= 0 && issue.Hardpoint < hull.Sockets.Count)
            {
                if (issue.Where.EndsWith("LOADED"))
                {
                    OpenContentsPicker(hull, hull.Sockets[issue.Hardpoint]);
                }
                else
                {
                    OnSlotClicked(hull, issue.Hardpoint, false);
                }
                return;
            }
            // Rack issues open the storage panel, then the item picker above it. OpenItemPicker
            // passes closeOthers as false, so the panel stays underneath.
            var shelf = hull.Shelves.FirstOrDefault(s => s.CoreIndex == issue.Rack);
            if (shelf != null && issue.Slot >= 0)
            {
                OpenStorage(hull);
                OpenItemPicker(hull, shelf, issue.Slot);
            }
            else if (issue.Part == "homunculus")
            {
                OpenHomunculusPicker(hull);
            }
            else
            {
                OpenFabricatorPicker(hull);
            }
        }

        /// <summary>The match's every limit with what breaks it, and the one-click removal.</summary>
        private static void OpenRulesPicker(HullInfo hull)
        {
            // Lists the issues with a jump to each one, then the match's rules as information.
            // When the CUSTOM can be edited, one pinned row removes every issue at once.
            var config = CustomLoadouts.ConfigToShow(hull);
            var issues = MatchRules.Check(hull, config, false);
            var editable = CustomLoadouts.CanEdit(hull);
            var entries = new List<PickerPanel.Entry>();
            if (issues.Count > 0 && editable)
            {
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "TAKE OFF WHAT BREAKS THE RULES",
                    Detail = "Now, instead of when the mission starts. Your saved loadouts keep everything.",
                    Tag = issues.Count + (issues.Count == 1 ? " THING" : " THINGS"),
                    TagColor = Ui.Warning,
                    OnPick = () => Edit(hull, c => MatchRules.Check(hull, c, true))
                });
            }
            foreach (var issue in issues)
            {
                // A copy for the lambda, so each row jumps to its own issue.
                var shown = issue;
                entries.Add(new PickerPanel.Entry
                {
                    Name = issue.Name,
                    Detail = issue.Where + "  ·  " + issue.Why,
                    Icon = issue.Option != null ? issue.Option.Icon : null,
                    Accent = Ui.Warning,
                    Category = "BREAKS THE RULES",
                    Tag = editable ? "GO THERE" : "COMES OFF",
                    TagColor = Ui.Warning,
                    Info = !editable,
                    OnPick = () => GoTo(hull, shown)
                });
            }
            // Each rule line is an information row under THE RULES. Info rows do nothing when
            // picked.
            foreach (var line in MatchRules.Describe())
            {
                entries.Add(new PickerPanel.Entry { Name = line.Key, Detail = line.Value,
                    DetailBright = true, Category = "THE RULES", Info = true });
            }
            var subtitle = issues.Count == 0
                ? "This CUSTOM loadout keeps to the rules of this Fleet Battle."
                : "When the mission starts, the host takes off what breaks this Fleet Battle's rules" +
                  (editable ? ". You can also take it off now." : ".");
            OpenPicker("MATCH RULES", subtitle, entries, issues.Count > 0 ? "BREAKS THE RULES" : "THE RULES",
                true, () => OpenRulesPicker(hull));
        }

        /// <summary>Every hardpoint of the hull with what is on it, as a list to pick from.</summary>
        private static void OpenHardpointList(HullInfo hull)
        {
            // Lists fitted and offered hardpoints within the drawn count, each opening the socket
            // picker in list mode so a pick returns here.
            var config = CustomLoadouts.ConfigToShow(hull);
            // Only the hardpoints the terminal draws are listed, by group, largest first.
            var drawn = _slots != null ? Math.Min(_slots.Count, hull.Sockets.Count) : hull.Sockets.Count;
            var fitted = new HashSet<int>(config.Slots.Keys.Where(k => k >= 0 && k < drawn));
            var offered = Hardpoints.OfferedEmpty(hull.Sockets, fitted, drawn);
            var editable = CustomLoadouts.CanEdit(hull);
            var entries = new List<PickerPanel.Entry>();
            // Sorted by group, then largest size first, then index, so a group's big hardpoint
            // comes before its smaller parts.
            foreach (var socket in hull.Sockets.Where(s => fitted.Contains(s.Index) || offered.Contains(s.Index))
                .OrderBy(s => s.Group).ThenByDescending(s => s.Size).ThenBy(s => s.Index))
            {
                Option option = null;
                string fitCode;
                if (config.Slots.TryGetValue(socket.Index, out fitCode))
                {
                    Catalog.TryGetOption(fitCode, out option);
                }
                var rarity = option != null ? Ui.RarityName(option.Rarity) : "";
                var refused = option != null && MatchRules.WhyRefused(option) != null;
                var chosen = socket;
                entries.Add(new PickerPanel.Entry
                {
                    Name = option != null ? option.Name : "EMPTY",
                    Detail = "HARDPOINT " + (socket.Group + 1) + "  ·  " + PositionName(hull, socket) + "  ·  " +
                        Catalog.SizeName(socket.Size) + (rarity.Length > 0 ? "  ·  " + rarity : "") + ContentsNote(hull, config, socket.Index, option),
                    Icon = option != null ? option.Icon : null,
                    Accent = option != null ? Ui.RarityColor(option.Rarity) : Ui.TextDim,
                    Tag = refused ? "NOT ALLOWED" : !editable ? "" : option == null ? "+ FIT" : "CHANGE",
                    TagColor = refused ? Ui.Warning : Ui.Gold,
                    Tooltip = option != null ? option.Context : null,
                    TooltipGuid = option != null ? option.Guid : GUIDUnion.Empty(),
                    Info = !editable,
                    OnPick = () => OnSlotClicked(hull, chosen.Index, true)
                });
            }
            OpenPicker("HARDPOINTS · " + hull.Name.ToUpperInvariant(),
                (editable
                    ? "Pick a hardpoint to change what is fitted there. Port is the ship's left, starboard its right. "
                    : CustomLoadouts.WhyNotEditable() + " ") + CustomLoadouts.PowerLine(hull, config) + ".",
                entries, null, true, () => OpenHardpointList(hull));
        }

        /// <summary>Where a hardpoint sits: side and how far forward on the ship.</summary>
        private static string PositionName(HullInfo hull, SocketInfo socket)
        {
            // Averages the socket's cells. The side comes from x beyond ±1, and the position along
            // the ship from z relative to all sockets' z range. Example: a z range of 0 to 10 with
            // centre z 9 gives 0.9, BOW, and x −2 gives PORT.
            if (socket.Cells.Length == 0)
            {
                return "HARDPOINT " + (socket.Group + 1);
            }
            var center = Vector3.zero;
            foreach (var cell in socket.Cells)
            {
                center += cell;
            }
            center /= socket.Cells.Length;
            var minZ = hull.Sockets.SelectMany(s => s.Cells).Min(c => c.z);
            var maxZ = hull.Sockets.SelectMany(s => s.Cells).Max(c => c.z);
            // A z range of 0.1 or less gives 0.5, which reads as MIDSHIPS.
            var fromBow = maxZ - minZ > 0.1f ? (center.z - minZ) / (maxZ - minZ) : 0.5f;
            var side = center.x < -1f ? "PORT" : center.x > 1f ? "STARBOARD" : "CENTRE";
            var along = fromBow > 0.8f ? "BOW" : fromBow > 0.55f ? "FORWARD" : fromBow > 0.3f ? "MIDSHIPS" : "AFT";
            return side + ", " + along;
        }

        #endregion

        #region Pickers

        private static void OpenHomunculusPicker(HullInfo hull)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            var entries = new List<PickerPanel.Entry>
            {
                new PickerPanel.Entry
                {
                    Name = "STANDARD HOMUNCULUS",
                    Detail = "The plain homunculus, with no loadout blessing.",
                    Current = string.IsNullOrEmpty(config.Homunculus),
                    Tag = string.IsNullOrEmpty(config.Homunculus) ? "CHOSEN" : "",
                    OnPick = () => Edit(hull, c => c.Homunculus = "", "homunculus")
                }
            };
            foreach (var option in Catalog.HomunculusOptions)
            {
                // The homunculus choice is a single code, so at most one option row is current.
                var isCurrent = config.Homunculus == option.Code;
                var code = option.Code;
                var refusedByMatchRules = MatchRules.WhyRefused(option) != null;
                var blessing = Catalog.BlessingOf(option);
                var entry = new PickerPanel.Entry
                {
                    Name = option.Name,
                    Detail = blessing ?? "From the game's loadouts; each blessing suits the loadout it came with.",
                    // The blessing says what the homunculus does: shown bright.
                    DetailBright = blessing != null,
                    Icon = option.Icon,
                    Accent = Ui.RarityColor(option.Rarity),
                    Current = isCurrent,
                    Tag = isCurrent ? (refusedByMatchRules ? "CHOSEN · NOT ALLOWED IN THIS MATCH" : "CHOSEN") : "",
                    TagColor = refusedByMatchRules ? Ui.Warning : Ui.Gold,
                    Tooltip = option.Context,
                    TooltipGuid = option.Guid,
                    Code = option.Code,
                    OnPick = () => Edit(hull, c => c.Homunculus = code, "homunculus")
                };
                if (refusedByMatchRules && !isCurrent)
                {
                    entry.Enabled = false;
                    entry.Tag = "NOT ALLOWED IN THIS MATCH";
                }
                entries.Add(entry);
            }
            Option current;
            var subtitle = "The homunculus your ship starts with in the Central Computer Cradle, with what each blessing does.";
            if (!string.IsNullOrEmpty(config.Homunculus) && Catalog.TryGetOption(config.Homunculus, out current))
            {
                subtitle += BreaksRulesNote(current);
            }
            PickerPanel.TellApart(entries, VariantNote);
            OpenPicker("HOMUNCULUS", subtitle, entries, null, true, () => OpenHomunculusPicker(hull));
        }

        /// <summary>
        /// The alloy amounts offered; AlloyAmounts adds what this CUSTOM already has and the
        /// match's ceiling when there is one, so both stay choosable.
        /// </summary>
        private static readonly int[] AlloyChoices =
            { 0, 50, 100, 200, 250, 300, 500, 750, 1000, 1500, 2000, 3000, 5000, 10000 };

        /// <summary>
        /// A sorted set merges duplicates and orders them. Example: a current 400 and a match cap
        /// of 250 give 0, 50, 100, 200, 250, 300, 400, 500 and so on. The game default of −1 is
        /// never added, because it has its own row.
        /// </summary>
        private static IEnumerable<int> AlloyAmounts(int current)
        {
            var amounts = new SortedSet<int>(AlloyChoices);
            if (current >= 0)
            {
                amounts.Add(current);
            }
            if (FleetLink.ShipRulesActive)
            {
                var max = FleetLink.MaxStartAlloys;
                // Only caps within HullConfig.MaxAlloys are added. An unbounded cap such as
                // int.MaxValue is left out.
                if (max >= 0 && max <= HullConfig.MaxAlloys)
                {
                    amounts.Add(max);
                }
            }
            return amounts;
        }

        /// <summary>The ship's own alloys are a newer game's setting (see FleetLink.ReadsShip2Alloys).</summary>
        private static void OpenFabricatorPicker(HullInfo hull)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            var ship = CustomLoadouts.TerminalShip;
            // Alloy rows appear for ship 1, or for later ships when FleetLink reports it can read
            // their alloys or knows many ships. Otherwise only the level rows are shown.
            var alloysOffered = ship < 2 || FleetLink.ReadsShip2Alloys || FleetLink.KnowsManyShips;
            var entries = new List<PickerPanel.Entry>();
            if (alloysOffered)
            {
                // −1 stands for the game's own starting alloys and matches a configuration whose
                // Alloys is −1.
                entries.Add(AlloyEntry(hull, -1, config.Alloys, "GAME DEFAULT",
                    "The game's own starting alloys: a bonus from the players' ranks."));
                foreach (var amount in AlloyAmounts(config.Alloys))
                {
                    entries.Add(AlloyEntry(hull, amount, config.Alloys, amount + " ALLOYS",
                        amount == 0 ? "Start with none: recycle to get some." : "Spend them at the fabricator: printing and upgrades."));
                }
            }
            var detail = new[]
            {
                "As every run starts.",
                "Upgraded once: more to print, and it prints faster.",
                "Fully upgraded: everything it can print, at its fastest."
            };
            for (var level = 0; level <= HullConfig.MaxFabricatorLevel; level++)
            {
                // A copy of the loop level, so each row sets its own level.
                var chosen = level;
                var isCurrent = config.FabricatorLevel == level;
                entries.Add(Limited(new PickerPanel.Entry
                {
                    Name = "FABRICATOR " + CustomLoadouts.FabricatorLevelName(level),
                    Detail = detail[level],
                    Category = "LEVEL",
                    Current = isCurrent,
                    Tag = isCurrent ? "CHOSEN" : "",
                    OnPick = () => Edit(hull, c => c.FabricatorLevel = chosen, "fabricator")
                }, MatchRules.FabricatorLevelAllowed(level)));
            }
            var subtitle = !alloysOffered
                ? FleetLink.ShipName(ship) + "'s fabricator level. Its own starting alloys need a newer " +
                  "Void Crew Fleet; until then both ships start with ship 1's."
                : (ship >= 2 ? "What " + FleetLink.ShipName(ship) + "'s fabricator starts with" : "What the ship's fabricator starts with") +
                    ": alloys to print and upgrade with, and its level. Saved runs keep what they had.";
            if (FleetLink.ShipRulesActive)
            {
                var limit = FleetLink.MaxStartAlloys;
                // −1 reads as game alloys only, int.MaxValue as any, and any other value as an
                // upper bound.
                var rule = limit < 0 ? "the game's own alloys only" : limit == int.MaxValue ? "any alloys" : "up to " + limit + " alloys";
                subtitle += " This match allows " + rule + " and a fabricator up to " +
                    CustomLoadouts.FabricatorLevelName(MatchRules.AllowedFabricatorLevel(HullConfig.MaxFabricatorLevel)) + ".";
            }
            OpenPicker("FABRICATOR", subtitle, entries, null, true, () => OpenFabricatorPicker(hull));
        }

        private static PickerPanel.Entry AlloyEntry(HullInfo hull, int amount, int currentAmount, string name, string detail)
        {
            // One row of the alloy list, marked CHOSEN when its amount equals the CUSTOM's, and
            // passed through Limited for the match's cap.
            var isCurrent = currentAmount == amount;
            return Limited(new PickerPanel.Entry
            {
                Name = name,
                Detail = detail,
                Category = "ALLOYS",
                Current = isCurrent,
                Tag = isCurrent ? "CHOSEN" : "",
                OnPick = () => Edit(hull, c => c.Alloys = amount, "alloys")
            }, MatchRules.AlloysAllowed(amount));
        }

        /// <summary>
        /// Marks a row the match does not allow. The current choice stays pickable with a warning
        /// tag, and any other such row is disabled.
        /// </summary>
        private static PickerPanel.Entry Limited(PickerPanel.Entry entry, bool allowed)
        {
            if (allowed)
            {
                return entry;
            }
            entry.TagColor = Ui.Warning;
            if (entry.Current)
            {
                entry.Tag = "CHOSEN · NOT ALLOWED IN THIS MATCH";
                return entry; // The current choice stays enabled.
            }
            entry.Enabled = false;
            entry.Tag = "NOT ALLOWED IN THIS MATCH";
            return entry;
        }

        /// <summary>
        /// Shows every save slot (filled ones need a second click to replace), CLEAR rows for the
        /// filled slots, and a pinned share-code row. The tab argument opens SAVE or CLEAR.
        /// </summary>
        private static void OpenSavePicker(HullInfo hull, string tab = "SAVE")
        {
            var entries = new List<PickerPanel.Entry>();
            for (var slot = 1; slot <= SavedLoadouts.SlotCount; slot++)
            {
                var slotNumber = slot;
                var saved = SavedLoadouts.Get(hull, slot);
                // The second click must come within the confirm window, on the same slot and with
                // the same action.
                var confirm = saved != null && Asking(slot, "save");
                entries.Add(new PickerPanel.Entry
                {
                    Name = "SLOT " + slot,
                    Detail = saved != null ? SavedDetail(saved) : "Empty",
                    Category = "SAVE",
                    Tag = saved == null ? "SAVE HERE" : confirm ? "CLICK AGAIN TO REPLACE" : "REPLACE",
                    TagColor = saved == null ? Ui.Gold : confirm ? Ui.Warning : Orange,
                    OnPick = () =>
                    {
                        if (saved != null && !Confirmed(slotNumber, "save"))
                        {
                            // The first click only arms the confirmation. The list is drawn again
                            // so the tag reads CLICK AGAIN.
                            OpenSavePicker(hull); // Ask again: first click replaces nothing.
                            return;
                        }
                        SaveToSlot(hull, slotNumber);
                    }
                });
            }
            foreach (var saved in SavedLoadouts.All(hull))
            {
                var slotNumber = saved.Slot;
                var confirm = Asking(slotNumber, "clear");
                entries.Add(new PickerPanel.Entry
                {
                    Name = "CLEAR SLOT " + saved.Slot,
                    Detail = SavedDetail(saved),
                    Category = "CLEAR",
                    Tag = confirm ? "CLICK AGAIN TO CLEAR" : "",
                    TagColor = Ui.Warning,
                    OnPick = () =>
                    {
                        if (!Confirmed(slotNumber, "clear"))
                        {
                            OpenSavePicker(hull, "CLEAR");
                            // Scrolls back to the top so the armed CLEAR row stays in view after
                            // the list is redrawn.
                            if (_picker != null)
                            {
                                _picker.ScrollTo(new Vector2(0f, 0f));
                            }
                            return;
                        }
                        SavedLoadouts.Clear(hull, slotNumber);
                        Toast("Slot " + slotNumber + " is empty again.");
                    }
                });
            }
            // Inserted at index 0 after the slot rows are built, so it is pinned above them.
            entries.Insert(0, new PickerPanel.Entry
            {
                Pinned = true,
                Name = "COPY AS A SHARE CODE",
                Detail = "A line of text with this whole loadout, to paste in a chat or on a forum. " +
                    "Anyone with Ship Customizer brings it in with LOAD LOADOUT.",
                Tag = "COPY",
                OnPick = () => CopyShareCode(hull)
            });
            OpenPicker("SAVE LOADOUT · " + hull.Name.ToUpperInvariant(),
                "Keep this CUSTOM loadout on your PC, then bring it back in any later match with LOAD LOADOUT (on a " + hull.Name + "), or share it as a code.",
                entries, tab);
        }

        /// <summary>
        /// The whole of this ship's CUSTOM as a line of text in the app's own code format
        /// (ShareCodes), on the clipboard for pasting into anywhere text goes. Comes back in
        /// on any computer with Ship Customizer through LOAD LOADOUT > PASTE A SHARE CODE.
        /// </summary>
        private static void CopyShareCode(HullInfo hull)
        {
            // The code carries the ship's guid as hex with the configuration shown on screen, so a
            // paste can check it was made for the same hull.
            var code = ShareCodes.Make(hull.ShipGuid.AsHex(), CustomLoadouts.ConfigToShow(hull));
            GUIUtility.systemCopyBuffer = code;
            Toast("Share code copied (" + code.Length + " characters). Paste it anywhere; LOAD LOADOUT > " +
                "PASTE A SHARE CODE brings it in on a " + hull.Name + ".");
        }

        /// <summary>
        /// Loads a share code from the operating system clipboard into this ship's CUSTOM,
        /// through the same edit path as every other load.
        /// </summary>
        private static void PasteShareCode(HullInfo hull, bool storageOnly)
        {
            // Reads the clipboard, refuses codes for another ship, keeps only what fits this hull,
            // and loads it through Edit. The storageOnly flag limits the load to the racks.
            if (!CustomLoadouts.CanEdit(hull))
            {
                Toast(CustomLoadouts.WhyNotEditable());
                return;
            }
            string shipGuid;
            HullConfig config;
            string error;
            if (!ShareCodes.TryRead(GUIUtility.systemCopyBuffer, out shipGuid, out config, out error))
            {
                Toast("Nothing was loaded: " + error + ".");
                return;
            }
            // A known other ship is named so the player can switch to it. An unknown guid is
            // reported as a ship the game lacks.
            if (shipGuid != hull.ShipGuid.AsHex())
            {
                var guid = new GUIDUnion(shipGuid);
                HullInfo found;
                var known = Catalog.ShipGuids().Contains(guid) &&
                    Catalog.TryGetHull(guid, out found);
                Toast("That share code is for " + (known ? "the " + CustomLoadouts.HullName(guid) +
                    ": pick that ship first." : "a ship this game doesn't have."));
                return;
            }
            var clean = CustomLoadouts.Sanitize(hull, config);
            // A clone is copied in, so the edited configuration does not share lists with clean,
            // which the summary below still reads.
            if (!Edit(hull, c => CopyInto(c, clean.Clone(), storageOnly, "a share code")))
            {
                return;
            }
            Toast(storageOnly
                ? "Loaded the storage racks of the share code."
                : "Loaded the share code: " + CustomLoadouts.Summary(clean) + ".");
        }

        // A destructive pick asks twice: the first click only arms it.
        private static bool Asking(int slot, string action)
        {
            // Armed for eight seconds of unscaled time. For example, armed at 10.0 and clicked
            // again at 17.9 confirms, while a click at 18.1 re-arms instead.
            return _askSlot == slot && _askAction == action && Time.unscaledTime - _askSince < 8f;
        }

        private static bool Confirmed(int slot, string action)
        {
            // A confirmed click disarms by setting the slot to 0, so a third click arms again
            // rather than acting twice.
            if (Asking(slot, action))
            {
                _askSlot = 0;
                return true;
            }
            // Any other slot or action re-arms with the new target, which cancels an earlier armed
            // one.
            _askSlot = slot;
            _askAction = action;
            _askSince = Time.unscaledTime;
            return false;
        }

        private static void SaveToSlot(HullInfo hull, int slot)
        {
            // Saves what is shown, not only what is stored, so a host's unsent room CUSTOM is
            // saved as it looks.
            var config = CustomLoadouts.ConfigToShow(hull); // What is on screen may not be in the file yet (host's own CUSTOM).
            if (!SavedLoadouts.Save(hull, slot, config))
            {
                Toast("Not saved: your saved loadouts file couldn't be read when the game started (see the BepInEx log).");
                return;
            }
            Toast("Saved to slot " + slot + ": " + CustomLoadouts.Summary(config) + ".");
        }

        private static string SavedDetail(SavedLoadouts.Saved saved)
        {
            return "Saved " + saved.SavedAt + "  ·  " + CustomLoadouts.Summary(saved.Config);
        }

        /// <summary>
        /// Offers every source for replacing the CUSTOM: a pasted share code, following ship 1,
        /// other ships of the same team, the player's own file, saved slots, the game's presets and
        /// empty options. The storageOnly flag limits each source to the racks.
        /// </summary>
        private static void OpenLoadPicker(HullInfo hull, bool storageOnly)
        {
            var entries = new List<PickerPanel.Entry>
            {
                new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "PASTE A SHARE CODE",
                    Detail = storageOnly
                        ? "The storage racks of a share code you copied."
                        : "A loadout someone shared: copy their code, then pick this. Only what fits this ship comes in.",
                    Tag = "PASTE",
                    OnPick = () => PasteShareCode(hull, storageOnly)
                }
            };
            var ship = CustomLoadouts.TerminalShip;
            // Following ship 1 is offered only for a second or later ship outside team matches.
            if (ship >= 2 && !FleetLink.IsTeamMatch)
            {
                var follows = CustomLoadouts.FollowsShip1(hull, ship);
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "SAME AS SHIP 1",
                    Detail = FleetLink.ShipName(ship) + " uses ship 1's CUSTOM loadout and follows its changes.",
                    Current = follows,
                    Tag = follows ? "NOW" : "",
                    OnPick = follows ? new Action(() => { }) : () => FollowShip1(hull)
                });
            }
            for (var other = 1; other <= FleetLink.ShipCount; other++)
            {
                // Only ships of the same team are offered, and the terminal's own ship is skipped.
                if (other == ship || FleetLink.TeamNameOfShip(other) != FleetLink.TeamNameOfShip(ship))
                {
                    continue;
                }
                var from = other;
                var name = FleetLink.ShipName(from);
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = name + "'S CUSTOM",
                    Detail = storageOnly
                        ? "Copy " + name + "'s storage racks once."
                        : "Copy " + name + "'s CUSTOM loadout once, then change what you like.",
                    OnPick = () =>
                    {
                        // The other ship's CUSTOM is read at pick time, not when the list opens. A
                        // null result does nothing.
                        var source = CustomLoadouts.LayoutOf(hull, from);
                        if (source != null)
                        {
                            Edit(hull, c => CopyInto(c, source.Clone(), storageOnly, name + "'s CUSTOM"));
                        }
                    }
                });
            }
            // Offered when edits go to the host, so the player's own file can be copied into the
            // room's CUSTOM.
            if (CustomLoadouts.EditsGoToHost(hull))
            {
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "YOUR OWN CUSTOM",
                    Detail = storageOnly
                        ? "Copy the storage racks of the CUSTOM loadout saved on your PC."
                        : "Copy the CUSTOM loadout saved on your PC into the room's.",
                    OnPick = () => Edit(hull, c => CopyInto(c, LoadoutStore.Get(hull, CustomLoadouts.TerminalShip).Clone(), storageOnly, "your own CUSTOM"))
                });
            }
            var saved = SavedLoadouts.All(hull);
            foreach (var entry in saved)
            {
                var chosen = entry;
                entries.Add(new PickerPanel.Entry
                {
                    Name = "SLOT " + entry.Slot,
                    Detail = SavedDetail(entry),
                    Category = "SAVED",
                    OnPick = () => Edit(hull, c => CopyInto(c, chosen.Config.Clone(), storageOnly, "saved loadout " + chosen.Slot))
                });
            }
            if (saved.Count == 0)
            {
                entries.Add(new PickerPanel.Entry
                {
                    Name = "NOTHING SAVED YET",
                    Detail = "Use SAVE LOADOUT to keep a CUSTOM loadout of this ship on your PC.",
                    Category = "SAVED",
                    Enabled = false
                });
            }
            foreach (var preset in hull.Presets)
            {
                var def = preset;
                // Presets among the hull's regular ones go under TERMINAL LOADOUTS, and all others
                // under CHALLENGE AND OTHER.
                var isTerminal = hull.RegularPresets.Contains(preset);
                string summary;
                try
                {
                    var layout = preset.Asset.ShipLoadout;
                    summary = layout.Sockets.Count(e => e != null && e.Module != null && !e.Module.IsNull) + " modules  ·  " +
                        layout.GetAllResourceInfos(true).Count + " stored items";
                }
                catch
                {
                    summary = "";
                }
                entries.Add(new PickerPanel.Entry
                {
                    Name = LoadoutStore.PresetName(preset).ToUpperInvariant(),
                    Detail = summary,
                    Category = isTerminal ? "TERMINAL LOADOUTS" : "CHALLENGE AND OTHER",
                    OnPick = () => Edit(hull, c =>
                    {
                        // Storage always comes from the preset. Slots, contents, homunculus and
                        // CopiedFrom come only on a full load, and alloys and fabricator level are
                        // kept.
                        var config = LoadoutStore.FromGameLoadout(hull, def);
                        c.Storage = config.Storage;
                        if (!storageOnly)
                        {
                            c.Slots = config.Slots;
                            c.Contents = config.Contents;
                            c.Homunculus = config.Homunculus;
                            c.CopiedFrom = config.CopiedFrom;
                        }
                    })
                });
            }
            if (!storageOnly)
            {
                entries.Add(new PickerPanel.Entry
                {
                    Name = "EMPTY ALL HARDPOINTS",
                    Detail = "Take every module and weapon off the ship.",
                    Category = "EMPTY",
                    OnPick = () => Edit(hull, c => { c.Slots.Clear(); c.Contents.Clear(); })
                });
                entries.Add(new PickerPanel.Entry
                {
                    Name = "EMPTY ALL STORAGE RACKS",
                    Detail = "Start with nothing on the racks.",
                    Category = "EMPTY",
                    OnPick = () => Edit(hull, c => EmptyStorage(c))
                });
                entries.Add(new PickerPanel.Entry
                {
                    Name = "EMPTY EVERYTHING",
                    Detail = "No modules, nothing in storage, standard homunculus.",
                    Category = "EMPTY",
                    OnPick = () => Edit(hull, c => { c.Slots.Clear(); c.Contents.Clear(); EmptyStorage(c); c.Homunculus = ""; })
                });
            }
            OpenPicker(storageOnly ? "LOAD STORAGE RACKS" : "LOAD LOADOUT",
                storageOnly
                    ? "Fill the racks from one of your saved loadouts or one of the game's loadouts."
                    : "Replace your CUSTOM loadout with one you saved, one of the game's loadouts, or an empty ship, then change what you like.",
                entries,
                saved.Count > 0 ? "SAVED" : null);
        }

        /// <summary>
        /// Storage is always copied. Slots, contents, homunculus, alloys, fabricator level and a
        /// CopiedFrom label are copied only on a full load. A null source contents becomes an empty
        /// dictionary. Callers pass clones, so the target never shares lists with the source.
        /// </summary>
        private static void CopyInto(HullConfig target, HullConfig source, bool storageOnly, string name)
        {
            target.Storage = source.Storage;
            if (!storageOnly)
            {
                target.Slots = source.Slots;
                target.Contents = source.Contents ?? new SortedDictionary<int, List<string>>();
                target.Homunculus = source.Homunculus;
                target.Alloys = source.Alloys;
                target.FabricatorLevel = source.FabricatorLevel;
                target.CopiedFrom = name;
            }
        }

        /// <summary>
        /// Blanks every rack slot but keeps each rack's length, so rack positions stay intact. Null
        /// racks are skipped.
        /// </summary>
        private static void EmptyStorage(HullConfig config)
        {
            foreach (var shelf in config.Storage.Values)
            {
                if (shelf == null)
                {
                    continue;
                }
                for (var i = 0; i < shelf.Count; i++)
                {
                    shelf[i] = "";
                }
            }
        }

        #endregion

        #region Storage panel

        /// <summary>Opens the storage panel over the terminal, closing whatever else is open.</summary>
        private static void OpenStorage(HullInfo hull)
        {
            // Needs an overlay host. The panel reads the shown configuration and editability
            // through delegates each time, so it follows later edits.
            var host = OverlayHost();
            if (host == null)
            {
                return;
            }
            CloseOverlays();
            _storage = new StoragePanel(host, hull, () => CustomLoadouts.ConfigToShow(hull), () => CustomLoadouts.CanEdit(hull),
                CustomLoadouts.WhyNotEditable, TeamColor(),
                NotAllowedInMatch,
                (shelf, index) => OpenItemPicker(hull, shelf, index),
                (from, fromIndex, to, toIndex, seen) => CopyStorage(hull, from, fromIndex, to, toIndex, seen),
                action =>
                {
                    if (action == "empty")
                    {
                        Edit(hull, EmptyStorage);
                    }
                    else if (action == "copy")
                    {
                        OpenLoadPicker(hull, true);
                    }
                }) { Closed = CatchUp };
            KeepToastOnTop();
        }

        // The note that tells apart picker lines sharing a name.
        private static string VariantNote(PickerPanel.Entry entry)
        {
            // Returns null for rows without a code or with an unknown one, so TellApart can leave
            // them unchanged.
            Option option;
            return string.IsNullOrEmpty(entry.Code) || !Catalog.TryGetOption(entry.Code, out option) ? null
                : Catalog.VariantNote(option);
        }

        /// <summary>
        /// True only for a known, non-empty code that the match refuses. The storage panel uses it
        /// to mark slots.
        /// </summary>
        private static bool NotAllowedInMatch(string code)
        {
            Option option;
            return !string.IsNullOrEmpty(code) && Catalog.TryGetOption(code, out option) &&
                MatchRules.WhyRefused(option) != null;
        }

        /// <summary>Item picker for a storage rack opened from the storage panel.</summary>
        private static void OpenItemPicker(HullInfo hull, ShelfInfo shelf, int index)
        {
            // Lists every visible item for one rack slot. Items the rack refuses are disabled
            // unless the AnyItemOnAnyRack setting is on.
            var config = CustomLoadouts.ConfigToShow(hull);
            List<string> slots;
            // A missing rack, or an index past its list, counts as empty, and then no EMPTY SLOT
            // row is added.
            var current = config.Storage.TryGetValue(shelf.CoreIndex, out slots) && index < slots.Count
                ? slots[index] : "";
            var entries = new List<PickerPanel.Entry>();
            if (!string.IsNullOrEmpty(current))
            {
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "EMPTY SLOT",
                    Detail = "Leave this rack slot empty.",
                    OnPick = () => SetStorage(hull, shelf, index, "")
                });
            }
            var wouldNotFit = 0;
            var relaxAll = Settings.AnyItemOnAnyRack.Value;
            foreach (var option in Catalog.ItemOptions)
            {
                if (MatchRules.Hidden(option))
                {
                    continue; // match-only options
                }
                var fits = relaxAll || Catalog.ShelfAccepts(shelf, option);
                var isCurrent = option.Code == current;
                var refusedByMatchRules = MatchRules.WhyRefused(option) != null;
                var rarity = Ui.RarityName(option.Rarity);
                // A homunculus item on a rack shows its blessing in bright text in place of
                // rarity.
                var blessing = Catalog.IsHomunculus(option.Code) ? Catalog.BlessingOf(option) : null;
                var entry = new PickerPanel.Entry
                {
                    Name = option.Name,
                    Detail = blessing ?? (option.Kind == OptionKind.WeaponCrate
                        ? "Inscribed crate: build this weapon on any free hardpoint" + (rarity.Length > 0 ? "  ·  " + rarity : "")
                        : rarity),
                    DetailBright = blessing != null,
                    Icon = option.Icon,
                    Accent = Ui.RarityColor(option.Rarity),
                    Category = option.Category,
                    Current = isCurrent,
                    Tooltip = option.Context,
                    TooltipGuid = option.Guid,
                    Code = option.Code
                };
                // Checked in order: current, then refused by the match, then does not fit. So a
                // current item is never disabled, whichever of the later checks it would fail.
                if (isCurrent)
                {
                    entry.Tag = refusedByMatchRules ? "IN THIS SLOT · NOT ALLOWED IN THIS MATCH" : "IN THIS SLOT";
                    if (refusedByMatchRules)
                    {
                        entry.TagColor = Ui.Warning;
                    }
                    entry.OnPick = () => { };
                }
                else if (refusedByMatchRules)
                {
                    entry.Enabled = false;
                    entry.Tag = "NOT ALLOWED IN THIS MATCH";
                    entry.TagColor = Ui.Warning;
                }
                else if (!fits)
                {
                    entry.Enabled = false;
                    entry.Tag = "DOESN'T FIT THIS RACK";
                    entry.TagColor = Ui.Warning;
                    // Counted only for items not already disabled for another reason. A count
                    // above zero adds the hint about the setting to the subtitle.
                    wouldNotFit++;
                }
                else
                {
                    var code = option.Code;
                    entry.OnPick = () => SetStorage(hull, shelf, index, code);
                }
                entries.Add(entry);
            }
            Option currentOption;
            var subtitle = !string.IsNullOrEmpty(current) && Catalog.TryGetOption(current, out currentOption)
                ? "Now: " + currentOption.Name + "." + BreaksRulesNote(currentOption) : "Empty.";
            if (relaxAll)
            {
                subtitle += " Any item fits any rack slot; big items can stick out of small slots.";
            }
            else if (wouldNotFit > 0)
            {
                subtitle += " Greyed-out items are ones this rack normally refuses (see the AnyItemOnAnyRack setting).";
            }
            var currentCategory = !string.IsNullOrEmpty(current) && Catalog.TryGetOption(current, out currentOption)
                ? currentOption.Category : null;
            PickerPanel.TellApart(entries, VariantNote);
            // closeOthers is false, so the storage panel stays open beneath and only a previous
            // picker closes.
            OpenPicker(shelf.Name + "  ·  SLOT " + (index + 1), subtitle, entries, currentCategory, false,
                () => OpenItemPicker(hull, shelf, index));
        }

        private static void SetStorage(HullInfo hull, ShelfInfo shelf, int index, string code)
        {
            // The rack's slot count is passed so SetRackSlot can size the rack. The stale check
            // covers only this one rack slot.
            Edit(hull, c => c.SetRackSlot(shelf.CoreIndex, shelf.Slots.Count, index, code),
                LayoutMerge.RackPart(shelf.CoreIndex, index));
        }

        /// <summary>
        /// Copies one storage rack slot into another, dragged in the storage panel.
        /// <paramref name="seen"/> is the configuration the drag saw: the copy takes what was
        /// there then, and is refused if the destination changed since.
        /// </summary>
        private static void CopyStorage(HullInfo hull, ShelfInfo from, int fromIndex,
                                        ShelfInfo to, int toIndex, HullConfig seen)
        {
            // An answer that comes back after the panel was closed or rebuilt must not act on a
            // different hull, or on destination indices into a rebuilt list.
            if (hull == null || hull != _shownHull || from == null || to == null || seen == null ||
                toIndex < 0 || toIndex >= to.Slots.Count)
            {
                return;
            }
            if (!CustomLoadouts.CanEdit(hull))
            {
                Toast(CustomLoadouts.WhyNotEditable());
                return;
            }
            // The copied item comes from the configuration the drag saw, not the current one, so
            // the source slot's later changes do not alter the copy.
            var code = LayoutMerge.StateOf(seen, hull.Sockets, LayoutMerge.RackPart(from.CoreIndex, fromIndex));
            var part = LayoutMerge.RackPart(to.CoreIndex, toIndex);
            Option option;
            // An empty or non-rack source gives no copy, silently.
            if (code.Length == 0 || !Catalog.TryGetRackOption(code, out option))
            {
                return;
            }
            var name = RichText.Plain(option.Name);
            var destination = CustomLoadouts.PartName(hull, part);
            var refusedByMatchRules = MatchRules.WhyRefused(option);
            if (refusedByMatchRules != null)
            {
                // The panel greys these out; a drag copy is refused all the same.
                Toast(name + " is NOT ALLOWED IN THIS MATCH (" + refusedByMatchRules.TrimEnd('.') +
                    "), so it wasn't copied to " + destination + ".");
                return;
            }
            if (!Settings.AnyItemOnAnyRack.Value && !Catalog.ShelfAccepts(to, option))
            {
                Toast(name + " wasn't copied to " + destination + ": DOESN'T FIT THIS RACK " +
                    "(the rack normally refuses it; see the AnyItemOnAnyRack setting).");
                return;
            }
            // Copying onto a slot that already holds the same item does nothing and shows no
            // toast.
            if (LayoutMerge.StateOf(seen, hull.Sockets, part) == code)
            {
                return;
            }
            // The drag's configuration is passed as dragged, so Edit checks the destination
            // against it rather than against the open picker's snapshot.
            Edit(hull, c => c.SetRackSlot(to.CoreIndex, to.Slots.Count, toIndex, code), seen, part);
        }

        /// <summary>Applies a CUSTOM-changing pick and refreshes the ship's screen.</summary>
        private static bool Edit(HullInfo hull, Action<HullConfig> change, params string[] parts)
        {
            // Edits without a drag, so the open picker's snapshot is the one checked. Passing no
            // parts skips the stale check altogether.
            return Edit(hull, change, null, parts);
        }

        /// <summary>
        /// <paramref name="dragged"/> marks a drag: the configuration the drag was started on,
        /// checked in place of the open list's.
        /// </summary>
        private static bool Edit(HullInfo hull, Action<HullConfig> change, HullConfig dragged, params string[] parts)
        {
            // Applies a change and redraws. It refuses when the CUSTOM cannot be edited, when the
            // picker's ship switched, or when any listed part differs from the configuration the
            // list or drag was drawn from. It returns true only when the change was sent or
            // stored.
            if (!CustomLoadouts.CanEdit(hull))
            {
                Toast(CustomLoadouts.WhyNotEditable());
                return false;
            }
            var ship = CustomLoadouts.TerminalShip;
            // Applies only to picks from a list, since a drag brings its own configuration.
            // Example: a list opened for ship 1 and picked after the terminal moved to ship 2 is
            // refused.
            if (dragged == null && _pickerSeen != null && (_pickerSeenHull != hull.ShipGuid || _pickerSeenShip != ship))
            {
                // The terminal switched ships while this list was open: the pick was meant for a
                // different ship's list than the one this changes.
                Toast("The terminal switched to another ship while this list was open, so your pick wasn't made. Pick again.");
                return false;
            }
            var seen = dragged ?? _pickerSeen; // What the open list or drag was drawn from.
            if (parts.Length > 0 && seen != null)
            {
                var now = CustomLoadouts.ConfigToShow(hull);
                // Only the parts this pick changes need to be unchanged, so an edit on another
                // part does not void it.
                var changed = parts.FirstOrDefault(p => LayoutMerge.StateOf(seen, hull.Sockets, p) !=
                                                         LayoutMerge.StateOf(now, hull.Sockets, p));
                // For example, if another player fitted a module on the same group after the list
                // opened, this pick is refused and names that player and the part. Edits elsewhere
                // pass.
                if (changed != null)
                {
                    Toast(CustomLoadouts.LastEditorOf(hull, changed) + " changed " +
                        CustomLoadouts.PartName(hull, changed) + (dragged != null
                            ? " while you were dragging, so your copy wasn't made. Have a look and drag again."
                            : " while this list was open, so your pick wasn't made. Have a look and pick again."));
                    // The storage panel is refreshed so the player sees the change that caused the
                    // refusal.
                    if (_storage != null && _storage.IsOpen)
                    {
                        _storage.Refresh();
                    }
                    return false;
                }
            }
            if (CustomLoadouts.EditsGoToHost(hull))
            {
                // A clone of what is shown is changed and sent whole. Nothing is stored locally
                // until the host answers.
                var config = CustomLoadouts.ConfigToShow(hull).Clone();
                change(config);
                if (!CustomLoadouts.SendEditToHost(hull, ship, config, false))
                {
                    Toast("Your change could not be sent to the host. Try again in a moment.");
                    return false;
                }
            }
            else
            {
                // The stored configuration is changed in place, normalized, stored, and compared
                // with the earlier clone to report the host's change.
                var config = LoadoutStore.GetForEdit(hull, ship);
                var before = config.Clone();
                change(config);
                config.Normalized();
                LoadoutStore.Set(hull, config, ship);
                CustomLoadouts.NoteHostChange(hull, ship, before, config);
                CustomLoadouts.OnEdited(hull, 0, 0, ship, null);
            }
            // Redrawn on both paths, so the terminal matches right away.
            Redisplay();
            TellIfNotChosen(hull, ship);
            return true;
        }

        /// <summary>
        /// Keys of the form "ship/hull-guid", so the notice is given once per ship and hull. It is
        /// cleared when the terminal is destroyed.
        /// </summary>
        private static readonly HashSet<string> ToldNotChosen = new HashSet<string>();

        /// <summary>
        /// An edit to a second ship's CUSTOM does not make that ship use it while the room does
        /// not: said once per ship and hull.
        /// </summary>
        private static void TellIfNotChosen(HullInfo hull, int ship)
        {
            // No notice for ship 1, when the room uses this hull, or when Add finds the key
            // already present.
            if (ship < 2 || CustomLoadouts.RoomUses(hull) || !ToldNotChosen.Add(ship + "/" + hull.ShipGuid.AsHex()))
            {
                return;
            }
            var name = FleetLink.ShipName(ship);
            Toast(name + " doesn't use this CUSTOM yet: SELECT it for " + name + " to start with your change. " +
                "Until then " + name + " starts as its FLEET row says.");
        }

        /// <summary>Ship 2 and later only: starts it with ship 1's CUSTOM.</summary>
        private static void FollowShip1(HullInfo hull)
        {
            // Only for ships 2 and later. It is sent to the host when edits go there, otherwise
            // applied directly as host, then redrawn.
            var ship = CustomLoadouts.TerminalShip;
            if (ship < 2)
            {
                return;
            }
            if (!CustomLoadouts.CanEdit(hull))
            {
                Toast(CustomLoadouts.WhyNotEditable());
                return;
            }
            if (CustomLoadouts.EditsGoToHost(hull))
            {
                if (!CustomLoadouts.SendEditToHost(hull, ship, null, true))
                {
                    Toast("Your change could not be sent to the host. Try again in a moment.");
                }
            }
            else
            {
                CustomLoadouts.FollowShip1AsHost(hull, ship);
                CustomLoadouts.OnEdited(hull, 0, 0, ship, null);
            }
            Redisplay();
        }

        /// <summary>The game refused the pick: the shown loadout is redrawn shortly after.</summary>
        public static void OnSelectRefused()
        {
            // Redrawn 50 ms later so the refused selection's state is replaced by the CUSTOM
            // drawing. Without a host, nothing is scheduled.
            var host = OverlayHost();
            if (host != null)
            {
                host.schedule.Execute(Redisplay).ExecuteLater(50);
            }
        }

        /// <summary>Redraws the shown loadout from the CUSTOM file (after a picker change).</summary>
        private static void Redisplay()
        {
            // Display is invoked with the last shown definition, and any exception is logged
            // rather than passed to the caller.
            if (_terminal == null || _shown == null || DisplayMethod == null)
            {
                return;
            }
            try
            {
                DisplayMethod.Invoke(_terminal, new object[] { _shown });
            }
            catch (Exception ex)
            {
                Log.Failure("Redrawing the loadout terminal", ex);
            }
        }

        /// <summary>
        /// Locking ignores clicks, optionally sets the text, and toggles the locked look. Unlocking
        /// restores click picking and removes the class only if this code locked the button, though
        /// the text is not put back.
        /// </summary>
        private static void LockSelect(bool locked, string text, bool lockedLook)
        {
            if (_selectButton == null)
            {
                return;
            }
            if (locked)
            {
                if (text != null)
                {
                    _selectButton.text = text;
                }
                _selectButton.pickingMode = PickingMode.Ignore;
                _selectButton.EnableInClassList(LockedClass, lockedLook);
                _selectLocked = true;
            }
            else if (_selectLocked)
            {
                _selectButton.pickingMode = PickingMode.Position;
                _selectButton.RemoveFromClassList(LockedClass);
                _selectLocked = false;
            }
        }

        #endregion

        #region Overlays

        // How to rebuild the open picker when the terminal is redrawn.
        private static Action _pickerReopen;
        /// <summary>
        /// The open picker's title. A rebuild during refresh is accepted only with the same title.
        /// </summary>
        private static string _pickerTitle;
        /// <summary>
        /// True while the reopen action runs, so OpenPicker updates the open window instead of
        /// making a new one.
        /// </summary>
        private static bool _refreshingPicker;
        /// <summary>
        /// Set by OpenPicker when a rebuild reached it. If a rebuild ended without setting this,
        /// the picker is closed.
        /// </summary>
        private static bool _pickerRefreshed;

        /// <summary>
        /// Opens a picker; closes whatever is open unless <paramref name="closeOthers"/> is
        /// false, then only an open picker is closed. While an open picker is being rebuilt,
        /// the same window is refreshed in place instead.
        /// </summary>
        private static void OpenPicker(string title, string subtitle, List<PickerPanel.Entry> entries,
                                       string tab, bool closeOthers = true, Action reopen = null)
        {
            // Creates a panel and takes the snapshot Edit later checks, together with the hull and
            // terminal ship it belongs to. Both panels' Closed callbacks are CatchUp.
            var host = OverlayHost();
            if (host == null)
            {
                return;
            }
            // During a refresh only the content and the snapshot are replaced. The window, title,
            // reopen action, hull and ship stay as they were.
            if (_refreshingPicker)
            {
                if (_picker == null || !_picker.IsOpen || title != _pickerTitle)
                {
                    return; // The one being refreshed got closed meanwhile.
                }
                _pickerRefreshed = true;
                _picker.Refresh(subtitle, entries);
                _pickerSeen = _shownHull != null ? CustomLoadouts.ConfigToShow(_shownHull).Clone() : null;
                return;
            }
            // closeOthers true closes the storage panel too. false closes only a previous picker,
            // which item pickers over the storage panel rely on.
            if (closeOthers)
            {
                CloseOverlays();
            }
            else if (_picker != null)
            {
                _picker.Close();
            }
            _pickerSeen = _shownHull != null ? CustomLoadouts.ConfigToShow(_shownHull).Clone() : null;
            _pickerSeenHull = _shownHull != null ? _shownHull.ShipGuid : GUIDUnion.Empty();
            _pickerSeenShip = CustomLoadouts.TerminalShip;
            _pickerReopen = reopen;
            _pickerTitle = title;
            _picker = new PickerPanel(host, title, subtitle, entries, tab, TeamColor()) { Closed = CatchUp };
            KeepToastOnTop();
        }

        /// <summary>
        /// Rebuilds an open picker in place after the terminal was redrawn; closes it if it can
        /// no longer be shown.
        /// </summary>
        private static void RefreshOpenPicker()
        {
            // Runs the open picker's reopen action in refresh mode. If the action did not reach
            // OpenPicker, for example because the socket's module is gone, the picker is closed
            // instead of showing stale rows.
            if (_picker == null || !_picker.IsOpen || _pickerReopen == null || _refreshingPicker)
            {
                return;
            }
            _refreshingPicker = true;
            _pickerRefreshed = false;
            try
            {
                _pickerReopen();
            }
            finally
            {
                // Reset in finally, so a throwing rebuild still leaves later OpenPicker calls
                // making new windows.
                _refreshingPicker = false;
            }
            if (!_pickerRefreshed && _picker != null)
            {
                _picker.Close();
                _picker = null;
                _pickerSeen = null;
                _pickerReopen = null;
            }
        }

        /// <summary>
        /// Closes both overlays and forgets the snapshot and reopen action, so a later Edit makes
        /// no stale check against them.
        /// </summary>
        private static void CloseOverlays()
        {
            if (_picker != null)
            {
                _picker.Close();
            }
            if (_storage != null)
            {
                _storage.Close();
            }
            _picker = null;
            _storage = null;
            _pickerSeen = null;
            _pickerReopen = null;
        }

        /// <summary>
        /// The toast is brought to the front after each new overlay, so messages are not hidden
        /// under a new panel.
        /// </summary>
        private static void KeepToastOnTop()
        {
            if (_toast != null && _toast.parent != null)
            {
                _toast.BringToFront();
            }
        }

        /// <summary>The element the terminal's overlays are added to.</summary>
        private static VisualElement OverlayHost()
        {
            // Prefers the root. Without one, it climbs from the anchor to its topmost ancestor. It
            // returns null when neither is known, and then overlays and toasts are skipped.
            var node = _root;
            if (node == null && _anchor != null)
            {
                // No root known: the anchor's topmost parent.
                node = _anchor;
                while (node.parent != null)
                {
                    node = node.parent;
                }
            }
            return node;
        }

        #endregion

        /// <summary>
        /// Logs the message and then shows it. ShowToast shows it without logging.
        /// </summary>
        public static void Toast(string message)
        {
            Log.Info(message);
            ShowToast(message);
        }

        public static void ShowToast(string message)
        {
            var host = OverlayHost();
            if (host == null)
            {
                return;
            }
            // Built once and reused. It ignores picking, so it never blocks the terminal beneath.
            if (_toast == null)
            {
                _toast = new VisualElement { name = "ShipCustomizerToast" };
                _toast.pickingMode = PickingMode.Ignore;
                _toast.style.position = Position.Absolute;
                _toast.style.left = new Length(22f, LengthUnit.Percent);
                _toast.style.right = new Length(22f, LengthUnit.Percent);
                _toast.style.top = new Length(3f, LengthUnit.Percent);
                _toast.style.backgroundColor = new Color(0.188f, 0.188f, 0.188f, 0.96f);
                Ui.Border(_toast, 2f, new Color(0.741f, 0.906f, 0.984f, 1f));
                Ui.Padding(_toast, 10f, 16f);
                _toastLabel = Ui.GameText("", "ui-text-size__medium");
                _toastLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                _toast.Add(_toastLabel);
            }
            _toastLabel.text = message;
            // Moved to the current host when that changed, for example after a new terminal's
            // root.
            if (_toast.parent != host)
            {
                host.Add(_toast);
            }
            _toast.BringToFront();
            // The version guards every started timer: an older timer must not clear a newer message.
            var version = ++_toastVersion;
            // Hidden after 3.5 seconds, but only if no newer toast started meanwhile.
            _toast.schedule.Execute(() =>
            {
                if (version == _toastVersion && _toast != null)
                {
                    _toast.RemoveFromHierarchy();
                }
            }).ExecuteLater(3500);
        }

        #region Game data report

        /// <summary>
        /// The flag is set before checking whether the report is current, so it is checked at most
        /// once per session, whether or not anything is written.
        /// </summary>
        private static void WriteReportOnce()
        {
            if (_reportWritten || Settings.WriteGameDataReport == null || !Settings.WriteGameDataReport.Value)
            {
                return;
            }
            _reportWritten = true;
            if (GameDataReport.UpToDate())
            {
                return;
            }
            var root = OverlayHost();
            if (root != null)
            {
                // Later, so the terminal is fully up first.
                root.schedule.Execute(() => GameDataReport.Write(root)).ExecuteLater(1500);
            }
            else
            {
                // Without an overlay host, the report is written at once with no root element.
                GameDataReport.Write(null);
            }
        }

        #endregion
    }
}
