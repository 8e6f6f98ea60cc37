/*
 * Scheme is the stored form of one custom control scheme: its name, binding group and device path,
 * the shipped group it started from, and binding lists keyed "Map/Action". Read collects these
 * records from an input action asset. EnsureNavigation fills missing menu actions from a shipped
 * template, and Create turns a record into the game's PlayerControlScheme. Register swaps the
 * manager's custom schemes for a given set and pushes the result, restoring the old array if the
 * push fails.
 */
using RebirthClient.Common.Input.Bindings;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.InputSystem;

namespace TourKeys;

internal sealed class Scheme
{
    public string Name { get; set; }
    public string Group { get; set; }
    public string Device { get; set; }
    public string Original { get; set; }
    public Dictionary<string, List<Stroke>> Actions { get; set; } = [];

    /// <summary>
    /// Makes a shallow copy whose Actions are rebuilt in ordinal key order, so two records with the
    /// same entries in a different insertion order serialize alike. Stroke lists are shared with
    /// the original.
    /// </summary>
    internal Scheme ForComparison()
    {
        var copy = (Scheme)MemberwiseClone();
        copy.Actions = Actions
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return copy;
    }
    /// <summary>
    /// A custom group is "custom-" followed by a hyphenated GUID of 8-4-4-4-12 hex digits;
    /// "custom-drums" does not count.
    /// </summary>
    internal static bool Custom(string group) => group?.StartsWith("custom-", StringComparison.Ordinal) == true && Guid.TryParseExact(group[7..], "D", out _);

    /// <summary>
    /// Groups are matched case-insensitively, so two custom groups that differ only in case make
    /// Add throw. Each custom scheme needs exactly one device requirement. Bindings outside the
    /// Settings map are copied into each custom group listed in their ";"-separated groups, and
    /// action ids in braces are resolved to names. Original is left unset.
    /// </summary>
    internal static Scheme[] Read(InputActionAsset asset)
    {
        Dictionary<string, Scheme> schemes = new(StringComparer.OrdinalIgnoreCase);
        foreach (var scheme in asset.m_ControlSchemes)
        {
            if (!Custom(scheme.bindingGroup)) continue;
            if (scheme.deviceRequirements.Count != 1) throw new InvalidDataException("Expected one input device per scheme.");
            schemes.Add(scheme.bindingGroup, new() { Group = scheme.bindingGroup, Name = scheme.name, Device = scheme.deviceRequirements[0].controlPath });
        }
        if (schemes.Count > 0) foreach (var map in asset.m_ActionMaps)
        {
            if (map.name == "Settings" || map.m_Bindings == null) continue;
            foreach (var binding in map.m_Bindings)
            foreach (var group in (binding.groups ?? "").Split(';'))
                if (schemes.TryGetValue(group, out var scheme))
                {
                    var action = binding.action;
                    if (action?.StartsWith("{") == true) action = map.FindAction(action, true).name;
                    var key = map.name + "/" + action;
                    if (!scheme.Actions.TryGetValue(key, out var strokes)) scheme.Actions.Add(key, strokes = []);
                    strokes.Add(new() { Name = binding.name, Path = binding.effectivePath, Interactions = binding.effectiveInteractions,
                        Processors = binding.effectiveProcessors, Composite = binding.isComposite, Part = binding.isPartOfComposite });
                }
        }

        return [.. schemes.Values];
    }

    /// <summary>
    /// Picks a shipped scheme for the same device, preferring the group named by Original and
    /// otherwise taking the first; it throws when there is none.
    /// </summary>
    private PlayerControlScheme Template(RebirthClient.Common.Input.InputManager manager)
    {
        List<PlayerControlScheme> shipped = [.. manager._defaultBindings.Schemes.Where(scheme => scheme.DevicePath == Device && !Custom(scheme.GroupName))];
        return shipped.FirstOrDefault(scheme => scheme.GroupName == Original)
            ?? shipped.FirstOrDefault()
            ?? throw new InvalidDataException("Unsupported device " + Device);
    }

    /// <summary>
    /// A menu action counts as present when any of its strokes has a non-empty path. Otherwise it
    /// gets the template's bindings, if the template has that action. Returns whether anything was
    /// added.
    /// </summary>
    internal bool EnsureNavigation(RebirthClient.Common.Input.InputManager manager)
    {
        var template = Template(manager);
        var changed = false;
        var required = new[] { "Menu/Green", "Menu/Red", "Menu/Up", "Menu/Down", "Menu/Left", "Menu/Right", "Menu/Start" };
        foreach (var action in required)
        {
            if (Actions.TryGetValue(action, out var strokes) && strokes.Any(stroke => !string.IsNullOrEmpty(stroke.Path))) continue;
            if (!template.Bindings.ContainsKey(action)) continue;
            Actions[action] = [.. template.Bindings[action].Select(binding => new Stroke { Path = binding.Path, Name = binding.Name,
                Interactions = binding.Interactions, Processors = binding.Processors, Composite = binding.IsComposite, Part = binding.IsPartOfComposite })];
            changed = true;
        }
        return changed;
    }

    internal PlayerControlScheme Create(RebirthClient.Common.Input.InputManager manager)
    {
        var template = Template(manager);
        PlayerControlScheme scheme = new(Name, Group, Device, false) { DevicePath = Device,
            LeftySwapsHatDirections = template.LeftySwapsHatDirections, GuitarOrdering = template.GuitarOrdering,
            DrumsOrdering = template.DrumsOrdering, GamepadOrdering = template.GamepadOrdering, VocalsOrdering = template.VocalsOrdering };
        foreach (var action in Actions)
        {
            Il2CppReferenceArray<PlayerBinding> bindings = new(action.Value.Count);
            var index = 0;
            foreach (var stroke in action.Value) bindings[index++] = new()
            {
                Path = stroke.Path,
                Name = stroke.Name,
                Interactions = stroke.Interactions,
                Processors = stroke.Processors,
                IsComposite = stroke.Composite,
                IsPartOfComposite = stroke.Part
            };

            scheme.Bindings[action.Key] = bindings;
        }
        return scheme;
    }

    /// <summary>
    /// Every existing custom scheme is dropped and the given records are appended after the shipped
    /// ones, so an empty array removes all custom schemes.
    /// </summary>
    internal static void Register(RebirthClient.Common.Input.InputManager manager, Scheme[] records, bool rebuild = false)
    {
        var original = manager._defaultBindings.Schemes;
        var shipped = manager._defaultBindings.Schemes.Where(scheme => !Custom(scheme.GroupName)).ToList();
        foreach (var record in records) shipped.Add(record.Create(manager));
        manager._defaultBindings.Schemes = new(shipped.ToArray());
        try { PlayerSync.Push(manager, rebuild); }
        catch { manager._defaultBindings.Schemes = original; throw; }
    }

    public sealed class Stroke
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Interactions { get; set; }
        public string Processors { get; set; }
        public bool Composite { get; set; }
        public bool Part { get; set; }
    }
}
