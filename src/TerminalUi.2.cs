using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CG.Game;
using CG.Ship.Hull;
using CG.Ship.Modules;
using ResourceAssets;
using Photon.Pun;
using UI.ShipLoadoutTerminal;
using UI.PowerTerminal;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Drawing the loadout terminal's parts of a CUSTOM loadout (hardpoint placeholders and a toolbar
    /// of actions), and opening the pickers when a hardpoint is clicked.
    /// </summary>
    internal static class TerminalUi
    {
        /// <summary>Name of the placeholder part added to empty hardpoints, so they can be found and removed.</summary>
        private const string PlaceholderName = "ShipCustomizerEmptyHardpoint";

        private const string LockedClass = "select-displayer__locked";

        private static readonly Color Orange = new(1.0f, 0.6f, 0.2f);
        private static readonly MethodInfo DisplayMethod = AccessTools.Method(typeof(ShipLoadoutTerminal), "Display");

        private static ShipLoadoutTerminal _terminal;
        /// <summary>The terminal's own drawing root, where a full-screen overlay is added.</summary>
        private static VisualElement _root;
        private static List<SlotVE> _slots;
        private static Button _selectButton;
        private static VisualElement _anchor;
        private static ShipLoadoutDataDef _shown;
        private static HullInfo _shownHull;

        private static VisualElement _toolbar;
        private static bool _selectLocked;

        private static PickerPanel _picker;
        /// <summary>A copy of the loadout the open list started from, so a pick made from an old list (another editor changed the ship meanwhile) is refused rather than silently overwriting their change.</summary>
        private static HullConfig _pickerSeen;
        private static GUIDUnion _pickerSeenHull;
        private static int _pickerSeenShip;
        private static StoragePanel _storage;
        private static VisualElement _toast;
        private static Label _toastLabel;
        private static int _toastVersion;
        private static bool _reportWritten;
        private static Vector2 _hardpointListScroll;

        /// <summary>The slot and action waiting for a second click to confirm it.</summary>
        private static int _askSlot;
        private static string _askAction;
        private static float _askSince;

        /// <summary>Where the toolbar sits on the terminal.</summary>
        private const float ToolbarRight = 2058 - 2029;
        private const float ToolbarTop = 733 - 38;
        private const float ToolbarWidth = 362;
        private const float ToolbarHeaderHeight = 52;
        private const float ToolbarButtonHeight = 30;

        // The terminal

        /// <summary>The terminal is being drawn (when the player opens it, or switches pages on it).</summary>
        public static void OnTerminalDisplayed(ShipLoadoutTerminal terminal, ShipLoadoutDataDef def, VisualElement root)
        {
            _terminal = terminal;
            if (terminal != null && terminal.ListEntryPrefab != null)
                Ui.ListEntryTemplate = terminal.ListEntryPrefab;
            // A null root keeps the last one, so overlays still have a host.
            if (root != null)
                _root = root;
            _shown = def;
            // Null when the def is not a CUSTOM loadout the mod handles. The toolbar then removes
            // itself in UpdateToolbar.
            _shownHull = CustomLoadouts.TryGetHull(def, out var hull) ? hull : null;
            // A loadout the mod doesn't handle closes whatever was open for the last one
            if (_shownHull == null)
                CloseOverlays();
            else if (_storage != null && _storage.IsOpen)
                _storage.Refresh();
            UpdateToolbar();
            WriteReportOnce();
        }

        /// <summary>The ship list redrew its section for the selected hull (the terminal restructures when the selection changes).</summary>
        public static void OnLayoutShown(ShipLoadout loadout, ShipLoadoutDataDef data,
            List<SlotVE> slots, Button selectButton, VisualElement anchor)
        {
            _slots = slots;
            _selectButton = selectButton;
            _anchor = anchor;

            // Slot drawings that went away lose their hooks
            foreach (var gone in Hooks.Keys.Where(s => slots == null || !slots.Contains(s)).ToList())
                Hooks.Remove(gone);

            // With no slot list there is nothing to decorate, and the toolbar is left as it was.
            if (slots == null) return;

            if (CustomLoadouts.TryGetHull(data, out var hull))
            {
                _shown = data;
                _shownHull = hull;
                DecorateSlots(hull, loadout);
                // Only the host can select the loadout, unless the host shares layouts with the room
                var roomUses = CustomLoadouts.RoomUses(hull);
                // A client is locked out unless the host shares layouts. When the room uses this
                // hull the button keeps its text and normal look but ignores clicks. Otherwise it
                // reads HOST ONLY with the locked look.
                LockSelect(!PhotonNetwork.IsMasterClient && !RoomSync.HostSharesLayouts(), roomUses ? null : "HOST ONLY", !roomUses);
            }
            else
            {
                UndecorateSlots();
                // LockSelect only undoes a lock this class made, so an unlocked button is left
                // alone.
                LockSelect(false, null, false);
            }
            UpdateToolbar();
        }

        /// <summary>The whole terminal is going (closed, host left, or the object is destroyed).</summary>
        public static void OnTerminalDestroyed(ShipLoadoutTerminal terminal)
        {
            // A destroy for a terminal other than the current one is ignored, so an old terminal
            // going away doesn't wipe the live one's state.
            if (terminal != _terminal) return;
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
            // _toastLabel is left set, but ShowToast builds a new label whenever _toast is null.
            _toast = null;
            // Clearing Hooks also drops the references to the old drawings.
            Hooks.Clear(); // the portraits went with the terminal's UI
            CustomLoadouts.ResetTerminalShip();
        }

        /// <summary>
        /// Another ship in the fleet was picked: the open lists close, and the shown loadout and the
        /// toolbar follow the new ship.
        /// </summary>
        public static void OnTerminalShipChanged()
        {
            CloseOverlays();
            // Only a shown CUSTOM loadout needs a full redraw. Otherwise only the toolbar changes.
            if (_shownHull != null)
                Redisplay();
            else
                UpdateToolbar();
        }

        public static void OnLeftTerminal()
        {
            CloseOverlays();
        }

        /// <summary>
        /// The CUSTOM tile in the ship list.
        /// </summary>
        public static void BindListEntry(VisualElement item, ShipLoadoutDataDef def)
        {
            item.AddToClassList("metem-list-entry");
            item.SetEnabled(true);
            item.focusable = true;
            item.name = "CUSTOM";
            var title = item.Q<Label>("Title");
            if (title != null) title.text = "CUSTOM";
        }

        // Refreshing (another player changed the loadout)

        /// <summary>
        /// A CUSTOM loadout arrived from the host while the terminal is open: redraw the slots and the
        /// racks list.
        /// </summary>
        public static void OnLoadoutChangedRemotely()
        {
            // Called from network updates; a failure is logged rather than thrown into the caller.
            try
            {
                if (_shownHull != null) Redisplay();
                if (_storage != null && _storage.IsOpen) _storage.Refresh();
            }
            catch (Exception exception)
            {
                Log.Failure("Refreshing the loadout terminal", exception);
            }
        }

        /// <summary>
        /// A ship selection arrived from the host while the terminal is open: the ship-list tiles mark
        /// the ships somebody has picked, so they are refreshed, and the shown loadout is redrawn.
        /// </summary>
        public static void OnSelectionChangedRemotely()
        {
            try
            {
                var hub = HubShipManager.Instance;
                if (hub != null)
                    hub.NotifyShipSelected(hub.SelectedShipGuid.AsIntArray());
                if (_shownHull != null)
                    Redisplay();
            }
            catch (Exception exception)
            {
                Log.Failure("Refreshing the loadout terminal", exception);
            }
        }

        // The slots

        /// <summary>
        /// Shows every hardpoint that is fitted or could be fitted, with a placeholder on the free ones
        /// (worked out by Hardpoints.OfferedEmpty), and hooks their clicks.
        /// </summary>
        private static void DecorateSlots(HullInfo hull, ShipLoadout loadout)
        {
            // Warned once per hull. Sockets past the drawn count are never shown or hooked.
            // Example: 8 drawings for 10 sockets leaves sockets 8 and 9 out of reach here.
            if (_slots.Count < hull.Sockets.Count)
                Log.WarnOnce("slot count " + hull.ShipGuid,
                    $"The terminal draws {_slots.Count} hardpoint positions for the {hull.Name}, but the ship has {hull.Sockets.Count}; only the ones it draws can be changed.");

            HashSet<int> fitted;
            HashSet<int> offered;
            {
                // Built from the game's loadout, dropping socket ids outside the hull so none
                // indexes past the hull's sockets.
                fitted = new HashSet<int>(loadout.Sockets.Where(s => s != null && s.SocketId >= 0 && s.SocketId < hull.Sockets.Count).Select(s => s.SocketId));
                offered = Hardpoints.OfferedEmpty(hull.Sockets, fitted, _slots.Count);
            }

            // The drawing at position i stands for socket i, and that index is what a click opens.
            for (var i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot == null) continue;
                // The old placeholder is removed first so repeated redraws never stack a second
                // "+".
                RemovePlaceholder(slot);
                var is_fitted = fitted.Contains(i);
                var is_empty = offered.Contains(i);
                // A drawing neither fitted nor offered is hidden.
                slot.style.display = is_fitted || is_empty ? DisplayStyle.Flex : DisplayStyle.None;
                if (is_empty)
                {
                    var holder = slot.parent;
                    // A holder shared with a fitted drawing keeps its red or green class. Only a
                    // holder with nothing fitted loses the tint around the new placeholder.
                    var shared = holder != null && holder.Children().OfType<SlotVE>().Any(s => fitted.Contains(_slots.IndexOf(s)));
                    if (holder != null && !shared)
                    {
                        holder.RemoveFromClassList("slot-color__red");
                        holder.RemoveFromClassList("slot-color__green");
                    }
                    slot.Add(MakePlaceholder());
                }
                // Hook does nothing for a slot already hooked, so a drawing keeps the index it was
                // first hooked with.
                Hook(slot, i);
            }
        }

        /// <summary>
        /// Puts the terminal's own slots back how they were (placeholders and clicks removed) when the
        /// shown loadout isn't one the mod handles.
        /// </summary>
        private static void UndecorateSlots()
        {
            foreach (var slot in _slots)
            {
                if (slot == null) continue;
                RemovePlaceholder(slot);
                Unhook(slot);
                // A drawing with nothing in it goes back to hidden
                if (slot.childCount == 0)
                    slot.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// The "+" drawn on an empty hardpoint.
        /// </summary>
        private static VisualElement MakePlaceholder()
        {
            var box = new VisualElement { name = PlaceholderName };
            box.style.flexGrow = 1;
            box.style.width = new Length(100, LengthUnit.Percent);
            box.style.height = new Length(100, LengthUnit.Percent);
            box.style.minWidth = ToolbarButtonHeight;
            box.style.minHeight = ToolbarButtonHeight;
            box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            box.style.backgroundColor = new Color(0.03f, 0.03f, 0.03f, 0.6f);
            Ui.Border(box, 2, new Color(1f, 1f, 1f, 0.6f));
            Ui.Radius(box, 4);
            box.Add(Ui.Label("+", 26, new Color(1f, 1f, 1f, 0.9f), true));
            return box;
        }

        private static void RemovePlaceholder(SlotVE slot)
        {
            var old = slot.Q(PlaceholderName);
            old?.RemoveFromHierarchy();
        }

        private sealed class SlotHook
        {
            public Clickable Click;
            public EventCallback<PointerEnterEvent> Enter;
            public EventCallback<PointerLeaveEvent> Leave;
            public PickingMode OriginalPicking;
        }

        /// <summary>
        /// Keeps each hooked slot so it can be unhooked precisely, restoring how it picked clicks before.
        /// </summary>
        private static readonly Dictionary<SlotVE, SlotHook> Hooks = new();

        private static void Hook(SlotVE slot, int index)
        {
            // One hook per slot, so decorating again never adds a second click handler.
            if (Hooks.ContainsKey(slot)) return;
            var hook = new SlotHook { OriginalPicking = slot.pickingMode };
            // Position picking makes the drawing take pointer events. Unhook puts the earlier mode
            // back.
            slot.pickingMode = PickingMode.Position;
            hook.Click = Ui.Click(slot, () => OnSlotClicked(index));
            // Hover scales the drawing up
            hook.Enter = _ => slot.style.scale = new StyleScale(new Scale(new Vector3(1.2f, 1.2f, 1f)));
            hook.Leave = _ => slot.style.scale = new StyleScale(new Scale(Vector3.one));
            slot.RegisterCallback(hook.Enter);
            slot.RegisterCallback(hook.Leave);
            Hooks[slot] = hook;
        }

        private static void Unhook(SlotVE slot)
        {
            if (!Hooks.TryGetValue(slot, out var hook)) return;
            slot.RemoveManipulator(hook.Click);
            slot.UnregisterCallback(hook.Enter);
            slot.UnregisterCallback(hook.Leave);
            slot.pickingMode = hook.OriginalPicking;
            // StyleKeyword.Null clears the inline scale so the stylesheet's scale applies again,
            // rather than forcing 1.
            slot.style.scale = new StyleScale(StyleKeyword.Null);
            Hooks.Remove(slot);
        }

        // Change what's fitted on a hardpoint

        /// <summary>
        /// A click on a hardpoint's drawing opens that hardpoint's own list.
        /// </summary>
        private static void OnSlotClicked(int index)
        {
            OnSlotClicked(index, false);
        }

        /// <summary>
        /// Opens the list for one hardpoint; when it was picked from the hardpoints list, that list's
        /// scroll position is kept so a pick can return to the same place in it.
        /// </summary>
        private static void OnSlotClicked(int index, bool fromList)
        {
            var hull = _shownHull;
            // An index outside the hull's sockets is ignored.
            if (hull == null || index < 0 || index >= hull.Sockets.Count) return;
            if (!CustomLoadouts.CanEdit(hull)) { Toast(CustomLoadouts.WhyNotEditable()); return; }
            if (fromList && _picker != null)
                _hardpointListScroll = _picker.ScrollOffset;
            OpenSlotPicker(hull, hull.Sockets[index], fromList);
        }

        /// <summary>
        /// The hardpoint list for one hardpoint: pick what to put on it (any one that could be), or
        /// remove what's there.
        /// </summary>
        private static void OpenSlotPicker(HullInfo hull, SocketInfo socket, bool fromList)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            config.Slots.TryGetValue(socket.Index, out var fitted);
            Option current = null;
            if (fitted != null) Catalog.TryGetOption(fitted, out current);

            var entries = new List<PickerPanel.Entry>();

            if (fitted != null)
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true,
                    Name = "EMPTY THIS HARDPOINT",
                    Detail = "Take out the " + (current != null ? current.Name : "module") + " and leave the hardpoint free.",
                    OnPick = () => Edit(hull, c => { c.Slots.Remove(socket.Index); c.Contents.Remove(socket.Index); }, LayoutMerge.HardpointPart(socket.Group)),
                });

            foreach (var option in Catalog.SlotOptions)
            {
                if (MatchRules.Hidden(option)) continue;
                // Null means the option fits no hardpoint reachable from this click, so it isn't
                // listed at all.
                var target = TargetFor(option, socket, hull.Sockets, config);
                if (target == null) continue;
                var displaced = Hardpoints.Displaced(target, config.Slots.Keys);
                // Current only when the option would land on exactly the clicked hardpoint and is
                // what is fitted there.
                var isCurrent = target.Index == socket.Index && fitted == option.Code;
                var refused = MatchRules.WhyRefused(option) != null;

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
                };
                // The clash check skips every hardpoint the pick would displace. So a one-per-ship
                // module can replace another of its own type on the same hardpoints, and is only
                // blocked by one fitted elsewhere.
                var clash = SingleInstanceBlocker(option, config, displaced);
                // The order matters. The fitted module is listed as FITTED even when it is refused
                // or clashes; a refusal beats a clash; only an entry that passes both gets an
                // action.
                if (isCurrent)
                {
                    entry.Tag = refused ? "FITTED · NOT ALLOWED IN THIS MATCH" : "FITTED";
                    if (refused) entry.TagColor = Ui.Warning;
                    // The no-op still counts as an action. Opened from the hardpoints list, it
                    // gets wrapped below, so picking the fitted module just returns to that list.
                    entry.OnPick = () => { };
                }
                else if (refused)
                {
                    entry.Enabled = false;
                    entry.Tag = "NOT ALLOWED IN THIS MATCH";
                    entry.TagColor = Ui.Warning;
                }
                else if (clash != null)
                {
                    entry.Enabled = false;
                    entry.Tag = clash;
                    entry.TagColor = Ui.Warning;
                }
                else
                {
                    // The clicked hardpoint is left out because replacing what is on it is
                    // expected. Only the other hardpoints the pick would clear are named in the
                    // REPLACES tag.
                    var displacedNames = displaced
                        .Where(k => k != socket.Index)
                        .Select(k => NameOf(config.Slots[k]))
                        .ToList();
                    if (displacedNames.Count > 0)
                    {
                        entry.Tag = "REPLACES " + string.Join(", ", displacedNames.ToArray()).ToUpperInvariant();
                        entry.TagColor = Orange;
                    }
                    var chosen = option;
                    var chosenTarget = target;
                    entry.OnPick = () => Fit(hull, chosen, chosenTarget);
                }
                entries.Add(entry);
            }

            // Reached from the hardpoints list: a pick goes back to that list, at the same place in it
            if (fromList)
            {
                // Only entries with an action are wrapped. Disabled rows have none and stay as
                // they are.
                foreach (var entry in entries.Where(e => e.OnPick != null).ToList())
                {
                    var pick = entry.OnPick;
                    entry.OnPick = () =>
                    {
                        // The pick runs first, so the hardpoints list is rebuilt from the changed
                        // loadout. It is then scrolled to where the player left it.
                        pick();
                        OpenHardpointList(hull);
                        _picker?.ScrollTo(_hardpointListScroll);
                    };
                }
            }

            // A module that holds items gets a row for what it starts loaded with
            if (current != null && Catalog.ContentSlotsOf(current).Count > 0)
                entries.Insert(Math.Min(1, entries.Count), new PickerPanel.Entry
                {
                    Pinned = true, Name = "CONTENTS",
                    Detail = "What the " + current.Name + " starts loaded with" + ContentsNote(hull, config, socket.Index, current) + ".",
                    Tag = "CHOOSE", OnPick = () => OpenContentsPicker(hull, socket),
                });
            var title = SizeTitle(socket.Size);
            var note = (current != null ? "Fitted: " + current.Name + ". Pick a replacement, or empty it." : "Empty. Pick what to fit here.")
                       + " " + CustomLoadouts.PowerLine(hull, config) + ".";
            note += BreaksRulesNote(current);
            if (socket.Overlaps.Any(i => hull.Sockets[i].Size < socket.Size))
                note += " A smaller module takes one part of this hardpoint.";
            if (Settings.AllowAnySize.Value) note += " (Any size allowed: see the AllowAnySize setting.)";
            OpenPicker(title, note, entries, current?.Category);
        }

        /// <summary>
        /// Why the current option is refused in this match, as a note after the picker's text, or
        /// nothing when it's allowed.
        /// </summary>
        private static string BreaksRulesNote(Option current)
        {
            var why = current != null ? MatchRules.WhyRefused(current) : null;
            if (why != null)
                return " Not allowed in this match (" + why.TrimEnd('.') + "), so it comes off when the mission starts.";
            return "";
        }

        /// <summary>
        /// " · LOADED: …" for a module: the contents the loadout sets for it, or its usual contents
        /// when it sets none.
        /// </summary>
        private static string ContentsNote(HullInfo hull, HullConfig config, int position, Option module)
        {
            if (module == null) return "";
            List<string> chosen = null;
            // Only a non-null list stored for this position counts as an override; otherwise the
            // usual contents are named. A config without a Contents dictionary is tolerated.
            var overridden = config.Contents != null && config.Contents.TryGetValue(position, out chosen) && chosen != null;
            if (!overridden) chosen = Catalog.UsualContents(module);
            var names = new List<string>();
            foreach (var code in chosen)
            {
                if (!string.IsNullOrEmpty(code) && Catalog.TryGetOption(code, out var contained))
                    names.Add(RichText.Plain(contained.Name));
            }
            if (names.Count == 0)
                return !overridden ? "" : "  ·  LOADED: nothing";
            // Example: five names give "A, B +3".
            var listed = names.Count <= 2 ? string.Join(", ", names.ToArray()) : names[0] + ", " + names[1] + " +" + (names.Count - 2);
            return "  ·  LOADED: " + listed;
        }

        /// <summary>
        /// What a module starts loaded with: its usual contents, nothing, or each of its slots set on
        /// its own.
        /// </summary>
        private static void OpenContentsPicker(HullInfo hull, SocketInfo socket)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            // Does nothing when the hardpoint is empty or holds no hardpoint module, for example
            // after another editor changed it.
            if (!config.Slots.TryGetValue(socket.Index, out var moduleCode)
                || !Catalog.TryGetHardpointOption(moduleCode, out var module)) return;

            var slots = Catalog.ContentSlotsOf(module);
            var overridden = config.Contents.TryGetValue(socket.Index, out var have) && have != null;
            var preset = Catalog.UsualContents(module);
            var shown = overridden ? have : preset;
            var part = LayoutMerge.HardpointPart(socket.Group);
            // A new HullConfig holds no overrides, so this always gives the module's usual
            // contents.
            var usual = ContentsNote(hull, new HullConfig(), socket.Index, module);

            var entries = new List<PickerPanel.Entry>
            {
                new()
                {
                    Pinned = true, Name = "USUAL CONTENTS",
                    Detail = usual.Length > 0 ? "As the game's own loadouts load it" + usual + "." : "As the game's own loadouts load it: nothing.",
                    Current = !overridden, Tag = overridden ? "" : "NOW",
                    OnPick = () => ChangeContents(hull, socket, c => c.Contents.Remove(socket.Index), part),
                },
                new()
                {
                    Pinned = true, Name = "EMPTY",
                    Detail = "Start with nothing loaded.",
                    Current = overridden && have.All(string.IsNullOrEmpty),
                    OnPick = () => ChangeContents(hull, socket, c => c.Contents[socket.Index] = Enumerable.Repeat("", slots.Count).ToList(), part),
                },
            };

            for (var slotIndex = 0; slotIndex < slots.Count; slotIndex++)
            {
                var index = slotIndex;
                Option contained = null;
                // The shown list can be shorter than the slot count. Positions past its end show
                // as empty.
                var filled = slotIndex < shown.Count && !string.IsNullOrEmpty(shown[slotIndex]) && Catalog.TryGetOption(shown[slotIndex], out contained);
                var refused = filled ? MatchRules.WhyRefused(contained) : null;
                entries.Add(new PickerPanel.Entry
                {
                    Name = "SLOT " + (slotIndex + 1) + "  ·  " + Catalog.KindOf(slots[slotIndex]),
                    Detail = filled ? contained.Name + (refused != null ? "  ·  not allowed in this match" : "") : "Empty",
                    Icon = filled ? contained.Icon : null,
                    Accent = filled ? Ui.RarityColor(contained.Rarity) : Ui.TextDim,
                    Tag = refused != null ? "NOT ALLOWED" : "CHANGE",
                    TagColor = refused != null ? Ui.Warning : Ui.Gold,
                    Tooltip = filled ? contained.Context : null,
                    TooltipGuid = filled ? contained.Guid : GUIDUnion.Empty(),
                    OnPick = () => OpenContentItemPicker(hull, socket, index),
                });
            }
            if (slots.Count == 0)
                entries.Add(new PickerPanel.Entry { Name = "NO ITEM SLOTS", Detail = "The " + module.Name + " doesn't hold any items.", Info = true });

            var note = "What the " + module.Name + " starts loaded with. Each slot only takes what fits it" + (overridden ? "." : "; now its usual contents.")
                       + (MatchRules.InMatch ? " In a Fleet Battle the match rules apply too." : "");
            OpenPicker("CONTENTS · " + RichText.Plain(module.Name).ToUpperInvariant(), note, entries, null);
        }

        /// <summary>
        /// One storage slot of a module: only the items that fit it, or empty.
        /// </summary>
        private static void OpenContentItemPicker(HullInfo hull, SocketInfo socket, int slotIndex)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            if (!config.Slots.TryGetValue(socket.Index, out var moduleCode)
                || !Catalog.TryGetHardpointOption(moduleCode, out var module)) return;
            var slots = Catalog.ContentSlotsOf(module);
            // A slot index from a module that has since been replaced can be past its slots.
            if (slotIndex >= slots.Count) return;
            var slot = slots[slotIndex];
            var listed = config.Contents.TryGetValue(socket.Index, out var chosenList) && chosenList != null ? chosenList : Catalog.UsualContents(module);
            var current = slotIndex < listed.Count ? listed[slotIndex] : "";
            var part = LayoutMerge.HardpointPart(socket.Group);

            var entries = new List<PickerPanel.Entry>
            {
                new()
                {
                    Pinned = true, Name = "EMPTY SLOT", Detail = "Nothing in this slot.",
                    Current = string.IsNullOrEmpty(current),
                    OnPick = () => SetContent(hull, socket, slotIndex, "", part),
                },
            };
            foreach (var option in Catalog.ItemOptions.Where(o => o.Kind == OptionKind.Item
                                                              && !MatchRules.Hidden(o)
                                                              && Catalog.ContentSlotAccepts(slot, o)))
            {
                var isCurrent = option.Code == current;
                var refused = MatchRules.WhyRefused(option) != null;
                var itemCode = option.Code;
                var entry = new PickerPanel.Entry
                {
                    Name = option.Name,
                    Detail = Ui.RarityName(option.Rarity),
                    Icon = option.Icon,
                    Accent = Ui.RarityColor(option.Rarity),
                    Category = option.Category,
                    Current = isCurrent,
                    Tag = isCurrent
                        ? (refused ? "IN THIS SLOT · NOT ALLOWED IN THIS MATCH" : "IN THIS SLOT")
                        : (refused ? "NOT ALLOWED IN THIS MATCH" : ""),
                    TagColor = refused ? Ui.Warning : Ui.Gold,
                    Tooltip = option.Context,
                    TooltipGuid = option.Guid,
                    OnPick = () => SetContent(hull, socket, slotIndex, itemCode, part),
                };
                // A refused item that is already in the slot stays enabled, so the list still
                // shows it as current.
                if (refused && !isCurrent) entry.Enabled = false;
                entries.Add(entry);
            }

            var tab = !string.IsNullOrEmpty(current) && Catalog.TryGetOption(current, out var now) ? now.Category : null;
            OpenPicker("SLOT " + (slotIndex + 1) + "  ·  " + Catalog.KindOf(slot) + "  ·  " + RichText.Plain(module.Name).ToUpperInvariant(),
                "What this slot of the " + module.Name + " starts with: only what fits it is listed.", entries, tab);
        }

        private static void SetContent(HullInfo hull, SocketInfo socket, int slotIndex, string code, string part)
        {
            ChangeContents(hull, socket, c =>
            {
                // The module is looked up again inside the change. The change runs on whatever
                // config Edit hands it, and that can differ from the one this list was built from.
                if (!c.Slots.TryGetValue(socket.Index, out var fitted)
                    || !Catalog.TryGetHardpointOption(fitted, out var option)) return;
                var slots = Catalog.ContentSlotsOf(option);
                // The first change to one slot turns the module's usual contents into an override,
                // cut to the slot count, so the other slots keep their usual items. It is then
                // padded with "". Example: usual [a, b], 4 slots, set slot 3 to c: [a, b, "", c].
                if (!c.Contents.TryGetValue(socket.Index, out var chosen) || chosen == null)
                    c.Contents[socket.Index] = chosen = Enumerable.Take(Catalog.UsualContents(option), slots.Count).ToList();
                while (chosen.Count < slots.Count) chosen.Add("");
                // The index is checked again in case the module now has fewer slots than when the
                // list opened.
                if (slotIndex < chosen.Count) chosen[slotIndex] = code;
            }, part);
        }

        /// <summary>
        /// Applies a contents change and reopens the contents list, so it shows the new setting.
        /// </summary>
        private static void ChangeContents(HullInfo hull, SocketInfo socket, Action<HullConfig> change, string part)
        {
            Edit(hull, change, part);
            OpenContentsPicker(hull, socket);
        }

        /// <summary>The hardpoint that this module would be placed on, or null if it doesn't fit this hull.</summary>
        private static SocketInfo TargetFor(Option option, SocketInfo clicked, List<SocketInfo> sockets, HullConfig config)
        {
            // With AllowAnySize the clicked hardpoint is used whatever the option's size.
            if (Settings.AllowAnySize.Value) return clicked;
            // Without AllowAnySize, an option with no size never fits.
            if (!option.HasSize) return null;
            // Targets are limited to the hardpoints the terminal draws.
            return Hardpoints.TargetFor(option.Size, clicked, sockets, config.Slots.Keys, _slots != null ? _slots.Count : sockets.Count);
        }

        /// <summary>Why a one-per-ship module would say no here (another module of its type is fitted and wouldn't be replaced), or null.</summary>
        private static string SingleInstanceBlocker(Option option, HullConfig config, List<int> displaced)
        {
            if (!option.SingleInstance || option.ModuleType == null) return null;
            foreach (var pair in config.Slots)
            {
                if (displaced.Contains(pair.Key)) continue;
                // Fitted codes not in the catalog can't block.
                if (!Catalog.TryGetOption(pair.Value, out var fitted)) continue;
                if (fitted.ModuleType == option.ModuleType)
                    return "ONE PER SHIP";
            }
            return null;
        }

        private static string DetailFor(Option option, SocketInfo clicked, SocketInfo target)
        {
            var parts = new List<string>();
            if (option.HasSize) parts.Add(Catalog.SizeName(option.Size));
            var rarity = Ui.RarityName(option.Rarity);
            if (rarity.Length > 0) parts.Add(rarity);
            if (option.PowerMade > 0) parts.Add("MAKES " + option.PowerMade + " POWER");
            if (option.PowerUse > 0) parts.Add("POWER " + option.PowerUse);
            // The target differs from the clicked hardpoint when the module lands on an
            // overlapping one. A smaller target takes part of the clicked hardpoint; a larger one
            // takes all of it.
            if (!ReferenceEquals(target, clicked))
                parts.Add(target.Size < clicked.Size ? "takes part of this hardpoint" : "takes the whole hardpoint");
            return string.Join("  ·  ", parts.ToArray());
        }

        /// <summary>
        /// Puts the option on the target hardpoint, taking off whatever it replaces.
        /// </summary>
        private static void Fit(HullInfo hull, Option option, SocketInfo target)
        {
            Edit(hull, c =>
            {
                // Everything the target overlaps comes off with its contents. The target's own
                // contents are cleared so the new module starts with its usual load.
                foreach (var index in Hardpoints.Displaced(target, c.Slots.Keys))
                {
                    c.Slots.Remove(index);
                    c.Contents.Remove(index);
                }
                c.Slots[target.Index] = option.Code;
                c.Contents.Remove(target.Index);
            }, LayoutMerge.HardpointPart(target.Group));
        }

        private static string SizeTitle(BuildSize size)
        {
            switch (size)
            {
                case BuildSize.SMALL: return "SMALL HARDPOINT (1x1)";
                case BuildSize.MEDIUM: return "MEDIUM HARDPOINT (2x1)";
                // Any size other than small or medium is titled as large.
                default: return "LARGE HARDPOINT (2x2)";
            }
        }

        private static string NameOf(string code)
        {
            return Catalog.TryGetOption(code, out var option) ? option.Name : "module";
        }

        // The toolbar and the HARDPOINTS list

        /// <summary>
        /// The toolbar beside the ship list: a CUSTOM heading with the ship's status, and the buttons
        /// that open the lists.
        /// </summary>
        private static void UpdateToolbar()
        {
            var parent = _anchor != null ? _anchor.parent : null;
            // No CUSTOM loadout, or a section not in a tree, removes the toolbar rather than
            // leaving an old one up.
            if (_shownHull == null || parent == null)
            {
                _toolbar?.RemoveFromHierarchy();
                return;
            }
            // Built once and reused; its children are rebuilt on every update.
            if (_toolbar == null)
            {
                _toolbar = new VisualElement { name = "ShipCustomizerToolbar" };
                _toolbar.style.position = Position.Absolute;
                _toolbar.style.right = ToolbarRight;
                _toolbar.style.width = ToolbarWidth;
                _toolbar.style.flexDirection = FlexDirection.Row;
                _toolbar.style.flexWrap = Wrap.Wrap;
                _toolbar.style.justifyContent = Justify.SpaceBetween;
                // Ignoring picks lets clicks in the gaps reach the terminal underneath, while the
                // buttons still take their own.
                _toolbar.pickingMode = PickingMode.Ignore;
            }
            _toolbar.Clear();
            var hull = _shownHull;
            var config = CustomLoadouts.ConfigToShow(hull);
            var canEdit = CustomLoadouts.CanEdit(hull);
            var inMatch = MatchRules.InMatch;
            // In a match it moves up 35 to make room for the full-width rules button above the
            // heading.
            _toolbar.style.top = ToolbarTop - (inMatch ? 35f : 0f);
            if (inMatch)
            {
                // Passing false only lists the issues; the rules list passes true to take them
                // off.
                var issues = MatchRules.Check(hull, config, false).Count;
                var rules = AddToolbarButton(issues > 0 ? "BREAKS MATCH RULES (" + issues + ")" : "MATCH RULES", () => OpenRulesPicker(hull));
                rules.style.width = ToolbarWidth;
                if (issues > 0) rules.style.color = Ui.Warning;
            }
            var status = new List<string>();
            var ship = CustomLoadouts.TerminalShip;
            if (ship >= 2 || FleetLink.IsTeamMatch)
                status.Add(FleetLink.ShipName(ship));
            if (CustomLoadouts.WrongType(ship, hull) != null)
                status.Add("WRONG SHIP TYPE");
            if (!canEdit)
                status.Add("VIEW ONLY");
            else if (CustomLoadouts.EditsGoToHost(hull) || RoomSync.SharingLayouts)
                status.Add("SHARED");
            AddToolbarHeader("CUSTOM", string.Join(" · ", status.ToArray()), TeamColor() ?? Ui.Gold);
            AddToolbarButton("HARDPOINTS", () => OpenHardpointList(hull));
            AddToolbarButton("STORAGE (" + config.StoredCount + ")", () => OpenStorage(hull));
            if (canEdit)
            {
                AddToolbarButton("HOMUNCULUS", () => OpenHomunculusPicker(hull));
                AddToolbarButton("FABRICATOR", () => OpenFabricatorPicker(hull));
            }
            AddToolbarButton("SAVE LOADOUT", () => OpenSavePicker(hull));
            if (canEdit)
                AddToolbarButton("LOAD LOADOUT", () => OpenLoadPicker(hull, false));
            // The toolbar is only moved when the section's parent changed. BringToFront runs every
            // time so terminal redraws don't cover it.
            if (_toolbar.parent != parent)
            {
                _toolbar.RemoveFromHierarchy();
                parent.Add(_toolbar);
            }
            _toolbar.BringToFront();
            foreach (var child in _toolbar.Children())
                Ui.Announce(child);
        }

        /// <summary>The colour of the ship the terminal is editing, when the fleet gives it one.</summary>
        private static Color? TeamColor()
        {
            return FleetLink.ShipColor(CustomLoadouts.TerminalShip);
        }

        /// <summary>
        /// The toolbar's heading in the game's heading style, with the ship's status small on the right,
        /// and the border line under it.
        /// </summary>
        private static void AddToolbarHeader(string title, string note, Color noteColor)
        {
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.width = new Length(100, LengthUnit.Percent);
            bar.style.height = ToolbarHeaderHeight;
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.justifyContent = Justify.SpaceBetween;
            var label = Ui.GameLabel(title, "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow");
            // The heading never shrinks; a long status shrinks instead.
            label.style.flexShrink = 0;
            bar.Add(label);
            if (!string.IsNullOrEmpty(note))
            {
                // Right-aligned, so the status ends at the bar's right edge whatever the heading's width
                var status = Ui.Label(note, 17, noteColor, true);
                status.style.flexShrink = 1;
                status.style.marginLeft = 10;
                status.style.unityTextAlign = TextAnchor.MiddleRight;
                bar.Add(status);
            }
            _toolbar.Add(bar);

            var underline = new VisualElement { pickingMode = PickingMode.Ignore };
            underline.AddToClassList("metem-decorative__box-border");
            underline.style.width = new Length(100, LengthUnit.Percent);
            underline.style.height = 10;
            underline.style.marginBottom = 4;
            _toolbar.Add(underline);
        }

        private static Button AddToolbarButton(string text, Action onClick)
        {
            // The game's own small buttons, trimmed to fit two in a row
            var button = Ui.GameButton(text, onClick, "metem-button-size__small");
            // Two buttons of 178 make 356, which fits the 362-wide wrapping row with the space
            // between them.
            button.style.width = 178;
            button.style.height = ToolbarButtonHeight;
            button.style.minWidth = 0;
            button.style.minHeight = 0;
            Ui.Margin(button, 0, 0, 5, 0);
            button.style.paddingLeft = 4;
            button.style.paddingRight = 4;
            button.style.paddingTop = 0;
            button.style.paddingBottom = 0;
            button.style.fontSize = 17;
            button.style.whiteSpace = WhiteSpace.NoWrap;
            _toolbar.Add(button);
            return button;
        }

        /// <summary>
        /// Walks a legality row back to where the fix is: the hardpoint's own picker (or its contents),
        /// the rack slot's picker, the homunculus or fabricator list.
        /// </summary>
        private static void GoTo(HullInfo hull, MatchRules.Issue issue)
        {
            if (issue.Hardpoint >= 0 && issue.Hardpoint < hull.Sockets.Count)
            {
                // A Where ending in LOADED marks a contents issue, which opens the contents list
                // instead of the hardpoint's list.
                if (issue.Where.EndsWith("LOADED"))
                    OpenContentsPicker(hull, hull.Sockets[issue.Hardpoint]);
                else
                    OnSlotClicked(issue.Hardpoint);
                return;
            }
            // A rack issue needs a matching shelf and a slot of 0 or more. Otherwise the Part
            // decides: homunculus, or else the fabricator.
            var shelf = hull.Shelves.FirstOrDefault(s => s.CoreIndex == issue.Rack);
            if (shelf != null && issue.Slot >= 0)
            {
                // The racks list stays open behind the slot's picker
                OpenStorage(hull);
                // This list opens with closeOthers off, so the racks panel opened just before
                // stays behind it.
                OpenItemPicker(hull, shelf, issue.Slot);
            }
            else if (issue.Part == "homunculus")
                OpenHomunculusPicker(hull);
            else
                OpenFabricatorPicker(hull);
        }

        /// <summary>
        /// Each match-rule limit currently being broken, with where and what's over it: picking one goes
        /// to the place it's fixed; further down, the rules of this Fleet Battle.
        /// </summary>
        private static void OpenRulesPicker(HullInfo hull)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            var issues = MatchRules.Check(hull, config, false);
            var canEdit = CustomLoadouts.CanEdit(hull);
            var entries = new List<PickerPanel.Entry>();

            // Only someone who can edit gets the row that takes everything off now.
            if (issues.Count > 0 && canEdit)
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true, Name = "TAKE OFF WHAT BREAKS THE RULES",
                    Detail = "Now, instead of when the mission starts. Your saved loadouts keep everything.",
                    Tag = issues.Count + (issues.Count == 1 ? " THING" : " THINGS"), TagColor = Ui.Warning,
                    OnPick = () => Edit(hull, c => MatchRules.Check(hull, c, true)),
                });

            foreach (var issue in issues)
            {
                var pin = issue;
                entries.Add(new PickerPanel.Entry
                {
                    Name = issue.Name,
                    Detail = issue.Where + "  ·  " + issue.Why,
                    Icon = issue.Option != null ? issue.Option.Icon : null,
                    Accent = Ui.Warning,
                    Category = "BREAKS THE RULES",
                    Tag = canEdit ? "GO THERE" : "COMES OFF",
                    TagColor = Ui.Warning,
                    Info = !canEdit,
                    OnPick = () => GoTo(hull, pin),
                });
            }
            foreach (var rule in MatchRules.Describe())
                entries.Add(new PickerPanel.Entry
                {
                    Name = rule.Key, Detail = rule.Value, DetailBright = true,
                    Category = "THE RULES", Info = true,
                });

            var note = issues.Count == 0
                ? "This CUSTOM loadout keeps to the rules of this Fleet Battle."
                : "When the mission starts, the host takes off what breaks this Fleet Battle's rules" + (canEdit ? ". You can also take it off now." : ".");
            OpenPicker("MATCH RULES", note, entries, issues.Count > 0 ? "BREAKS THE RULES" : "THE RULES");
        }

        /// <summary>
        /// Every hardpoint that's fitted or could be, with what's on it (or EMPTY) and its size; picking
        /// one opens its own list.
        /// </summary>
        private static void OpenHardpointList(HullInfo hull)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            // Only the sockets the terminal draws are listed
            var drawn = _slots != null ? Math.Min(_slots.Count, hull.Sockets.Count) : hull.Sockets.Count;
            // Taken from the shown config, not the game's loadout, and limited to drawn sockets.
            var fitted = new HashSet<int>(config.Slots.Keys.Where(k => k >= 0 && k < drawn));
            var offered = Hardpoints.OfferedEmpty(hull.Sockets, fitted, drawn);
            var canEdit = CustomLoadouts.CanEdit(hull);
            var entries = new List<PickerPanel.Entry>();
            // Ordered by group, larger sizes first within a group, then by index.
            foreach (var socket in hull.Sockets
                .Where(s => fitted.Contains(s.Index) || offered.Contains(s.Index))
                .OrderBy(s => s.Group)
                .ThenByDescending(s => s.Size)
                .ThenBy(s => s.Index))
            {
                Option option = null;
                if (config.Slots.TryGetValue(socket.Index, out var code))
                    Catalog.TryGetOption(code, out option);
                var rarity = option != null ? Ui.RarityName(option.Rarity) : "";
                var refused = option != null && MatchRules.WhyRefused(option) != null;
                var chosen = socket;
                entries.Add(new PickerPanel.Entry
                {
                    Name = option != null ? option.Name : "EMPTY",
                    Detail = "HARDPOINT " + (socket.Group + 1) + "  ·  " + PositionName(hull, socket)
                             + "  ·  " + Catalog.SizeName(socket.Size) + (rarity.Length > 0 ? "  ·  " + rarity : "") + ContentsNote(hull, config, socket.Index, option),
                    Icon = option != null ? option.Icon : null,
                    Accent = option != null ? Ui.RarityColor(option.Rarity) : Ui.TextDim,
                    Tag = refused ? "NOT ALLOWED" : (!canEdit ? "" : option == null ? "+ FIT" : "CHANGE"),
                    TagColor = refused ? Ui.Warning : Ui.Gold,
                    Tooltip = option != null ? option.Context : null,
                    TooltipGuid = option != null ? option.Guid : GUIDUnion.Empty(),
                    Info = !canEdit,
                    OnPick = () => OnSlotClicked(chosen.Index, true),
                });
            }
            OpenPicker("HARDPOINTS · " + hull.Name.ToUpperInvariant(),
                (canEdit
                    ? "Pick a hardpoint to change what is fitted there. Port is the ship's left, starboard its right. "
                    : CustomLoadouts.WhyNotEditable() + " ")
                + CustomLoadouts.PowerLine(hull, config) + ".", entries, null);
        }

        /// <summary>
        /// Where the hardpoint sits on the ship: across (port, centre or starboard), and between the bow
        /// and the stern.
        /// </summary>
        private static string PositionName(HullInfo hull, SocketInfo socket)
        {
            // A socket without cells falls back to its group number.
            if (socket.Cells.Length == 0) return "HARDPOINT " + (socket.Group + 1);
            var centre = Vector3.zero;
            foreach (var c in socket.Cells) centre += c;
            centre /= socket.Cells.Length;
            // Bow and stern are taken from the z extent of every cell on the hull.
            float front = hull.Sockets.SelectMany(s => s.Cells).Min(c => c.z), back = hull.Sockets.SelectMany(s => s.Cells).Max(c => c.z);
            // Depth runs 0 at the lowest z to 1 at the highest. A hull under 0.1 deep counts as
            // 0.5, which is MIDSHIPS. Example: z from -10 to 10 with centre z 7 gives 0.85, which
            // is BOW.
            var depth = back - front > 0.1f ? (centre.z - front) / (back - front) : 0.5f;
            // Within one unit either side of x = 0 counts as centre.
            var across = centre.x < -1 ? "PORT" : (centre.x > 1 ? "STARBOARD" : "CENTRE");
            var along = depth > 0.8f ? "BOW" : (depth > 0.55f ? "FORWARD" : (depth > 0.3f ? "MIDSHIPS" : "AFT"));
            return across + ", " + along;
        }

        /// <summary>
        /// The standard homunculus and the blessed ones from the game's loadouts.
        /// </summary>
        private static void OpenHomunculusPicker(HullInfo hull)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            var entries = new List<PickerPanel.Entry>
            {
                new()
                {
                    Name = "STANDARD HOMUNCULUS", Detail = "The plain homunculus, with no loadout blessing.",
                    Current = string.IsNullOrEmpty(config.Homunculus),
                    Tag = string.IsNullOrEmpty(config.Homunculus) ? "CHOSEN" : "",
                    OnPick = () => Edit(hull, c => c.Homunculus = "", "homunculus"),
                },
            };
            foreach (var option in Catalog.HomunculusOptions)
            {
                var isCurrent = config.Homunculus == option.Code;
                var code = option.Code;
                var refused = MatchRules.WhyRefused(option) != null;
                var blessing = Catalog.BlessingOf(option);
                var entry = new PickerPanel.Entry
                {
                    Name = option.Name,
                    Detail = blessing ?? "From the game's loadouts; each blessing suits the loadout it came with.",
                    DetailBright = blessing != null,
                    Icon = option.Icon,
                    Accent = Ui.RarityColor(option.Rarity),
                    Current = isCurrent,
                    Tag = isCurrent ? (refused ? "CHOSEN · NOT ALLOWED IN THIS MATCH" : "CHOSEN") : "",
                    TagColor = refused ? Ui.Warning : Ui.Gold,
                    Tooltip = option.Context,
                    TooltipGuid = option.Guid,
                    OnPick = () => Edit(hull, c => c.Homunculus = code, "homunculus"),
                };
                if (refused && !isCurrent)
                {
                    entry.Enabled = false;
                    entry.Tag = "NOT ALLOWED IN THIS MATCH";
                }
                entries.Add(entry);
            }
            var note = "The homunculus your ship starts with in the Central Computer Cradle, with what each blessing does.";
            if (!string.IsNullOrEmpty(config.Homunculus) && Catalog.TryGetOption(config.Homunculus, out var chosen))
                note += BreaksRulesNote(chosen);
            OpenPicker("HOMUNCULUS", note, entries, null);
        }

        /// <summary>
        /// The starting alloy amounts offered.
        /// </summary>
        private static readonly int[] AlloyChoices = { 0, 50, 100, 200, 250, 300, 500, 750, 1000, 1500, 2000, 3000, 5000, 10000 };

        private static IEnumerable<int> AlloyAmounts(int current)
        {
            // The offered amounts, the current choice, and the match's cap when there is one
            var amounts = new SortedSet<int>(AlloyChoices);
            // The current amount is added so a custom value still shows as chosen. The game
            // default, -1, is offered by its own row instead.
            if (current >= 0) amounts.Add(current);
            if (FleetLink.ShipRulesActive)
            {
                var cap = FleetLink.MaxStartAlloys;
                // The cap joins the list only from 0 to 100000, which leaves out the "any alloys"
                // value.
                if (cap >= 0 && cap <= 100000) amounts.Add(cap);
            }
            return amounts;
        }

        /// <summary>
        /// How many alloys the ship starts with for its fabricator, and the fabricator's level.
        /// </summary>
        private static void OpenFabricatorPicker(HullInfo hull)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            var terminal = CustomLoadouts.TerminalShip;
            // A second ship only has its own starting alloys when the fleet can carry them
            var ship_loadout = terminal < 2 || FleetLink.ReadsShip2Alloys || FleetLink.KnowsManyShips;
            var entries = new List<PickerPanel.Entry>();
            if (ship_loadout)
            {
                // -1 stands for the game's own starting alloys.
                entries.Add(AlloyEntry(hull, -1, config.Alloys, "GAME DEFAULT", "The game's own starting alloys: a bonus from the players' ranks."));
                foreach (var amount in AlloyAmounts(config.Alloys))
                    entries.Add(AlloyEntry(hull, amount, config.Alloys, amount.ToString() + " ALLOYS",
                        amount == 0 ? "Start with none: recycle to get some." : "Spend them at the fabricator: printing and upgrades."));
            }
            var level_details = new[] { "As every run starts.", "Upgraded once: more to print, and it prints faster.", "Fully upgraded: everything it can print, at its fastest." };
            // Levels 0 to 2 index the three details above.
            for (var level = 0; level <= 2; level++)
            {
                var chosen = level;
                var level_current = config.FabricatorLevel == level;
                entries.Add(Limited(new PickerPanel.Entry
                {
                    Name = "FABRICATOR " + CustomLoadouts.FabricatorLevelName(level),
                    Detail = level_details[level], Category = "LEVEL",
                    Current = level_current, Tag = level_current ? "CHOSEN" : "",
                    OnPick = () => Edit(hull, c => c.FabricatorLevel = chosen, "fabricator"),
                }, MatchRules.FabricatorLevelAllowed(level)));
            }
            var detail = ship_loadout
                ? (terminal >= 2 ? "What " + FleetLink.ShipName(terminal) + "'s fabricator starts with" : "What the ship's fabricator starts with")
                  + ": alloys to print and upgrade with, and its level. Saved runs keep what they had."
                : FleetLink.ShipName(terminal) + "'s fabricator level. Its own starting alloys need a newer Void Crew Fleet; until then both ships start with ship 1's.";
            if (FleetLink.ShipRulesActive)
            {
                var cap = FleetLink.MaxStartAlloys;
                // A cap below 0 allows only the game's alloys; int.MaxValue allows any amount.
                var alloys_in_match = cap < 0 ? "the game's own alloys only" : (cap == int.MaxValue ? "any alloys" : "up to " + cap + " alloys");
                detail += " This match allows " + alloys_in_match + " and a fabricator up to " + CustomLoadouts.FabricatorLevelName(MatchRules.AllowedFabricatorLevel(2)) + ".";
            }
            OpenPicker("FABRICATOR", detail, entries, null);
        }

        /// <summary>
        /// A starting-alloys entry, marked when the match doesn't allow the amount.
        /// </summary>
        private static PickerPanel.Entry AlloyEntry(HullInfo hull, int amount, int currentAmount, string name, string detail)
        {
            var isCurrent = currentAmount == amount;
            return Limited(new PickerPanel.Entry
            {
                Name = name,
                Detail = detail, Category = "ALLOYS",
                Current = isCurrent, Tag = isCurrent ? "CHOSEN" : "",
                OnPick = () => Edit(hull, c => c.Alloys = amount, "alloys"),
            }, MatchRules.AlloysAllowed(amount));
        }

        /// <summary>
        /// Marks a picker entry the match doesn't allow in the warning colour; one that's the current
        /// choice stays as it is, others are greyed out.
        /// </summary>
        private static PickerPanel.Entry Limited(PickerPanel.Entry entry, bool allowed)
        {
            if (allowed) return entry;
            entry.TagColor = Ui.Warning;
            if (entry.Current)
            {
                entry.Tag = "CHOSEN · NOT ALLOWED IN THIS MATCH";
                return entry;
            }
            entry.Enabled = false;
            entry.Tag = "NOT ALLOWED IN THIS MATCH";
            return entry;
        }

        /// <summary>
        /// Putting this ship's CUSTOM loadout away in one of ten numbered slots, replacing whatever was
        /// there with a second "are you sure" click, clearing a slot the same way, and copying it as a
        /// share code.
        /// </summary>
        private static void OpenSavePicker(HullInfo hull)
        {
            var entries = new List<PickerPanel.Entry>();
            for (var slot = 1; slot <= 10; slot++)
            {
                var chosen = slot;
                var saved = SavedLoadouts.Get(hull, slot);
                // Only a filled slot asks; an empty one saves on the first click.
                var asking = saved != null && Asking(slot, "save");
                entries.Add(new PickerPanel.Entry
                {
                    Name = "SLOT " + slot, Detail = saved != null ? SavedDetail(saved) : "Empty",
                    Category = "SAVE", Tag = saved == null ? "SAVE HERE" : (asking ? "CLICK AGAIN TO REPLACE" : "REPLACE"),
                    TagColor = saved == null ? Ui.Gold : (asking ? Ui.Warning : Orange),
                    OnPick = () =>
                    {
                        // The first click on a filled slot only arms the confirmation and reopens
                        // the list with the CLICK AGAIN tag. A second click within 8 seconds
                        // saves.
                        if (saved != null && !Confirmed(chosen, "save")) { OpenSavePicker(hull); return; }
                        SaveToSlot(hull, chosen);
                    },
                });
            }
            foreach (var slot in SavedLoadouts.All(hull))
            {
                var chosen = slot.Slot;
                var asking = Asking(chosen, "clear");
                entries.Add(new PickerPanel.Entry
                {
                    Name = "CLEAR SLOT " + slot.Slot, Detail = SavedDetail(slot),
                    Category = "CLEAR", Tag = asking ? "CLICK AGAIN TO CLEAR" : "",
                    TagColor = Ui.Warning,
                    OnPick = () =>
                    {
                        if (!Confirmed(chosen, "clear")) { OpenSavePicker(hull); _picker?.ScrollTo(Vector2.zero); return; }
                        SavedLoadouts.Clear(hull, chosen);
                        Toast("Slot " + chosen + " is empty again.");
                    },
                });
            }
            // Inserted after the slots are built so it sits first.
            entries.Insert(0, new PickerPanel.Entry
            {
                Pinned = true, Name = "COPY AS A SHARE CODE", Tag = "COPY",
                Detail = "A line of text with this whole loadout, to paste in a chat or on a forum. Anyone with Ship Customizer brings it in with LOAD LOADOUT.",
                OnPick = () => CopyShareCode(hull),
            });
            OpenPicker("SAVE LOADOUT · " + hull.Name.ToUpperInvariant(),
                "Keep this CUSTOM loadout on your PC, then bring it back in any later match with LOAD LOADOUT (on a " + hull.Name + "), or share it as a code.",
                entries, "SAVE");
        }

        /// <summary>
        /// Puts this ship's whole CUSTOM loadout on the clipboard as one line, for pasting in a chat or
        /// on a forum.
        /// </summary>
        private static void CopyShareCode(HullInfo hull)
        {
            var code = ShareCodes.Make(hull.ShipGuid.AsHex(), CustomLoadouts.ConfigToShow(hull));
            GUIUtility.systemCopyBuffer = code;
            Toast("Share code copied (" + code.Length + " characters). Paste it anywhere; LOAD LOADOUT > PASTE A SHARE CODE brings it in on a " + hull.Name + ".");
        }

        /// <summary>Loading a share code from the clipboard, refused with the reason when there's nothing to read, it's for another ship, or the loadout can't be edited.</summary>
        private static void PasteShareCode(HullInfo hull, bool storageOnly)
        {
            if (!CustomLoadouts.CanEdit(hull)) { Toast(CustomLoadouts.WhyNotEditable()); return; }
            // The clipboard text is read as a code; its own error text goes in the toast.
            if (!ShareCodes.TryRead(GUIUtility.systemCopyBuffer, out var guid, out var code, out var error))
            { Toast("Nothing was loaded: " + error + "."); return; }
            // Compared as hex strings against this hull's GUID.
            if (guid != hull.ShipGuid.AsHex())
            { Toast("That share code is for " + (Catalog.TryGetHull(new GUIDUnion(guid), out var other) ? "the " + other.Name : "another ship") + ": pick that ship first."); return; }
            // Sanitized against this hull before copying, so only what fits this ship comes in.
            var clean = CustomLoadouts.Sanitize(hull, code);
            Edit(hull, c => CopyInto(c, clean.Clone(), storageOnly, "a share code"));
            Toast(storageOnly ? "Loaded the storage racks of the share code." : "Loaded the share code: " + CustomLoadouts.Summary(clean) + ".");
        }

        private static bool Asking(int slot, string action)
        {
            // A confirmation lasts 8 seconds of unscaled time, so a paused or slowed game doesn't
            // stretch it. It belongs to one slot and one action, so arming "save" on slot 3
            // doesn't confirm "clear" on slot 3.
            return _askSlot == slot && _askAction == action && Time.unscaledTime - _askSince < 8;
        }

        private static bool Confirmed(int slot, string action)
        {
            // Zero is never a slot number, so resetting to 0 disarms the confirmation after it is
            // used once.
            if (Asking(slot, action)) { _askSlot = 0; return true; }
            _askSlot = slot;
            _askAction = action;
            _askSince = Time.unscaledTime;
            return false;
        }

        private static void SaveToSlot(HullInfo hull, int slot)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            SavedLoadouts.Save(hull, slot, config);
            Toast("Saved to slot " + slot + ": " + CustomLoadouts.Summary(config) + ".");
        }

        private static string SavedDetail(SavedLoadouts.Saved saved)
        {
            return "Saved " + saved.SavedAt + "  ·  " + CustomLoadouts.Summary(saved.Config);
        }

        /// <summary>
        /// Replacing the current layout with one you saved, a game loadout, or an empty ship, after which
        /// it can be changed. In storage mode only the racks change.
        /// </summary>
        private static void OpenLoadPicker(HullInfo hull, bool storageOnly)
        {
            var entries = new List<PickerPanel.Entry>
            {
                new()
                {
                    Pinned = true, Name = "PASTE A SHARE CODE",
                    Detail = storageOnly ? "The storage racks of a share code you copied." : "A loadout someone shared: copy their code, then pick this. Only what fits this ship comes in.",
                    Tag = "PASTE", OnPick = () => PasteShareCode(hull, storageOnly),
                },
            };
            var terminal = CustomLoadouts.TerminalShip;
            // Another ship of the fleet can go back to following ship 1's layout
            if (terminal >= 2 && !FleetLink.IsTeamMatch)
            {
                var linked = CustomLoadouts.FollowsShip1(hull, terminal);
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true, Name = "SAME AS SHIP 1",
                    Detail = FleetLink.ShipName(terminal) + " uses ship 1's CUSTOM loadout and follows its changes.",
                    Current = linked,
                    Tag = linked ? "NOW" : "",
                    OnPick = linked ? (Action)(() => { }) : () => FollowShip1(hull),
                });
            }
            for (var ship = 1; ship <= FleetLink.ShipCount; ship++)
            {
                // Only other ships of the same team are offered as sources.
                if (ship == terminal || FleetLink.TeamNameOfShip(ship) != FleetLink.TeamNameOfShip(terminal)) continue;
                var from = ship;
                var name = FleetLink.ShipName(from);
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true, Name = name + "'S CUSTOM",
                    Detail = storageOnly ? "Copy " + name + "'s storage racks once." : "Copy " + name + "'s CUSTOM loadout once, then change what you like.",
                    OnPick = () =>
                    {
                        var source = CustomLoadouts.LayoutOf(hull, from);
                        // A ship without a CUSTOM layout of this hull gives nothing to copy.
                        if (source != null) Edit(hull, c => CopyInto(c, source.Clone(), storageOnly, name + "'s CUSTOM"));
                    },
                });
            }
            // When edits go to the host, the loadout saved on this PC can be copied into the room's
            if (CustomLoadouts.EditsGoToHost(hull))
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true, Name = "YOUR OWN CUSTOM",
                    Detail = storageOnly ? "Copy the storage racks of the CUSTOM loadout saved on your PC." : "Copy the CUSTOM loadout saved on your PC into the room's.",
                    OnPick = () => Edit(hull, c => CopyInto(c, LoadoutStore.Get(hull, CustomLoadouts.TerminalShip).Clone(), storageOnly, "your own CUSTOM")),
                });
            var saved = SavedLoadouts.All(hull);
            foreach (var slot in saved)
            {
                var chosen = slot;
                entries.Add(new PickerPanel.Entry
                {
                    Name = "SLOT " + slot.Slot, Detail = SavedDetail(slot), Category = "SAVED",
                    OnPick = () => Edit(hull, c => CopyInto(c, chosen.Config.Clone(), storageOnly, "saved loadout " + chosen.Slot)),
                });
            }
            if (saved.Count == 0)
                entries.Add(new PickerPanel.Entry { Name = "NOTHING SAVED YET", Detail = "Use SAVE LOADOUT to keep a CUSTOM loadout of this ship on your PC.", Category = "SAVED", Enabled = false });

            foreach (var preset in hull.Presets)
            {
                var source = preset;
                var regular = hull.RegularPresets.Contains(preset);
                string detail;
                // A game loadout that fails to read still gets a row, just with no detail.
                try
                {
                    var layout = preset.Asset.ShipLoadout;
                    detail = layout.Sockets.Count(e => e != null && e.Module != null && !e.Module.IsNull) + " modules  ·  "
                             + layout.GetAllResourceInfos(true).Count + " stored items";
                }
                catch { detail = ""; }
                entries.Add(new PickerPanel.Entry
                {
                    Name = LoadoutStore.PresetName(preset).ToUpperInvariant(), Detail = detail,
                    Category = regular ? "TERMINAL LOADOUTS" : "CHALLENGE AND OTHER",
                    OnPick = () => Edit(hull, c => {
                        // A game loadout always replaces the racks; the rest only when not in
                        // storage mode. Alloys and fabricator level are left as they were, unlike
                        // CopyInto.
                        var preset_config = LoadoutStore.FromGameLoadout(hull, source);
                        c.Storage = preset_config.Storage;
                        if (storageOnly) return;
                        c.Slots = preset_config.Slots;
                        c.Contents = preset_config.Contents;
                        c.Homunculus = preset_config.Homunculus;
                        c.CopiedFrom = preset_config.CopiedFrom;
                    }),
                });
            }
            if (!storageOnly)
            {
                entries.Add(new PickerPanel.Entry
                {
                    Name = "EMPTY ALL HARDPOINTS", Detail = "Take every module and weapon off the ship.", Category = "EMPTY",
                    OnPick = () => Edit(hull, c => { c.Slots.Clear(); c.Contents.Clear(); }),
                });
                entries.Add(new PickerPanel.Entry
                {
                    Name = "EMPTY ALL STORAGE RACKS", Detail = "Start with nothing on the racks.", Category = "EMPTY",
                    OnPick = () => Edit(hull, EmptyStorage),
                });
                entries.Add(new PickerPanel.Entry
                {
                    Name = "EMPTY EVERYTHING", Detail = "No modules, nothing in storage, standard homunculus.", Category = "EMPTY",
                    OnPick = () => Edit(hull, c => { c.Slots.Clear(); c.Contents.Clear(); EmptyStorage(c); c.Homunculus = ""; }),
                });
            }
            OpenPicker(storageOnly ? "LOAD STORAGE RACKS" : "LOAD LOADOUT",
                storageOnly
                    ? "Fill the racks from one of your saved loadouts or one of the game's loadouts."
                    : "Replace your CUSTOM loadout with one you saved, one of the game's loadouts, or an empty ship, then change what you like.",
                entries, saved.Count > 0 ? "SAVED" : null);
        }

        /// <summary>
        /// Copying another loadout into the layout being edited: the whole layout by default, or only the
        /// storage racks for "LOAD STORAGE RACKS". A whole copy records where it came from.
        /// </summary>
        private static void CopyInto(HullConfig target, HullConfig source, bool storageOnly, string name)
        {
            // Storage is copied in both modes; everything after the return is for a whole copy
            // only.
            target.Storage = source.Storage;
            if (storageOnly) return;
            target.Slots = source.Slots;
            // A source without contents leaves an empty dictionary, so later code can use Contents
            // without a null check. Slots and Storage are taken as they come.
            target.Contents = source.Contents ?? new SortedDictionary<int, List<string>>();
            target.Homunculus = source.Homunculus;
            target.Alloys = source.Alloys;
            target.FabricatorLevel = source.FabricatorLevel;
            target.CopiedFrom = name;
        }

        /// <summary>Marks every rack slot empty, whatever was on it.</summary>
        private static void EmptyStorage(HullConfig config)
        {
            // Rack lengths stay the same and every entry becomes ""; null shelves are skipped.
            foreach (var shelf in config.Storage.Values)
                if (shelf != null)
                    for (var i = 0; i < shelf.Count; i++)
                        shelf[i] = "";
        }

        // The storage racks

        /// <summary>
        /// The ship's storage racks with what's in each slot: clicking a slot opens what it can hold; the
        /// panel can also empty the racks or load them from another loadout. Kept up to date while it's
        /// open.
        /// </summary>
        private static void OpenStorage(HullInfo hull)
        {
            var overlay = OverlayHost();
            if (overlay == null) return;
            // Only one overlay at a time: any open list and an earlier racks panel close first.
            CloseOverlays();
            // The config is passed as a function so every refresh reads the loadout as it is then.
            _storage = new StoragePanel(overlay, hull, () => CustomLoadouts.ConfigToShow(hull),
                () => CustomLoadouts.CanEdit(hull), CustomLoadouts.WhyNotEditable, TeamColor(),
                NotAllowedInMatch,
                (shelf, index) => OpenItemPicker(hull, shelf, index), action =>
                {
                    if (action == "empty") Edit(hull, EmptyStorage);
                    else if (action == "copy") OpenLoadPicker(hull, true);
                });
        }

        /// <summary>Whether the item with this code is refused by the match rules.</summary>
        private static bool NotAllowedInMatch(string code)
        {
            return !string.IsNullOrEmpty(code) && Catalog.TryGetOption(code, out var option) && MatchRules.WhyRefused(option) != null;
        }

        /// <summary>One rack slot: only the items that fit its kind, unless any item is allowed on any rack.</summary>
        private static void OpenItemPicker(HullInfo hull, ShelfInfo shelf, int index)
        {
            var config = CustomLoadouts.ConfigToShow(hull);
            // A missing shelf or a list shorter than the index reads as empty.
            var current = config.Storage.TryGetValue(shelf.CoreIndex, out var list) && index < list.Count ? list[index] : "";

            var entries = new List<PickerPanel.Entry>();
            if (!string.IsNullOrEmpty(current))
                entries.Add(new PickerPanel.Entry
                {
                    Pinned = true, Name = "EMPTY SLOT", Detail = "Leave this rack slot empty.",
                    OnPick = () => SetStorage(hull, shelf, index, ""),
                });

            // Counts only rack misfits, to decide whether to explain greyed-out items.
            var refused = 0;
            var anyItem = Settings.AnyItemOnAnyRack.Value;
            foreach (var option in Catalog.ItemOptions)
            {
                if (MatchRules.Hidden(option)) continue;
                var fits = anyItem || Catalog.ShelfAccepts(shelf, option);
                var isCurrent = option.Code == current;
                var matchRefused = MatchRules.WhyRefused(option) != null;
                var rarity = Ui.RarityName(option.Rarity);
                // A homunculus shows its blessing; other items show their rarity
                var blessing = Catalog.IsHomunculus(option.Code) ? Catalog.BlessingOf(option) : null;
                var entry = new PickerPanel.Entry
                {
                    Name = option.Name,
                    Detail = blessing ?? (option.Kind == OptionKind.WeaponCrate ? "Inscribed crate: build this weapon on any free hardpoint" + (rarity.Length > 0 ? "  ·  " + rarity : "") : rarity),
                    DetailBright = blessing != null,
                    Icon = option.Icon,
                    Accent = Ui.RarityColor(option.Rarity),
                    Category = option.Category,
                    Current = isCurrent,
                    Tooltip = option.Context,
                    TooltipGuid = option.Guid,
                };
                if (isCurrent)
                {
                    entry.Tag = matchRefused ? "IN THIS SLOT · NOT ALLOWED IN THIS MATCH" : "IN THIS SLOT";
                    if (matchRefused) entry.TagColor = Ui.Warning;
                    entry.OnPick = () => { };
                }
                else if (matchRefused)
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
                    refused++;
                }
                else
                {
                    var code = option.Code;
                    entry.OnPick = () => SetStorage(hull, shelf, index, code);
                }
                entries.Add(entry);
            }

            var note = (string.IsNullOrEmpty(current) || !Catalog.TryGetOption(current, out var now) ? "Empty." : "Now: " + now.Name + "." + BreaksRulesNote(now));
            if (anyItem) note += " Any item fits any rack slot; big items can stick out of small slots.";
            else if (refused > 0) note += " Greyed-out items are ones this rack normally refuses (see the AnyItemOnAnyRack setting).";
            var tab = !string.IsNullOrEmpty(current) && Catalog.TryGetOption(current, out var chosen) ? chosen.Category : null;
            // The racks panel stays open behind this list.
            OpenPicker(shelf.Name + "  ·  SLOT " + (index + 1), note, entries, tab, closeOthers: false);
        }

        private static void SetStorage(HullInfo hull, ShelfInfo shelf, int index, string code)
        {
            Edit(hull, c =>
            {
                if (!c.Storage.TryGetValue(shelf.CoreIndex, out var list) || list == null)
                    c.Storage[shelf.CoreIndex] = list = new List<string>();
                while (list.Count < shelf.Slots.Count) list.Add("");
                list[index] = code;
            }, LayoutMerge.RackPart(shelf.CoreIndex, index));
        }

        // Writing the layout out

        /// <summary>
        /// Every change to the loadout: sent to the host, who answers with the result, or made here when
        /// this PC keeps the loadout. A pick made from a list whose parts another editor changed while it
        /// was open is refused.
        /// </summary>
        private static void Edit(HullInfo hull, Action<HullConfig> change, params string[] parts)
        {
            if (!CustomLoadouts.CanEdit(hull)) { Toast(CustomLoadouts.WhyNotEditable()); return; }
            var ship = CustomLoadouts.TerminalShip;
            // The stale-list check runs only when the change names its parts and the copy kept by
            // OpenPicker is of this same hull and ship. Edits with no parts (whole-loadout loads,
            // taking off what breaks the rules, emptying) are never refused.
            if (parts.Length > 0 && _pickerSeen != null && _pickerSeenHull == hull.ShipGuid && _pickerSeenShip == ship)
            {
                var still = CustomLoadouts.ConfigToShow(hull);
                // Each named part's state is compared between the copy the open list started from
                // and the loadout as it is now. The first part that differs is the one named in
                // the message.
                var changed = parts.FirstOrDefault(p => LayoutMerge.StateOf(_pickerSeen, hull.Sockets, p) != LayoutMerge.StateOf(still, hull.Sockets, p));
                if (changed != null)
                {
                    Toast(CustomLoadouts.LastEditorOf(hull, changed) + " changed " + CustomLoadouts.PartName(hull, changed) + " while this list was open, so your pick wasn't made. Have a look and pick again.");
                    if (_storage != null && _storage.IsOpen) _storage.Refresh();
                    return;
                }
            }
            if (CustomLoadouts.EditsGoToHost(hull))
            {
                // The shown loadout with the change made, sent to the host
                var candidate = CustomLoadouts.ConfigToShow(hull).Clone();
                change(candidate);
                // A failed send only shows a toast. The shown loadout stays as it was, so the
                // player can pick again.
                if (!CustomLoadouts.SendEditToHost(hull, ship, candidate, false))
                    Toast("Your change could not be sent to the host. Try again in a moment.");
            }
            else
            {
                var original = LoadoutStore.GetForEdit(hull, ship);
                // The copy is taken before the change so NoteHostChange gets the before and after
                // states.
                var before = original.Clone();
                change(original);
                // The loadout is normalized after the change and before it is stored, so it is
                // never stored in its raw edited form.
                original.Normalized();
                LoadoutStore.Set(hull, original, ship);
                CustomLoadouts.NoteHostChange(hull, ship, before, original);
                CustomLoadouts.OnEdited(hull, 0, 0, ship, null);
            }
            // Both paths redraw. On the host path this only shows the loadout as it stood before
            // the answer arrives.
            Redisplay();
            // The racks list draws the same loadout, so it catches up too
            if (_storage != null && _storage.IsOpen) _storage.Refresh();
        }

        /// <summary>
        /// Makes another ship of this fleet use ship 1's CUSTOM loadout again: sent to the host, or done
        /// here by forgetting this ship's own.
        /// </summary>
        private static void FollowShip1(HullInfo hull)
        {
            var ship = CustomLoadouts.TerminalShip;
            // Ship 1 has nothing to follow.
            if (ship < 2) return;
            if (!CustomLoadouts.CanEdit(hull))
                { Toast(CustomLoadouts.WhyNotEditable()); return; }
            if (CustomLoadouts.EditsGoToHost(hull))
            {
                if (!CustomLoadouts.SendEditToHost(hull, ship, null, true))
                    Toast("Your change could not be sent to the host. Try again in a moment.");
            }
            else
            {
                LoadoutStore.Forget(hull, ship);
                CustomLoadouts.OnEdited(hull, 0, 0, ship, null);
            }
            Redisplay();
            if (_storage != null && _storage.IsOpen) _storage.Refresh();
        }

        /// <summary>The game's own select button refused a click: redraw the terminal shortly after, so the button is back in its right look.</summary>
        public static void OnSelectRefused()
        {
            var overlay = OverlayHost();
            if (overlay != null)
                overlay.schedule.Execute(Redisplay).ExecuteLater(50);
        }

        private static void Redisplay()
        {
            if (_terminal != null && _shown != null && DisplayMethod != null)
            {
                try
                {
                    // Display is not public and is reached by reflection. When it isn't found,
                    // Redisplay does nothing.
                    DisplayMethod.Invoke(_terminal, new object[] { _shown });
                }
                catch (Exception exception)
                {
                    Log.Failure("Redrawing the loadout terminal", exception);
                }
            }
        }

        /// <summary>
        /// Locks the game's select button (with the text saying why) or unlocks it again when this mod
        /// locked it.
        /// </summary>
        private static void LockSelect(bool locked, string text, bool lockedLook)
        {
            if (_selectButton == null) return;
            if (locked)
            {
                // A null text keeps the button's current label.
                if (text != null) _selectButton.text = text;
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

        /// <summary>
        /// Opens a picker over the whole terminal, remembering the loadout it was built from.
        /// </summary>
        private static void OpenPicker(string title, string subtitle, List<PickerPanel.Entry> entries, string tab, bool closeOthers = true)
        {
            var host = OverlayHost();
            if (host == null) return;
            // Item pickers opened over the racks panel pass false, so only the previous picker
            // closes.
            if (closeOthers) CloseOverlays();
            else _picker?.Close();
            // The snapshot is a clone, so later changes to the loadout don't change it. Edit
            // compares against it to refuse picks from an outdated list.
            _pickerSeen = _shownHull != null ? CustomLoadouts.ConfigToShow(_shownHull).Clone() : null;
            _pickerSeenHull = _shownHull != null ? _shownHull.ShipGuid : GUIDUnion.Empty();
            _pickerSeenShip = CustomLoadouts.TerminalShip;
            _picker = new PickerPanel(host, title, subtitle, entries, tab, TeamColor());
        }

        private static void CloseOverlays()
        {
            _picker?.Close();
            _storage?.Close();
            _picker = null;
            _storage = null;
        }

        /// <summary>Where a full-screen overlay lands: the terminal's whole drawing root, or the topmost ancestor of the section.</summary>
        private static VisualElement OverlayHost()
        {
            var host = _root;
            if (host == null && _anchor != null)
            {
                host = _anchor;
                while (host.parent != null) host = host.parent;
            }
            return host;
        }

        // Feedback

        /// <summary>
        /// Shows a message over the terminal and writes it to the log.
        /// </summary>
        public static void Toast(string message)
        {
            Log.Info(message);
            ShowToast(message);
        }

        /// <summary>
        /// Shows a message over the terminal for a few seconds, without writing it to the log.
        /// </summary>
        public static void ShowToast(string message)
        {
            var host = OverlayHost();
            if (host == null) return;

            if (_toast == null)
            {
                _toast = new VisualElement { name = "ShipCustomizerToast" };
                _toast.pickingMode = PickingMode.Ignore;
                _toast.style.position = Position.Absolute;
                _toast.style.left = new Length(22, LengthUnit.Percent);
                _toast.style.right = new Length(22, LengthUnit.Percent);
                _toast.style.top = new Length(3, LengthUnit.Percent);
                _toast.style.backgroundColor = new Color(0.188f, 0.188f, 0.188f, 0.96f);
                Ui.Border(_toast, 2, new Color(0.741f, 0.906f, 0.984f, 1));
                Ui.Padding(_toast, 10, 16);
                _toastLabel = Ui.GameText("", "ui-text-size__medium");
                _toastLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                _toast.Add(_toastLabel);
            }
            _toastLabel.text = message;
            // The toast moves to the current host whenever the host has changed.
            if (_toast.parent != host) host.Add(_toast);
            _toast.BringToFront();

            // Each toast bumps the version, and a timer only removes the toast it belongs to.
            // Example: toasts at 0 s and 1 s: the first timer finds version 2 and leaves it, and
            // the second removes it at 4.5 s.
            var version = ++_toastVersion;
            _toast.schedule.Execute(() =>
            {
                // The null check covers a terminal destroyed before the timer fires.
                if (version == _toastVersion) _toast?.RemoveFromHierarchy();
            }).ExecuteLater(3500);
        }

        // The report

        private static void WriteReportOnce()
        {
            if (_reportWritten || Settings.WriteGameDataReport == null || !Settings.WriteGameDataReport.Value) return;
            // The flag is set before writing, so the report is attempted only once while the game
            // runs, even if writing fails.
            _reportWritten = true;
            var host = OverlayHost();
            if (host != null)
                // A little later, once the terminal has drawn its controls
                host.schedule.Execute(() => GameDataReport.Write(host)).ExecuteLater(1500);
            else
                GameDataReport.Write(null);
        }
    }
}
