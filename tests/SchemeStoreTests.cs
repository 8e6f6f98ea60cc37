/*
 * Tests how custom control schemes persist in Schemes.json inside Game.Folder. Each test calls
 * Restart to rebuild that folder from the given files and start the game afresh, then checks the
 * scheme asset, the saved text and Game.Logs. Saving happens on a later frame, so file checks come
 * after Game.Frames. The tests share one real folder, so Dispose restarts with it empty, which
 * keeps one test's schemes out of the next.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

namespace TourKeys.Tests;

public class SchemeStoreTests : IDisposable
{
    /// <summary>Later tests start without these schemes.</summary>
    public void Dispose() => Restart();

    private static string Schemes => Path.Combine(Game.Folder, "Schemes.json");

    /// <summary>A game restart with the given files in the config folder.</summary>
    private static Scene Restart(params (string Name, string Text)[] files)
    {
        // The recursive delete makes the folder hold exactly the given files, so a Schemes.json or
        // backup left by an earlier test cannot be loaded.
        if (Directory.Exists(Game.Folder)) Directory.Delete(Game.Folder, true);
        Directory.CreateDirectory(Game.Folder);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Game.Folder, name), text);
        // Enable runs before Start, and the files written above are already in place when the game
        // starts.
        Game.Enable();
        return Game.Start();
    }

    private static void NewScheme(Scene scene, string name)
    {
        // Callers pick the device with SetInputDevice first; the prompt is then answered with the
        // name and its Copy button.
        scene.Bindings.PromptCopyScheme();
        Game.Enter(scene, name, "Copy");
    }

    [Fact]
    public void ACreatedSchemeIsSavedOnTickAndRegisteredAfterAFreshLoad()
    {
        var scene = Restart();
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        NewScheme(scene, "Practice");
        // The file is read right after one frame, so that frame must be enough for the save.
        Game.Frames();
        var saved = File.ReadAllText(Schemes);
        Assert.Contains("\"Practice\"", saved);

        scene = Restart(("Schemes.json", saved));
        var asset = scene.Input.DefaultActions.Asset;
        // Scheme.Custom tells added schemes from stock ones by binding group, and exactly one must
        // come back after the reload.
        var custom = Assert.Single(asset.m_ControlSchemes, s => Scheme.Custom(s.bindingGroup));
        Assert.Equal("Practice", custom.name);
        // The copy carries the keyboard's Menu bindings, such as enter, under the new group.
        Assert.Contains(asset.FindActionMap("Menu").m_Bindings, b => b.groups == custom.bindingGroup && b.path == "<Keyboard>/enter");
        scene.Join(0, Scene.Keyboard(), RebirthCommon.Info.Instrument.Gamepad);
        // A player who joins after the load gets the custom scheme in its own action asset too.
        Assert.Contains(scene.Input._playerInputs[0].Item1._actions.Asset.m_ControlSchemes, s => s.bindingGroup == custom.bindingGroup);
        Game.Frames();
        // Loading and joining must not change the file: its text stays equal to what was saved.
        Assert.Equal(saved, File.ReadAllText(Schemes));
    }

    [Fact]
    public void LegacyLayoutsAreImportedOnceAndABadFileIsSkipped()
    {
        // The two files differ only in the action name, Menu/Green against Menu/Jump, and only
        // Layout2 is expected to be skipped.
        var scene = Restart(
            ("Layout1.json", "{\"Format\":\"TourKeys/1\",\"Layouts\":{\"Keyboard\":{\"Menu/Green\":[\"<Keyboard>/space\"]}}}"),
            ("Layout2.json", "{\"Format\":\"TourKeys/1\",\"Layouts\":{\"Keyboard\":{\"Menu/Jump\":[\"<Keyboard>/space\"]}}}"));
        var asset = scene.Input.DefaultActions.Asset;
        var imported = Assert.Single(asset.m_ControlSchemes, s => Scheme.Custom(s.bindingGroup));
        // The name joins the file's number and the device layout: "Layout 1" and "Keyboard".
        Assert.Equal("Layout 1 · Keyboard", imported.name);
        var green = asset.FindActionMap("Menu").FindAction("Green").bindings.Where(b => b.groups == imported.bindingGroup);
        Assert.Equal(new[] { "<Keyboard>/space" }, green.Select(b => b.path));
        Assert.Contains(Game.Logs, m => m.StartsWith("Rebinding: skipped Layout2.json."));
        Assert.Contains("Layout 1 \\u00B7 Keyboard", File.ReadAllText(Schemes));
        // The stored Original is the stock group the layout was made from.
        Assert.Equal("Keyboard", SchemeStore.Original(imported.bindingGroup));
    }

    [Fact]
    public void ABrokenFileFallsBackToItsBackupAndAFailedPushKeepsTheFile()
    {
        var scene = Restart();
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        NewScheme(scene, "Backup");
        Game.Frames();
        var good = File.ReadAllText(Schemes);

        // The main file cannot be parsed, and the .bak holds the earlier good save.
        scene = Restart(("Schemes.json", "{ broken"), ("Schemes.json.bak", good));
        Assert.Contains(scene.Input.DefaultActions.Asset.m_ControlSchemes, s => s.name == "Backup");
        // After the fallback, Schemes.json holds the backup's text, and the broken file is kept
        // once under a damaged-* name.
        Assert.Equal(good, File.ReadAllText(Schemes));
        Assert.Single(Directory.GetFiles(Game.Folder, "Schemes.json.damaged-*"));

        // With gameplay open the push to players is refused, so nothing is saved.
        scene.Join(0, Scene.Keyboard(), RebirthCommon.Info.Instrument.Gamepad);
        // Any non-null gameplay input handler counts as open gameplay.
        scene.Input._playerInputs[0].Item1._gameplayInputHandler = new object();
        scene.Bindings.SetInputDevice(Scene.Keyboard());
        NewScheme(scene, "During gameplay");
        // Two frames pass, yet the file keeps the good text and the log holds the message once.
        Game.Frames(2);
        Assert.Equal(good, File.ReadAllText(Schemes));
        Assert.Single(Game.Logs, m => m.StartsWith("Rebinding: could not save the control schemes. Close gameplay"));
    }
}
