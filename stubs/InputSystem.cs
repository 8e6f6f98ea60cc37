// Stand-in for the Unity Input System parts the plug-in calls: devices with named controls and
// layouts, action assets with maps, actions, bindings and control schemes, and control-path lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public ReadOnlyArray(T[] items) => this.items = items ?? Array.Empty<T>();
        public int Count => items?.Length ?? 0;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string capabilities { get; set; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The plug-in imports this namespace; nothing in it is called.</summary>
    public static class InputState { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private int pressedFrame = -1;
        /// <summary>Presses the button; as with a queued input event, the next frame reads the press.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl : Il2CppObjectBase
    {
        internal readonly List<InputControl> children = new();
        public string name { get; internal set; }
        public string displayName { get; set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public bool noisy { get; set; }
        public string path => (parent == null ? "" : parent.path) + "/" + name;
        internal IEnumerable<InputControl> Descendants() => children.SelectMany(c => c.Descendants().Prepend(c));
    }

    public class InputDevice : InputControl
    {
        private static int nextId = 1;
        /// <summary>Controls are slash-separated paths; a name that starts with "!" is a button, and
        /// "~" marks it noisy, for example "!buttonSouth", "dpad/!up" or "~leftStick/x".</summary>
        public InputDevice(string layout, string name, params string[] controls)
        {
            this.layout = layout; this.name = name; displayName = name; device = this; deviceId = nextId++; enabled = true;
            foreach (var control in controls)
            {
                InputControl at = this;
                foreach (var part in control.Split('/'))
                {
                    var clean = part.TrimStart('!', '~');
                    var child = at.children.FirstOrDefault(c => c.name == clean);
                    if (child == null)
                    {
                        child = part.Contains('!') ? new ButtonControl() : new InputControl();
                        child.name = clean; child.displayName = clean; child.device = this; child.parent = at; child.noisy = part.Contains('~');
                        at.children.Add(child);
                    }
                    at = child;
                }
            }
        }
        public string layout { get; }
        public int deviceId { get; }
        public bool added { get; internal set; }
        public bool enabled { get; set; }
        public InputDeviceDescription description { get; set; }
        public ReadOnlyArray<InputControl> allControls => new(Descendants().ToArray());
    }

    public class Keyboard : InputDevice { public Keyboard(params string[] keys) : base("Keyboard", "Keyboard", keys) { } }
    public class Gamepad : InputDevice { public Gamepad(string layout, string name, params string[] controls) : base(layout, name, controls) { } }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged }

    public static class InputSystem
    {
        private static readonly List<InputDevice> list = new();
        private static readonly Dictionary<string, string> bases = new(StringComparer.OrdinalIgnoreCase);
        public static ReadOnlyArray<InputDevice> devices => new(list.ToArray());
        public static event Il2CppSystem.Action<InputDevice, InputDeviceChange> onDeviceChange;
        /// <summary>Records that one layout is built on another.</summary>
        public static void RegisterLayout(string name, string basedOn) => bases[name] = basedOn;
        /// <summary>
        /// Only follows chains recorded through RegisterLayout, so a layout that was never
        /// registered is based on nothing but itself. In the Input System, the built-in layouts
        /// already know their bases; for example, a gamepad layout is based on "Gamepad" there
        /// without any registration.
        /// </summary>
        public static bool IsFirstLayoutBasedOnSecond(string first, string second)
        {
            for (var layout = first; layout != null; layout = bases.GetValueOrDefault(layout))
                if (string.Equals(layout, second, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static T AddDevice<T>(T device) where T : InputDevice
        {
            // Adding the same device twice lists it twice here, which the Input System does not
            // do.
            list.Add(device); device.added = true;
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }
        public static void RemoveDevice(InputDevice device)
        {
            list.Remove(device); device.added = false;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }
    }

    public static class InputControlPath
    {
        /// <summary>Resolves "&lt;Layout&gt;/a/b" or "/DeviceName/a/b" against a device or control.</summary>
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            // Only a "<Layout>" or "/DeviceName" head followed by exact child names is resolved.
            // indexInPath is ignored, and wildcards, usages in braces and display names match
            // nothing, though the Input System resolves them.
            if (control == null || string.IsNullOrEmpty(path)) return null;
            var device = control.device;
            var parts = path.TrimStart('/').Split('/');
            var head = parts[0];
            bool fits = head.StartsWith("<") && head.EndsWith(">")
                ? InputSystem.IsFirstLayoutBasedOnSecond(device.layout, head[1..^1])
                : path.StartsWith("/") && string.Equals(head, device.name, StringComparison.OrdinalIgnoreCase);
            if (!fits) return null;
            InputControl at = device;
            foreach (var part in parts.Skip(1))
                if ((at = at.children.FirstOrDefault(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase))) == null) return null;
            return at == device || at.path.StartsWith(control.path, StringComparison.OrdinalIgnoreCase) ? at : null;
        }
    }

    public class InputBinding : Il2CppSystem.ValueType
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        /// <summary>
        /// Every new binding gets a random id at once. An InputBinding made in the Input System has
        /// an empty Guid until an id is set or generated.
        /// </summary>
        public Guid id { get; private set; } = Guid.NewGuid();
        public string effectivePath => overridePath ?? path;
        /// <summary>
        /// Gives the plain interactions with no override; the Input System returns an override when
        /// one is set. The same holds for effectiveProcessors.
        /// </summary>
        public string effectiveInteractions => interactions;
        public string effectiveProcessors => processors;
        public void GenerateId() => id = Guid.NewGuid();
    }

    public class InputControlScheme : Il2CppSystem.ValueType
    {
        public class DeviceRequirement : Il2CppSystem.ValueType { public string controlPath { get; set; } }
        public InputControlScheme() { }
        public InputControlScheme(string name, string bindingGroup, params string[] devices)
        {
            this.name = name; this.bindingGroup = bindingGroup;
            deviceRequirements = new(devices.Select(d => new DeviceRequirement { controlPath = d }).ToArray());
        }
        public string name { get; private set; }
        public string bindingGroup { get; private set; }
        public ReadOnlyArray<DeviceRequirement> deviceRequirements { get; private set; }
        public void SetNameAndBindingGroup(string name, string bindingGroup) { this.name = name; this.bindingGroup = bindingGroup; }
    }

    public class InputActionAsset : Object
    {
        public Il2CppReferenceArray<InputActionMap> m_ActionMaps = new(0);
        public Il2CppReferenceArray<InputControlScheme> m_ControlSchemes = new(0);
        /// <summary>Counts binding resolutions, so a caller can see one happened.</summary>
        public int resolved;
        /// <summary>
        /// Matches map names only. The Input System's FindActionMap also accepts a map's id.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            m_ActionMaps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException("No action map " + nameOrId) : null);
        public void Disable() { foreach (var map in m_ActionMaps) foreach (var action in map.m_Actions) action.Disable(); }
        public void ResolveBindingsIfNecessary() => resolved++;
    }

    public class InputActionMap : Il2CppObjectBase
    {
        public string name { get; set; }
        public InputActionAsset asset { get; internal set; }
        public Il2CppReferenceArray<InputAction> m_Actions = new(0);
        public Il2CppReferenceArray<InputBinding> m_Bindings;
        /// <summary>Counts binding change notices.</summary>
        public int modified;
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false) =>
            m_Actions.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase) || "{" + a.id + "}" == nameOrId)
            ?? (throwIfNotFound ? throw new ArgumentException("No action " + nameOrId) : null);
        public void OnBindingModified() => modified++;
    }

    public class InputAction : Il2CppObjectBase
    {
        public string name { get; set; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        /// <summary>
        /// Only sets the flag, where the Input System also enables the action's map and resolves
        /// its bindings to controls.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>The map's bindings that name this action, by name or by "{id}".</summary>
        public ReadOnlyArray<InputBinding> bindings => new((actionMap?.m_Bindings ?? new(0))
            .Where(b => string.Equals(b.action, name, StringComparison.OrdinalIgnoreCase) || b.action == "{" + id + "}").ToArray());
    }
}

namespace Minis
{
    /// <summary>Stand-in for the Minis MIDI input package's device.</summary>
    public class MidiDevice : UnityEngine.InputSystem.InputDevice
    {
        public MidiDevice(string name, params string[] controls) : base("MidiDevice", name, controls) { }
    }
}
