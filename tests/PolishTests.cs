/*
 * Checks visual additions to the game's menus. These include the splash screen's Controls button,
 * the bindings page's title, artwork and keycaps, the rebind prompt and navbar hints, MIDI drum
 * labels, custom scheme names on panels, and the device picker's preview and player badge. Open
 * optionally selects an action map, sets the device, pushes the bindings page from the main menu
 * and steps three frames before the test inspects it. Tests that alter shared game state, such as
 * the language, a localized string or sprite names, restore it in a finally block so later tests
 * see stock values.
 */
using System.Linq;
using RebirthClient.Common.Input.Bindings;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.NavIcons;
using RebirthClient.Menu.Bindings;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TourKeys.Tests;

public class PolishTests
{
    private static BindingsPage Open(Scene scene, UnityEngine.InputSystem.InputDevice device, string map = null)
    {
        // The map is selected before the device is set and the page is pushed.
        if (map != null) scene.Bindings.SelectedActionMap = scene.Input.DefaultActions.Asset.FindActionMap(map);
        scene.Bindings.SetInputDevice(device);
        scene.MainMenu.GetComponent<RebirthClient.Common.Menu.Pages.Page>().PushPage(scene.Bindings._page.PageConfig);
        Game.Frames(3);
        return scene.Bindings;
    }

    /// <summary>
    /// GetComponentsInChildren skips inactive rows by default and returns the rest in hierarchy
    /// order.
    /// </summary>
    private static BindingNavItem[] Rows(BindingsPage page) => page._bindingsList.GetComponentsInChildren<BindingNavItem>();

    [Fact]
    public void TheSplashScreenShowsItsControlsButtonAgain()
    {
        var scene = Game.Start();
        var button = scene.Splash.transform.Find("Controls Button").gameObject;
        var nav = scene.Splash.GetComponent<HierarchicalNavGroup>();
        int dirty = nav.DirtyCount;
        scene.Splash.gameObject.SetActive(false);
        scene.Splash.gameObject.SetActive(true);
        Assert.True(button.activeSelf);
        // Re-enabling the splash screen shows the button again and marks its nav group dirty
        // exactly once.
        Assert.Equal(dirty + 1, nav.DirtyCount);
    }

    [Fact]
    public void TheBindingsPageGetsTitleArtAndKeycaps()
    {
        var scene = Game.Start();
        var page = Open(scene, Scene.Keyboard(), "FourLaneGamepad");
        var title = page.transform.Find("MenuBase/Title Container");
        Assert.Equal("Control Bindings", title.Find("Title").GetComponent<TMP_Text>().text);
        // The effect text is the title repeated four times, separated by spaces.
        Assert.Equal("Control Bindings Control Bindings Control Bindings Control Bindings", title.Find("Effect Mask/Title Effect").GetComponent<TMP_Text>().text);
        Assert.NotNull(page.transform.Find("Left/Controls Styled"));
        var right = page.transform.Find("Right");
        Assert.Equal("Vocal Tutorial_Keyboard", right.Find("Hardware").GetComponent<Image>().sprite.name);
        // The FourLaneGamepad map shows the four-lane pad art, while the keyboard device shows
        // keyboard art.
        Assert.Equal("FourLanePad", right.Find("Current Instrument").GetComponent<Image>().sprite.name);
        // The fourth entry in the map list shows its Controls Active marker.
        Assert.True(page.transform.Find("Left/Map List").GetChild(3).Find("Controls Active").gameObject.activeSelf);
        var row = Rows(page)[0];
        var cap = row.transform.Find("Keycap");
        Assert.True(cap.gameObject.activeSelf);
        // The first row's key shows as "d" on a sliced keycap image. Its value text is disabled,
        // its top margin is -85 and it has no Alternate input child.
        Assert.Equal("d", cap.Find("Key").GetComponent<TMP_Text>().text);
        Assert.Equal(Image.Type.Sliced, cap.GetComponent<Image>().type);
        Assert.False(row._value.enabled);
        Assert.Equal(-85, row.GetComponent<Gilzoide.FlexUi.FlexLayout>().MarginTop.Value);
        Assert.Null(row.transform.Find("Alternate input"));
        // No artwork warning was logged.
        Assert.DoesNotContain(Game.Logs, m => m.StartsWith("Controls artwork unavailable"));
    }

