/*
 * Tests the Control Configuration tab on the settings page: opening settings, selecting the tab
 * and reading its pane's preview. The helpers find objects by hierarchy paths and by names from
 * SettingsEntry. Rows turns each "Controls Assignment" row into its Subtitle texts joined by " |
 * ". One test follows the Configure button into the bindings page and back, and the other checks
 * the preview as players join with different devices.
 */
using System.Linq;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Pages;
using RebirthCommon.Info;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace TourKeys.Tests;

public class SettingsTabTests
{
    internal static void OpenSettings(Scene scene)
    {
        // The settings page is pushed from the main menu's Page, and one frame passes before the
        // helpers look up its children.
        scene.MainMenu.GetComponent<Page>().PushPage(scene.Settings._page.PageConfig);
        Game.Frames();
    }

    private static Transform Sidebar(Scene scene) => scene.Settings.transform.Find("SafeZone/Sidebar");
    internal static Transform Tab(Scene scene) => Sidebar(scene).Find(SettingsEntry.EntryName);
    internal static GameObject Pane(Scene scene) => scene.Settings.transform.Find("SafeZone/Panes/" + SettingsEntry.PaneName).gameObject;
    /// <summary>
    /// Calls the button's OnSubmit handler directly, with no input event.
    /// </summary>
    private static void Submit(Transform button) => button.GetComponent<ButtonNavigatable>().OnSubmit();
    private static Transform Configure(Scene scene) => Pane(scene).transform.Find("Viewport/Content/Control Configuration");

    /// <summary>The visible preview rows, each as its shown captions.</summary>
    private static string[] Rows(Scene scene) => Pane(scene).GetComponentsInChildren<Transform>()
        .Where(t => t.name == "Controls Assignment")
        .Select(r => string.Join(" | ", r.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Subtitle").Select(t => t.text))).ToArray();

    [Fact]
    public void TheTabPreviewsThePlayersControlsAndConfigureOpensTheEditor()
    {
        var scene = Game.Start();
        scene.Join(0, Scene.Keyboard(), Instrument.Gamepad);
        OpenSettings(scene);
        // The tab must sit directly after General in the sidebar.
        Assert.Equal(Sidebar(scene).Find("General").GetSiblingIndex() + 1, Tab(scene).GetSiblingIndex());
        Submit(Tab(scene));
        Assert.True(Pane(scene).activeSelf);
        // Showing the pane hides the general settings tab.
        Assert.False(scene.Settings._generalSettingsTab.activeSelf);
        // The first row is a heading: layout, "Control Scheme", device and scheme name. Each later
        // row is one lane and its key.
        Assert.Equal(new[] { "FourLaneGamepad | Control Scheme | Keyboard | Keyboard", "Lane1 | d", "Lane2 | f", "Lane3 | j", "Lane4 | k" }, Rows(scene));

        Submit(Configure(scene));
        Assert.True(scene.Bindings._page.IsCurrentPage);
        scene.Bindings._page.PopPage();
        // Popping the bindings page returns to settings, with the tab's pane still shown.
        Assert.True(scene.Settings._page.IsCurrentPage);
        Assert.True(Pane(scene).activeSelf);
        Assert.False(scene.Settings._generalSettingsTab.activeSelf);
    }

    [Fact]
    public void ThePreviewFollowsJoinsAndShowsEachDevicesOwnScheme()
    {
        var scene = Game.Start();
        OpenSettings(scene);
        Submit(Tab(scene));
        // With no players joined, the pane shows no rows.
        Assert.Empty(Rows(scene));
        // The override is removed before the assertion, yet "Clavier" is expected, so the caption
        // must be taken while the player joins.
        LocalizationManager.Strings["Input.ControlScheme.Keyboard"] = "Clavier";
        try
        {
            // A paired MIDI kit uses the MIDI scheme; two devices leave room for two bindings each.
            scene.Join(0, Scene.Keyboard(), Instrument.Drums, Scene.Midi());
            var bot = scene.Join(1, Scene.Gamepad(), Instrument.Gamepad);
            bot.Profile.IsBot = true;
            // The bot's gamepad adds no rows to the expected preview.
            scene.MenuManager.ChangePlayerDevice(bot, 1);
        }
        finally { LocalizationManager.Strings.Remove("Input.ControlScheme.Keyboard"); }
        // The MIDI rows show each pad's note name and number, such as Snare (38).
        Assert.Equal(new[]
        {
            "FourLaneDrums | Control Scheme | Keyboard | Clavier",
            "FourLaneDrums | Control Scheme | MIDI Drum Kit | MIDI Drums",
            "RedPad | Snare (38)", "YellowPad | High tom (48)"
        }, Rows(scene));
    }
}
