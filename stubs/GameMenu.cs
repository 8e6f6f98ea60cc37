// Stand-in for the game's menu framework (RebirthClient.Common.Menu and below): navigation groups,
// buttons, pages on a page stack, dialogs with pressable buttons, player panels and settings
// fields, plus the FlexUi layout and EliteSDF graphic they carry. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Common.Players;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RebirthClient.Common.Menu
{
    public enum SelectionOrigin { Mouse, Keyboard, Controller }

    public class Navigatable : MonoBehaviour
    {
        public virtual bool OnSubmit() => false;
    }

    public class ButtonNavigatable : Navigatable
    {
        public Button.ButtonClickedEvent _onSubmit = new();
        public UnityEvent<Player> _onPlayerSubmit = new();
        public UnityEvent<Player> _onHoldSubmit = new();
        public UnityEvent _onSelected = new();
        public void AddOnSubmitListener(UnityAction action) => _onSubmit.AddListener(action);
        public void AddOnSelectedListener(UnityAction action) => _onSelected.AddListener(action);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnSubmit() { _onSubmit.Invoke(); return true; }
    }

    public class NavGroup : MonoBehaviour
    {
        public int SelectedElement { get; protected set; }
        private Navigatable[] Elements => GetComponentsInChildren<Navigatable>().Where(n => n.transform.parent == transform || n.transform.parent?.GetComponent<NavGroup>() == null).ToArray();
        public int ElementCount => Elements.Length;
        public Navigatable SelectedNavigatable => SelectedElement >= 0 && SelectedElement < ElementCount ? Elements[SelectedElement] : null;
        /// <summary>Moves the selection by a step; returns whether it moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Jump(int step, bool wrap, SelectionOrigin origin)
        {
            int count = ElementCount, target = SelectedElement + step;
            if (wrap && count > 0) target = ((target % count) + count) % count;
            if (target < 0 || target >= count) return false;
            SelectedElement = target;
            return true;
        }
        public void SelectNavigatable(Navigatable item, bool instant, SelectionOrigin origin)
        {
            SelectedElement = Array.IndexOf(Elements, item);
            if (item is ButtonNavigatable button) button._onSelected.Invoke();
        }
    }

    public class HierarchicalNavGroup : NavGroup
    {
        public UnityEvent _onRed = new();
        public int DirtyCount { get; private set; }
        public bool Focused { get; private set; }
        public void SetHierarchyDirty() => DirtyCount++;
        public void Focus() => Focused = true;
    }

    public class IconButtonComponent : MonoBehaviour { public Image _icon; }
    public class ButtonComponent : Behaviour { }
    public class ColorStyler : MonoBehaviour { }
    public class ScrollingButtonText : MonoBehaviour { }

    public class MenuManager : MonoBehaviour
    {
        public event Il2CppSystem.Action<Player, int> PlayerAdded, PlayerRemoved, PlayerDeviceChanged;
        public void AddPlayer(Player player, int slot) => PlayerAdded?.Invoke(player, slot);
        public void RemovePlayer(Player player, int slot) => PlayerRemoved?.Invoke(player, slot);
        public void ChangePlayerDevice(Player player, int slot) => PlayerDeviceChanged?.Invoke(player, slot);
    }

    public class SliderField : MonoBehaviour
    {
        public TMP_Text _valueText;
        public int Value { get; private set; }
        public void SetValueWithoutNotify(int value) { Value = value; if (_valueText) _valueText.text = value.ToString(); }
    }
}

namespace RebirthClient.Common.Menu.NavIcons
{
    public class NavbarEntry : MonoBehaviour { }
}

namespace RebirthClient.Common.Menu.Settings
{
    public class SettingFieldLocalizer : MonoBehaviour { public TMP_Text _nameText; }
}

namespace RebirthClient.Common.Menu.Pages
{
    public class PageConfig : UnityEngine.Object { public Page Page { get; set; } }

    /// <summary>A stack of pages; only the top one is active.</summary>
    public class PageManager : Il2CppSystem.Object
    {
        internal readonly List<Page> stack = new();
        public bool Transitioning { get; set; }
        public Page Current => stack.LastOrDefault();
        public void Open(Page page) { foreach (var p in stack) p.gameObject.SetActive(false); stack.Clear(); stack.Add(page); page.gameObject.SetActive(true); }
    }

    public class Page : MonoBehaviour
    {
        public PageConfig PageConfig { get; set; }
        public PageManager PageManager { get; set; }
        public int InputResets { get; private set; }
        public bool IsCurrentPage => PageManager?.Current == this;
        public void ResetInput() => InputResets++;
        public void PushPage(PageConfig config)
        {
            PageManager.Current?.gameObject.SetActive(false);
            PageManager.stack.Add(config.Page);
            config.Page.gameObject.SetActive(true);
        }
        public void PopPage()
        {
            var top = PageManager.Current;
            PageManager.stack.Remove(top);
            top.gameObject.SetActive(false);
            PageManager.Current?.gameObject.SetActive(true);
        }
        public void PlaySubmitSound() { }
        public void PlayBackSound() { }
    }
}

