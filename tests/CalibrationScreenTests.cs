using System.Linq;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Pages;
using RebirthClient.Common.Menu.Dialogs;
using RebirthCommon.Info;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace TourKeys.Tests;

public class CalibrationScreenTests
{
    private static Transform Content(Scene scene) => scene.Settings.transform.Find("SafeZone/Panes/" + SettingsEntry.PaneName + "/Viewport/Content");
    private static void Submit(Transform button) { button.GetComponent<ButtonNavigatable>().OnSubmit(); Game.Frames(); }

    /// <summary>Opens settings, the controls tab and its Instrument Calibration button.</summary>
    private static void OpenTiming(Scene scene)
    {
        scene.MainMenu.GetComponent<Page>().PushPage(scene.Settings._page.PageConfig);
        Game.Frames();
        Submit(scene.Settings.transform.Find("SafeZone/Sidebar/" + SettingsEntry.EntryName));
        Submit(Content(scene).Find("Instrument Calibration"));
    }

    /// <summary>The shown instrument options' labels.</summary>
    private static string[] Options(Scene scene) => Enumerable.Range(0, Content(scene).childCount).Select(Content(scene).GetChild)
        .Where(t => t.name.StartsWith("Instrument action") && t.gameObject.activeSelf)
        .Select(t => t.Find("Text").GetComponent<TMP_Text>().text).ToArray();

    private static Transform Option(Scene scene, string label) => Enumerable.Range(0, Content(scene).childCount).Select(Content(scene).GetChild)
        .First(t => t.name.StartsWith("Instrument action") && t.gameObject.activeSelf && t.Find("Text").GetComponent<TMP_Text>().text.StartsWith(label));

    private static void Pick(Scene scene, string label) => Submit(Option(scene, label));
    private static void Enter(Scene scene, string text, string button)
    {
        var dialog = (TextEntryDialog)scene.Dialogs.Top;
        dialog.InputField.text = text;
        dialog.Press(button);
        Game.Frames();
    }

    [Fact]
    public void TheDevicesListShowsEachJoinedInstrumentAndOpensOne()
    {
        var scene = Game.Start();
        scene.Join(0, Scene.Keyboard(), Instrument.Gamepad);
        scene.Join(1, Scene.Gamepad(), Instrument.Gamepad);
        OpenTiming(scene);
        var shown = Options(scene);
        Assert.Equal(2, shown.Length);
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
        Assert.Equal("Timing saved for all players.", scene.Settings.transform.Find("SafeZone/Panes/" + SettingsEntry.PaneName).GetComponentsInChildren<TMP_Text>().Select(t => t.text).FirstOrDefault(t => t.StartsWith("Timing saved")));
        Game.Frames();
        Pick(scene, "Use player timing");
        scene.Dialogs.Top.Press("Use player timing");
        Game.Frames();
        Assert.Null(InstrumentStore.Offset(pad));
        Assert.DoesNotContain("Use player timing", Options(scene));
    }
}
