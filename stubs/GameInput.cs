// Stand-in for the game's input layer (RebirthClient.Common.Input and below): the input manager
// builds players' action assets from the shipped control schemes, keeps per-player devices and
// schemes, and answers glyph queries from a table. Not the game's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Input.Bindings;
using RebirthClient.Common.Input.Glyphs;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Players;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RebirthClient.Common
{
    public static class GlobalVariables
    {
        public static Input.InputManager Input { get; set; }
        public static PlayerManager Players { get; set; }
        public static LoadingManager LoadingManager { get; set; }
    }

    public class LoadingManager : Il2CppSystem.Object { public bool IsLoading { get; set; } }
}

namespace RebirthClient.Common.Input.Bindings
{
    public class PlayerBinding : Il2CppSystem.Object
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Interactions { get; set; }
        public string Processors { get; set; }
        public bool IsComposite { get; set; }
        public bool IsPartOfComposite { get; set; }
    }

    public class PlayerControlScheme : Il2CppSystem.Object
    {
        public PlayerControlScheme(string displayName, string groupName, string devicePath, bool readOnly)
        { DisplayName = displayName; GroupName = groupName; DevicePath = devicePath; ReadOnly = readOnly; }
        public string DisplayName { get; set; }
        public string GroupName { get; set; }
        public string DevicePath { get; set; }
        public bool ReadOnly { get; set; }
        public bool LeftySwapsHatDirections { get; set; }
        public int GuitarOrdering { get; set; }
        public int DrumsOrdering { get; set; }
        public int GamepadOrdering { get; set; }
        public int VocalsOrdering { get; set; }
        /// <summary>Keyed "Map/Action".</summary>
        public Dictionary<string, Il2CppReferenceArray<PlayerBinding>> Bindings { get; } = new();
    }

    public class DefaultBindings : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<PlayerControlScheme> Schemes { get; set; } = new(0);
    }
}

namespace RebirthClient.Common.Input.Glyphs
{
    public class InputControlGlyph : Il2CppSystem.Object
    {
        public string Name { get; set; }
        public Sprite Sprite { get; set; }
    }

    public class ControlGlyphQueryData : Il2CppSystem.Object
    {
        public string DeviceLayout { get; set; }
        public string ControlPath { get; set; }
        public InputControlScheme ControlScheme { get; set; }
        public string DevicePlatform { get; set; }
    }

    public static class InputDeviceGlyphExtensions
    {
        public static string GetPlatform(this InputDevice device) => device.description.interfaceName ?? "Default";
    }
}

namespace RebirthClient.Common.Input.Actions
{
    public class PlayerActions : Il2CppSystem.Object, IDisposable
    {
        private readonly List<string> supported = new();
        public PlayerActions(InputActionAsset asset) => Asset = asset;
        public InputActionAsset Asset { get; }
        public InputDevice CurrentDevice { get; set; }
        public string CurrentScheme { get; private set; }
        public IEnumerable<string> SupportedSchemes => supported;
        public string DefaultScheme => supported.FirstOrDefault();
        public bool Disposed { get; private set; }
        public int MappingUpdates { get; private set; }
        /// <summary>Lists the binding groups of the schemes whose device requirement fits the device.</summary>
        public void UpdateAvailableSchemes(InputDevice device)
        {
            supported.Clear();
            foreach (var scheme in Asset.m_ControlSchemes)
                if (scheme.deviceRequirements.Any(r => InputControlPath.TryFindControl(device, r.controlPath) != null)) supported.Add(scheme.bindingGroup);
        }
        public void SetScheme(string id) => CurrentScheme = id;
        public void UpdateAvailableMappings() => MappingUpdates++;
        public void UpdateControlGlyphs() { }
        /// <summary>Removes the scheme and the bindings only it used; shared bindings lose its group.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteControlScheme(InputControlScheme scheme)
        {
            Asset.m_ControlSchemes = new(Asset.m_ControlSchemes.Where(s => s.bindingGroup != scheme.bindingGroup).ToArray());
            foreach (var map in Asset.m_ActionMaps)
            {
                var kept = new List<InputBinding>();
                foreach (var binding in map.m_Bindings ?? new(0))
                {
                    var groups = (binding.groups ?? "").Split(';');
                    if (!groups.Contains(scheme.bindingGroup)) { kept.Add(binding); continue; }
                    if (groups.Length == 1) continue;
                    binding.groups = string.Join(";", groups.Where(g => g != scheme.bindingGroup));
                    kept.Add(binding);
                }
                map.m_Bindings = new(kept.ToArray());
                map.OnBindingModified();
            }
        }
        public void Dispose() => Disposed = true;
    }

