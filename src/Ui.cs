using System;
using System.Linq;
using CG.Ship;
using CG.Ship.Object;
using CG.Ship.Upgrades;
using CG.Client;
using CG.Client.Player.Interactions;
using Client.Player.Interactions;
using UI;
using UI.Core;
using UI.Core.Audio;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;

namespace VoidCrewShipCustomizer
{
	/// <summary>
	/// Interface helpers for the Ship Customizer window. Every element they build is styled inline
	/// or with the game's own classes, so the window matches the game without a style sheet of its
	/// own.
	/// </summary>
	internal static class Ui
	{
		public static readonly Color Gold = new Color(0.96f, 0.71f, 0.22f, 1f);
		public static readonly Color Window = new Color(0.06f, 0.065f, 0.07f, 0.97f);
		// Fallback colours for the pop-up when the game's style sheet is not
		// found.
		private static readonly Color PopupFill = new Color(0.188f, 0.188f, 0.188f, 1f);
		private static readonly Color PopupOutline = new Color(0.741f, 0.906f, 0.984f, 1f);
		private static readonly Color DecoBrown = new Color(0.369f, 0.329f, 0.29f, 1f);
		public static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.6f);
		public static readonly Color Row = new Color(0.13f, 0.135f, 0.14f, 1f);
		public static readonly Color RowHover = new Color(0.22f, 0.225f, 0.23f, 1f);
		public static readonly Color ButtonColor = new Color(0.17f, 0.175f, 0.18f, 0.95f);
		public static readonly Color ButtonHover = new Color(0.30f, 0.30f, 0.31f, 0.95f);
		public static readonly Color Text = new Color(0.93f, 0.93f, 0.93f, 1f);
		public static readonly Color TextDim = new Color(0.62f, 0.63f, 0.65f, 1f);
		public static readonly Color Warning = new Color(1f, 0.45f, 0.35f, 1f);

		/// <summary>
		/// Null until something assigns it; nothing here reads it.
		/// </summary>
		public static VisualTreeAsset ListEntryTemplate = null;
		/// <summary>
		/// Cached by PopupStyle once found. A null here means not found yet, so the lookup is tried
		/// again on the next call.
		/// </summary>
		private static StyleSheet _popupStyle;

		public static Label Label(string text, int size, Color color, bool bold = false)
		{
			// Picking is ignored so a label never takes the pointer from the row or button under
			// it, and hover and click stay with the parent.
			return new Label(text)
			{
				pickingMode = PickingMode.Ignore,
				style =
				{
					fontSize = size,
					color = color,
					unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal,
					marginLeft = 0,
					marginRight = 0,
					marginTop = 0,
					marginBottom = 0,
					paddingLeft = 0,
					paddingRight = 0,
					paddingTop = 0,
					paddingBottom = 0,
					whiteSpace = WhiteSpace.Normal
				}
			};
		}

		/// <summary>
		/// A plain inline-styled button for places where the game's button classes are not wanted.
		/// It gets the list click and hover sounds through Click.
		/// </summary>
		public static VisualElement Button(string text, Action onClick, int size = 20)
		{
			var button = new VisualElement
			{
				style =
				{
					flexDirection = FlexDirection.Row,
					alignItems = Align.Center,
					justifyContent = Justify.Center
				}
			};
			Padding(button, 6f, 14f);
			Margin(button, 0f, 6f, 0f, 0f);
			Radius(button, 3f);
			Border(button, 1f, new Color(1f, 1f, 1f, 0.18f));
			button.style.backgroundColor = ButtonColor;
			// The caption is a bold label that ignores picking, so hover and click land on the
			// button itself.
			button.Add(Label(text, size, Text, true));
			Hover(button, ButtonColor, ButtonHover);
			Click(button, onClick);
			return button;
		}