namespace RebirthClient.Common.Menu.Dialogs
{
    using RebirthClient.Common.Menu;

    public class Dialog : MonoBehaviour
    {
        public DialogManager DialogManager { get; internal set; }
        public TMP_Text _headerText;
        public TMP_Text _descriptionText;
        public NavGroup _mainNavGroup;
        public string Title => _headerText ? _headerText.text : null;
        public string Message => _descriptionText ? _descriptionText.text : null;
        public string[] Buttons => _mainNavGroup.GetComponentsInChildren<ButtonNavigatable>().Select(b => b.transform.Find("Text").GetComponent<TMP_Text>().text).ToArray();
        public void Dismiss() { DialogManager?._dialogsOpen.Remove(this); Destroy(gameObject); }
        /// <summary>Submits the button with this label, as a player pressing it.</summary>
        public void Press(string label) => _mainNavGroup.GetComponentsInChildren<ButtonNavigatable>().First(b => b.transform.Find("Text").GetComponent<TMP_Text>().text == label).OnSubmit();
        internal ButtonNavigatable AddButton(string label, UnityAction action)
        {
            var root = new GameObject(label, Il2CppType.Of<RectTransform>(), Il2CppType.Of<ButtonNavigatable>(), Il2CppType.Of<IconButtonComponent>(), Il2CppType.Of<Gilzoide.FlexUi.FlexLayout>());
            root.transform.SetParent(_mainNavGroup.transform, false);
            var text = new GameObject("Text", Il2CppType.Of<RectTransform>(), Il2CppType.Of<TextMeshProUGUI>());
            text.transform.SetParent(root.transform, false);
            text.GetComponent<TMP_Text>().text = label;
            var icon = new GameObject("Icon", Il2CppType.Of<RectTransform>(), Il2CppType.Of<Image>());
            icon.transform.SetParent(root.transform, false);
            root.GetComponent<IconButtonComponent>()._icon = icon.GetComponent<Image>();
            var button = root.GetComponent<ButtonNavigatable>();
            button.AddOnSubmitListener(action);
            return button;
        }
    }

    public class ListDialog : Dialog
    {
        public void SpawnListButton(string text, UnityAction action) => AddButton(text, action);
    }

    public class TextEntryDialog : Dialog { public TMP_InputField InputField { get; internal set; } }

    public class DialogManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Dialog> _dialogsOpen = new();
        public bool IsDialogOpen => _dialogsOpen.Count > 0;
        public Dialog Top => _dialogsOpen.Count == 0 ? null : _dialogsOpen[_dialogsOpen.Count - 1];

        private T Spawn<T>(string title, string message) where T : Dialog
        {
            var root = new GameObject(typeof(T).Name, Il2CppType.Of<RectTransform>());
            root.transform.SetParent(transform, false);
            var dialog = root.AddComponent<T>();
            dialog.DialogManager = this;
            var body = new GameObject("Dialog", Il2CppType.Of<RectTransform>());
            body.transform.SetParent(root.transform, false);
            TMP_Text Text(string name, string value)
            {
                var o = new GameObject(name, Il2CppType.Of<RectTransform>(), Il2CppType.Of<TextMeshProUGUI>());
                o.transform.SetParent(body.transform, false);
                var t = o.GetComponent<TMP_Text>(); t.text = value; return t;
            }
            dialog._headerText = Text("Header", title);
            dialog._descriptionText = Text("Description", message);
            var container = new GameObject("Container", Il2CppType.Of<RectTransform>(), Il2CppType.Of<NavGroup>(), Il2CppType.Of<Gilzoide.FlexUi.FlexLayout>());
            container.transform.SetParent(body.transform, false);
            dialog._mainNavGroup = container.GetComponent<NavGroup>();
            _dialogsOpen.Add(dialog);
            return dialog;
        }
        private static UnityAction Call<T>(T dialog, Il2CppSystem.Action<T> action) => () => action?.Invoke(dialog);

