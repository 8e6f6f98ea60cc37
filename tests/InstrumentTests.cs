/*
 * Checks the per-device timing store. The tests cover how a device's identity key and family are
 * read, how a saved millisecond offset replaces the player's profile calibration on the panel,
 * highway and engine, and how identical instruments are told apart when one comes back. Device
 * builds an unattached InputDevice from a chosen description, and Plug adds it to the input
 * system. The store sees a plugged device only after a frame is stepped. SavedMilliseconds parses
 * Instruments.json straight from the plug-in folder, so the assertions cover what was persisted as
 * well as what the API reports.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using RebirthClient.Common.Players;
using RebirthClient.Common.Visuals.Highway;
using RebirthClient.Gameplay.Controllers;
using RebirthClient.Menu.Calibration;
using RebirthCommon.Engine;
using RebirthCommon.Info;
using RebirthCommon.Parsing;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using Xunit;

namespace TourKeys.Tests;

public class InstrumentTests
{
    /// <summary>
    /// The description's interface, product, serial and capabilities are what the identity tests
    /// vary.
    /// </summary>
    private static InputDevice Device(string layout, string product, string serial = null, string capabilities = null, string interfaceName = "HID") =>
        new(layout, product, "!buttonSouth") { description = new InputDeviceDescription { interfaceName = interfaceName, product = product, serial = serial, capabilities = capabilities } };

    internal static InputDevice Plug(string layout, string product) => InputSystem.AddDevice(Device(layout, product));

    /// <summary>
    /// Single throws unless exactly one saved entry has that name, and an entry with no
    /// Milliseconds property reads as null.
    /// </summary>
    private static int? SavedMilliseconds(string name) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.Folder, "Instruments.json")))
        .RootElement.GetProperty("Instruments").EnumerateArray().Where(r => r.GetProperty("Name").GetString() == name)
        .Select(r => r.TryGetProperty("Milliseconds", out var ms) ? ms.GetInt32() : (int?)null).Single();

    /// <summary>
    /// This builds a bare track carrying controller T and a Highway, initialised for the player
    /// with a fresh EngineControl, so the test can read the offset the controller passes on.
    /// </summary>
    private static HighwayController Highway<T>(Player player) where T : HighwayController
    {
        var track = new GameObject("Track");
        var controller = track.AddComponent<T>();
        controller.Initialize(player, new EngineControl(), track.AddComponent<Highway>(), false);
        return controller;
    }

    [Fact]
    public void ADevicesSavedTimingReplacesTheGamesCalibrationOnPanelAndHighway()
    {
        var scene = Game.Start();
        var pad = Plug("Gamepad", "Timing Pad");
        var player = scene.Join(0, pad, Instrument.Guitar);
        // The profile's 10 ms stands for the game's own calibration and must survive every device
        // write below.
        player.Profile.InputCalibrationMilliseconds = 10;
        Game.Frames();
        Assert.True(InstrumentStore.Known(pad));
        // With no saved timing the game's own value stays in charge.
        Assert.Equal(10, player.GetInputCalibrationMilliseconds());
        // The surrounding spaces are trimmed, so the entry is later found as "Stage Pad".
        InstrumentStore.Rename(pad, " Stage Pad ");
        InstrumentStore.SetOffset(pad, 25);
        Assert.Equal(25, player.GetInputCalibrationMilliseconds());
        // The 25 ms are reported as 0.025 seconds.
        Assert.Equal(0.025, player.GetInputCalibration());

        // A write of 0.0404 seconds is 40.4 ms and is saved to the device as 40, while the profile
        // stays at 10.
        player.SetInputCalibration(0.0404);
        Assert.Equal(40, SavedMilliseconds("Stage Pad"));
        Assert.Equal(10, player.Profile.InputCalibrationMilliseconds);

        var panel = scene.Panels[0];
        panel.gameObject.SetActive(true);
        panel.OnInitialize();
        // The panel's slider callback, invoked here with 55, saves 55 ms to the device entry
        // rather than to the profile.
        panel._OnInitialize_b__3_2(55);
        Game.Frames();
        var slider = panel._inputCalibrationSlider;
        Assert.Equal(55, slider.Value);
        Assert.Equal("Timing ·", slider.transform.Find("Name").GetComponent<TMP_Text>().text);
        Assert.Equal("Stage Pad", slider.transform.Find("Timing name/Device name").GetComponent<TMP_Text>().text);
        Assert.Equal(55, SavedMilliseconds("Stage Pad"));
        Assert.Equal(10, player.Profile.InputCalibrationMilliseconds);

        var highway = Highway<FiveFretController>(player);
        // The saved 55 ms reach the engine as 55 × 1000 = 55,000 and the highway as 0.055 seconds.
        Assert.Equal(55_000, highway.EngineControl.GetConfig().InputOffset.Value);
        Assert.Equal(0.055, highway.Highway.InputOffsetSetting);
        panel.gameObject.SetActive(false);
    }

    [Fact]
    public void TheIdentityIgnoresCaseSpacingAndPlaceholderSerialsButNotRealDifferences()
    {
        string Key(InputDevice device) => InstrumentIdentity.Read(device).Key;
        var plain = Key(Device("FiveFretGuitar", "Axe"));
        Assert.Equal("Guitar", InstrumentIdentity.Read(Device("FiveFretGuitar", "Axe")).Family);
        // The key is always 64 characters, whatever the inputs.
        Assert.Equal(64, plain.Length);
        // Product case and surrounding spaces are ignored, and placeholder serials such as "n/a"
        // or "00:00-00" count as no serial. A real serial or a vendorId in valid capabilities JSON
        // changes the key, while unparseable capabilities are ignored.
        Assert.Equal(plain, Key(Device("FiveFretGuitar", " axe ", " n/a ")));
        Assert.Equal(plain, Key(Device("FiveFretGuitar", "AXE", "00:00-00")));
        Assert.NotEqual(plain, Key(Device("FiveFretGuitar", "Axe", "00A0")));
        Assert.NotEqual(plain, Key(Device("FiveFretGuitar", "Axe", capabilities: "{\"vendorId\":1118}")));
        Assert.Equal(plain, Key(Device("FiveFretGuitar", "Axe", capabilities: "{ not json")));
        // A layout with no instrument family reads as null.
        Assert.Null(InstrumentIdentity.Read(Device("Mouse", "Axe")).Family);

        InputSystem.RegisterLayout("StandInGuitar", "FiveFretGuitar");
        // A layout registered on top of FiveFretGuitar inherits the Guitar family.
        Assert.Equal("Guitar", InstrumentIdentity.Read(Device("StandInGuitar", "Axe")).Family);
        Assert.Equal("MIDI Drums", InstrumentIdentity.Read(new Minis.MidiDevice("Kit")).Family);

        // XInput reads the wired/wireless link from bit 2 of the flags; other backends read "wireless".
        string XInput(string capabilities) => Key(Device("Gamepad", "Pad", capabilities: capabilities, interfaceName: "XInput"));
        // Flags of 0 and 1 give the same key, while 2 gives another.
        Assert.Equal(XInput("{\"flags\":1}"), XInput("{\"flags\":0}"));
        Assert.NotEqual(XInput("{\"flags\":0}"), XInput("{\"flags\":2}"));
        Assert.NotEqual(Key(Device("Gamepad", "Pad", capabilities: "{\"wireless\":true}")), Key(Device("Gamepad", "Pad")));
    }

    [Fact]
    public void IdenticalInstrumentsGetOwnEntriesAndAReturningOneMustBeMatchedWhenTimingsDisagree()
    {
        var scene = Game.Start();
        var first = Plug("FiveFretGuitar", "Twin Axe");
        var second = Plug("FiveFretGuitar", "Twin Axe");
        Game.Frames();
        // Two identical guitars get separate default names of the form "Guitar N".
        var names = new[] { InstrumentStore.Name(first), InstrumentStore.Name(second) };
        Assert.Matches(@"^Guitar \d+$", names[0]);
        Assert.NotEqual(names[0], names[1]);

        InstrumentStore.Rename(first, "Twin A");
        // Rename rejects a name already in use regardless of case, markup and names of 33
        // characters, and SetOffset rejects 1000 ms.
        Assert.Throws<System.ArgumentException>(() => InstrumentStore.Rename(second, "twin a"));
        Assert.Throws<System.ArgumentException>(() => InstrumentStore.Rename(second, "<b>Twin</b>"));
        Assert.Throws<System.ArgumentException>(() => InstrumentStore.Rename(second, new string('x', 33)));
        Assert.Throws<System.ArgumentException>(() => InstrumentStore.SetOffset(second, 1000));
        InstrumentStore.Rename(second, "Twin B");
        InstrumentStore.SetOffset(first, 20);
        InstrumentStore.SetOffset(second, 30);

        InputSystem.RemoveDevice(first);
        InputSystem.RemoveDevice(second);
        // Once removed, the device is no longer known.
        Assert.False(InstrumentStore.Known(first));
        var back = Plug("FiveFretGuitar", "Twin Axe");
        var player = scene.Join(1, back, Instrument.Guitar);
        player.Profile.InputCalibrationMilliseconds = 5;
        Game.Frames();
        // The returning guitar fits both saved entries, whose timings of 20 and 30 disagree. It
        // therefore needs a match, and until then the profile's 5 ms applies.
        Assert.True(InstrumentStore.NeedsMatch(back));
        Assert.Equal(new[] { "Twin A", "Twin B" }, InstrumentStore.Candidates(back).OrderBy(n => n));
        Assert.Equal(5, player.GetInputCalibrationMilliseconds());

        // Matching ignores case, so "TWIN B" picks the 30 ms entry.
        InstrumentStore.Match(back, "TWIN B");
        Assert.False(InstrumentStore.NeedsMatch(back));
        Assert.Equal(30, player.GetInputCalibrationMilliseconds());
        // A device that has already been matched cannot be matched again.
        Assert.Throws<System.InvalidOperationException>(() => InstrumentStore.Match(back, "Twin A"));
        foreach (var dialog in scene.Dialogs._dialogsOpen.ToArray()) dialog.Dismiss();

        // An out-of-range write keeps the saved timing and tells the player once.
        player.SetInputCalibrationMilliseconds(1200);
        // 1200 ms is out of range, so neither the saved 30 nor the profile's 5 changes.
        Assert.Equal(30, SavedMilliseconds("Twin B"));
        Assert.Equal(5, player.Profile.InputCalibrationMilliseconds);
        Game.Frames();
        // The notice appears only after a frame is stepped.
        Assert.Equal("Timing was not saved. Choose a value from 0 to 999 ms.", scene.Dialogs.Top?.Message);
    }

    [Fact]
    public void VocalsBotsAndTheDrumKitsMidiPairingPickWhichTimingApplies()
    {
        var scene = Game.Start();
        var pad = Plug("Gamepad", "Kit Pad");
        var kit = InputSystem.AddDevice(new Minis.MidiDevice("Kit Brain") { description = new InputDeviceDescription { product = "Kit Brain" } });
        var drummer = scene.Join(0, pad, Instrument.DrumsPro, kit);
        Game.Frames();
        InstrumentStore.SetOffset(pad, 12);
        InstrumentStore.SetOffset(kit, 80);
        drummer.Profile.InputCalibrationMilliseconds = 3;
        // On pro drums the MIDI kit's 80 ms wins over the pad's 12 and reaches the engine as
        // 80,000.
        Assert.Equal(80, drummer.GetInputCalibrationMilliseconds());
        Assert.Equal(80_000, Highway<FourLaneDrumsController>(drummer).EngineControl.GetConfig().InputOffset.Value);
        drummer.Profile.Instrument = Instrument.Drums;
        // On plain drums the player reports the pad's 12, while a four-lane highway still gets the
        // kit's 80,000.
        Assert.Equal(12, drummer.GetInputCalibrationMilliseconds());
        Assert.Equal(80_000, Highway<FourLaneDrumsController>(drummer).EngineControl.GetConfig().InputOffset.Value);
        drummer.Profile.Instrument = Instrument.Vocals;
        // Vocals, and bots on any instrument, fall back to the profile's 3 ms.
        Assert.Equal(3, drummer.GetInputCalibrationMilliseconds());
        drummer.Profile.Instrument = Instrument.Drums;
        drummer.Profile.IsBot = true;
        Assert.Equal(3, drummer.GetInputCalibrationMilliseconds());
        drummer.Profile.IsBot = false;

        // The game's latency wizard saves its result to the tested device, not to the player.
        var wizard = scene.Calibration._tabs.ToArray().Select(t => t.Adjust).First(a => a._deviceType == DeviceTypeForCalibration.MIDI);
        wizard._lastLatencyResult = Microseconds.FromMilliseconds(64.5);
        wizard.StoreResults();
        // A result of 64.5 ms is stored on the kit rounded to 65, and the profile's 3 is
        // untouched.
        Assert.Equal(65, InstrumentStore.Offset(kit));
        Assert.Equal(3, drummer.Profile.InputCalibrationMilliseconds);
    }
}
