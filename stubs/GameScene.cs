// Stand-in for the game's scene and data: builds the menus the plug-in finds by name, the shipped
// action layout and control schemes, devices and players, as the game would load them. Not the
// game's content; its names are those the plug-in looks up.
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Bindings;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Common.Menu.NavIcons;
using RebirthClient.Common.Menu.Pages;
using RebirthClient.Common.Menu.PlayerPanels;
using RebirthClient.Common.Menu.Settings;
using RebirthClient.Common.Players;
using RebirthClient.Menu.Bindings;
using RebirthClient.Menu.Calibration;
using RebirthCommon.Info;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public sealed class Scene
    {
        private static GameObject last;
        public InputManager Input { get; private set; }
        public PlayerManager Players { get; private set; }
        public GameObject Menus { get; private set; }
        public MenuManager MenuManager { get; private set; }
        public PageManager Pages { get; } = new();
        public DialogManager Dialogs { get; private set; }
        public RebirthClient.Menu.SettingsMenu.SettingsMenu Settings { get; private set; }
        public BindingsPage Bindings { get; private set; }
        public RebirthClient.Menu.MainMenu.MainMenu MainMenu { get; private set; }
        public RebirthClient.Menu.SplashScreen.SplashScreen Splash { get; private set; }
        public InputCalibrationMenu Calibration { get; private set; }
        public AdvancedSettingsPanelMenu[] Panels { get; } = new AdvancedSettingsPanelMenu[4];
        public ControlSchemePanelMenu SchemePanel { get; private set; }

        public static GameObject Child(Transform parent, string name, params Type[] types)
        {
            var o = new GameObject(name, types.Select(t => new Il2CppSystem.Type(t)).Prepend(Il2CppType.Of<RectTransform>()).ToArray());
            o.transform.SetParent(parent, false);
            return o;
        }
        private static TMP_Text Text(Transform parent, string name, string value, bool localized = false)
        {
            var text = Child(parent, name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            text.text = value;
            if (localized) text.gameObject.AddComponent<LocalizeText>()._localizationKey = value;
            return text;
        }
        private T Page<T>(string name) where T : Component
        {
            var root = Child(Menus.transform, name, typeof(T), typeof(Page));
            var page = root.GetComponent<Page>();
            page.PageManager = Pages;
            page.PageConfig = new PageConfig { Page = page };
            root.SetActive(false);
            return root.GetComponent<T>();
        }

        /// <summary>The shipped schemes: keyboard, gamepad and MIDI drums, over the shipped action layout.</summary>
        private static void Shipped(InputManager input)
        {
            input._actionMaps["Menu"] = new[] { "Green", "Red", "Up", "Down", "Left", "Right", "Start" };
            input._actionMaps["FourLaneGamepad"] = new[] { "Lane1", "Lane2", "Lane3", "Lane4", "Tilt" };
            input._actionMaps["FourLaneDrums"] = new[] { "RedPad", "YellowPad", "BluePad", "GreenPad", "Kick" };
            input._actionMaps["Settings"] = new[] { "Pause" };
            PlayerControlScheme Scheme(string name, string group, string device, params string[] pairs)
            {
                var scheme = new PlayerControlScheme(name, group, device, true);
                for (int i = 0; i < pairs.Length; i += 2)
                    scheme.Bindings[pairs[i]] = new(pairs[i + 1].Split(' ').Select(p => new PlayerBinding { Path = device + "/" + p }).ToArray());
                return scheme;
            }
            input._defaultBindings.Schemes = new(new[]
            {
                Scheme("Keyboard", "Keyboard", "<Keyboard>", "Menu/Green", "enter", "Menu/Red", "escape", "Menu/Up", "upArrow", "Menu/Down", "downArrow",
                    "Menu/Left", "leftArrow", "Menu/Right", "rightArrow", "Menu/Start", "space", "FourLaneGamepad/Lane1", "d",
                    "FourLaneGamepad/Lane2", "f", "FourLaneGamepad/Lane3", "j", "FourLaneGamepad/Lane4", "k", "Settings/Pause", "escape"),
                Scheme("Gamepad", "Gamepad", "<Gamepad>", "Menu/Green", "buttonSouth", "Menu/Red", "buttonEast", "Menu/Up", "dpad/up",
                    "Menu/Down", "dpad/down", "Menu/Left", "dpad/left", "Menu/Right", "dpad/right", "Menu/Start", "start",
                    "FourLaneGamepad/Lane1", "leftShoulder", "FourLaneGamepad/Lane2", "buttonWest", "FourLaneGamepad/Lane3", "buttonNorth",
                    "FourLaneGamepad/Lane4", "rightShoulder", "FourLaneGamepad/Tilt", "leftStick/y"),
                Scheme("MIDI Drums", "MidiDrums", "<MidiDevice>", "Menu/Green", "note038", "Menu/Red", "note048", "Menu/Up", "note045", "Menu/Down", "note041",
                    "Menu/Start", "note036", "FourLaneDrums/RedPad", "note038", "FourLaneDrums/YellowPad", "note048", "FourLaneDrums/BluePad", "note045",
                    "FourLaneDrums/GreenPad", "note041", "FourLaneDrums/Kick", "note036"),
            });
        }

        public static Keyboard Keyboard() => InputSystem.AddDevice(new Keyboard("!a", "!d", "!f", "!j", "!k", "!space", "!enter", "!escape", "!upArrow", "!downArrow", "!leftArrow", "!rightArrow"));
        public static Gamepad Gamepad(string name = "Xbox Controller") => InputSystem.AddDevice(new Gamepad("Gamepad", name,
            "!buttonSouth", "!buttonEast", "!buttonWest", "!buttonNorth", "!start", "!select", "!leftShoulder", "!rightShoulder",
            "dpad/!up", "dpad/!down", "dpad/!left", "dpad/!right", "~leftStick/x", "~leftStick/y"));
        public static Minis.MidiDevice Midi(string name = "MIDI Drum Kit") =>
            InputSystem.AddDevice(new Minis.MidiDevice(name, Enumerable.Range(0, 128).Select(n => "!note" + n.ToString("000")).ToArray()));

        /// <summary>Loads the game: menus on the main menu page, then the input manager's initialisation.</summary>
        public static Scene Load()
        {
            if (last) Object.Destroy(last);
            foreach (var device in InputSystem.devices.ToArray()) InputSystem.RemoveDevice(device);
            var scene = new Scene();
            scene.Build();
            last = scene.Menus;
            return scene;
        }

        private void Build()
        {
            Menus = new GameObject("Menus", Il2CppType.Of<RectTransform>(), Il2CppType.Of<MenuManager>());
            MenuManager = Menus.GetComponent<MenuManager>();
            Dialogs = Child(Menus.transform, "Dialogs", typeof(DialogManager)).GetComponent<DialogManager>();
            // Unity's Sprite exposes textureRect only as a getter and makes sprites through
            // Sprite.Create, while these sprites are constructed directly with their name and rect
            // set.
            foreach (var name in new[] { "Vocal Tutorial_Keyboard", "Tutorials_LeadGroove_Guitar", "Tutorials_Drums_Drums", "Tutorials_Gamepad_XboxController",
                "Tutorials_Gamepad_Switch2Controller", "Tutorials_Gamepad_PS5Controller", "T_UI_ControllerIcons_Navigate", "FiveFretGuitar", "FourLaneDrums",
                "FourLanePad", "FiveLanePad", "Vocals", "Player1_Icon", "Player2_Icon", "Player3_Icon", "Player4_Icon" })
                Child(Menus.transform, name, typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = name, textureRect = new Rect(0, 0, 64, 64) };
            Child(Menus.transform, "Key", typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = "T_UI_ControllerIcons_GenericKey", textureRect = new Rect(0, 0, 96, 96) };

            var input = Child(Menus.transform, "Input", typeof(InputManager)).GetComponent<InputManager>();
            Shipped(input);
            Input = input;
            Players = new PlayerManager();
            GlobalVariables.Input = input;
            GlobalVariables.Players = Players;
            GlobalVariables.LoadingManager = new LoadingManager();

            BuildSettings();
            BuildBindings();
            MainMenu = Page<RebirthClient.Menu.MainMenu.MainMenu>("MainMenu");
            MainMenu._dialogManager = Dialogs;
            Calibration = Page<InputCalibrationMenu>("Calibration");
            Calibration._page = Calibration.GetComponent<Page>();
            var splash = Child(Menus.transform, "SplashScreen", typeof(RebirthClient.Menu.SplashScreen.SplashScreen), typeof(HierarchicalNavGroup));
            Child(splash.transform, "Controls Button", typeof(ButtonNavigatable));
            Splash = splash.GetComponent<RebirthClient.Menu.SplashScreen.SplashScreen>();
            var navbar = Child(Menus.transform, "Navbar", typeof(NavbarEntry));
            Text(navbar.transform, "Hint", "Navbar.");
            var panels = Child(Menus.transform, "Player Panels");
            SchemePanel = Child(panels.transform, "Scheme Panel", typeof(ControlSchemePanelMenu)).GetComponent<ControlSchemePanelMenu>();
            Text(SchemePanel.transform, "Scheme", "");
            for (int i = 0; i < 4; i++)
            {
                var panel = Child(panels.transform, "Advanced " + i, typeof(AdvancedSettingsPanelMenu)).GetComponent<AdvancedSettingsPanelMenu>();
                panel.PlayerIndex = i;
                var slider = Child(panel.transform, "Input Calibration", typeof(SliderField), typeof(SettingFieldLocalizer));
                Child(slider.transform, "Up").GetComponent<RectTransform>().sizeDelta = new Vector2(40, 40);
                Child(slider.transform, "Down").GetComponent<RectTransform>().sizeDelta = new Vector2(40, 40);
                slider.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 60);
                slider.GetComponent<SettingFieldLocalizer>()._nameText = Text(slider.transform, "Name", "Menu.Settings.InputCalibration", true);
                slider.GetComponent<SliderField>()._valueText = Text(slider.transform, "Value", "0");
                panel._inputCalibrationSlider = slider.GetComponent<SliderField>();
                panel.gameObject.SetActive(false);
                Panels[i] = panel;
            }
            Pages.Open(MainMenu.GetComponent<Page>());
            input.Initialize();
        }

        private void BuildSettings()
        {
            Settings = Page<RebirthClient.Menu.SettingsMenu.SettingsMenu>("SettingsMenu");
            Settings._page = Settings.GetComponent<Page>();
            Settings._dialogManager = Dialogs;
            var safe = Child(Settings.transform, "SafeZone");
            var sidebar = Child(safe.transform, "Sidebar", typeof(HierarchicalNavGroup), typeof(Gilzoide.FlexUi.FlexLayout));
            var general = Child(sidebar.transform, "General", typeof(ButtonNavigatable), typeof(ButtonComponent));
            Text(general.transform, "ButtonText", "Menu.Settings.General", true);
            foreach (var name in new[] { "Idle Background", "Selected Background" }) Child(general.transform, name, typeof(Image), typeof(ColorStyler));
            var panes = Child(safe.transform, "Panes");
            GameObject Pane(string name, bool credits)
            {
                var pane = Child(panes.transform, name);
                var title = Child(pane.transform, "TitleSection");
                Text(title.transform, "Title", name, true);
                Text(title.transform, "Subtitle", name + " subtitle", true);
                Child(title.transform, "Icon", typeof(Image));
                var content = Child(Child(pane.transform, "Viewport").transform, "Content", typeof(HierarchicalNavGroup), typeof(Gilzoide.FlexUi.FlexLayout));
                if (credits) Child(content.transform, "GameObject");
                pane.SetActive(false);
                return pane;
            }
            Settings._generalSettingsTab = Pane("General Settings", false);
            var list = Settings._generalSettingsTab.transform.Find("Viewport/Content");
            Text(list, "Gameplay Header", "Menu.Settings.Gameplay", true);
            var calibrate = Child(list, "CalibrateButton", typeof(ButtonNavigatable), typeof(ButtonComponent), typeof(Gilzoide.FlexUi.FlexLayout));
            Text(calibrate.transform, "Text", "Menu.Settings.Calibrate", true);
            Settings._audioSettingsTab = Pane("Audio Settings", false);
            Settings._graphicsSettingsTab = Pane("Graphics Settings", false);
            Settings._accountSettingsTab = Pane("Account Settings", false);
            Settings._creditsTab = Pane("Credits", true);
        }

        private void BuildBindings()
        {
            Bindings = Page<BindingsPage>("BindingsMenu");
            Bindings._page = Bindings.GetComponent<Page>();
            Bindings._dialogManager = Dialogs;
            var title = Child(Child(Bindings.transform, "MenuBase").transform, "Title Container");
            Text(title.transform, "Title", "Menu.BindingsList");
            Text(Child(title.transform, "Effect Mask").transform, "Title Effect", "Menu.BindingsList");
            var left = Child(Bindings.transform, "Left");
            Child(left.transform, "Separator", typeof(EliteSDF.SDF));
            var maps = Child(left.transform, "Map List");
            foreach (var name in new[] { "Menu", "Guitar", "Drums", "Four Lane", "Five Lane", "Vocals" }) Text(Child(maps.transform, name).transform, "Text", name);
            var actions = Child(left.transform, "Action List");
            foreach (var name in new[] { "Select Device", "Select Scheme", "Edit Scheme" }) Text(Child(actions.transform, name).transform, "Text", name);
            var right = Child(Bindings.transform, "Right");
            foreach (var name in new[] { "Device", "Control Scheme", "Action Map" })
                Text(Child(right.transform, name, typeof(Image), typeof(Gilzoide.FlexUi.FlexLayout)).transform, "Text", name);
            Bindings._bindingsList = Child(right.transform, "Bindings List", typeof(BindingsList), typeof(NavGroup), typeof(Gilzoide.FlexUi.FlexLayout)).GetComponent<BindingsList>();
            Bindings._bindingsList._page = Bindings;
            var rebind = Child(Bindings.transform, "Rebind Dialog", typeof(Dialog));
            Bindings._rebindDialog = rebind.GetComponent<Dialog>();
            Bindings._rebindDialog._headerText = Text(rebind.transform, "Header", "Menu.ControlPrompt");
            rebind.SetActive(false);
        }

        /// <summary>Joins a local player with a device (and a paired MIDI device) playing an instrument.</summary>
        public LocalPlayer Join(int slot, InputDevice device, Instrument instrument, InputDevice midi = null)
        {
            var player = new LocalPlayer { Profile = new Profile { Instrument = instrument } };
            Players._players[slot] = player;
            Input.AssignPlayer(slot, device, midi);
            foreach (var (d, type) in new[] { (device, DeviceTypeForCalibration.Controller), (midi, DeviceTypeForCalibration.Midi) })
            {
                if (d == null) continue;
                var tab = Scene.Child(Calibration.transform, "Tab " + slot + " " + type, typeof(CalibrationTab), typeof(InputDeviceCalibrationAdjust));
                var adjust = tab.GetComponent<InputDeviceCalibrationAdjust>();
                adjust._inputTestingPlayer = player; adjust._deviceType = type; adjust._menu = Calibration;
                var c = tab.GetComponent<CalibrationTab>();
                c.Player = player; c.DeviceType = type; c.Adjust = adjust;
                Calibration._tabs.Add(c);
            }
            Panels[slot].Player = player;
            MenuManager.AddPlayer(player, slot);
            return player;
        }
    }
}