		// A UI Toolkit button styled by the game's own classes, with the
		// game's click and hover sounds.
		public static Button GameButton(string text, Action onClick, params string[] classes)
		{
			var element = new Button { text = text };
			foreach (var entry in classes)
				element.AddToClassList(entry);
			element.AddClickedEvent(
				() =>
				{
					// The click sound plays before the handler runs, so it is heard even when the
					// handler throws.
					PlaySound(element, UIAudioEventRef.ESoundType.Selected, "button");
					try
					{
						// A throwing handler is logged and swallowed, so one bad click cannot
						// break the window's event handling.
						onClick.Invoke();
					}
					catch (Exception exception)
					{
						Log.Failure("Handling a click in the Ship Customizer", exception);
					}
				});
			HoverSound(element, "button");
			return element;
		}

		// The game's own interface sounds. Selected is the click, Activated
		// is the hover. Published on the element's panel.
		public static void PlaySound(VisualElement element, UIAudioEventRef.ESoundType type, string key)
		{
			try
			{
				// Without a panel, or before the game's event bus exists, there is nowhere to
				// publish to, so the sound is skipped.
				if (element.panel != null && ViewEventBus.Instance != null)
					ViewEventBus.Instance.UIOneShot.Publish(type, key, element.panel);
			}
			catch { /* Audio is a nicety, not a failure. */ }
		}

		// Returns the callback it registers, so a caller can unregister it again.
		public static EventCallback<PointerEnterEvent> HoverSound(VisualElement element, string key)
		{
			EventCallback<PointerEnterEvent> sound = _ =>
			{
				// Disabled elements and elements that ignore picking stay silent on hover.
				if (element.enabledInHierarchy && element.pickingMode == PickingMode.Position)
					PlaySound(element, UIAudioEventRef.ESoundType.Activated, key);
			};
			element.RegisterCallback(sound);
			return sound;
		}

		// The game's own item tooltip, shown straight as the pointer enters,
		// moved with the pointer and hidden as it leaves. The tooltip view is
		// looked up each time it is needed, and nothing is shown when there
		// is no data or no view.
		public static void Tooltip(VisualElement element, Func<ContextHoverData> data)
		{
			element.RegisterCallback<MouseEnterEvent>(_ =>
			{
				// The data function runs on every enter, so a tooltip always reflects the current
				// state rather than the state when it was registered.
				var holder = data();
				var view = ContextInfoController.SharedContextInfoVe;
				if (holder == null || view == null)
					return;
				try
				{
					view.Show(element, new object[] { holder, null });
				}
				catch (Exception exception)
				{
					// No tooltip is not worth an error entry, but leaving it
					// unlogged is how a bug hides.
					Log.Verbose("No tooltip: " + exception.Message);
				}
			});
			element.RegisterCallback<MouseMoveEvent>(e =>
			{
				var view = ContextInfoController.SharedContextInfoVe;
				// The tooltip is only moved while there is data, so an element without a tooltip
				// does not drag the shared view along.
				if (view != null && data() != null)
				{
					try { view.Move(e); } catch { /* Moving the tooltip is a nicety. */ }
				}
			});
			// Leaving always hides the shared view, even if nothing was shown.
			element.RegisterCallback<MouseLeaveEvent>(_ => HideTooltip());
		}

		public static void Tooltip(VisualElement element, ContextInfo context, GUIDUnion guid)
		{
			// With no context there is no tooltip, and no callbacks are registered at all.
			if (context == null)
				return;
			// The holder is built once here and shared by every later hover on this element.
			var holder = new ContextHoverData(context, guid, ContextHoverData.ContextDisplay.FillWithGameObjectInfo);
			Tooltip(element, () => holder);
		}

		public static void HideTooltip()
		{
			try
			{
				ContextInfoController.SharedContextInfoVe?.Hide();
			}
			catch { /* Nothing we can do about that. */ }
		}

		public static Label GameLabel(string text, params string[] classes)
		{
			var label = new Label(text) { pickingMode = PickingMode.Ignore };
			foreach (var entry in classes)
				label.AddToClassList(entry);
			return label;
		}

