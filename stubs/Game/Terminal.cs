// Stand-in for the game's ship loadout terminal and its interface parts: the ship and loadout
// lists, the module layout with one slot a hardpoint and the SELECT button, the info panels and
// tooltips, the interface event bus and the click helpers. Drawn as a UIElements tree on the
// scene's screen (Scene.SceneLoader.Screen); no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CG.Game.SpaceObjects.Controllers;
using Client.Player.Interactions;
using ResourceAssets;
using UI.PowerTerminal;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;
using VoidCrew.Level.Data.Entities;

namespace UnityEngine.Localization
{
    /// <summary>A text that would be localised, with its default.</summary>
    public sealed class DefaultableLocalizedString
    {
        private readonly string _text;
        public DefaultableLocalizedString(string text) { _text = text ?? ""; }
        public override string ToString() => _text;
    }
}

namespace Client.Player.Interactions
{
    /// <summary>The info panel of an object: its name, its description and its icon.</summary>
    public class ContextInfo : ScriptableObject
    {
        private DefaultableLocalizedString headerTextDefaultable;
        private DefaultableLocalizedString bodyTextDefaultable;
        public Sprite Icon;

        public string HeaderText => headerTextDefaultable != null ? headerTextDefaultable.ToString() : "";
        public string BodyText => bodyTextDefaultable != null ? bodyTextDefaultable.ToString() : "";

        internal static ContextInfo Make(string header, string body)
        {
            var context = CreateInstance<ContextInfo>();
            context.Set(header, body);
            return context;
        }

        internal void Set(string header, string body)
        {
            name = header;
            headerTextDefaultable = new DefaultableLocalizedString(header);
            bodyTextDefaultable = new DefaultableLocalizedString(body);
            // The icon is made with new Sprite and named after the header, with no texture behind
            // it; in Unity, Sprite has no public constructor and a sprite is made with
            // Sprite.Create.
            Icon = new Sprite { name = header };
        }
    }

    /// <summary>The shared tooltip: an object's info panel shown over the screen.</summary>
    public sealed class ContextInfoVE : VisualElement
    {
        private readonly Label _text = new Label();

        public ContextInfoVE()
        {
            name = "ContextInfo";
            pickingMode = PickingMode.Ignore;
            Add(_text);
        }

        public void Show(VisualElement target, object[] data)
        {
            var hover = data != null && data.Length > 0 ? data[0] as ContextHoverData : null;
            if (hover == null || target.panel == null) return;
            _text.text = hover.Context.HeaderText;
            target.panel.visualTree.Add(this);
        }

        /// <summary>
        /// The tooltip is placed by assigning worldBound directly; in Unity, worldBound is
        /// read-only and an element is placed through its style.
        /// </summary>
        public void Move(MouseMoveEvent evt) => worldBound = new Rect(evt.position.x, evt.position.y, worldBound.width, worldBound.height);

        public void Hide() => RemoveFromHierarchy();
    }

}

namespace CG.Client.Player.Interactions
{
    public static class ContextInfoController
    {
        public static global::Client.Player.Interactions.ContextInfoVE SharedContextInfoVe { get; } = new global::Client.Player.Interactions.ContextInfoVE();
    }
}

/// <summary>What a tooltip shows: an object's info panel, and how.</summary>
public sealed class ContextHoverData
{
    public enum ContextDisplay { FillWithGameObjectInfo, Interaction, Inspect }

    public readonly ContextInfo Context;
    public readonly GUIDUnion Guid;
    public readonly ContextDisplay Display;

    public ContextHoverData(ContextInfo context, GUIDUnion guid, ContextDisplay display)
    {
        Context = context;
        Guid = guid;
        Display = display;
    }
}

namespace UI.Core.Audio
{
    public static class UIAudioEventRef
    {
        public enum ESoundType { Selected, Activated }
    }
}

namespace UI.Core
{
    /// <summary>One kind of interface event, passed to whoever listens.</summary>
    public sealed class ViewEvent<T1, T2, T3>
    {
        public event Action<T1, T2, T3> Published;
        public void Publish(T1 a, T2 b, T3 c) => Published?.Invoke(a, b, c);
    }