    [Fact]
    public void ARebindPromptGetsItsTextAndHidesTheNavbarHints()
    {
        var scene = Game.Start();
        var page = Open(scene, Scene.Keyboard());
        page.StartRebindOperation(page.SelectedActionMap.m_Actions[0], 0);
        // The prompt header gets its text as soon as the rebind starts.
        Assert.Equal("Bind a Control", page._rebindDialog._headerText.text);
        var navbar = scene.Menus.GetComponentInChildren<NavbarEntry>(true).gameObject;
        Game.Frames();
        // The navbar hints are still shown after one frame and are hidden after two more.
        Assert.True(navbar.activeSelf);
        Game.Frames(2);
        Assert.False(navbar.activeSelf);
    }

    [Fact]
    public void MidiDrumRowsShowDrumNames()
    {
        var scene = Game.Start();
        var page = Open(scene, Scene.Midi(), "FourLaneDrums");
        // In the default language the row shows the drum name with its note number.
        Assert.Equal("Snare (38)", Rows(page)[0]._value.text);
        var english = LocalizationManager.Language;
        // Under de-DE the label falls back to the plain "MIDI 38" form.
        LocalizationManager.Language = new() { Code = "de-DE" };
        try
        {
            page.Refresh();
            Assert.Equal("MIDI 38", Rows(page)[0]._value.text);
        }
        finally { LocalizationManager.Language = english; }
    }

    [Fact]
    public void PanelsShowCustomSchemeNamesAndKeepOtherKeys()
    {
        var scene = Game.Start();
        var panel = scene.SchemePanel;
        var label = panel.transform.Find("Scheme").GetComponent<TMP_Text>();
        panel.SchemeName = "Keyboard";
        panel.OnRefresh();
        // A stock scheme shows its localization key with auto-sizing off.
        Assert.Equal("Input.ControlScheme.Keyboard", label.text);
        Assert.False(label.enableAutoSizing);
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        scene.Bindings.PromptNewScheme();
        Game.Enter(scene, "Mine", "Create");
        panel.SchemeName = "Mine";
        panel.OnRefresh();
        // A custom scheme shows its raw name with auto-sizing on.
        Assert.Equal("Mine", label.text);
        Assert.True(label.enableAutoSizing);
        label.text = "Input.ControlScheme.Mine";
        Game.Frames();
        // A key written into the label survives one frame and is replaced by the custom name on
        // the next.
        Assert.Equal("Input.ControlScheme.Mine", label.text);
        Game.Frames();
        Assert.Equal("Mine", label.text);
    }

    [Fact]
    public void TheDevicePickerPreviewsTheSelectedDevice()
    {
        var scene = Game.Start();
        Scene.Keyboard();
        var pad = Scene.Gamepad("DualSense Wireless Controller");
        var page = Open(scene, pad);
        page.PromptSelectDevice();
        Game.Frames();
        var dialog = page._deviceSelectionDialog;
        var preview = dialog.transform.Find("Dialog/Controller Preview").GetComponent<Image>();
        // The preview starts on the keyboard, the first device in the list, and a controller step
        // moves it to the DualSense art.
        Assert.Equal("Vocal Tutorial_Keyboard", preview.sprite.name);
        dialog._mainNavGroup.Jump(1, false, SelectionOrigin.Controller);
        Game.Frames();
        Assert.Equal("Tutorials_Gamepad_PS5Controller", preview.sprite.name);
        dialog.Press("Cancel");
        Game.Frames();
    }