    public class PlayerRebindingOperation : Il2CppSystem.Object
    {
        public InputControlScheme _controlScheme;
        public InputDevice _device;
        public InputAction _action;
        public int _bindingIndex;
        /// <summary>Applies the chosen path to the binding slot, or adds a binding for a negative slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnApplyBinding(InputControl control, string path)
        {
            if (_bindingIndex < 0) _action.AddBindingToScheme(_controlScheme, path);
            else _action.ChangeBindingOnScheme(_bindingIndex, _controlScheme, path);
        }
    }
}

namespace RebirthClient.Common.Input
{
    public static class InputActionExtensions
    {
        public static string GetLocalizedName(this InputAction action) =>
            LocalizationManager.TryGetLocalizedKey("Input.Action." + action.name, out var text) ? text : action.name;
        public static string GetLocalizedName(this InputControlScheme scheme) =>
            LocalizationManager.TryGetLocalizedKey("Input.ControlScheme." + scheme.name, out var text) ? text : scheme.name;
        /// <summary>The loaded sprite named "Action " plus the action name, or its lefty variant.</summary>
        public static Sprite GetActionGlyph(this InputAction action, bool lefty) =>
            Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == "Action " + action.name + (lefty ? " Lefty" : ""));
        /// <summary>Index counts the action's own bindings, as action.bindings lists them.</summary>
        public static void ChangeBindingOnScheme(this InputAction action, int index, InputControlScheme scheme, string path)
        {
            var map = action.actionMap;
            var target = action.bindings[index].id;
            for (int i = 0; i < map.m_Bindings.Length; i++)
            {
                var binding = map.m_Bindings[i];
                if (binding.id != target) continue;
                binding.path = path; binding.overridePath = null;
                map.m_Bindings[i] = binding;
            }
            map.OnBindingModified();
        }
        public static void AddBindingToScheme(this InputAction action, InputControlScheme scheme, string path)
        {
            var map = action.actionMap;
            map.m_Bindings = new(map.m_Bindings.Append(new InputBinding { action = action.name, path = path, groups = scheme.bindingGroup }).ToArray());
            map.OnBindingModified();
        }
    }

    public class InputManager : MonoBehaviour
    {
        public class PlayerInputs : Il2CppSystem.Object
        {
            public PlayerActions _actions;
            public PlayerActions _nonReboundActions;
            public object _gameplayInputHandler;
            public int InstrumentRefreshes { get; private set; }
            public void RefreshSupportedInstruments() => InstrumentRefreshes++;
        }

        /// <summary>The shipped action layout: map name to its action names.</summary>
        public Dictionary<string, string[]> _actionMaps = new();
        public DefaultBindings _defaultBindings = new();
        public PlayerActions _defaultActions;
        public Il2CppReferenceArray<Il2CppSystem.Tuple<PlayerInputs, PlayerInputs>> _playerInputs = new(4);
        public PlayerInputs _unassignedInputs;
        /// <summary>Glyphs keyed "Layout/controlPath".</summary>
        public Dictionary<string, InputControlGlyph> _glyphs = new(StringComparer.OrdinalIgnoreCase);
        public PlayerActions DefaultActions => _defaultActions;

        /// <summary>Builds the default and unassigned action sets once the shipped bindings are loaded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            _defaultActions = CreatePlayerActions();
            _unassignedInputs = new PlayerInputs { _actions = CreatePlayerActions() };
        }

        /// <summary>Builds an action asset from the action layout and every scheme in the default bindings.</summary>
        public PlayerActions CreatePlayerActions()
        {
            var asset = new InputActionAsset();
            var schemes = _defaultBindings.Schemes.ToArray();
            asset.m_ControlSchemes = new(schemes.Select(s => new InputControlScheme(s.DisplayName, s.GroupName, s.DevicePath)).ToArray());
            asset.m_ActionMaps = new(_actionMaps.Select(pair =>
            {
                var map = new InputActionMap { name = pair.Key, asset = asset };
                map.m_Actions = new(pair.Value.Select(a => new InputAction { name = a, actionMap = map }).ToArray());
                map.m_Bindings = new(schemes.SelectMany(s => pair.Value.SelectMany(a => s.Bindings.TryGetValue(pair.Key + "/" + a, out var list)
                    ? list.Select(b => new InputBinding { action = a, groups = s.GroupName, path = b.Path, name = b.Name, interactions = b.Interactions,
                        processors = b.Processors, isComposite = b.IsComposite, isPartOfComposite = b.IsPartOfComposite })
                    : Enumerable.Empty<InputBinding>())).ToArray());
                return map;
            }).ToArray());
            foreach (var map in asset.m_ActionMaps) foreach (var action in map.m_Actions) action.Enable();
            return new PlayerActions(asset);
        }

        /// <summary>Joins a player slot with a main device and, optionally, a paired MIDI device.</summary>
        public void AssignPlayer(int slot, InputDevice device, InputDevice midi = null)
        {
            PlayerInputs Join(InputDevice d)
            {
                if (d == null) return null;
                var inputs = new PlayerInputs { _actions = CreatePlayerActions(), _nonReboundActions = CreatePlayerActions() };
                foreach (var actions in new[] { inputs._actions, inputs._nonReboundActions })
                { actions.CurrentDevice = d; actions.UpdateAvailableSchemes(d); actions.SetScheme(actions.DefaultScheme); }
                return inputs;
            }
            _playerInputs[slot] = new(Join(device), Join(midi));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapPlayerInputs(int first, int second)
        {
            var a = _playerInputs[first];
            _playerInputs[first] = _playerInputs[second];
            _playerInputs[second] = a;
        }

        public bool HasMidiPairing(int slot) => _playerInputs[slot]?.Item2 != null;
        public InputDevice GetPlayerMainDevice(int slot) => _playerInputs[slot]?.Item1?._actions?.CurrentDevice;
        public InputDevice GetPlayerMidiDevice(int slot) => _playerInputs[slot]?.Item2?._actions?.CurrentDevice;
        public string GetPlayerInputScheme(int slot) => _playerInputs[slot]?.Item1?._actions?.CurrentScheme;
        public string GetPlayerMidiScheme(int slot) => _playerInputs[slot]?.Item2?._actions?.CurrentScheme;

        public InputControlGlyph QueryControlGlyph(ref ControlGlyphQueryData query) =>
            _glyphs.TryGetValue(query.DeviceLayout + "/" + query.ControlPath, out var glyph) ? glyph : null;
    }
}