    public sealed class ViewEvent<T1, T2>
    {
        public event Action<T1, T2> Published;
        public void Publish(T1 a, T2 b) => Published?.Invoke(a, b);
    }

    /// <summary>The interface's events: one-shot sounds and elements added to a panel.</summary>
    public sealed class ViewEventBus
    {
        public static ViewEventBus Instance { get; internal set; }
        public readonly ViewEvent<Audio.UIAudioEventRef.ESoundType, string, IPanel> UIOneShot = new ViewEvent<Audio.UIAudioEventRef.ESoundType, string, IPanel>();
        public readonly ViewEvent<VisualElement, IPanel> VEAddedtoPanel = new ViewEvent<VisualElement, IPanel>();
    }
}

namespace UI
{
    public static class ClickExtensions
    {
        /// <summary>Makes an element clickable with one mouse button, whatever the event's filter.</summary>
        public static void AddUnfilteredClickable(this VisualElement element, Clickable clickable, MouseButton button)
        {
            clickable.activators.Clear();
            clickable.activators.Add(new ManipulatorActivationFilter { button = button });
            element.AddManipulator(clickable);
        }

        public static void AddClickedEvent(this Button button, Action onClick) => button.clicked += onClick;
    }
}

namespace UI.PowerTerminal
{
    /// <summary>One hardpoint drawn in a module layout.</summary>
    public sealed class SlotVE : VisualElement
    {
        public SlotVE() => AddToClassList("slot");
    }
}

namespace UI.ShipLoadoutTerminal
{
    /// <summary>One hull's loadouts in the terminal's list.</summary>
    public sealed class LoadoutList : VisualElement
    {
        public bool IgnoreRankRequirements;
        internal VisualTreeAsset Template;
        internal Action<ShipLoadoutDataDef> Picked;
        private List<ShipLoadoutDataDef> _source = new List<ShipLoadoutDataDef>();
        private readonly Dictionary<ShipLoadoutDataDef, VisualElement> _items = new Dictionary<ShipLoadoutDataDef, VisualElement>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSource(List<ShipLoadoutDataDef> loadouts)
        {
            _source = loadouts;
            loadouts.Sort(Sort);
            Clear();
            _items.Clear();
            foreach (var def in loadouts)
            {
                var item = Template.Instantiate();
                item.userData = def;
                var chosen = def;
                item.AddManipulator(new Clickable(() => Picked?.Invoke(chosen)));
                _items[def] = item;
                Add(item);
                BindItem(item, def);
            }
        }

        internal bool Holds(ShipLoadoutDataDef def) => _source.Contains(def);

        internal void Mark(ShipLoadoutDataDef def)
        {
            foreach (var item in _items) item.Value.EnableInClassList("list-item__active", item.Key == def);
        }

        /// <summary>Lowest rank first, then by name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Sort(ShipLoadoutDataDef a, ShipLoadoutDataDef b)
        {
            int byRank = RankOf(a).CompareTo(RankOf(b));
            return byRank != 0 ? byRank : string.CompareOrdinal(a.ToString(), b.ToString());
        }

        private static int RankOf(ShipLoadoutDataDef def)
        {
            var unlock = UnlockContainer.Instance.GetAssetDefById(def.AssetGuid);
            return unlock != null ? unlock.UnlockOptions.RankRequirement : 0;
        }

        /// <summary>Paints an entry: its name, and a lock when the players' rank is too low.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindItem(VisualElement item, ShipLoadoutDataDef loadout)
        {
            bool locked = !IgnoreRankRequirements && RankOf(loadout) > CG.Profile.PlayerProfile.Instance.Rank;
            item.Q<Label>("Title").text = loadout.ToString();
            item.Q("LockIcon").style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
            item.SetEnabled(!locked);
        }
    }

