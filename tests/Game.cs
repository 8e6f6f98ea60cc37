// Starts the plug-in behind its build check against the stand-in game, one scene a test.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using RebirthClient.Common.Menu.Dialogs;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TourKeys.Tests;

internal static class Game
{
    internal static readonly string Root = Directory.CreateTempSubdirectory("tourkeys-tests").FullName;
    internal static string Folder => Path.Combine(Root, "StageTourRebinding");
    /// <summary>Unity log messages since the last Start.</summary>
    internal static readonly List<string> Logs = new();
    private static RebindingPlugin plugin;

    static Game()
    {
        Paths.GameRootPath = Root;
        Paths.ConfigPath = Root;
        Application.logMessageReceived += (message, _, _) => Logs.Add(message);
    }

    /// <summary>Loads the plug-in afresh, as Load does once the build is verified.</summary>
    internal static RebindingPlugin Enable()
    {
        new Harmony("local.stagetour.rebinding").UnpatchSelf();
        foreach (var driver in Resources.FindObjectsOfTypeAll<RebindingDriver>()) Object.Destroy(driver.gameObject);
        plugin = new RebindingPlugin();
        plugin.Enable();
        return plugin;
    }

    /// <summary>A fresh game scene with the plug-in loaded.</summary>
    internal static Scene Start()
    {
        if (plugin == null) Enable();
        Logs.Clear();
        return Scene.Load();
    }

    /// <summary>Types text into the top text-entry dialog and presses one of its buttons.</summary>
    internal static TextEntryDialog Enter(Scene scene, string text, string button)
    {
        var dialog = (TextEntryDialog)scene.Dialogs.Top;
        dialog.InputField.text = text;
        dialog.Press(button);
        return dialog;
    }

    internal static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) Engine.Step();
    }
}