namespace RebirthClient.Common.Localization
{
    public class Language : Il2CppSystem.Object { public string Code { get; set; } }

    public static class LocalizationManager
    {
        /// <summary>The loaded string table.</summary>
        public static Dictionary<string, string> Strings { get; } = new();
        public static Language Language { get; set; } = new() { Code = "en-US" };
        public static bool TryGetLocalizedKey(string key, out string value) => Strings.TryGetValue(key, out value);
        public static string ToLocalizedName(this RebirthCommon.Info.Instrument instrument) =>
            TryGetLocalizedKey("Instrument." + instrument, out var text) ? text : instrument.ToString();
    }

    public class LocalizeText : MonoBehaviour
    {
        public string _localizationKey;
        /// <summary>Writes the localized key into the text on the same object.</summary>
        public void Apply() { if (LocalizationManager.TryGetLocalizedKey(_localizationKey ?? "", out var text)) GetComponent<TMPro.TMP_Text>().text = text; }
        private void OnEnable() => Apply();
    }
}

namespace RebirthCommon.Info
{
    public enum Instrument
    {
        FiveFretGuitar, FiveFretRhythm, FourLaneDrums, ProDrums, FourLaneGamepad, FiveLaneGamepad, Vocals, Harmony, Band,
        GuitarPro, KeysGuitar, UniversalDrums,
        Guitar = FiveFretGuitar, Drums = FourLaneDrums, DrumsPro = ProDrums, Gamepad = FourLaneGamepad,
        GamepadFive = FiveLaneGamepad, VocalHarmony = Harmony
    }
}