		public static Label GameHeader(string text)
		{
			// The game's classes for a large, white, shadowed panel header.
			return GameLabel(text, "ui-text-size__large", "ui-text-color__white", "loadout-panel-header", "ui-text-dropshadow");
		}

		public static Label GameText(string text, string sizeClass = "ui-text-size__medium")
		{
			var label = GameLabel(text, sizeClass, "ui-text-color__white", "ui-text-dropshadow");
			// Wrapping is set inline so long text breaks across lines.
			label.style.whiteSpace = WhiteSpace.Normal;
			return label;
		}

		// One of the game's own border strips (metem-decorative__*), full
		// width and optionally tinted.
		public static VisualElement Decoration(string className, float height, Color? tint = null)
		{
			var element = new VisualElement { pickingMode = PickingMode.Ignore };
			element.AddToClassList(className);
			element.style.width = new Length(100f, LengthUnit.Percent);
			element.style.height = height;
			// A strip never shrinks, so its height holds in a crowded column.
			element.style.flexShrink = 0f;
			if (tint.HasValue)
				element.style.unityBackgroundImageTintColor = tint.Value;
			return element;
		}

		// The game's PopupBaseStyle, so the popup's classes actually resolve.
		// Found once among the loaded style sheets and kept.
		private static StyleSheet PopupStyle()
		{
			if (_popupStyle != null)
				return _popupStyle;
			try
			{
				// Searches every loaded StyleSheet, not only those in use. This is only repeated
				// while nothing has been found.
				_popupStyle = Resources.FindObjectsOfTypeAll<StyleSheet>()
					.FirstOrDefault(s => s != null && s.name == "PopupBaseStyle");
			}
			catch (Exception exception)
			{
				Log.Verbose("Could not look for the game's pop-up style: " + exception.Message);
			}
			return _popupStyle;
		}

