/*
 * These xUnit tests cover the instrument calibration screen, which is reached from settings
 * through the controls tab and its Instrument Calibration button. The screen lists each joined
 * player's device and offers to adjust timing by hand, measure it, rename the instrument, or clear
 * a saved timing. It also covers the main-menu prompt that matches a returning device to one of
 * two saved instruments that share a description. The helpers find rows under the settings pane's
 * Viewport/Content by name and label text, and press them by calling OnSubmit and then stepping a
 * frame. Results are checked through InstrumentStore and the pane's subtitle text.
 */
using System.Linq;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Menu.Calibration;
using RebirthCommon.Info;
using RebirthCommon.Parsing;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace TourKeys.Tests;

public class CalibrationScreenTests
{
    private static Transform Content(Scene scene) => SettingsTabTests.Pane(scene).transform.Find("Viewport/Content");
    /// <summary>
    /// OnSubmit is called directly rather than through navigation, and one frame is stepped so the
    /// screen can react before the next lookup.
    /// </summary>
    private static void Submit(Transform button) { button.GetComponent<ButtonNavigatable>().OnSubmit(); Game.Frames(); }

    /// <summary>Opens settings, the controls tab and its Instrument Calibration button.</summary>
    private static void OpenTiming(Scene scene)
    {
        SettingsTabTests.OpenSettings(scene);
        Submit(SettingsTabTests.Tab(scene));
        Submit(Content(scene).Find("Instrument Calibration"));
    }

    /// <summary>The shown instrument options.</summary>
    private static Transform[] Shown(Scene scene) => Enumerable.Range(0, Content(scene).childCount).Select(Content(scene).GetChild)
        .Where(t => t.name.StartsWith("Instrument action") && t.gameObject.activeSelf).ToArray();

    private static string Label(Transform option) => option.Find("Text").GetComponent<TMP_Text>().text;
    private static string[] Options(Scene scene) => Shown(scene).Select(Label).ToArray();
    /// <summary>
    /// Matches by label prefix, because a row's label can carry text after its option name; First
    /// throws when no row matches.
    /// </summary>
    private static Transform Option(Scene scene, string label) => Shown(scene).First(t => Label(t).StartsWith(label));

    private static void Pick(Scene scene, string label) => Submit(Option(scene, label));
    private static void Enter(Scene scene, string text, string button)
    {
        Game.Enter(scene, text, button);
        Game.Frames();
    }

    private static string Subtitle(Scene scene) => SettingsTabTests.Pane(scene).transform.Find("Controls Title/Subtitle").GetComponent<TMP_Text>().text;

    [Fact]
    public void TheDevicesListShowsEachJoinedInstrumentAndOpensOne()
    {
        var scene = Game.Start();
        scene.Join(0, Scene.Keyboard(), Instrument.Gamepad);
        scene.Join(1, Scene.Gamepad(), Instrument.Gamepad);
        OpenTiming(scene);
        var shown = Options(scene);
        Assert.Equal(2, shown.Length);
        // Each label starts with the player number, then the device kind, separated by five spaces
        // and a middle dot.
        Assert.StartsWith("P1     Keyboard     ·     ", shown[0]);
        Assert.StartsWith("P2     Controller", shown[1]);
        Submit(Option(scene, "P2"));
        Assert.Equal(new[] { "Calibrate instrument", "Adjust timing manually", "Rename instrument", "Change instrument" }, Options(scene).Where(o => o != "Use player timing"));
    }

    [Fact]
    public void ManualTimingNudgesTakesANumberSavesAndReturnsToPlayerTiming()
    {
        var scene = Game.Start();
        var pad = InstrumentTests.Plug("Gamepad", "Calib Manual Pad");
        // Starting from the profile's 10 ms, two increases and one decrease give 11, which becomes
        // the start text of the number dialog; "045" is then read as 45.
        scene.Join(0, pad, Instrument.Guitar).Profile.InputCalibrationMilliseconds = 10;
        OpenTiming(scene);
        Pick(scene, "Adjust timing manually");
        Pick(scene, "Increase by 1 ms");
        Pick(scene, "Increase by 1 ms");
        Pick(scene, "Decrease by 1 ms");
        Pick(scene, "Enter a number");
        Assert.Equal("11", ((TextEntryDialog)scene.Dialogs.Top).InputField.text);
        Enter(scene, "045", "Set timing");
        Pick(scene, "Save timing");
        Assert.Equal(45, InstrumentStore.Offset(pad));
        Assert.Equal("Timing saved for all players.", Subtitle(scene));
        Game.Frames();
        Pick(scene, "Use player timing");
        scene.Dialogs.Top.Press("Use player timing");
        Game.Frames();
        // Confirming Use player timing clears the saved offset to null, and the option is no
        // longer offered.
        Assert.Null(InstrumentStore.Offset(pad));
        Assert.DoesNotContain("Use player timing", Options(scene));
        }