        public Dialog SpawnOneButtonDialog(string title, string message, string button, Il2CppSystem.Action<Dialog> action)
        {
            var d = Spawn<Dialog>(title, message);
            d.AddButton(button, Call(d, action));
            return d;
        }
        public Dialog SpawnTwoButtonDialog(string title, string message, string first, Il2CppSystem.Action<Dialog> firstAction, string second, Il2CppSystem.Action<Dialog> secondAction)
        {
            var d = SpawnOneButtonDialog(title, message, first, firstAction);
            d.AddButton(second, Call(d, secondAction));
            return d;
        }
        public Dialog SpawnThreeButtonDialog(string title, string message, string first, Il2CppSystem.Action<Dialog> firstAction, string second, Il2CppSystem.Action<Dialog> secondAction, string third, Il2CppSystem.Action<Dialog> thirdAction)
        {
            var d = SpawnTwoButtonDialog(title, message, first, firstAction, second, secondAction);
            d.AddButton(third, Call(d, thirdAction));
            return d;
        }
        public TextEntryDialog SpawnTextEntryDialog(string title, string message, string placeholder, string accept, Il2CppSystem.Action<TextEntryDialog> acceptAction, string cancel, Il2CppSystem.Action<TextEntryDialog> cancelAction)
        {
            var d = Spawn<TextEntryDialog>(title, message);
            var field = new GameObject("Input Field", Il2CppType.Of<RectTransform>(), Il2CppType.Of<TMP_InputField>());
            field.transform.SetParent(d.transform.Find("Dialog"), false);
            d.InputField = field.GetComponent<TMP_InputField>();
            d.AddButton(accept, Call(d, acceptAction));
            d.AddButton(cancel, Call(d, cancelAction));
            return d;
        }
        /// <summary>Lists a button per device, each calling deviceChosen, then the cancel button.</summary>
        public ListDialog SpawnListDialog(string title, string message, Il2CppSystem.Collections.Generic.IEnumerable<InputDevice> devices,
            Il2CppSystem.Action<InputDevice> deviceChosen, Il2CppSystem.Action<ListDialog> onShown, string cancel, Il2CppSystem.Action<Dialog> cancelAction)
        {
            var d = Spawn<ListDialog>(title, message);
            foreach (var device in devices) d.AddButton(device.displayName, () => deviceChosen?.Invoke(device));
            onShown?.Invoke(d);
            d.AddButton(cancel, Call<Dialog>(d, cancelAction));
            return d;
        }
    }
}

namespace RebirthClient.Common.Menu.PlayerPanels
{
    using RebirthClient.Common.Menu;

    public class PanelMenu : MonoBehaviour
    {
        public Player Player { get; set; }
        public int PlayerIndex { get; set; }
    }
    public class ControlSchemePanelMenu : PanelMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRefresh() { foreach (var label in GetComponentsInChildren<TMP_Text>(true)) if (label.name == "Scheme") label.text = "Input.ControlScheme." + SchemeName; }
        public string SchemeName { get; set; }
    }
    public class MidiControlSchemePanelMenu : PanelMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRefresh() { foreach (var label in GetComponentsInChildren<TMP_Text>(true)) if (label.name == "Scheme") label.text = "Input.ControlScheme." + SchemeName; }
        public string SchemeName { get; set; }
    }
    public class AdvancedSettingsPanelMenu : PanelMenu
    {
        public SliderField _inputCalibrationSlider;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInitialize() => OnRefresh();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRefresh() { if (_inputCalibrationSlider) _inputCalibrationSlider.SetValueWithoutNotify(Player.GetInputCalibrationMilliseconds()); }
        /// <summary>The calibration slider's change handler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnInitialize_b__3_2(int value) => Player.SetInputCalibrationMilliseconds(value);
    }
}

namespace Gilzoide.FlexUi.Yoga
{
    /// <summary>Stand-in for the FlexUi/Yoga length value.</summary>
    public readonly struct YGValue
    {
        public YGValue(float value, bool percent) { Value = value; IsPercent = percent; }
        public float Value { get; }
        /// <summary>
        /// Only a point or a percent length can be held here, unlike Yoga's YGValue, whose unit can
        /// also be auto or undefined.
        /// </summary>
        public bool IsPercent { get; }
        public static YGValue Percent(float value) => new(value, true);
        public static implicit operator YGValue(float value) => new(value, false);
    }
}

namespace Gilzoide.FlexUi
{
    using Gilzoide.FlexUi.Yoga;

    /// <summary>Stand-in for the FlexUi layout component: it keeps the sizes set on it.</summary>
    public class FlexLayout : Behaviour
    {
        public YGValue Width { get; set; }
        public YGValue Height { get; set; }
        public YGValue MinWidth { get; set; }
        public YGValue MarginLeft { get; set; }
        public YGValue MarginRight { get; set; }
        public YGValue MarginTop { get; set; }
        public int Refreshes { get; private set; }
        public void FullRefreshRootLayoutImmediate() => Refreshes++;
    }
}

namespace EliteSDF
{
    /// <summary>Stand-in for the EliteSDF shape graphic.</summary>
    public class SDF : Graphic { public Color primaryColor { get; set; } }
}
