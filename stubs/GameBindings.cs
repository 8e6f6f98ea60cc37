// Stand-in for the game's bindings editor, settings, main menu and splash screen
// (RebirthClient.Menu.*). Not the game's code; written from the plug-in's calls and patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Input.Glyphs;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Common.Menu.Pages;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RebirthClient.Menu.Bindings
{
    public class BindingListItem : Il2CppSystem.Object
    {
        public int BindingIndex { get; set; }
        public InputAction Action { get; set; }
    }

    /// <summary>Shows a binding's glyph picture, or its name when there is none.</summary>
    public class BindingGlyph : MonoBehaviour
    {
        public TMP_Text _name;
        public GameObject _icon;
    }

    public class ActionNavItem : Navigatable
    {
        public BindingsPage _page;
        public InputAction _action;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(BindingsPage page, InputAction action)
        {
            _page = page; _action = action;
            transform.Find("Name").GetComponent<TMP_Text>().text = action.GetLocalizedName();
        }
        /// <summary>Starts adding a binding to the action.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnSubmit() { _page.PromptAddNewBinding(_action); return true; }
    }

    public class BindingNavItem : Navigatable
    {
        public BindingsPage _page;
        public InputAction _action;
        public int _bindingIndex;
        public TMP_Text _value;
        public BindingGlyph _icon;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(BindingsPage page, InputAction action, int bindingIndex)
        {
            _page = page; _action = action; _bindingIndex = bindingIndex;
            _value.text = page.LocalizeBinding(action, bindingIndex);
            var glyph = page.GetBindingGlyph(action, bindingIndex);
            _icon._icon.GetComponent<Image>().sprite = glyph?.Sprite;
            _icon._icon.SetActive(glyph?.Sprite != null);
            _icon._name.text = glyph?.Name ?? _value.text;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnSubmit() { _page.PromptEditBinding(_action, _bindingIndex); return true; }
    }

    public class BindingsList : MonoBehaviour
    {
        public BindingsPage _page;
        public Il2CppSystem.Collections.Generic.List<BindingListItem> _bindingsData = new();
        public NavGroup NavGroup => GetComponent<NavGroup>();

        /// <summary>Lists a header row per action of the selected map and a row per binding in the selected scheme.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            foreach (var child in Enumerable.Range(0, transform.childCount).Select(transform.GetChild).ToList()) Destroy(child.gameObject);
            _bindingsData = new();
            var map = _page.SelectedActionMap;
            var group = _page.SelectedControlScheme.bindingGroup;
            if (map == null) return;
            foreach (var action in map.m_Actions)
            {
                _bindingsData.Add(new BindingListItem { BindingIndex = -1, Action = action });
                var bindings = action.bindings;
                for (int i = 0; i < bindings.Count; i++)
                    if (!bindings[i].isComposite && (bindings[i].groups ?? "").Split(';').Contains(group))
                        _bindingsData.Add(new BindingListItem { BindingIndex = i, Action = action });
            }
            for (int i = 0; i < _bindingsData.Count; i++) Row(i);
        }

        private void Row(int index)
        {
            var item = _bindingsData[index];
            GameObject Child(Transform parent, string name, params Type[] types)
            {
                var o = new GameObject(name, types.Select(t => new Il2CppSystem.Type(t)).Prepend(Il2CppType.Of<RectTransform>()).ToArray());
                o.transform.SetParent(parent, false);
                return o;
            }
            var root = Child(transform, item.BindingIndex < 0 ? "Action" : "Binding", typeof(Gilzoide.FlexUi.FlexLayout));
            Child(root.transform, "Background", typeof(EliteSDF.SDF));
            if (item.BindingIndex < 0)
            {
                Child(root.transform, "Name", typeof(TextMeshProUGUI));
                root.AddComponent<ActionNavItem>().Initialize(_page, item.Action);
                return;
            }
            Child(root.transform, "Selection Border", typeof(Image));
            Child(root.transform, "Keycap", typeof(Image));
            var glyph = Child(root.transform, "Glyph", typeof(BindingGlyph)).GetComponent<BindingGlyph>();
            glyph._name = Child(glyph.transform, "Name", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            glyph._icon = Child(glyph.transform, "Icon", typeof(Image));
            var row = root.AddComponent<BindingNavItem>();
            row._icon = glyph;
            row._value = Child(root.transform, "Value", typeof(TextMeshProUGUI), typeof(Gilzoide.FlexUi.FlexLayout)).GetComponent<TMP_Text>();
            row.Initialize(_page, item.Action, item.BindingIndex);
        }

        /// <summary>Reuses the row at this index for its data, as a scrolled list recycles rows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebirthClient_Common_Menu_IDynamicNavProvider_InitializeListItemAt(int index)
        {
            var item = _bindingsData[index];
            var row = transform.GetChild(index);
            if (row.GetComponent<BindingNavItem>() is { } binding) binding.Initialize(_page, item.Action, item.BindingIndex);
            else row.GetComponent<ActionNavItem>().Initialize(_page, item.Action);
        }
    }

    public class BindingsPage : MonoBehaviour
    {
        public sealed class __c__DisplayClass48_0 : Il2CppSystem.Object
        {
            public BindingsPage __4__this;
            public InputControlScheme source;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _PromptCopyScheme_b__0(TextEntryDialog dialog) { dialog.Dismiss(); __4__this.CreateScheme(dialog.InputField.text, source); }
        }

        public sealed class __c__DisplayClass49_0 : Il2CppSystem.Object
        {
            public BindingsPage __4__this;
            public InputControlScheme controlScheme;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _PromptRenameScheme_b__0(TextEntryDialog dialog)
            {
                dialog.Dismiss();
                var schemes = GlobalVariables.Input.DefaultActions.Asset.m_ControlSchemes;
                for (int i = 0; i < schemes.Length; i++)
                    if (schemes[i].bindingGroup == controlScheme.bindingGroup) { var s = schemes[i]; s.SetNameAndBindingGroup(dialog.InputField.text, s.bindingGroup); schemes[i] = s; }
            }
        }

        public Page _page;
        public DialogManager _dialogManager;
        public BindingsList _bindingsList;
        public Dialog _rebindDialog;
        public ListDialog _deviceSelectionDialog;
        public PlayerRebindingOperation _rebindOperation;
        public Il2CppReferenceArray<InputControlScheme> _supportedSchemes = new(0);
        public int _requiredInputCount = 2;
        private InputControlScheme selectedScheme = new();
        public InputDevice SelectedDevice { get; private set; }
        public InputActionMap SelectedActionMap { get; set; }
        /// <summary>An empty scheme while none is selected.</summary>
        public InputControlScheme SelectedControlScheme => selectedScheme;
        private static InputActionAsset Asset => GlobalVariables.Input.DefaultActions.Asset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { if (SelectedDevice != null) Refresh(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInputDevice(InputDevice device)
        {
            SelectedDevice = device;
            var actions = GlobalVariables.Input.DefaultActions;
            actions.UpdateAvailableSchemes(device);
            _supportedSchemes = new(Asset.m_ControlSchemes.Where(s => actions.SupportedSchemes.Contains(s.bindingGroup)).ToArray());
            SetControlScheme(_supportedSchemes.FirstOrDefault() ?? new InputControlScheme());
            SelectedActionMap ??= Asset.m_ActionMaps.FirstOrDefault();
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DevicePromptFinished(InputDevice device) { if (device != null) SetInputDevice(device); }
        public void SetControlScheme(InputControlScheme scheme) => selectedScheme = scheme;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh() => _bindingsList.Refresh();

        /// <summary>The game's own lookup queries the glyph table with the binding's whole path.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public InputControlGlyph GetBindingGlyph(InputAction action, int bindingIndex)
        {
            var query = new ControlGlyphQueryData { DeviceLayout = SelectedDevice.layout, ControlPath = action.bindings[bindingIndex].effectivePath, ControlScheme = selectedScheme };
            return GlobalVariables.Input.QueryControlGlyph(ref query);
        }

        public string LocalizeBinding(InputAction action, int bindingIndex)
        {
            var control = InputControlPath.TryFindControl(SelectedDevice, action.bindings[bindingIndex].effectivePath);
            return control?.displayName ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PromptSelectDevice()
        {
            var devices = new Il2CppSystem.Collections.Generic.List<InputDevice>();
            foreach (var device in InputSystem.devices) devices.Add(device);
            _deviceSelectionDialog = _dialogManager.SpawnListDialog("Select device", "", devices, d => { _deviceSelectionDialog.Dismiss(); DevicePromptFinished(d); }, null, "Cancel", d => d.Dismiss());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PromptSelectScheme()
        {
            var list = _dialogManager.SpawnListDialog("Select control scheme", "", new Il2CppSystem.Collections.Generic.List<InputDevice>(), null, null, "Cancel", d => d.Dismiss());
            foreach (var scheme in _supportedSchemes) list.SpawnListButton(scheme.GetLocalizedName(), () => { list.Dismiss(); SetControlScheme(scheme); Refresh(); });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PromptEditCurrentScheme()
        {
            var list = _dialogManager.SpawnListDialog("Edit control scheme", "", new Il2CppSystem.Collections.Generic.List<InputDevice>(), null, null, "Cancel", d => d.Dismiss());
            list.SpawnListButton("New scheme", () => { list.Dismiss(); PromptNewScheme(); });
            list.SpawnListButton("Copy scheme", () => { list.Dismiss(); PromptCopyScheme(); });
            list.SpawnListButton("Delete scheme", () => { list.Dismiss(); GlobalVariables.Input.DefaultActions.DeleteControlScheme(selectedScheme); });
        }

        public void PromptNewScheme() =>
            _dialogManager.SpawnTextEntryDialog("New control scheme", "", "Name", "Create", _PromptNewScheme_b__46_0, "Cancel", d => d.Dismiss());
        public void PromptCopyScheme()
        {
            var closure = new __c__DisplayClass48_0 { __4__this = this, source = selectedScheme };
            _dialogManager.SpawnTextEntryDialog("Copy control scheme", "", "Name", "Copy", closure._PromptCopyScheme_b__0, "Cancel", d => d.Dismiss());
        }
        public void PromptRenameScheme(InputControlScheme scheme)
        {
            var closure = new __c__DisplayClass49_0 { __4__this = this, controlScheme = scheme };
            _dialogManager.SpawnTextEntryDialog("Rename control scheme", "", "Name", "Rename", closure._PromptRenameScheme_b__0, "Cancel", d => d.Dismiss());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _PromptNewScheme_b__46_0(TextEntryDialog dialog) { dialog.Dismiss(); CreateScheme(dialog.InputField.text, null); }

        /// <summary>Adds a custom scheme for the selected device, copying the source scheme's bindings.</summary>
        internal void CreateScheme(string name, InputControlScheme source)
        {
            var device = source?.deviceRequirements.Count > 0 ? source.deviceRequirements[0].controlPath : "<" + SelectedDevice.layout + ">";
            var scheme = new InputControlScheme(name, "custom-" + Guid.NewGuid().ToString("D"), device);
            Asset.m_ControlSchemes = new(Asset.m_ControlSchemes.Append(scheme).ToArray());
            foreach (var map in Asset.m_ActionMaps)
            {
                if (source == null || map.m_Bindings == null) continue;
                var copies = map.m_Bindings.Where(b => (b.groups ?? "").Split(';').Contains(source.bindingGroup)).ToList();
                foreach (var copy in copies) { copy.groups = scheme.bindingGroup; copy.GenerateId(); }
                map.m_Bindings = new(map.m_Bindings.Concat(copies).ToArray());
                map.OnBindingModified();
            }
            _supportedSchemes = new(_supportedSchemes.Append(scheme).ToArray());
            SetControlScheme(scheme);
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRebindOperation(InputAction action, int bindingIndex)
        {
            _rebindOperation = new PlayerRebindingOperation { _action = action, _bindingIndex = bindingIndex, _controlScheme = selectedScheme, _device = SelectedDevice };
            _rebindDialog.gameObject.SetActive(true);
            _rebindDialog._headerText.text = "Menu.ControlPrompt";
        }
        public void PromptEditBinding(InputAction action, int bindingIndex) => StartRebindOperation(action, bindingIndex);
        public void PromptAddNewBinding(InputAction action) => StartRebindOperation(action, -1);
    }
}

namespace RebirthClient.Menu.SettingsMenu
{
    public class SettingsMenu : MonoBehaviour
    {
        public Page _page;
        public DialogManager _dialogManager;
        public GameObject _generalSettingsTab, _audioSettingsTab, _graphicsSettingsTab, _accountSettingsTab, _creditsTab;
        private void Show(GameObject tab) { foreach (var t in new[] { _generalSettingsTab, _audioSettingsTab, _graphicsSettingsTab, _accountSettingsTab, _creditsTab }) t.SetActive(t == tab); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowGeneralSettings() => Show(_generalSettingsTab);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowAudioSettings() => Show(_audioSettingsTab);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowGraphicsSettings() => Show(_graphicsSettingsTab);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowAccountSettings() => Show(_accountSettingsTab);
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowCredits() => Show(_creditsTab);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnLanguageChanged() { }
    }
}

namespace RebirthClient.Menu.MainMenu
{
    public class MainMenu : MonoBehaviour
    {
        public DialogManager _dialogManager;
        public bool _started;
        public static bool PartyOpen { get; set; }
        public static bool IsInOpenParty() => PartyOpen;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Start() => _started = true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPlayerAddedOrRemoved() { }
    }
}

namespace RebirthClient.Menu.SplashScreen
{
    public class SplashScreen : MonoBehaviour
    {
        /// <summary>The shipped splash screen hides its controls button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() => transform.Find("Controls Button")?.gameObject.SetActive(false);
    }
}