    [Fact]
    public void WithoutAKeyFaceARowDropsValueTextThatRepeatsItsLabel()
    {
        var scene = Game.Start();
        // Renaming every generic key sprite leaves the rows without a key face, and the finally
        // block restores the names and starts a fresh scene.
        var faces = Resources.FindObjectsOfTypeAll<Sprite>().Where(s => s.name == "T_UI_ControllerIcons_GenericKey").ToList();
        faces.ForEach(s => s.name = "Other");
        try
        {
            var row = Rows(Open(scene, Scene.Keyboard(), "FourLaneGamepad"))[0];
            Assert.False(row.transform.Find("Keycap").gameObject.activeSelf);
            Assert.Equal("d", row._icon._name.text);
            // Without a keycap the key name "d" moves to the row's icon, and the value text is
            // emptied because it would repeat that label.
            Assert.Equal("", row._value.text);
        }
        finally { faces.ForEach(s => s.name = "T_UI_ControllerIcons_GenericKey"); Game.Start(); }
    }

    [Fact]
    public void DrumLabelsOnlyNameMidiNotes()
    {
        // Note 36 has a drum name. Note 090, with its leading zero, reads as 90 and has none, so
        // it shows as "MIDI 90".
        Assert.Equal("Kick (36)", Polish.DrumLabel("<MidiDevice>/note36"));
        Assert.Equal("MIDI 90", Polish.DrumLabel("<MidiDevice>/note090"));
        // Notes outside 0 to 127, non-MIDI paths and null all give null.
        Assert.Null(Polish.DrumLabel("<MidiDevice>/note128"));
        Assert.Null(Polish.DrumLabel("<MidiDevice>/note-1"));
        Assert.Null(Polish.DrumLabel("<Keyboard>/d"));
        Assert.Null(Polish.DrumLabel(null));
    }

    [Fact]
    public void APromptClosedBeforeItsFrameLeavesTheHintsAndAKeyOnlyLookupFallsBack()
    {
        var scene = Game.Start();
        var page = Open(scene, Scene.Keyboard());
        var navbar = scene.Menus.GetComponentInChildren<NavbarEntry>(true).gameObject;
        page.StartRebindOperation(page.SelectedActionMap.m_Actions[0], 0);
        page._rebindDialog.gameObject.SetActive(false);
        Game.Frames(3);
        // A prompt hidden before its frame came leaves the navbar hints shown.
        Assert.True(navbar.activeSelf);
        // Mapping the key to itself simulates a lookup that only returns the key, which makes the
        // header fall back to "Bind a Control".
        LocalizationManager.Strings["Menu.BindingsList.ControlPrompt"] = "Menu.BindingsList.ControlPrompt";
        try
        {
            page.StartRebindOperation(page.SelectedActionMap.m_Actions[0], 0);
            Assert.Equal("Bind a Control", page._rebindDialog._headerText.text);
        }
        finally { LocalizationManager.Strings.Remove("Menu.BindingsList.ControlPrompt"); }
    }

    [Fact]
    public void ThePickerShowsAJoinedPlayersBadge()
    {
        var scene = Game.Start();
        var keyboard = Scene.Keyboard();
        scene.Join(0, keyboard, RebirthCommon.Info.Instrument.Gamepad);
        var page = Open(scene, keyboard);
        page.PromptSelectDevice();
        Game.Frames();
        var button = page._deviceSelectionDialog._mainNavGroup.transform.GetChild(0);
        // The keyboard's button carries the joined player's badge alongside the keyboard art.
        Assert.Equal("Player1_Icon", button.GetComponent<IconButtonComponent>()._icon.sprite.name);
        Assert.Equal("Vocal Tutorial_Keyboard", button.Find("Device art").GetComponent<Image>().sprite.name);
        page._deviceSelectionDialog.Press("Cancel");
    }
}