    /// <summary>The ships and, under each, its loadouts.</summary>
    public sealed class ShipLoadoutList : VisualElement
    {
        private readonly Dictionary<GUIDUnion, LoadoutList> _lists = new Dictionary<GUIDUnion, LoadoutList>();
        private GUIDUnion _ship;

        internal ShipLoadoutList(VisualTreeAsset template, Action<ShipLoadoutDataDef> picked)
        {
            name = "ShipList";
            foreach (var shipRef in ShipLoadoutDataContainer.Instance.Ships)
            {
                var ship = shipRef.AssetGuid;
                var entry = new Button(() => OnShipEntryClicked(ship)) { text = GameContent.NameOf(ship).ToUpperInvariant() };
                entry.AddToClassList("ship-entry");
                Add(entry);
                var list = new LoadoutList { Template = template, Picked = picked };
                _lists[ship] = list;
                Add(list);
            }
        }

        /// <summary>Fills every ship's list with the loadouts the terminal offers.</summary>
        internal void Fill()
        {
            var container = ShipLoadoutDataContainer.Instance;
            var listed = container.GetUnlockedShipDefinitionsFromHighestRankPlayer().Concat(container.GetLockedShipDefinitionsFromHighestRankPlayer()).ToList();
            foreach (var list in _lists) list.Value.SetSource(listed.Where(d => d.ShipGuid == list.Key).ToList());
        }

        public bool ContainsLoadout(ShipLoadoutDataDef def) => _lists.Values.Any(l => l.Holds(def));

        public void OnShipEntryClicked(GUIDUnion ship) => ShipListSelected(ship);

        public void ShipListSelected(GUIDUnion ship)
        {
            _ship = ship;
            foreach (var entry in Children().OfType<Button>())
                entry.EnableInClassList("ship-entry__selected", entry.text == GameContent.NameOf(ship).ToUpperInvariant());
        }

        public void LoadoutPicked(ShipLoadoutDataDef def) => ShipListSelected(def.ShipGuid);

        public void Select(ShipLoadoutDataDef def)
        {
            foreach (var list in _lists.Values) list.Mark(def);
        }
    }

    /// <summary>A loadout's hardpoints, one slot each, grouped in boxes, with the SELECT button.</summary>
    public sealed class ModuleLayout : VisualElement
    {
        private List<SlotVE> slots = new List<SlotVE>();
        private Button selectButton;
        private VisualElement moduleLayoutAnchor;
        private readonly VisualElement _boxes = new VisualElement { name = "Hardpoints" };
        private ShipLoadoutDataDef _shown;