    [Fact]
    public void TheMainMenuOffersToMatchAReturningTwinAndAButtonPressOnItMatchesTheName()
    {
        var scene = Game.Start();
        // Two guitars with the same description get different names and offsets of 20 and 30, then
        // are unplugged; a third with the same description is plugged in, and 40 frames pass
        // before the match prompt appears.
        var red = InstrumentTests.Plug("FiveFretGuitar", "Prompt Axe");
        var blue = InstrumentTests.Plug("FiveFretGuitar", "Prompt Axe");
        Game.Frames();
        InstrumentStore.Rename(red, "Red Axe");
        InstrumentStore.SetOffset(red, 20);
        InstrumentStore.Rename(blue, "Blue Axe");
        InstrumentStore.SetOffset(blue, 30);
        InputSystem.RemoveDevice(red);
        InputSystem.RemoveDevice(blue);
        var back = InstrumentTests.Plug("FiveFretGuitar", "Prompt Axe");
        scene.Join(0, back, Instrument.Guitar);
        Game.Frames(40);
        Assert.Equal("Match instrument", scene.Dialogs.Top?.Title);
        scene.Dialogs.Top.Press("Match now");
        Game.Frames(3);
        // The options are sorted before comparing, so the test does not depend on their order.
        Assert.Equal(new[] { "Blue Axe", "Red Axe", "Skip and use player timing" }, Options(scene).Order());
        Pick(scene, "Blue Axe");
        Assert.Equal("Press a fret, pad or button on Blue Axe. Back cancels.", Subtitle(scene));
        Game.Frames(3);
        ((ButtonControl)back.allControls.First(c => c.name == "buttonSouth")).Press();
        Game.Frames(2);
        Assert.False(InstrumentStore.NeedsMatch(back));
        Assert.Equal(30, InstrumentStore.Offset(back));
        Assert.Equal("Blue Axe matched. Its saved timing is active.", Subtitle(scene));
    }

    [Fact]
    public void GuidedCaptureSelectsThePlayersTabAndBringsTheMeasuredTimingBackToSave()
    {
        var scene = Game.Start();
        var pad = InstrumentTests.Plug("Gamepad", "Calib Guided Pad");
        var player = scene.Join(0, pad, Instrument.Guitar);
        player.Profile.InputCalibrationMilliseconds = 10;
        OpenTiming(scene);
        Pick(scene, "Calibrate instrument");
        Game.Frames(2);
        var tab = scene.Calibration._tabs.ToArray().Single(t => t.Selected);
        Assert.Same(player, tab.GetPlayer());
        Assert.Equal(DeviceTypeForCalibration.Controller, tab.DeviceType);
        // A measured 23.4 ms is stored, while the player's profile keeps its 10 ms; saving then
        // writes 23 for the device.
        tab.Adjust._lastLatencyResult = Microseconds.FromMilliseconds(23.4);
        tab.Adjust.StoreResults();
        Game.Frames(3);
        Assert.Equal(10, player.Profile.InputCalibrationMilliseconds);
        Assert.Equal("Review the result and save it for everyone using this instrument.", Subtitle(scene));
        Pick(scene, "Save timing");
        Assert.Equal(23, InstrumentStore.Offset(pad));
    }

    [Fact]
    public void RenamingThroughTheScreenSavesTheNameAndARefusedNameIsShown()
    {
        var scene = Game.Start();
        var pad = InstrumentTests.Plug("Gamepad", "Calib Rename Pad");
        scene.Join(0, pad, Instrument.Guitar);
        OpenTiming(scene);
        Pick(scene, "Rename instrument");
        Assert.Equal(InstrumentStore.Name(pad), ((TextEntryDialog)scene.Dialogs.Top).InputField.text);
        // The padded name is saved trimmed as "Rename Pad".
        Enter(scene, "  Rename Pad ", "Save name");
        Assert.Equal("Rename Pad", InstrumentStore.Name(pad));
        Assert.Equal("Name saved. Your timing is unchanged.", Subtitle(scene));
        Game.Frames();
        Pick(scene, "Rename instrument");
        // A name with markup tags is refused: the stored name stays the same and a dialog titled
        // Instrument Calibration is left on top.
        Enter(scene, "<b>Pad</b>", "Save name");
        Assert.Equal("Rename Pad", InstrumentStore.Name(pad));
        Assert.Equal("Instrument Calibration", scene.Dialogs.Top?.Title);
    }
}
