/*
 * Keeps the custom control schemes in Schemes.json. Install reads the file at once, so an
 * unreadable file stops the plug-in before it can be overwritten, and patches the input manager's
 * initialisation. Once the shipped schemes are loaded, the saved schemes (or, on first run, the
 * imported legacy layouts) get their menu navigation and are registered for every player. Tick
 * reads the custom schemes back from the default action asset and, only when they differ from what
 * was saved, saves them and pushes them to every player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RebirthClient.Common.Input;
using RebirthClient.Menu.Bindings;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TourKeys;

internal static class SchemeStore
{
    private static readonly ProfileFile<Scheme[]> file = new(Path.Combine(Paths.ConfigPath, "StageTourRebinding", "Schemes.json"));
    /// <summary>
    /// The records read by Install; null when no file exists yet.
    /// </summary>
    private static Scheme[] stored;
    /// <summary>
    /// Set once the saved schemes are registered; Tick does nothing before that.
    /// </summary>
    private static InputManager manager;
    private static Scheme[] saved = [];
    private static string savedText, failedText;

    /// <summary>
    /// At most 128 schemes, each with a unique custom group (ignoring case, as Scheme.Read does), a
    /// name of 1–64 characters, a device and no empty binding list entries.
    /// </summary>
    private static void Validate(Scheme[] data)
    {
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (data.Length > 128) throw new InvalidDataException("Too many control schemes.");
        foreach (var scheme in data)
            if (scheme == null || !Scheme.Custom(scheme.Group) || !groups.Add(scheme.Group) || string.IsNullOrWhiteSpace(scheme.Name) ||
                scheme.Name.Length > 64 || string.IsNullOrEmpty(scheme.Device) || scheme.Actions == null ||
                scheme.Actions.Values.Any(strokes => strokes == null || strokes.Contains(null)))
                throw new InvalidDataException("Invalid control scheme.");
    }

    internal static void Install(Harmony h)
    {
        stored = file.Load(Validate, error => Debug.LogWarning("Rebinding: restored Schemes.json from its backup. " + error));
        h.Patch(AccessTools.Method(typeof(InputManager), nameof(InputManager.Initialize)),
            postfix: new HarmonyMethod(typeof(SchemeStore), nameof(Loaded)));
    }

    private static void Loaded(InputManager __instance)
    {
        try
        {
            var records = stored ?? LegacyProfiles.Import(__instance, file, Validate) ?? [];
            foreach (var record in records) record.EnsureNavigation(__instance);
            Scheme.Register(__instance, records, true);
            Remember(records);
            manager = __instance;
        }
        catch (Exception e) { Debug.LogWarning("Rebinding: could not load the custom control schemes. " + e.Message); }
    }

    private static string Encode(Scheme[] records) => file.Encode([.. records.Select(record => record.ForComparison())]);

    private static void Remember(Scheme[] records)
    {
        saved = records;
        savedText = Encode(records);
    }

    internal static void Tick()
    {
        var asset = manager?.DefaultActions?.Asset;
        if (asset == null) return;
        string text = null;
        try
        {
            var records = Scheme.Read(asset);
            foreach (var record in records) record.Original = Original(record.Group);
            text = Encode(records);
            // A set that failed to save is not retried until it changes again.
            if (text == savedText || text == failedText) return;
            var previous = saved;
            file.Save(records, Validate, () => Scheme.Register(manager, records), () => Scheme.Register(manager, previous));
            Remember(records);
        }
        catch (Exception e)
        {
            if (text == failedText) return;
            failedText = text;
            Debug.LogWarning("Rebinding: could not save the control schemes. " + e.Message);
        }
    }

    /// <summary>
    /// The page keeps an empty scheme while none is selected; that reads as null here.
    /// </summary>
    internal static InputControlScheme Selected(BindingsPage page)
    {
        var scheme = page.SelectedControlScheme;
        return string.IsNullOrEmpty(scheme?.bindingGroup) ? null : scheme;
    }

    internal static string Original(string group) => saved.FirstOrDefault(scheme => scheme.Group == group)?.Original;

    /// <summary>
    /// A custom scheme whose device requirement does not fit the page's device gives way to the
    /// first scheme the page supports for that device.
    /// </summary>
    internal static void CheckDevice(BindingsPage page)
    {
        var device = page.SelectedDevice;
        bool Fits(InputControlScheme scheme) => scheme.deviceRequirements.Any(r => InputControlPath.TryFindControl(device, r.controlPath) != null);
        var scheme = Selected(page);
        if (device == null || !Scheme.Custom(scheme?.bindingGroup) || Fits(scheme)) return;
        var fallback = page._supportedSchemes?.FirstOrDefault(Fits);
        if (fallback == null) return;
        page.SetControlScheme(fallback);
        page.Refresh();
    }
}