        internal ModuleLayout(VisualElement anchorParent)
        {
            name = "ModuleLayout";
            Add(_boxes);
            selectButton = new Button(() =>
            {
                if (_shown != null && HubShipManager.Instance != null) HubShipManager.Instance.SelectShip(_shown.AssetGuid.AsIntArray());
            }) { text = "SELECT", name = "SelectButton" };
            Add(selectButton);
            moduleLayoutAnchor = new VisualElement { name = "ModuleLayoutAnchor" };
            anchorParent.Add(moduleLayoutAnchor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(ShipLoadout loadout, ShipLoadoutDataDef data)
        {
            _shown = data;
            _boxes.Clear();
            slots = new List<SlotVE>();
            var prefab = loadout.ReferenceShip.Asset;
            var sockets = prefab != null ? prefab.GetComponent<BuildSocketController>().Sockets : new List<CG.Ship.Hull.BuildSocket>();
            GameContent.Ships.TryGetValue(loadout.ReferenceShip.AssetGuid, out var ship);
            var boxes = new Dictionary<int, VisualElement>();
            for (int i = 0; i < sockets.Count; i++)
            {
                int group = ship != null && i < ship.Hardpoints.Count ? ship.Hardpoints[i].Group : i;
                if (!boxes.TryGetValue(group, out var box))
                {
                    box = new VisualElement();
                    box.AddToClassList("slot-container");
                    boxes[group] = box;
                    _boxes.Add(box);
                }
                var slot = new SlotVE { name = "Slot" + i };
                var fit = loadout.Sockets.FirstOrDefault(s => s != null && s.SocketId == i && s.Module != null && !s.Module.IsNull);
                if (fit != null)
                {
                    // A weapon's core carries the weapon's name.
                    slot.Add(new Label(GameContent.NameOf(fit.Module.AssetGuid)));
                    box.AddToClassList("slot-color__green");
                }
                box.Add(slot);
                slots.Add(slot);
            }
            foreach (var box in boxes.Values)
                if (!box.ClassListContains("slot-color__green")) box.AddToClassList("slot-color__red");
        }
    }

    /// <summary>The terminal: the list, the chosen loadout's panel and layout, and the room's selection.</summary>
    public sealed class ShipLoadoutTerminal : MonoBehaviour
    {
        private VisualElement root;
        private ShipLoadoutList loadoutList;
        private ModuleLayout moduleLayout;
        private Label _title, _body, _selection;
        private HubShipManager _manager;
        public VisualTreeAsset ListEntryPrefab;

        private void Awake()
        {
            // The list entry template is built from the ListEntry method; in Unity, a
            // VisualTreeAsset has no constructor that takes a method and is loaded from a UXML
            // asset.
            ListEntryPrefab = new VisualTreeAsset(ListEntry);
            root = new VisualElement { name = "ShipLoadoutTerminal" };
            root.style.display = DisplayStyle.None;
            root.Add(new Label("SHIP LOADOUT TERMINAL"));
            loadoutList = new ShipLoadoutList(ListEntryPrefab, Pick);
            root.Add(loadoutList);
            var panel = new VisualElement { name = "LoadoutPanel" };
            _title = new Label { name = "LoadoutTitle" };
            _body = new Label { name = "LoadoutBody" };
            panel.Add(_title);
            panel.Add(_body);
            moduleLayout = new ModuleLayout(panel);
            panel.Add(moduleLayout);
            _selection = new Label { name = "Selection" };
            panel.Add(_selection);
            root.Add(panel);
            Scene.SceneLoader.Screen.visualTree.Add(root);
        }

        private static VisualElement ListEntry()
        {
            var entry = new VisualElement { name = "ListEntry" };
            var heading = new VisualElement { name = "Heading" };
            heading.Add(new VisualElement { name = "RarityMarker" });
            heading.Add(new Label { name = "Title" });
            entry.Add(heading);
            var locked = new Label("LOCKED") { name = "LockIcon" };
            locked.style.display = DisplayStyle.None;
            entry.Add(locked);
            return entry;
        }

        private void Start()
        {
            _manager = HubShipManager.Instance;
            if (_manager != null) _manager.ShipSelectionChanged += OnSelectionChanged;
        }

        private void OnSelectionChanged(ShipLoadoutDataDef def) => ShowSelection();

        private void Pick(ShipLoadoutDataDef def)
        {
            loadoutList.LoadoutPicked(def);
            loadoutList.Select(def);
            Display(def);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterUI()
        {
            root.style.display = DisplayStyle.Flex;
            Display(HubShipManager.Instance != null ? HubShipManager.Instance.CurrentShipSelected : ShipLoadoutDataContainer.Instance.GetDefault());
            ShowSelection();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLeaveUI() => root.style.display = DisplayStyle.None;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Display(ShipLoadoutDataDef def)
        {
            if (def == null || def.Asset == null) return;
            loadoutList.Fill();
            loadoutList.Select(def);
            _title.text = def.ToString();
            _body.text = def.LoadoutContextInfo != null ? def.LoadoutContextInfo.BodyText : "";
            moduleLayout.Show(def.Asset.ShipLoadout, def);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowSelection()
        {
            var selected = HubShipManager.Instance != null ? HubShipManager.Instance.CurrentShipSelected : null;
            _selection.text = "SELECTED: " + (selected != null ? selected.ToString() : "nothing");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            if (_manager != null) _manager.ShipSelectionChanged -= OnSelectionChanged;
            root.RemoveFromHierarchy();
        }
    }
}