		// The game's pop-up: a dimming backdrop, a popup background that
		// swallows pointer presses, a border (team-coloured when given), the
		// big white title, a decoration strip, the body, a button row ending
		// in CLOSE and a wings decoration at the bottom. Without the game's
		// style sheet, fallback colours are set directly. Returns the body.
		public static VisualElement GameWindow(VisualElement backdrop, string title, Action close, Color? team, float sideInset = 17f, float topInset = 6f, params VisualElement[] buttons)
		{
			Fill(backdrop);
			// The backdrop is set far darker than the Backdrop colour so the game behind the
			// pop-up is nearly hidden.
			backdrop.style.backgroundColor = new Color(0f, 0f, 0f, 0.92f);

			var style = PopupStyle();
			// The sheet goes on the backdrop so that every popup class below inherits it. The
			// Contains check keeps a reused backdrop from getting it twice.
			if (style != null && !backdrop.styleSheets.Contains(style))
				backdrop.styleSheets.Add(style);

			var background = new VisualElement { name = "Background" };
			background.AddToClassList("popup-background");
			background.style.position = Position.Absolute;
			// Insets are percentages of the backdrop. For example, a sideInset of 10 leaves a
			// window 80% wide.
			background.style.left = new Length(sideInset, LengthUnit.Percent);
			background.style.right = new Length(sideInset, LengthUnit.Percent);
			background.style.top = new Length(topInset, LengthUnit.Percent);
			background.style.bottom = new Length(topInset, LengthUnit.Percent);
			background.style.flexDirection = FlexDirection.Column;
			if (style == null)
				background.style.backgroundColor = PopupFill;
			// Presses inside the window stop here, so they never reach the backdrop beneath it.
			background.RegisterCallback<PointerDownEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
			backdrop.Add(background);

			var border = new VisualElement { name = "Border" };
			border.AddToClassList("popup-border");
			border.style.flexGrow = 1f;
			border.style.flexDirection = FlexDirection.Column;
			if (style == null)
			{
				// Fallback outline, in the team colour when one is given.
				Border(border, 2f, team ?? PopupOutline);
				border.style.paddingTop = 20f;
				border.style.paddingRight = 25f;
				border.style.paddingBottom = 5f;
				border.style.paddingLeft = 25f;
			}
			else if (team != null)
			{
				// The sheet draws its own outline; tint it with the team
				// colour.
				border.style.unityBackgroundImageTintColor = team.Value;
			}
			background.Add(border);

			var header = GameLabel(title, "ui-text-size__large", "ui-text-color__white", "ui-text-dropshadow");
			header.style.unityFontStyleAndWeight = FontStyle.Bold;
			header.style.unityTextAlign = TextAnchor.UpperCenter;
			header.style.flexShrink = 0f;
			border.Add(header);

			// A decoration strip under the title.
			var headerBar = Decoration("metem-decorative__box-border", 10f);
			// The deco-color class lets the game's sheet colour the strip. Without the sheet, the
			// border colour is set directly instead.
			headerBar.AddToClassList("deco-color");
			if (style == null)
				SetBorderColor(headerBar, DecoBrown);
			border.Add(headerBar);

			var body = new VisualElement();
			body.style.flexGrow = 1f;
			// The body is the only part that grows or shrinks. Title, strip, button row and wings
			// keep their size.
			body.style.flexShrink = 1f;
			body.style.flexDirection = FlexDirection.Column;
			body.style.marginTop = 6f;
			border.Add(body);

			var bottom = new VisualElement();
			bottom.style.flexDirection = FlexDirection.Row;
			bottom.style.justifyContent = Justify.Center;
			bottom.style.flexShrink = 0f;
			bottom.style.marginTop = 8f;
			foreach (var entry in buttons)
				bottom.Add(entry);
			// CLOSE is always added last, after the caller's buttons.
			bottom.Add(SmallGameButton("CLOSE", close));
			border.Add(bottom);

			// The wings decoration at the bottom of the window.
			var decoration = new VisualElement { name = "WingsDressup", pickingMode = PickingMode.Ignore };
			decoration.AddToClassList("metem-decorative__wings");
			decoration.AddToClassList("deco-color");
			decoration.style.alignSelf = Align.Center;
			decoration.style.flexShrink = 0f;
			if (style == null)
				decoration.style.unityBackgroundImageTintColor = DecoBrown;
			border.Add(decoration);

			return body;
		}

		private static void SetBorderColor(VisualElement element, Color color)
		{
			element.style.borderLeftColor = color;
			element.style.borderRightColor = color;
			element.style.borderTopColor = color;
			element.style.borderBottomColor = color;
		}

		// A button with the game's "metem-button-size__small" class.
		public static Button SmallGameButton(string text, Action onClick)
		{
			// Side margins space a row of buttons evenly. NoWrap and no shrinking keep the caption
			// on one line.
			var button = GameButton(text, onClick, "metem-button-size__small");
			Margin(button, 0f, 6f, 0f, 6f);
			button.style.paddingLeft = 24f;
			button.style.paddingRight = 24f;
			button.style.whiteSpace = WhiteSpace.NoWrap;
			button.style.flexShrink = 0f;
			return button;
		}

		// Same Clickable the game's controls use, registered on the base event
		// type so it is not filtered out.
		public static Clickable Click(VisualElement element, Action onClick)
		{
			var clickable = ClickOnly(element, onClick);
			HoverSound(element, "list");
			return clickable;
		}

		// Click without the hover sound, for callers that hook the hover themselves.
		public static Clickable ClickOnly(VisualElement element, Action onClick)
		{
			var clickable = new Clickable(() =>
			{
				PlaySound(element, UIAudioEventRef.ESoundType.Selected, "list");
				try
				{
					onClick.Invoke();
				}
				catch (Exception exception)
				{
					// A bare invoke would only surface as an unexplained
					// failed click.
					Log.Failure("Handling a click in the Ship Customizer", exception);
				}
			});
			// Left mouse button only.
			element.AddUnfilteredClickable(clickable, MouseButton.LeftMouse);
			return clickable;
		}

