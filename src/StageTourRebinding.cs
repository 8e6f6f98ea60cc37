/*
 * Verifies the game's metadata file against two known SHA-256 hashes before installing any Harmony
 * patches, and removes every patch again if any install step throws. Bindings-page glyph lookup is
 * replaced by a prefix that queries the input manager with a control path relative to the device.
 * A new control setup is pushed by snapshotting each distinct player action asset's schemes,
 * bindings and action-enabled flags into Target objects, applying them in order, and rolling them
 * back in reverse if one fails. A per-frame driver runs the tick methods, and a splash-screen
 * postfix reactivates the controls button.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Audio;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Input.Glyphs;
using RebirthClient.Common.Menu;
using RebirthClient.Game.Gameplay.Lanes;
using RebirthClient.Localization;
using RebirthClient.Menu.Bindings;
using RebirthClient.Menu.Calibration;
using RebirthClient.Menu.Masks;
using RebirthClient.Menu.SplashScreen;
using RebirthClient.Menu.Instruments;
using RebirthClient.Profile;
using RebirthCommon.Common.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TourKeys;

internal static class NativeGlyphs
{
    internal static void Install(Harmony h)
    {
        // The parameter-type array picks the (InputAction, int) overload, so any other overload
        // stays unpatched.
        var target = AccessTools.Method(typeof(BindingsPage), nameof(BindingsPage.GetBindingGlyph), new[] { typeof(InputAction), typeof(int) });
        h.Patch(target, prefix: new HarmonyMethod(typeof(NativeGlyphs), nameof(Resolve)));
    }
    /// <summary>
    /// A true return lets the original method run, while a false return keeps the glyph set here,
    /// which may be an empty one.
    /// </summary>
    private static bool Resolve(BindingsPage __instance, InputAction __0, int __1, ref InputControlGlyph __result)
    {
        var device = __instance.SelectedDevice;
        var scheme = SchemeStore.Selected(__instance);
        var input = GlobalVariables.Input;
        if (__0 == null || device == null || input == null) return true;
        var bindings = __0.bindings;
        // The unsigned cast rejects negative and too-large indices in one test; for example, -1
        // becomes 4294967295 and fails the check.
        if ((uint)__1 >= (uint)bindings.Count) return true;
        InputBinding binding = bindings[__1];
        // If the selected scheme is missing or this binding is not in its group, the first
        // supported scheme whose binding group appears in the binding's semicolon-separated groups
        // is used instead.
        if (scheme == null || Array.IndexOf((binding.groups ?? "").Split(';'), scheme.bindingGroup) < 0)
        {
            var schemes = __instance._supportedSchemes;
            scheme = schemes?.FirstOrDefault(c => Array.IndexOf((binding.groups ?? "").Split(';'), c.bindingGroup) >= 0);
        }
        if (scheme == null) return true;
        string path = binding.effectivePath;
        if (!binding.isComposite && !string.IsNullOrEmpty(path))
        {
            var control = InputControlPath.TryFindControl(device, path);
            // The glyph is only queried when the control belongs to the selected device itself and
            // is not the whole device.
            if (control != null && control.device.Pointer == device.Pointer && control != device)
            {
                // The device prefix is stripped, so a control path of "/Gamepad/buttonSouth" under
                // device "/Gamepad" becomes "buttonSouth".
                string prefix = device.path + "/";
                string actual = control.path;
                if (!actual.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                var query = new ControlGlyphQueryData
                {
                    DeviceLayout = device.layout,
                    ControlPath = actual[prefix.Length..],
                    ControlScheme = scheme,
                    DevicePlatform = device.GetPlatform()
                };
                __result = input.QueryControlGlyph(ref query);
                if (__result != null) return false;
            }
        }
        // When no glyph is found, an empty glyph is returned and the original lookup is skipped.
        __result = new InputControlGlyph();
        return false;
    }
}

internal static class PlayerSync
{
    /// <summary>
    /// Holds one action asset's state from before and after the change, so Apply(false) installs
    /// the new setup and Apply(true) puts the old one back.
    /// </summary>
    private sealed class Target
    {
        private readonly PlayerActions actions;
        private readonly InputManager.PlayerInputs player;
        private readonly Il2CppReferenceArray<InputControlScheme> before;
        private readonly Il2CppReferenceArray<InputControlScheme> after;
        private readonly string previous;
        private readonly string group;
        /// <summary>
        /// Each entry pairs a map with its current binding array and a copy of the matching source
        /// map's bindings; the copy is null when the source has none.
        /// </summary>
        private readonly List<(InputActionMap map, Il2CppReferenceArray<InputBinding> current, Il2CppReferenceArray<InputBinding> next)> maps = new();
        private readonly List<(InputAction action, bool enabled)> states = new();

        internal Target(InputActionAsset source, PlayerActions target, InputManager.PlayerInputs owner, string selected)
        {
            actions = target;
            player = owner;
            previous = selected;
            before = target.Asset.m_ControlSchemes;
            // The source schemes are copied into a new array, so later changes to the source asset
            // do not reach this target.
            after = new Il2CppReferenceArray<InputControlScheme>(source.m_ControlSchemes.ToArray());
            if (!string.IsNullOrEmpty(previous))
                group = before.FirstOrDefault(s => s.name == previous || s.bindingGroup == previous)?.bindingGroup;
            foreach (InputActionMap map in target.Asset.m_ActionMaps)
            {
                // Passing true makes the lookup throw when the source lacks a map with this name,
                // which stops Transfer before anything is applied.
                var next = source.FindActionMap(map.name, true).m_Bindings;
                maps.Add((map, map.m_Bindings, next == null ? null : new Il2CppReferenceArray<InputBinding>(next.ToArray())));
                foreach (InputAction action in map.m_Actions) states.Add((action, action.enabled));
            }
        }

        private void Refresh(Il2CppReferenceArray<InputControlScheme> schemes)
        {
            InputDevice dev = actions.CurrentDevice;
            // Templates and the unassigned-input asset have no owner, so they skip rescheming, as
            // do players whose device is missing or not added.
            if (player == null || dev == null || !dev.added) return;
            actions.UpdateAvailableSchemes(dev);
            var supported = actions.SupportedSchemes;
            InputControlScheme match = schemes.FirstOrDefault(s => !string.IsNullOrEmpty(group) ? s.bindingGroup == group : s.name == previous || s.bindingGroup == previous);
            string id = match == null ? null : supported?.FirstOrDefault(s => s == match.name || s == match.bindingGroup);
            // The default scheme is used when no matching scheme is supported by the current
            // device.
            id ??= actions.DefaultScheme;
            if (string.IsNullOrEmpty(id)) return;
            actions.SetScheme(id);
            actions.UpdateAvailableMappings();
            actions.UpdateControlGlyphs();
            player.RefreshSupportedInstruments();
        }

        internal void Apply(bool restore)
        {
            InputActionAsset asset = actions.Asset;
            try
            {
                // The asset is disabled before its schemes and bindings are swapped, and the
                // finally block returns each action to its recorded enabled state, even if a step
                // throws.
                asset.Disable();
                var schemes = restore ? before : after;
                asset.m_ControlSchemes = schemes;
                foreach (var item in maps)
                {
                    item.map.m_Bindings = restore ? item.current : item.next;
                    item.map.OnBindingModified();
                }
                // Bindings are re-resolved after all maps change, so the scheme refresh sees the
                // new controls.
                asset.ResolveBindingsIfNecessary();
                Refresh(schemes);
            }
            finally
            {
                foreach (var item in states.Where(s => s.enabled != s.action.enabled))
                    if (item.enabled) item.action.Enable(); else item.action.Disable();
            }
        }
    }

    internal static void Push(InputManager manager, bool rebuild = false)
    {
        // A freshly built action set supplies the source schemes and bindings; it is disposed
        // after the transfer, even when the transfer fails.
        PlayerActions template = rebuild ? manager.CreatePlayerActions() : null;
        try { Transfer(manager, template); }
        finally { template?.Dispose(); }
    }

    private static void Transfer(InputManager manager, PlayerActions template)
    {
        var source = manager?.DefaultActions?.Asset;
        if (source == null || source.m_ControlSchemes == null) throw new InvalidOperationException("Stage Tour has not loaded its control schemes.");
        // The default asset's pointer is seeded, so players sharing it are not added as targets;
        // the rebuild case adds it separately.
        var seen = new HashSet<IntPtr> { source.Pointer };
        var targets = new List<Target>();
        void Prepare(InputManager.PlayerInputs player, int index, bool midi)
        {
            if (player == null) return;
            // This throws during preparation, before any target is applied, so open gameplay
            // leaves every asset untouched.
            if (player._gameplayInputHandler != null) throw new InvalidOperationException("Close gameplay before applying controls.");
            var asset = player._actions;
            if (asset?.Asset == null || !seen.Add(asset.Asset.Pointer)) return;
            // Item2 of each slot is the MIDI side and reads the MIDI scheme, while Item1 reads the
            // regular input scheme; both are null without an added device.
            string selected = asset.CurrentDevice?.added == true ? (midi ? manager.GetPlayerMidiScheme(index) : manager.GetPlayerInputScheme(index)) : null;
            targets.Add(new Target(source, asset, player, selected));
        }
        if (template != null) { source = template.Asset; targets.Add(new Target(source, manager.DefaultActions, null, null)); }
        var pairs = manager._playerInputs;
        for (int i = 0; i < (pairs?.Length ?? 0); i++) { var pair = pairs[i]; Prepare(pair?.Item1, i, false); Prepare(pair?.Item2, i, true); }
        var spare = manager._unassignedInputs?._actions;
        if (spare?.Asset != null && seen.Add(spare.Asset.Pointer)) targets.Add(new Target(source, spare, null, null));
        int applied = 0;
        try
        {
            // The counter is raised before Apply runs, so a target that fails partway is also
            // rolled back.
            foreach (var target in targets) { applied++; target.Apply(false); }
        }
        catch (Exception original)
        {
            var errors = new List<Exception> { original };
            // Rollback runs in reverse order, and each restore failure is collected, so the
            // remaining targets are still restored.
            for (int i = applied - 1; i >= 0; i--)
                try { targets[i].Apply(true); } catch (Exception rollback) { errors.Add(rollback); }
            if (errors.Count > 1) throw new AggregateException("Could not restore all player controls. Restart Stage Tour.", errors);
            // When every rollback succeeds, the original exception is rethrown with its stack
            // intact.
            throw;
        }
    }
}

[BepInPlugin("local.stagetour.rebinding", "Stage Tour Rebinding", "1.3.3")]
public sealed class RebindingPlugin : BasePlugin
{
    public override void Load()
    {
        try
        {
            using var md = File.OpenRead(Path.Combine(Paths.GameRootPath, "StageTour_Data", "il2cpp_data", "Metadata", "global-metadata.dat"));
            using var sha = SHA256.Create();
            string hash = Convert.ToHexString(sha.ComputeHash(md));
            // An unrecognised hash logs a warning and returns before any patch is installed.
            if (hash != "1CB0943B680B5D9E221CDA6E0ED21D92363B72A1001631306C59F1A1F79629C3" && hash != "E9E01F31CA0AF259D01011807E8199A9AB757457D3EDD4D28BA2226DB2B2C72D") { Log.LogWarning("Rebinding disabled. This version supports Stage Tour builds 27266962 and 27382270."); return; }
        }
        catch (Exception a) when (a is IOException || a is UnauthorizedAccessException || a is CryptographicException)
        { Log.LogWarning("Rebinding disabled. The game build could not be verified. " + a.Message); return; }
        Enable();
    }

    /// <summary>
    /// Installs every patch and the driver; only Load calls it, after the build check.
    /// </summary>
    internal void Enable()
    {
        var h = new Harmony("local.stagetour.rebinding");
        try
        {
            NativeGlyphs.Install(h);
            Polish.Install(h);
            EditorInput.Install(h);
            BindingSafety.Install(h);
            SchemeStore.Install(h);
            SchemeTools.Install(h);
            SettingsEntry.Install(h);
            InstrumentTiming.Install(h);
            CalibrationSync.Install(h);
            var enable = AccessTools.Method(typeof(SplashScreen), nameof(SplashScreen.OnEnable));
            h.Patch(enable, postfix: new HarmonyMethod(typeof(Restore), nameof(Restore.EnableControls)));
            AddComponent<RebindingDriver>();
        }
        catch (Exception e)
        {
            // Any patches installed before the failing step are removed, so none are left active
            // on their own.
            h.UnpatchSelf();
            Log.LogError("Control Configuration could not be enabled. " + e);
        }
    }
}

public sealed class RebindingDriver : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor on injected MonoBehaviour types.
    /// </summary>
    public RebindingDriver(System.IntPtr ptr) : base(ptr) { }
    private void Update()
    {
        // These ticks run once per frame, in this order.
        SchemeStore.Tick();
        Polish.Tick();
        SettingsEntry.TickInstruments();
        CalibrationSync.Tick();
    }
}

internal static class Restore
{
    internal static void EnableControls(SplashScreen __instance)
    {
        var button = __instance.transform.Find("Controls Button");
        // The method stops unless the child exists and has a ButtonNavigatable component.
        if (!button || !button.GetComponent<ButtonNavigatable>()) return;
        button.gameObject.SetActive(true);
        // Passing true lets the parent search include inactive objects; the navigation group is
        // then marked dirty after the button becomes active.
        button.GetComponentInParent<HierarchicalNavGroup>(true)?.SetHierarchyDirty();
    }
}
