/*
 * Tests plugin installation. Game.Start must leave the named game methods patched and exactly one
 * RebindingDriver. A scheme created in the game must reach Schemes.json after one frame. An
 * install that fails on a broken Schemes.json with no backup must remove every patch owned by the
 * plugin's Harmony id.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RebirthClient.Common.Input;
using RebirthClient.Menu.SplashScreen;
using UnityEngine;
using Xunit;

namespace TourKeys.Tests;

public class StartTests
{
    [Fact]
    public void InstallPatchesTheGameAndTheDriverTicks()
    {
        var scene = Game.Start();
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("InputManager.Initialize", patched);
        Assert.Contains("SplashScreen.OnEnable", patched);
        Assert.Contains("PlayerActions.DeleteControlScheme", patched);
        Assert.Single(Resources.FindObjectsOfTypeAll<RebindingDriver>());
        // A scheme edited in the game reaches Schemes.json on the driver's next frame.
        Directory.CreateDirectory(Game.Folder);
        // With the old file gone, the content check can pass only if the new save wrote the file.
        File.Delete(Path.Combine(Game.Folder, "Schemes.json"));
        scene.Bindings.SetInputDevice(StandIn.Scene.Keyboard());
        scene.Bindings.PromptNewScheme();
        Game.Enter(scene, "Mine", "Create");
        Game.Frames();
        Assert.Contains("\"Mine\"", File.ReadAllText(Path.Combine(Game.Folder, "Schemes.json")));
    }

    [Fact]
    public void AFailingInstallRemovesEveryPatch()
    {
        Directory.CreateDirectory(Game.Folder);
        var path = Path.Combine(Game.Folder, "Schemes.json");
        // Without a .bak there is nothing to fall back on, so the broken file makes Enable fail.
        File.Delete(path + ".bak");
        File.WriteAllText(path, "{ broken");
        try
        {
            var plugin = Game.Enable();
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("local.stagetour.rebinding"));
            Assert.Contains(plugin.Log.Messages, m => m.StartsWith("Error: Control Configuration could not be enabled."));
            // The failed install leaves the broken file as it was: it is neither rewritten nor
            // renamed.
            Assert.Equal("{ broken", File.ReadAllText(path));
        }
        finally { File.Delete(path); Game.Enable(); }
    }
}