		public static void Hover(VisualElement element, Color normal, Color hover)
		{
			// Both colours are fixed at registration. A later change to backgroundColor is
			// overwritten on the next enter or leave.
			element.RegisterCallback<PointerEnterEvent>(e => element.style.backgroundColor = hover);
			element.RegisterCallback<PointerLeaveEvent>(e => element.style.backgroundColor = normal);
		}

		// Tells the game that an element was added to its panel, so the
		// game's own services can find it.
		public static void Announce(VisualElement element)
		{
			try
			{
				// The element must already be on a panel before this is called, or nothing is
				// published.
				if (element.panel != null && ViewEventBus.Instance != null)
					ViewEventBus.Instance.VEAddedtoPanel.Publish(element, element.panel);
			}
			catch { /* The tooltip is a nicety, not a requirement. */ }
		}

		public static void Border(VisualElement element, float width, Color color)
		{
			element.style.borderLeftWidth = width;
			element.style.borderRightWidth = width;
			element.style.borderTopWidth = width;
			element.style.borderBottomWidth = width;
			element.style.borderLeftColor = color;
			element.style.borderRightColor = color;
			element.style.borderTopColor = color;
			element.style.borderBottomColor = color;
		}

		public static void Radius(VisualElement element, float radius)
		{
			element.style.borderTopLeftRadius = radius;
			element.style.borderTopRightRadius = radius;
			element.style.borderBottomLeftRadius = radius;
			element.style.borderBottomRightRadius = radius;
		}

		public static void Padding(VisualElement element, float vertical, float horizontal)
		{
			element.style.paddingTop = vertical;
			element.style.paddingBottom = vertical;
			element.style.paddingLeft = horizontal;
			element.style.paddingRight = horizontal;
		}

		public static void Margin(VisualElement element, float top, float right, float bottom, float left)
		{
			element.style.marginTop = top;
			element.style.marginRight = right;
			element.style.marginBottom = bottom;
			element.style.marginLeft = left;
		}

		public static void Fill(VisualElement element)
		{
			element.style.position = Position.Absolute;
			element.style.left = 0f;
			element.style.top = 0f;
			element.style.right = 0f;
			element.style.bottom = 0f;
		}

		// A module icon, or an empty square when the module has none.
		public static VisualElement Icon(Sprite sprite, float size)
		{
			var element = new VisualElement();
			element.pickingMode = PickingMode.Ignore;
			element.style.width = size;
			element.style.height = size;
			element.style.flexShrink = 0f;
			if (sprite != null)
				element.style.backgroundImage = new StyleBackground(sprite);
			// Contain scales the sprite to fit inside the square without cropping, centred on both
			// axes.
			element.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
			element.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
			element.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
			element.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
			return element;
		}

		// Colour-coded like the game's own rarity lights.
		public static Color RarityColor(RarityType rarity)
		{
			switch (rarity)
			{
				case RarityType.Common:
					return new Color(0.75f, 0.75f, 0.75f, 1f);
				case RarityType.Blue:
					return new Color(0.25f, 0.62f, 1f, 1f);
				case RarityType.Purple:
					return new Color(0.72f, 0.4f, 1f, 1f);
				case RarityType.Orange:
					return new Color(1f, 0.66f, 0.12f, 1f);
				case RarityType.Crimson:
					return new Color(1f, 0.33f, 0.33f, 1f);
				// NONE and any other value fall back to grey.
				default:
					return new Color(0.4f, 0.4f, 0.42f, 1f);
			}
		}

		public static string RarityName(RarityType rarity)
		{
			// NONE becomes an empty string, so no rarity text is shown.
			return rarity == RarityType.NONE ? "" : rarity.ToString().ToUpperInvariant();
		}
	}
}
