/*
 * Restyles the bindings page, its action and binding rows, and the device-selection dialog by
 * adding sprites, cloned backgrounds and font settings to existing UI objects. Prepare reads fonts
 * and the sidebar from the settings canvas and caches the named sprites; the styling methods draw
 * nothing, or return early, until that cache and the sidebar exist. Install patches the device
 * prompt and action-row setup, while Page, Binding, Key and Tick are internal entry points; Tick
 * updates the picker preview after Devices has captured the dialog. Styled objects are found again
 * by child names, so repeated calls reuse them instead of adding duplicates. Each method catches
 * its own errors and reports them through Warn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Menu.Bindings;
using RebirthClient.Menu.SettingsMenu;
using RebirthCommon.Info;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using FlexUi = Gilzoide.FlexUi;
using Yoga = Gilzoide.FlexUi.Yoga;

namespace TourKeys;

internal static class ControlsArt
{
	/// <summary>
	/// Sprite names looked up in art; sprites not found simply yield no picture.
	/// </summary>
	const string Keyboard = "Vocal Tutorial_Keyboard", Guitar = "Tutorials_LeadGroove_Guitar", Kit = "Tutorials_Drums_Drums",
		Xbox = "Tutorials_Gamepad_XboxController", Switch = "Tutorials_Gamepad_Switch2Controller",
		PS = "Tutorials_Gamepad_PS5Controller", KeyFace = "T_UI_ControllerIcons_GenericKey",
		Directions = "T_UI_ControllerIcons_Navigate";
	/// <summary>
	/// Maps and Badges are parallel arrays: the index of the selected action-map name picks the
	/// badge, so "FourLaneGamepad" at index 3 shows "FourLanePad". Page also assumes the map list's
	/// children come in this order.
	/// </summary>
	static readonly string[] Maps = { "Menu", "FiveFretGuitar", "FourLaneDrums", "FourLaneGamepad", "FiveLaneGamepad", "Vocals" };
	static readonly string[] Badges = { Directions, "FiveFretGuitar", "FourLaneDrums", "FourLanePad", "FiveLanePad", "Vocals" };
	/// <summary>
	/// The index into Players is the player slot returned by Owner, so only four slots are ever
	/// checked.
	/// </summary>
	static readonly string[] Players = { "Player1_Icon", "Player2_Icon", "Player3_Icon", "Player4_Icon" };
	/// <summary>
	/// Filled by Prepare; ordinal comparison requires exact sprite names.
	/// </summary>
	static readonly Dictionary<string, Sprite> art = new(StringComparer.Ordinal);
	static readonly Color Ink = new(0.051f, 0.053f, 0.088f, .95f), Navy = new(0.112f, 0.132f, 0.225f, .96f),
		Sky = new(0.514f, 0.745f, 0.945f);
	/// <summary>
	/// A non-null sidebar marks Prepare as done, and it is also the source of the backgrounds that
	/// Surface clones.
	/// </summary>
	static Transform sidebar;
	static TMP_FontAsset heading, body;
	static Sprite slicedKey;
	/// <summary>
	/// Picker state shared between Devices and Tick. last holds the native pointer of the last
	/// previewed selection, so the preview changes only when the selection does.
	/// </summary>
	static ListDialog picker;
	static Image preview;
	static IntPtr last;
	/// <summary>
	/// Limits Warn to one log entry per session.
	/// </summary>
	static bool warned;

	internal static void Install(Harmony patches)
	{
		try
		{
			// If the first patch throws, the second is not attempted, and the failure is logged
			// once.
			patches.Patch(AccessTools.Method(typeof(BindingsPage), nameof(BindingsPage.PromptSelectDevice)), postfix: new(typeof(ControlsArt), nameof(Devices)));
			patches.Patch(AccessTools.Method(typeof(ActionNavItem), nameof(ActionNavItem.Initialize), new[] { typeof(BindingsPage), typeof(InputAction) }), postfix: new(typeof(ControlsArt), nameof(ActionRow)));
		}
		catch (Exception error) { Warn(error); }
	}

	static void Warn(Exception error)
	{
		if (warned) return;
		warned = true;
		Debug.LogWarning("Controls artwork unavailable: " + error);
	}

	internal static void Prepare(Transform canvas)
	{
		// After a successful run sidebar is set and later calls return at once. If the sidebar
		// path is absent, nothing is cached and the next call tries again.
		if (sidebar || !canvas) return;
		try
		{
			Transform side = canvas.Find("SettingsMenu/SafeZone/Sidebar/General");
			if (!side) return;
			sidebar = side;
			heading = side.Find("ButtonText")?.GetComponent<TMP_Text>()?.font;
			// Either font may stay null; Label then keeps the text's existing font.
			body = canvas.Find("SettingsMenu").GetComponent<SettingsMenu>()?._generalSettingsTab
				?.transform.Find("TitleSection/Subtitle")?.GetComponent<TMP_Text>()?.font;
			// A wish list: each sprite found is removed from it, so only the first sprite with a
			// given name is kept, and the scan stops once every name has been found.
			var names = new HashSet<string>(Badges, StringComparer.Ordinal) { Keyboard, Guitar, Kit, Xbox, Switch, PS, KeyFace,
				"FiveFretRhythm", "ProDrums", "Band", "Vocal Tutorial_Mic" };
			names.UnionWith(Players);
			// Any earlier sliced copy is destroyed before the cache is rebuilt.
			if (slicedKey) UnityEngine.Object.Destroy(slicedKey);
			slicedKey = null;
			art.Clear();
			foreach (var loaded in Resources.FindObjectsOfTypeAll<Sprite>())
				if (loaded)
				{
					string name = loaded.name;
					if (names.Remove(name)) art.Add(name, loaded);
					if (names.Count == 0) break;
				}
			// Builds a nine-sliced copy of the key face with 31-pixel borders on every side. This
			// happens only for an unrotated atlas region at least 80×80, so at least 18 pixels
			// remain between the borders. Otherwise slicedKey stays null and Key uses the plain
			// sprite.
			var clean = Get(KeyFace);
			Rect textureRect;
			if (clean && clean.packingRotation == SpritePackingRotation.None
				&& (textureRect = clean.textureRect).width >= 80 && textureRect.height >= 80)
				slicedKey = Sprite.Create(clean.texture, textureRect, new Vector2(.5f, .5f), clean.pixelsPerUnit,
					0, SpriteMeshType.FullRect, new Vector4(31, 31, 31, 31));
		}
		catch (Exception error) { Warn(error); }
	}

	/// <summary>
	/// A null name, a missing entry and a destroyed sprite (false under Unity's bool test) all
	/// return null.
	/// </summary>
	static Sprite Get(string name) => name != null && art.TryGetValue(name, out var sprite) && sprite ? sprite : null;
	internal static Sprite KeySprite => Get(KeyFace);
	/// <summary>
	/// Out-of-range indices, including Owner's -1, give no badge.
	/// </summary>
	internal static Sprite Badge(int index) => index >= 0 && index < Players.Length ? Get(Players[index]) : null;

	/// <summary>
	/// The gamepad instruments use their pad badges; other instruments use their enum name as the
	/// sprite name, so for example FiveFretRhythm looks up "FiveFretRhythm".
	/// </summary>
	internal static Sprite InstrumentBadge(Instrument instrument)
		=> Get(instrument switch
		{
			Instrument.Vocals => "Vocals",
			Instrument.FourLaneGamepad => "FourLanePad",
			Instrument.FiveLaneGamepad => "FiveLanePad",
			_ => instrument.ToString()
		});

	internal static Sprite InstrumentArt(Instrument instrument, InputDevice device)
	{
		// A null device also passes the keyboard check, and DeviceArt(null) then returns null
		// rather than the gamepad fallback.
		if ((instrument is Instrument.FourLaneGamepad or Instrument.FiveLaneGamepad) && device?.layout != "Keyboard")
			return DeviceArt(device);
		return instrument switch
		{
			Instrument.FiveFretGuitar or Instrument.FiveFretRhythm => Get(Guitar),
			Instrument.FourLaneDrums or Instrument.ProDrums => Get(Kit),
			Instrument.Vocals or Instrument.Band => Get("Vocal Tutorial_Mic"),
			Instrument.FourLaneGamepad or Instrument.FiveLaneGamepad => Get(Xbox),
			_ => null
		};
	}

	/// <summary>
	/// Joins layout, display name, name and product into one lowercase string and tests keywords in
	/// a fixed order, where the first match wins. A device described as "guitar gamepad" therefore
	/// gets the guitar picture, because that test comes first. A Gamepad cast is the last resort.
	/// </summary>
	internal static Sprite DeviceArt(InputDevice device)
	{
		if (device == null) return null;
		string profile = (device.layout + " " + device.displayName + " " + device.name + " " + device.description.product).ToLowerInvariant();
		if (profile.Contains("keyboard")) return Get(Keyboard);
		if (profile.Contains("guitar") || profile.Contains("fret")) return Get(Guitar);
		if (profile.Contains("drum") || profile.Contains("midi")) return Get(Kit);
		if (profile.Contains("dualshock") || profile.Contains("dualsense") || profile.Contains("playstation") || profile.Contains("ps5"))
			return Get(PS);
		if (profile.Contains("switch") || profile.Contains("joycon") || profile.Contains("nintendo")) return Get(Switch);
		if (profile.Contains("gamepad") || profile.Contains("xbox") || profile.Contains("xinput") || device.TryCast<Gamepad>() != null) return Get(Xbox);
		return null;
	}

	/// <summary>
	/// Compares native pointers of each player's current device in both action sets and returns the
	/// first matching slot. It returns -1 for a null device, a missing input manager or no match.
	/// </summary>
	static int Owner(InputDevice device)
	{
		InputManager input = GlobalVariables.Input;
		if (device is null || input is null) return -1;
		for (int player = 0; player < Math.Min(Players.Length, input._playerInputs?.Length ?? 0); player++)
		{
			var inputs = input._playerInputs[player]?.Item1;
			if (inputs?._nonReboundActions?.CurrentDevice?.Pointer == device.Pointer
				|| inputs?._actions?.CurrentDevice?.Pointer == device.Pointer) return player;
		}
		return -1;
	}

	/// <summary>
	/// Anchors the rect at the top edge, at horizontal fraction anchor, with a top-left pivot, so y
	/// grows downward: Box(r, 13, 3, 44, 44) puts a 44×44 box 13 right and 3 down.
	/// </summary>
	internal static void Box(RectTransform rect, float x, float y, float w, float h, float anchor = 0)
	{
		rect.anchorMax = rect.anchorMin = new Vector2(anchor, 1);
		rect.pivot = new Vector2(0, 1);
		rect.anchoredPosition = new Vector2(x, -y);
		rect.sizeDelta = new Vector2(w, h);
	}

	/// <summary>
	/// Finds or creates the named child, so repeated calls reuse one Image. A null sprite disables
	/// the image, so callers that want a plain coloured panel must re-enable it.
	/// </summary>
	internal static Image Picture(Transform parent, string name, Sprite sprite)
	{
		Transform child = parent.Find(name);
		Image image;
		if (!child)
		{
			var gameObject = new GameObject(name, Il2CppType.Of<RectTransform>(), Il2CppType.Of<Image>())
			{ layer = parent.gameObject.layer };
			gameObject.transform.SetParent(parent, false);
			image = gameObject.GetComponent<Image>();
			image.raycastTarget = false;
			image.preserveAspect = true;
		}
		else image = child.GetComponent<Image>();
		image.sprite = sprite;
		image.enabled = sprite;
		return image;
	}

	/// <summary>
	/// Auto-sizes the text between 17 and size on a single line, with an ellipsis on overflow. The
	/// font is assigned only when it differs by native pointer.
	/// </summary>
	static void Label(TMP_Text text, bool title, float size, TextAlignmentOptions alignment)
	{
		if (!text) return;
		var font = title ? heading : body;
		if (font && text.font?.Pointer != font.Pointer) text.font = font;
		text.alignment = alignment;
		text.enableAutoSizing = true;
		text.fontSizeMax = size;
		text.fontSizeMin = 17;
		text.textWrappingMode = TextWrappingModes.NoWrap;
		text.overflowMode = TextOverflowModes.Ellipsis;
	}

	/// <summary>
	/// The first call on a root clones the sidebar's idle and selected backgrounds as its first two
	/// children. Later calls only toggle "Controls Active".
	/// </summary>
	static void Surface(Transform root, bool selected)
	{
		if (!root || !sidebar) return;
		if (!root.Find("Controls Surface"))
		{
			// Clones are made under an inactive staging object so they stay inactive until
			// reparented. The finally block destroys the staging object even if cloning throws.
			var staging = new GameObject("Controls staging");
			staging.SetActive(false);
			try
			{
				foreach (string source in new[] { "Idle Background", "Selected Background" })
				{
					Transform clone = UnityEngine.Object.Instantiate(sidebar.Find(source), staging.transform, false);
					clone.name = source == "Idle Background" ? "Controls Surface" : "Controls Active";
					// Removing the ColorStyler keeps the white colour set below from being
					// restyled.
					var styler = clone.GetComponent<ColorStyler>();
					if (styler)
					{
						styler.enabled = false;
						UnityEngine.Object.Destroy(styler);
					}
					var visual = clone.GetComponent<Graphic>();
					visual.raycastTarget = false;
					visual.color = Color.white;
					clone.SetParent(root, false);
					clone.SetSiblingIndex(source == "Idle Background" ? 0 : 1);
					clone.gameObject.SetActive(true);
				}
				// Hides the row's own background and shadow so only the clones show.
				Graphic background = root.Find("Background")?.GetComponent<Graphic>();
				if (background) background.enabled = false;
				Graphic shadow = root.Find("Drop Shadow")?.GetComponent<Graphic>();
				if (shadow) shadow.enabled = false;
			}
			finally { UnityEngine.Object.Destroy(staging); }
		}
		root.Find("Controls Active").gameObject.SetActive(selected);
	}

	/// <summary>
	/// Only an EliteSDF.SDF component is recoloured; other graphics are left untouched.
	/// </summary>
	static void Tint(Transform t, Color c)
	{
		if (!t) return;
		var sdf = t.GetComponent<EliteSDF.SDF>();
		if (sdf) { sdf.primaryColor = c; sdf.color = Color.white; }
	}

	/// <summary>
	/// The page's parent is passed to Prepare as the canvas. The one-time styling is guarded by the
	/// "Controls Styled" child, which is created last, so a failure partway through leads to a
	/// retry on the next call.
	/// </summary>
	internal static void Page(BindingsPage page)
	{
		if (!page || !page.isActiveAndEnabled) return;
		try
		{
			Prepare(page.transform.parent);
			if (!sidebar) return;
			Transform left = page.transform.Find("Left"),
				right = page.transform.Find("Right");
			Transform maps = left.Find("Map List"), rows = left.Find("Action List");
			string actionMap = page.SelectedActionMap?.name;
			// -1 when no map is selected or the name is not in Maps; then no row is highlighted
			// and the header shows no instrument.
			int mapIndex = Array.IndexOf(Maps, actionMap);
			if (left.Find("Controls Styled") == null)
			{
				Tint(left.Find("Separator"), Navy);
				for (int i = 0; i < rows.childCount; i++)
				{
					Transform row = rows.GetChild(i);
					Surface(row, false);
					var rowText = row.Find("Text")?.GetComponent<TMP_Text>();
					if (rowText)
					{
						Label(rowText, true, 31, TextAlignmentOptions.Left);
						rowText.margin = new Vector4(19, 0, 12, 0);
					}
				}
				var title = page.transform.Find("MenuBase/Title Container/Title")?.GetComponent<TMP_Text>();
				if (title)
				{
					title.rectTransform.sizeDelta = new Vector2(855, 88);
					title.rectTransform.anchoredPosition = new Vector2(74, -25);
					Label(title, true, 68, TextAlignmentOptions.Left);
				}
				// A marker only: with a null sprite it stays disabled and invisible.
				Picture(left, "Controls Styled", null);
			}
			// Map rows are restyled on every call because the highlighted row follows the
			// selection; children beyond six are left alone.
			for (int i = 0; i < Math.Min(maps.childCount, Maps.Length); i++)
			{
				Transform row = maps.GetChild(i);
				Surface(row, i == mapIndex);
				RectTransform box = Picture(row, "Instrument", Get(Badges[i])).rectTransform;
				Box(box, 13, 3, 44, 44);
				var rowText = row.Find("Text")?.GetComponent<TMP_Text>();
				if (rowText)
				{
					Label(rowText, true, 31, TextAlignmentOptions.Left);
					// A left margin of 70 clears the badge, which ends at 13 + 44 = 57.
					rowText.margin = new Vector4(70, 0, 12, 0);
				}
			}
			Header(page, right, mapIndex);
		}
		catch (Exception error) { Warn(error); }
	}

	/// <summary>
	/// Lays out the device strip: player badge, hardware art, instrument badge and the three text
	/// fields. The art and fields move left when no badge shows.
	/// </summary>
	static void Header(BindingsPage page, Transform right, int map)
	{
		void Field(Transform root, float x, float y, float w)
		{
			var value = root.Find("Text").GetComponent<TMP_Text>();
			Label(value, false, 26, TextAlignmentOptions.Left);
			Box(value.rectTransform, x, y, w, 48);
		}
		var device = page.SelectedDevice;
		Transform deviceField = right.Find("Device"), schemeField = right.Find("Control Scheme"),
			mapField = right.Find("Action Map"), rows = right.Find("Bindings List");
		if (!deviceField || !schemeField || !mapField || !rows) return;
		if (right.Find("Controls Panel") == null)
		{
			foreach (Transform field in new[] { deviceField, schemeField, mapField })
			{
				field.GetComponent<Graphic>().enabled = false;
				// One-time work: the stock field backgrounds are hidden and the fields shrunk so
				// they fit inside the 106-high panel.
				field.GetComponent<FlexUi.FlexLayout>().Height = (Yoga.YGValue)30;
			}
			rows.GetComponent<FlexUi.FlexLayout>().Height = 585;
			var panel = Picture(right, "Controls Panel", null);
			// Re-enabled because Picture disables images that have no sprite.
			panel.enabled = true;
			panel.color = Ink;
			Box(panel.rectTransform, 0, 0, 1195, 106);
			panel.transform.SetAsFirstSibling();
			var accent = Picture(right, "Accent", null);
			accent.enabled = true;
			accent.color = Sky;
			Box(accent.rectTransform, 0, 0, 5, 106);
		}
		var player = Picture(right, "Player", Badge(Owner(device)));
		Box(player.rectTransform, 22, 22, 62, 62);
		// With a badge the hardware starts at 94, the badge's 22 + 62 plus 10, and the fields
		// start at 229 with width 561. Without one these become 20 and 155, with width 635.
		Box(Picture(right, "Hardware", DeviceArt(device)).rectTransform, player.enabled ? 94 : 20, 8, 118, 90);
		Box(Picture(right, "Current Instrument", map >= 0 ? Get(Badges[map]) : null).rectTransform, 1098, 15, 76, 76);
		float fieldX = player.enabled ? 229 : 155;
		Field(deviceField, fieldX, 6, 790 - fieldX);
		Field(schemeField, fieldX, 12, 790 - fieldX);
		// A negative y lifts the action-map field up into the header row.
		Field(mapField, 805, -51, 285);
	}

	/// <summary>
	/// Postfix on the device prompt: it captures the dialog and clears the preview state, so Tick
	/// rebuilds it for the new dialog.
	/// </summary>
	static void Devices(BindingsPage __instance)
	{
		try { picker = __instance._deviceSelectionDialog; last = IntPtr.Zero; preview = null; }
		catch (Exception error) { Warn(error); }
	}

	internal static void Tick()
	{
		// Does nothing until Devices has stored a dialog, and forgets the dialog once it is
		// destroyed or inactive.
		if (picker is null) return;
		try
		{
			if (!picker || !picker.isActiveAndEnabled) { picker = null; preview = null; return; }
			NavGroup navigation = picker._mainNavGroup;
			if (!navigation) return;
			Navigatable selection = navigation.SelectedNavigatable;
			if (!preview)
			{
				Transform container = picker.transform.Find("Dialog");
				IconButtonComponent[] buttons = navigation.GetComponentsInChildren<IconButtonComponent>(false);
				// The buttons may not exist yet; returning leaves preview null, so the next call
				// tries again.
				if (buttons.Length == 0) return;
				ReadOnlyArray<InputDevice> catalogue = InputSystem.devices;
				var used = new HashSet<int>();
				foreach (IconButtonComponent button in buttons)
				{
					var label = button.transform.Find("Text")?.GetComponent<TMP_Text>();
					if (!label) continue;
					InputDevice device = null;
					// Matches a label to a device by display name or name. The used set assigns
					// each device id once, so two buttons with the same label map to different
					// devices in catalogue order.
					for (int i = 0; i < catalogue.Count; i++)
					{
						InputDevice candidate = catalogue[i];
						if ((candidate.displayName == label.text || candidate.name == label.text)
							&& used.Add(candidate.deviceId)) { device = candidate; break; }
					}
					var icon = button._icon;
					button.GetComponent<FlexUi.FlexLayout>().Height = 75;
					Sprite player = Badge(Owner(device));
					// The visible icon prefers the owner's player badge, while the hidden "Device
					// art" child keeps the device picture for the preview.
					icon.sprite = player ? player : DeviceArt(device);
					icon.preserveAspect = true;
					icon.raycastTarget = false;
					icon.enabled = icon.sprite;
					Picture(button.transform, "Device art", DeviceArt(device)).enabled = false;
					Label(label, false, 24, TextAlignmentOptions.Left);
					Surface(button.transform, false);
				}
				// Enlarges the dialog and shifts the option list left to make room for the
				// preview.
				container.GetComponent<RectTransform>().sizeDelta = new Vector2(1420, 923);
				var options = container.Find("Container").GetComponent<RectTransform>();
				options.sizeDelta = new Vector2(-890, options.sizeDelta.y);
				options.anchoredPosition = new Vector2(-170, options.anchoredPosition.y);
				options.GetComponent<FlexUi.FlexLayout>()?.FullRefreshRootLayoutImmediate();
				preview = Picture(container, "Controller Preview", null);
				Box(preview.rectTransform, 128, 330, 300, 305, .5f);
			}
			// Pointer equality skips work while the selection is unchanged; an empty selection
			// keeps the current preview.
			if (!selection || last == selection.Pointer) return;
			last = selection.Pointer;
			var art = selection.transform.Find("Device art")?.GetComponent<Image>();
			preview.sprite = art?.sprite;
			preview.enabled = preview.sprite;
		}
		catch (Exception error) { picker = null; Warn(error); }
	}

	/// <summary>
	/// Takes the left 57% of the line, and Binding gives bindings the right 43%, so an action and a
	/// binding can sit side by side.
	/// </summary>
	internal static void ActionRow(ActionNavItem __instance)
	{
		try
		{
			Transform root = __instance.transform;
			var layout = root.GetComponent<FlexUi.FlexLayout>();
			layout.Width = Yoga.YGValue.Percent(57);
			layout.MarginRight = Yoga.YGValue.Percent(43);
			Tint(root.Find("Background"), Navy);
			Label(root.Find("Name")?.GetComponent<TMP_Text>(), false, 27, TextAlignmentOptions.Left);
		}
		catch (Exception error) { Warn(error); }
	}

	internal static void Binding(BindingNavItem row)
	{
		try
		{
			Transform root = row.transform;
			var items = row._page._bindingsList._bindingsData;
			bool separatedBinding = false;
			// Finds this row's entry in the list data. A binding counts as separated when the
			// entry before it has a negative BindingIndex; such rows are pulled up 85 units and
			// get no alternate label.
			for (int i = 1; i < items.Count; i++)
				if (items[i].Action?.Pointer == row._action?.Pointer
					&& items[i].BindingIndex == row._bindingIndex)
				{ separatedBinding = items[i - 1].BindingIndex < 0; break; }
			var layout = root.GetComponent<FlexUi.FlexLayout>();
			layout.Width = Yoga.YGValue.Percent(43);
			layout.MarginLeft = Yoga.YGValue.Percent(57);
			layout.MarginTop = separatedBinding ? -85 : 0;
			Tint(root.Find("Background"), Ink);
			foreach (string band in new[] { "Background", "Selection Border" })
			{
				RectTransform rect = root.Find(band)?.GetComponent<RectTransform>();
				if (rect) rect.offsetMin = new Vector2(6, rect.offsetMin.y);
			}
			Transform stock = root.Find("Keycap");
			if (stock) stock.gameObject.SetActive(false);
			// The name text shows only when the icon object is missing or inactive.
			if (row._icon && row._icon._name) row._icon._name.enabled = !row._icon._icon || !row._icon._icon.activeSelf;
			if (row._value)
			{
				row._value.enabled = true;
				var valueLayout = row._value.GetComponent<FlexUi.FlexLayout>();
				bool keyboard = row._page.SelectedDevice?.layout == "Keyboard";
				// On keyboards the value may shrink to nothing, since Key draws a cap instead;
				// other devices get a fixed width of 335.
				if (valueLayout) valueLayout.MinWidth = valueLayout.Width = keyboard ? 0 : 335;
				Label(row._value, false, 27, TextAlignmentOptions.Left);
				var alternate = root.Find("Alternate input")?.GetComponent<TMP_Text>();
				if (!separatedBinding && row._action is not null)
				{
					if (!alternate)
					{
						// Cloned once from the value text, with its flex layout disabled so Box
						// can place it at -581, left of the row, 553 wide.
						alternate = UnityEngine.Object.Instantiate(row._value, root, false);
						alternate.name = "Alternate input";
						var alternateLayout = alternate.GetComponent<FlexUi.FlexLayout>();
						if (alternateLayout) alternateLayout.enabled = false;
						alternate.raycastTarget = false;
						alternate.richText = false;
						alternate.color = Sky;
						Label(alternate, false, 23, TextAlignmentOptions.Right);
						Box(alternate.rectTransform, -581, 0, 553, 75);
					}
					// Shows the action's localized name beside the binding.
					alternate.text = row._action.GetLocalizedName();
					alternate.enabled = true;
				}
				else if (alternate) alternate.enabled = false;
			}
		}
		catch (Exception error) { Warn(error); }
	}

	/// <summary>
	/// Returns true only when it drew a keycap; on false the row keeps its existing display.
	/// </summary>
	internal static bool Key(BindingNavItem row)
	{
		try
		{
			Sprite face = slicedKey ? slicedKey : Get(KeyFace);
			TMP_Text label = row._icon?._name;
			if (!face || !label) return false;
			// Uses the value text first and falls back to the icon's name.
			string key = string.IsNullOrWhiteSpace(row._value.text) ? label.text : row._value.text;
			if (string.IsNullOrWhiteSpace(key)) return false;
			Image cap = Picture(row.transform, "Keycap", face);
			cap.gameObject.SetActive(true);
			cap.preserveAspect = false;
			if (slicedKey)
			{
				cap.type = Image.Type.Sliced;
				cap.pixelsPerUnitMultiplier = 2.33f;
			}
			var text = cap.transform.Find("Key")?.GetComponent<TMP_Text>();
			if (!text)
			{
				text = UnityEngine.Object.Instantiate(label, cap.transform, false);
				text.name = "Key";
				var layout = text.GetComponent<FlexUi.FlexLayout>();
				if (layout) layout.enabled = false;
				text.raycastTarget = false;
				text.richText = false;
				text.color = Ink;
				Label(text, false, 25, TextAlignmentOptions.Center);
				text.fontStyle = FontStyles.Bold;
			}
			text.gameObject.SetActive(true);
			text.enabled = true;
			text.text = key;
			// Width grows 14 per character from 32, clamped to 54–416: "A" gives 46, raised to 54,
			// "Space" gives 102, and 28 or more characters hit the 416 cap. The text is inset 3 on
			// each side.
			float width = Mathf.Clamp(32 + key.Length * 14f, 54, 416);
			Box(cap.rectTransform, 31, 10, width, 54);
			Box(text.rectTransform, 3, 0, width - 6, 54);
			// Hides the original label and value so only the cap remains visible.
			label.enabled = false;
			row._value.enabled = false;
			return true;
		}
		catch (Exception error) { Warn(error); return false; }
	}
}
