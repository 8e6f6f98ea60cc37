/*
 * Adds a controls tab to the settings menu through Harmony postfixes on the menu's lifecycle and
 * tab methods, cloning stock sidebar and pane objects into a new tab, a preview pane and a button
 * that pushes the bindings editor page. The preview lists each joined human player's device,
 * control scheme and a few bound controls. The same pane hosts a small screen state machine for
 * per-instrument timing: picking a device, matching an ambiguous device to a saved name by
 * listening for a button press, running the game's calibration page and intercepting its stored
 * result, and editing, renaming or clearing a saved offset. All state is static and shared:
 * Install must run first, AddTab fills the UI fields the rest reads, and TickInstruments performs
 * the deferred work (redraws, match polling, guided calibration and the main-menu match prompt).
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Common.Menu.Pages;
using RebirthClient.Common.Players;
using RebirthClient.Menu.MainMenu;
using RebirthClient.Menu.Calibration;
using RebirthClient.Menu.SettingsMenu;
using RebirthCommon.Info;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TourKeys;

internal static class SettingsEntry
{
    /// <summary>
    /// Restored as the subtitle whenever the instrument screens close back to the plain controls
    /// view.
    /// </summary>
    private const string ControlsHint = "Choose your controls or adjust an instrument’s timing.";

    /// <summary>
    /// Controls is the stock preview; the other modes are instrument-timing screens drawn by Draw.
    /// Choose leads from Devices to Instrument or Match, Instrument leads to Edit, and Back walks
    /// the same path in reverse.
    /// </summary>
    private enum ScreenMode
    {
        Controls,
        Devices,
        Instrument,
        Edit,
        Match
    }

    internal const string EntryName = "Stage Tour Controls Settings Tab";
    internal const string PaneName = "Stage Tour Controls Preview";
    /// <summary>
    /// Every non-noisy button on each joined device whose candidate names include the wanted name;
    /// BeginMatch fills it and StopMatching empties it.
    /// </summary>
    private static readonly List<(InputDevice, ButtonControl)> keys = new();
    /// <summary>
    /// Non-null only while listening for a press that matches a device to this saved name.
    /// </summary>
    private static string? wanted;
    /// <summary>
    /// Frame of the last successful match press, starting at -1 so MatchedThisFrame stays false
    /// until a match happens.
    /// </summary>
    private static int matchedFrame = -1;
    /// <summary>
    /// First frame PollMatch may accept a press, and the real-time second at which listening gives
    /// up.
    /// </summary>
    private static int listenAfter;
    private static float listenUntil;

    /// <summary>
    /// Pooled option buttons reused across screens; actions holds the handlers for the current
    /// screen, so actions.Count never exceeds options.Count and surplus options are hidden.
    /// </summary>
    private static readonly List<(ButtonNavigatable Action, TMP_Text Label)> options = new();
    private static readonly List<Action> actions = new();
    /// <summary>
    /// Each human player's known devices; a player with a MIDI pairing can appear twice, once per
    /// device, with Midi marking the paired one.
    /// </summary>
    private static readonly List<(int Slot, LocalPlayer Player, InputDevice Device, bool Midi)> joined = new();
    /// <summary>
    /// Pooled rows for the plain controls view; RefreshPlayers fills them from the front and hides
    /// the rest.
    /// </summary>
    private static readonly List<PreviewLine> rows = new();
    private static SettingsMenu? settings;
    /// <summary>
    /// Starts true so the first TickInstruments refreshes the store and views.
    /// </summary>
    private static bool dirty = true;
    private static Page? editor;
    private static HierarchicalNavGroup? sidebar;
    private static ButtonNavigatable? tab;
    private static GameObject? preview;
    private static GameObject? previous;
    private static TMP_Text? tabText;
    private static TMP_Text? title;
    private static TMP_Text? subtitle;
    private static ButtonNavigatable? configure, calibration;
    private static Transform? content;
    private static Transform? rowTemplate;
    /// <summary>
    /// Converted once with ??= and reused, so every rebuild adds the same delegate objects as
    /// listeners.
    /// </summary>
    private static UnityEngine.Events.UnityAction? select;
    private static UnityEngine.Events.UnityAction? submit, leave;
    /// <summary>
    /// Set just before another page is pushed over settings, so Enabled reselects this tab and
    /// reopens the pane when settings comes back.
    /// </summary>
    private static bool returning;
    private static HierarchicalNavGroup? group;
    private static PreviewLine? summary;
    private static Transform? template;
    private static InputDevice? selected;
    private static Il2CppSystem.Action<InputDevice, InputDeviceChange>? changed;
    /// <summary>
    /// Timing in milliseconds being edited on the Edit screen, kept between 0 and 999.
    /// </summary>
    private static int draft;
    private static ScreenMode screen;
    /// <summary>
    /// redraw asks the next tick to run Draw; refocus asks that Draw also moves selection to the
    /// option at nextFocus.
    /// </summary>
    private static bool redraw, refocus;
    private static string? note;
    private static int nextFocus;
    private static Il2CppSystem.Action<Player, int>? playerChanged;
    private static MainMenu? mainMenu;
    private static bool promptPending;
    /// <summary>
    /// Device whose match was accepted from the main-menu dialog, waiting until the settings pane
    /// is ready to open it; expires bounds that wait and nextCheck delays the prompt check.
    /// </summary>
    private static InputDevice? openMatch;
    private static float nextCheck, expires;
    /// <summary>
    /// Device pointers already offered the match dialog; an entry is dropped on disconnect so a
    /// reconnected device can be prompted again.
    /// </summary>
    private static readonly HashSet<nint> prompted = new();
    /// <summary>
    /// Guided-calibration run: the device and player being calibrated, the calibration menu and
    /// device kind Capture must see, and flags for a lost run, a pending return to Edit, the tab
    /// still to be selected, and the captured result in milliseconds.
    /// </summary>
    private static InputDevice? guidedDevice;
    private static LocalPlayer? owner;
    private static InputCalibrationMenu? guide;
    private static DeviceTypeForCalibration kind;
    private static bool guideLost;
    private static bool resumeTiming;
    private static bool starting;
    private static int? result;
    private static float guideDeadline;
    private static bool guideSupported;

    /// <summary>
    /// Patches the calibration adjust method with Capture as prefix and EndCapture as finalizer; if
    /// patching throws, guideSupported stays false and BeginGuide refuses with a hint to adjust
    /// manually.
    /// </summary>
    private static void InstallGuide(Harmony h)
    {
        try
        {
            h.Patch(
                AccessTools.DeclaredMethod(typeof(InputDeviceCalibrationAdjust), "StoreResults"),
                prefix: new HarmonyMethod(typeof(SettingsEntry), nameof(Capture)),
                finalizer: new HarmonyMethod(typeof(SettingsEntry), nameof(EndCapture)));
            guideSupported = true;
        }
        catch (Exception error)
        {
            Debug.LogWarning("Rebinding: guided calibration unavailable. " + error.Message);
        }
    }

    /// <summary>
    /// True on the frame of a match press and the frame after; with matchedFrame 100 it holds on
    /// frames 100 and 101 and fails on 102. The sign check keeps the initial -1 from matching frame
    /// 0.
    /// </summary>
    private static bool MatchedThisFrame() => Time.frameCount <= matchedFrame + 1 && matchedFrame >= 0;

    private static void StopMatching()
    {
        keys.Clear();
        wanted = null;
    }

    /// <summary>
    /// The listened device need not be the selected one: any joined device offering this name can
    /// answer, and PollMatch then selects it. A thrown message here is shown by Guard as a dialog.
    /// </summary>
    private static void BeginMatch(string name)
    {
        StopMatching();
        foreach (var (_, _, device, _) in joined)
        {
            if (!InstrumentStore.Candidates(device).Contains(name)) continue;
            foreach (var control in device.allControls)
            {
                var key = control?.TryCast<ButtonControl>();
                if (key != null && !key.noisy) keys.Add((device, key));
            }
        }
        if (keys.Count == 0) throw new InvalidOperationException("Join with the instrument you want to match.");
        // Draw adds one option per candidate of the selected device before anything else, so the
        // name's candidate index is also its option index.
        int match = Array.IndexOf(InstrumentStore.Candidates(selected!), name);
        if (match >= 0 && match < actions.Count) Focus(options[match].Action);
        wanted = name;
        // Waits three frames so the press that chose this name is not read as the match, and gives
        // up after fifteen real seconds.
        listenAfter = Time.frameCount + 3;
        listenUntil = Time.realtimeSinceStartup + 15;
        subtitle!.text = "Press a fret, pad or button on " + name + ". Back cancels.";
    }

    /// <summary>
    /// Called each tick on the Match screen; the first pressed key on a still-added device wins.
    /// The name is copied before StopMatching clears wanted, and matching stops before the
    /// Guard so a failure cannot leave it listening.
    /// </summary>
    private static void PollMatch()
    {
        if (wanted == null || Time.frameCount < listenAfter) return;
        if (Time.realtimeSinceStartup >= listenUntil)
        {
            StopMatching();
            note = "No input detected. Select a name to try again.";
            redraw = true;
            return;
        }
        foreach (var (device, key) in keys)
        {
            if (!device.added || !key.wasPressedThisFrame) continue;
            var name = wanted;
            StopMatching();
            matchedFrame = Time.frameCount;
            Guard(() =>
            {
                InstrumentStore.Match(device, name);
                CalibrationSync.Changed();
                selected = device;
                Show(ScreenMode.Instrument, message: name + " matched. Its saved timing is active.");
            });
            return;
        }
    }

    /// <summary>
    /// Requires a current, unambiguous selection. It records the player, device and device kind
    /// that Capture must see, pushes the game's calibration page, and leaves the rest to TickGuide:
    /// starting makes it pick the right tab, and returning brings this pane back afterwards.
    /// </summary>
    private static void BeginGuide()
    {
        if (!guideSupported || !Current(selected)) throw new InvalidOperationException("Choose Adjust timing manually.");
        guide = settings!.transform.parent.GetComponentInChildren<InputCalibrationMenu>(true);
        var guidePage = guide ? guide.GetComponent<Page>() : null;
        if (!guidePage || !guidePage.PageConfig) throw new InvalidOperationException("Guided calibration is unavailable. Choose Adjust timing manually.");
        var match = joined.Single(x => x.Device.Pointer == selected!.Pointer);
        guidedDevice = selected; owner = match.Player; kind = match.Midi ? DeviceTypeForCalibration.Midi : DeviceTypeForCalibration.Controller;
        guideLost = false; result = null; starting = true; resumeTiming = false;
        // Fifteen real seconds to reach the calibration tab; TickGuide only checks this deadline
        // while starting is set.
        guideDeadline = Time.realtimeSinceStartup + 15;
        returning = true;
        settings!._page.PushPage(guidePage.PageConfig);
        settings._page.PlaySubmitSound();
    }

    /// <summary>
    /// True while the guided device is still added, still joined by the same player in the same
    /// main or MIDI role, and still unambiguous; any change makes the captured result unusable.
    /// </summary>
    private static bool GuidedOwner()
    {
        if (guideLost || guidedDevice == null || !guidedDevice.added) return false;
        RefreshJoined();
        return joined.Any(t => t.Player.Pointer == owner!.Pointer && t.Device.Pointer == guidedDevice.Pointer && t.Midi == (kind == DeviceTypeForCalibration.Midi)) &&
            InstrumentStore.Candidates(guidedDevice).Length == 0;
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original method, and __state carries
    /// CalibrationSync.Native to EndCapture. Runs that are not the guided one (other menu, device
    /// kind or player) go to CalibrationSync.StoreWizard, and the original runs with Native set
    /// only when that returns true. The guided run always skips the original and only records the
    /// result.
    /// </summary>
    private static bool Capture(InputDeviceCalibrationAdjust __instance, out bool __state)
    {
        __state = CalibrationSync.Native;
        if (guidedDevice == null || !guide ||
            (__instance._menu?.Pointer ?? 0) != guide.Pointer ||
            __instance._deviceType != kind ||
            __instance._inputTestingPlayer?.Pointer != owner?.Pointer)
        {
            if (!CalibrationSync.StoreWizard(__instance)) return false;
            CalibrationSync.Native = true;
            return true;
        }
        try
        {
            // Latency converted to whole milliseconds, e.g. 0.0234 s gives 23.4 and rounds to 23;
            // values outside 0 to 999 or not finite mark the run as lost.
            double value = __instance._lastLatencyResult.ToSeconds() * 1000;
            if (GuidedOwner() && double.IsFinite(value) && value is >= 0 and <= 999) result = (int)Math.Round(value);
            else guideLost = true;
        }
        catch (Exception error)
        {
            guideLost = true; Debug.LogWarning("Rebinding: calibration cancelled. " + error.Message);
        }
        return false;
    }

    /// <summary>
    /// Harmony finalizer: runs whether or not the prefix, the original or both threw, so Native is
    /// always restored and listeners are told of the change.
    /// </summary>
    private static void EndCapture(bool __state)
    {
        CalibrationSync.Native = __state;
        CalibrationSync.Changed();
    }

    /// <summary>
    /// Works in two phases. After Enabled sets resumeTiming on return to settings, it waits for
    /// Ready and picks the next screen. While the calibration page is open it pops that page once a
    /// result, a loss, the deadline or an owner change occurs; otherwise it selects the tab for the
    /// guided player and device kind.
    /// </summary>
    private static void TickGuide()
    {
        if (resumeTiming && Ready())
        {
            resumeTiming = false;
            var device = GuidedOwner() ? guidedDevice : null;
            selected = device; guidedDevice = null; owner = null; guide = null;
            // Focus index 3 lands on Save timing, the fourth option of the Edit screen.
            if (device == null) Show(ScreenMode.Devices, message: "Calibration cancelled. Select your instrument again.");
            else if (result is int value) { draft = value; Show(ScreenMode.Edit, 3, "Review the result and save it for everyone using this instrument."); }
            else Show(ScreenMode.Instrument);
            return;
        }
        // Once the tab is selected and nothing has been captured, nothing happens here until
        // Capture sets result or guideLost.
        if (!starting && !guideLost && result == null) return;
        // The page can only be driven once it is current and not mid-transition.
        if (!guide || !guide.isActiveAndEnabled || !guide._page.IsCurrentPage || guide._page.PageManager.Transitioning) return;
        if (result != null || guideLost || Time.realtimeSinceStartup > guideDeadline || !GuidedOwner())
        {
            if (result == null) guideLost = true;
            starting = false;
            guide._page.PopPage();
            return;
        }
        var tabs = guide._tabs;
        // Compares with < against a nullable count, so a null tab list makes the loop body never
        // run.
        for (int i = 0; i < tabs?.Count; i++)
        {
            var tab = tabs[i];
            if (tab?.GetPlayer()?.Pointer == owner!.Pointer && tab.DeviceType == kind)
            {
                starting = false;
                tab.Focus();
                tab.SelectTab();
                return;
            }
        }
    }

    /// <summary>
    /// Wraps a managed delegate as an IL2CPP UnityAction for button listeners.
    /// </summary>
    private static UnityEngine.Events.UnityAction Click(Action a)
    {
        return DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(a);
    }

    /// <summary>
    /// Subscribes to device changes: a removed or disconnected device is dropped from the store,
    /// the prompt set, the selection and any guided run; the other listed changes only mark the
    /// views dirty for the next tick.
    /// </summary>
    private static void InstallInstruments(Harmony patches)
    {
        InstallGuide(patches);
        changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<InputDevice, InputDeviceChange>>(
            new Action<InputDevice, InputDeviceChange>((device, change) =>
            {
                switch (change)
                {
                    case InputDeviceChange.Removed or InputDeviceChange.Disconnected:
                        InstrumentStore.Lost(device);
                        prompted.Remove(device.Pointer);
                        if (selected?.Pointer == device.Pointer) selected = null;
                        if (guidedDevice?.Pointer == device.Pointer) guideLost = true;
                        dirty = true;
                        break;
                    case InputDeviceChange.Added or InputDeviceChange.Reconnected or
                        InputDeviceChange.Enabled or InputDeviceChange.Disabled or InputDeviceChange.ConfigurationChanged:
                        dirty = true; break;
                }
            }));
        InputSystem.onDeviceChange += changed;
        patches.Patch(
            AccessTools.DeclaredMethod(typeof(InputManager), nameof(InputManager.SwapPlayerInputs)),
            postfix: new HarmonyMethod(typeof(SettingsEntry), nameof(Swapped)));
        InstallMatchPrompt(patches);
    }

    /// <summary>
    /// Postfix on the player input swap, so the next tick rebuilds the views for the new
    /// assignments.
    /// </summary>
    private static void Swapped() => dirty = true;

    /// <summary>
    /// Shows a one-button calibration notice through the first dialog manager found, and does
    /// nothing when a dialog is already open.
    /// </summary>
    internal static void TimingWarning(string message)
    {
        var dialogs = Object.FindObjectOfType<DialogManager>();
        if (!dialogs || dialogs.IsDialogOpen) return;
        dialogs.SpawnOneButtonDialog("Input Calibration", message, "OK",
            DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(d => d.Dismiss())));
    }

    /// <summary>
    /// Clones the stock calibrate button into the pane as a new option. Rich text is off so names
    /// appear literally, and auto-sizing shrinks long labels from their original size down to 17.
    /// The click goes through Guard, so a thrown message becomes a dialog.
    /// </summary>
    private static (ButtonNavigatable Action, TMP_Text Label) Option(string name, Action run)
    {
        var root = Object.Instantiate(template!, content, false);
        root.name = name;
        var action = ButtonFor(root, Click(() => Guard(run)));
        var label = Label(root.Find("Text"));
        label.richText = false;
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = 17;
        label.enableAutoSizing = true;
        label.text = name;
        return (action, label);
    }

    /// <summary>
    /// Needs content already set by AddTab and uses the stock calibrate button as the template for
    /// every option. It replaces the list's red-button event with a fresh one routed to Back, so
    /// the back button walks the instrument screens.
    /// </summary>
    private static void SetupInstruments(Transform stock)
    {
        screen = ScreenMode.Controls;
        template = stock.Find("CalibrateButton");
        group = content!.GetComponent<HierarchicalNavGroup>();
        calibration = Option("Instrument Calibration", OpenTiming).Action;
        summary = new PreviewLine();
        summary.Root.name = "Instrument details";
        summary.Root.gameObject.SetActive(false);
        group._onRed = new UnityEngine.Events.UnityEvent();
        group._onRed.AddListener(Click(() => Guard(Back)));
        options.Clear();
        actions.Clear();
        dirty = true;
    }

    /// <summary>
    /// Drops every reference into the destroyed settings menu so nothing later touches dead
    /// objects; the preview rows are cleared separately in Teardown.
    /// </summary>
    private static void ResetInstruments()
    {
        StopMatching();
        options.Clear();
        actions.Clear();
        joined.Clear();
        selected = null;
        guidedDevice = null;
        resumeTiming = false;
        screen = ScreenMode.Controls;
        summary = null;
        template = null;
        group = null;
        calibration = null;
        configure = null;
        subtitle = null;
    }

    /// <summary>
    /// Runs an action and turns any exception into a log entry and, when the settings menu is
    /// active with no dialog open, an OK dialog. ArgumentException and InvalidOperationException
    /// messages are shown verbatim; anything else gets a generic reconnect hint.
    /// </summary>
    private static void Guard(Action a)
    {
        try { a(); }
        catch (Exception error)
        {
            Debug.LogWarning("Rebinding: instrument menu. " + error);
            if (settings && settings!.isActiveAndEnabled && !settings._dialogManager.IsDialogOpen)
                settings._dialogManager.SpawnOneButtonDialog("Instrument Calibration",
                    error is ArgumentException or InvalidOperationException ? error.Message : "Check the instrument is connected and try again.",
                    "OK",
                    DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(dialog => dialog.Dismiss())));
        }
    }

    /// <summary>
    /// True only when settings is enabled, is the current page, is not transitioning and has no
    /// dialog open; deferred work waits until this holds.
    /// </summary>
    private static bool Ready()
    {
        return settings && settings!.isActiveAndEnabled &&
            settings._page.IsCurrentPage && !settings._page.PageManager.Transitioning &&
            !settings._dialogManager.IsDialogOpen;
    }

    /// <summary>
    /// Submit handler of the sidebar tab: shows the pane, returns it to the controls view and moves
    /// selection onto the configure button.
    /// </summary>
    private static void FocusControls()
    {
        if (!Ready()) return;
        ShowPreview();
        // ShowPreview can fail or bail out without activating the pane, so focus is only moved
        // when it is visible.
        if (!preview!.activeInHierarchy) return;
        if (screen != ScreenMode.Controls) CloseInstruments();
        RefreshPlayers();
        Focus(configure!);
    }

    /// <summary>
    /// Marks the hierarchy dirty and refreshes the layout before selecting, so an option activated
    /// this frame is already part of the group and positioned when it gains focus.
    /// </summary>
    private static void Focus(ButtonNavigatable first)
    {
        group!.SetHierarchyDirty();
        content!.GetComponent<Gilzoide.FlexUi.FlexLayout>()?.FullRefreshRootLayoutImmediate();
        group.SelectNavigatable(first, true, SelectionOrigin.Keyboard);
    }

    /// <summary>
    /// Leaves the instrument screens for the plain controls view and drops pending redraw, focus
    /// and note. With no calibration button (before AddTab finishes or after a reset) only that
    /// state reset happens.
    /// </summary>
    private static void CloseInstruments()
    {
        StopMatching();
        screen = ScreenMode.Controls;
        redraw = refocus = false;
        note = null;
        if (!calibration) return;
        foreach (var option in options) if (option.Action) option.Action.gameObject.SetActive(false);
        actions.Clear();
        if (summary?.Root) summary.Root.gameObject.SetActive(false);
        configure!.gameObject.SetActive(true);
        calibration.gameObject.SetActive(true);
        title!.text = tabText!.text;
        subtitle!.text = ControlsHint;
    }

    /// <summary>
    /// From Controls focus returns to the sidebar. Edit returns to Instrument on option 1, Adjust
    /// timing manually. A listening Match screen is redrawn, which stops listening. Match or
    /// Instrument go to Devices when more than one device is joined. Anything else closes back to
    /// Controls with the calibration button focused.
    /// </summary>
    private static void Back()
    {
        settings!._page.PlayBackSound();
        if (screen == ScreenMode.Controls) { sidebar!.Focus(); return; }
        if (screen == ScreenMode.Edit) { Show(ScreenMode.Instrument, 1); return; }
        if (screen == ScreenMode.Match && wanted != null) { Show(ScreenMode.Match); return; }
        if (screen == ScreenMode.Match && joined.Count > 1) { Show(ScreenMode.Devices); return; }
        if (screen == ScreenMode.Instrument && joined.Count > 1) { Show(ScreenMode.Devices); return; }
        CloseInstruments();
        RefreshPlayers();
        Focus(calibration!);
    }

    /// <summary>
    /// Walks only slots present in both the player and input arrays, skips bots and non-local
    /// players, and keeps each added device the instrument store knows, main device first and the
    /// MIDI device when paired.
    /// </summary>
    private static void RefreshJoined()
    {
        joined.Clear();
        var players = GlobalVariables.Players?._players;
        var input = GlobalVariables.Input;
        for (int slot = 0; slot < Math.Min(players?.Length ?? 0, input?._playerInputs?.Length ?? 0); slot++)
        {
            var player = players![slot]?.TryCast<LocalPlayer>();
            if (player?.Profile is not { IsBot: false }) continue;
            void Add(InputDevice? device, bool midi)
            {
                if (device?.added == true && InstrumentStore.Known(device)) joined.Add((slot, player, device, midi));
            }
            Add(input!.GetPlayerMainDevice(slot), false);
            if (input.HasMidiPairing(slot)) Add(input.GetPlayerMidiDevice(slot), true);
        }
    }

    /// <summary>
    /// With exactly one joined device the device list is skipped and that device is opened
    /// directly.
    /// </summary>
    private static void OpenTiming()
    {
        if (!Ready()) return;
        InstrumentStore.Refresh();
        RefreshJoined();
        selected = joined is [var one] ? one.Device : null;
        if (selected == null) { Show(ScreenMode.Devices); return; }
        Choose(selected);
    }

    /// <summary>
    /// A device with saved candidate names is ambiguous and must be matched before its timing can
    /// be shown.
    /// </summary>
    private static void Choose(InputDevice device)
    {
        selected = device;
        Show(InstrumentStore.Candidates(device).Length == 0 ? ScreenMode.Instrument : ScreenMode.Match);
    }

    /// <summary>
    /// Only records the target; the next TickInstruments runs Draw once Ready, so Show is safe to
    /// call from dialogs and match callbacks. Any listening in progress stops.
    /// </summary>
    private static void Show(ScreenMode target, int index = 0, string? message = null)
    {
        StopMatching();
        screen = target;
        note = message;
        nextFocus = index;
        redraw = refocus = true;
    }

    /// <summary>
    /// Reuses the pooled option at the next index or creates one. The new option's closure reads
    /// actions[index] at click time, so it runs whatever the current screen placed there. Clicks
    /// are ignored while a redraw is pending, for stale indexes, when not Ready, or on the match
    /// frame and the next; while listening only the last option (Back or Skip) responds.
    /// </summary>
    private static void AddOption(string label, Action act)
    {
        int index = actions.Count;
        if (index == options.Count)
        {
            var option = Option("Instrument action " + index, () =>
            {
                if (redraw || index >= actions.Count || !Ready() || MatchedThisFrame()) return;
                if (wanted == null || index == actions.Count - 1) actions[index]();
            });
            options.Add(option);
        }
        actions.Add(act);
        var item = options[index];
        item.Label.text = label;
        item.Action.gameObject.SetActive(true);
    }

    /// <summary>
    /// Rebuilds the current instrument screen from fresh joined data. A selected device that
    /// vanished forces the Devices screen with a note, and a device that became ambiguous moves
    /// Instrument or Edit to Match. Controls rows and their picture are hidden, then options are
    /// filled per screen, leftovers hidden, and focus set if requested.
    /// </summary>
    private static void Draw()
    {
        redraw = false;
        RefreshJoined();
        var first = joined.FirstOrDefault(x => x.Device.Pointer == selected?.Pointer);
        if (first.Device == null && screen != ScreenMode.Devices)
        {
            StopMatching();
            selected = null;
            screen = ScreenMode.Devices;
            note = "Choose a connected instrument.";
        }
        if (first.Device != null && screen is ScreenMode.Instrument or ScreenMode.Edit &&
            InstrumentStore.Candidates(selected!).Length != 0) screen = ScreenMode.Match;
        foreach (var row in rows) row.Root.gameObject.SetActive(false);
        var instrumentPicture = preview!.transform.Find("Viewport/Player Instrument");
        if (instrumentPicture) instrumentPicture.GetComponent<Image>().enabled = false;
        actions.Clear();
        title!.text = "Instrument Calibration";
        summary!.Root.gameObject.SetActive(false);
        string headline;
        if (screen == ScreenMode.Devices)
        {
            headline = joined.Count == 0 ? "Join with an instrument to set its timing." : "Choose an instrument. Its timing follows it between players.";
            foreach (var item in joined)
            {
                var device = item.Device;
                // The label shows Match instrument when unresolved, the saved offset such as 12
                // ms, or Player timing; slot 0 shows as P1.
                string timing = InstrumentStore.NeedsMatch(device) ? "Match instrument" :
                    InstrumentStore.Offset(device) is int offset ? offset + " ms" : "Player timing";
                AddOption($"P{item.Slot + 1}     {InstrumentStore.Name(device)}     ·     {timing}", () => Choose(device));
            }
            if (joined.Count == 0) AddOption("Back to Controls", Back);
        }
        else if (screen == ScreenMode.Match)
        {
            headline = wanted != null ? "Press a fret, pad or button on " + wanted + ". Back cancels." : "Choose a saved name, then press a button on that instrument.";
            foreach (var name in InstrumentStore.Candidates(selected!)) AddOption(name, () => BeginMatch(name));
            // The last option skips matching when the device still needs it, otherwise simply goes
            // back.
            AddOption(InstrumentStore.NeedsMatch(selected!) ? "Skip and use player timing" : "Back", () => { StopMatching(); Back(); });
        }
        else
        {
            string deviceName = InstrumentStore.Name(selected!);
            int? offset = InstrumentStore.Offset(selected!);
            // With no saved offset, the player's own timing is shown and used as the starting
            // draft.
            int current = offset ?? CalibrationSync.PlayerTiming(first.Player!);
            bool editing = screen == ScreenMode.Edit;
            // A MIDI device always gets the drums badge, whatever the profile's instrument.
            Instrument instrument = first.Midi ? Instrument.UniversalDrums : first.Player!.Profile.Instrument;
            summary.Show(deviceName, editing ? draft + " ms" : current + " ms",
                first.Midi ? "MIDI drums" : selected!.displayName ?? "Player " + (first.Slot + 1),
                null, first.Slot, ControlsArt.InstrumentBadge(instrument), false, false,
                editing ? "New timing" : offset != null ? "Instrument timing" : "Player timing");
            if (editing)
            {
                headline = "Save this timing for everyone who uses this instrument.";
                AddOption("Increase by 1 ms", () => Nudge(1));
                AddOption("Decrease by 1 ms", () => Nudge(-1));
                AddOption("Enter a number", () => TextEntry(false));
                AddOption("Save timing", () => SaveOffset(draft));
                AddOption("Cancel", Back);
            }
            else
            {
                headline = offset != null ? "Anyone playing this instrument uses its saved timing." : "Calibrate once to save the timing for all players, including guests.";
                // Option order matters: Calibrate is 0, Adjust is 1 (Back from Edit), Rename is 2
                // (focus after a rename), and Use player timing appears only when an offset is
                // saved.
                AddOption("Calibrate instrument", BeginGuide);
                AddOption("Adjust timing manually", () => { draft = current; Show(ScreenMode.Edit); });
                AddOption("Rename instrument", () => TextEntry(true));
                if (offset != null) AddOption("Use player timing", ConfirmReset);
                if (joined.Count > 1) AddOption("Change instrument", () => Show(ScreenMode.Devices));
                var art = ControlsArt.Picture(preview.transform.Find("Viewport"), "Player Instrument", ControlsArt.DeviceArt(selected!));
                // Places the device picture in the lower right of the pane using anchor fractions,
                // with zero offsets so it stretches to them.
                art.rectTransform.anchorMin = new Vector2(.56f, .065f);
                art.rectTransform.anchorMax = new Vector2(.96f, .397f);
                art.rectTransform.offsetMin = art.rectTransform.offsetMax = Vector2.zero;
            }
        }
        subtitle!.text = note ?? headline;
        // Hides pooled options beyond this screen's count.
        for (int index = actions.Count; index < options.Count; index++)
            options[index].Action.gameObject.SetActive(false);
        // Focus is applied both before and after the layout refresh; refocus is then cleared so
        // later redraws keep the player's selection.
        if (actions.Count != 0 && refocus) Focus(options[Math.Clamp(nextFocus, 0, actions.Count - 1)].Action);
        configure!.gameObject.SetActive(false);
        calibration!.gameObject.SetActive(false);
        group!.SetHierarchyDirty();
        content!.GetComponent<Gilzoide.FlexUi.FlexLayout>()?.FullRefreshRootLayoutImmediate();
        if (actions.Count != 0 && refocus) Focus(options[Math.Clamp(nextFocus, 0, actions.Count - 1)].Action);
        refocus = false;
    }

    /// <summary>
    /// Clamped to 0 to 999; with draft at 0, decreasing by 1 stays 0.
    /// </summary>
    private static void Nudge(int delta)
    {
        draft = Math.Clamp(draft + delta, 0, 999);
        redraw = true;
    }

    /// <summary>
    /// Rechecks, before acting on a delayed callback, that the device is still the selection, added
    /// and enabled, that the pane is showing an instrument screen, and that the device is still
    /// joined and unambiguous.
    /// </summary>
    private static bool Current(InputDevice? device)
    {
        if (device == null || device.Pointer != selected?.Pointer || !device.added || !device.enabled ||
            !preview || !preview.activeInHierarchy || screen == ScreenMode.Controls) return false;
        RefreshJoined();
        return joined.Any(x => x.Device.Pointer == device.Pointer) &&
            InstrumentStore.Candidates(device).Length == 0;
    }

    /// <summary>
    /// A null value removes the saved offset so players' own timings apply again.
    /// </summary>
    private static void SaveOffset(int? value)
    {
        if (!Current(selected)) throw new InvalidOperationException("Reconnect the instrument and try again.");
        InstrumentStore.SetOffset(selected!, value);
        CalibrationSync.Changed();
        Show(ScreenMode.Instrument, message: value == null ? "Using each player’s original timing." : "Timing saved for all players.");
    }

    /// <summary>
    /// Captures the device when the dialog opens and rechecks Current on accept, since the
    /// selection or connection may change while the dialog is up.
    /// </summary>
    private static void ConfirmReset()
    {
        var device = selected!;
        settings!._dialogManager.SpawnTwoButtonDialog("Use player timing",
            "Remove the saved timing for " + InstrumentStore.Name(device) + "? Its name and bindings will stay the same.",
            "Use player timing", Accept(true), "Cancel", Accept(false));
        Il2CppSystem.Action<Dialog> Accept(bool reset) =>
            DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(dialog =>
            {
                dialog.Dismiss();
                if (reset && Current(device)) Guard(() => SaveOffset(null));
            }));
    }

    /// <summary>
    /// One text dialog serves both renaming (up to 32 characters) and entering a timing (up to 3
    /// characters). Both paths recheck Current before acting and run inside Guard.
    /// </summary>
    private static void TextEntry(bool rename)
    {
        var device = selected!;
        var box = settings!._dialogManager.SpawnTextEntryDialog(rename ? "Rename instrument" : "Adjust timing",
            rename ? "Give this instrument a name you’ll recognise." : "Enter a timing from 0 to 999 milliseconds.",
            rename ? "Instrument name" : "Milliseconds", rename ? "Save name" : "Set timing", Accept(true), "Cancel", Accept(false));
        box.InputField.characterLimit = rename ? 32 : 3;
        box.InputField.text = rename ? InstrumentStore.Name(device) : draft.ToString();
        box.InputField.Select();

        Il2CppSystem.Action<TextEntryDialog> Accept(bool accept) =>
            DelegateSupport.ConvertDelegate<Il2CppSystem.Action<TextEntryDialog>>(new Action<TextEntryDialog>(dialog =>
            {
                var text = dialog.InputField.text?.Trim();
                dialog.Dismiss();
                if (!accept || !Current(device)) return;
                Guard(() =>
                {
                    // A rename returns to Instrument focused on Rename instrument, option 2.
                    if (rename) { InstrumentStore.Rename(device, text); CalibrationSync.Changed(); Show(ScreenMode.Instrument, 2, "Name saved. Your timing is unchanged."); return; }
                    // The three-character limit still admits text such as -99, which the range
                    // check rejects; 045 parses to 45 and becomes the draft, and focus goes to
                    // Save timing, option 3.
                    if (!int.TryParse(text, out int value) || value is < 0 or > 999)
                        throw new ArgumentException("Enter a whole number from 0 to 999.");
                    draft = value;
                    Show(ScreenMode.Edit, 3);
                });
            }));
    }

    /// <summary>
    /// Deferred work in fixed order: a dirty flag refreshes the store, schedules the main-menu
    /// prompt and updates the pane; then the match prompt, the guided run, and finally redraw and
    /// match polling only when an instrument screen is visible and Ready. Any exception closes the
    /// instrument screens and abandons the guided run.
    /// </summary>
    internal static void TickInstruments()
    {
        try
        {
            if (dirty)
            {
                dirty = false;
                InstrumentStore.Refresh();
                CalibrationSync.Changed();
                if (mainMenu && mainMenu!.isActiveAndEnabled) SchedulePrompt(mainMenu);
                if (preview && preview.activeInHierarchy) UpdatePlayers();
            }
            if (promptPending || openMatch != null) TickPrompt();
            if (guidedDevice != null) TickGuide();
            if (screen != ScreenMode.Controls && preview && preview.activeInHierarchy && Ready())
            {
                if (redraw) Draw();
                if (screen == ScreenMode.Match) PollMatch();
            }
        }
        catch (Exception error)
        {
            if (preview && preview.activeInHierarchy) CloseInstruments();
            guidedDevice = null;
            Debug.LogWarning("Rebinding: instrument calibration unavailable. " + error);
        }
    }

    /// <summary>
    /// Postfixes on main-menu enable and player add or remove, so joining players are checked for
    /// ambiguous instruments.
    /// </summary>
    private static void InstallMatchPrompt(Harmony patches)
    {
        foreach (var method in new[] { nameof(MainMenu.OnEnable), nameof(MainMenu.OnPlayerAddedOrRemoved) })
            patches.Patch(
                AccessTools.DeclaredMethod(typeof(MainMenu), method),
                postfix: new HarmonyMethod(typeof(SettingsEntry), nameof(SchedulePrompt)));
    }

    /// <summary>
    /// Each call restarts a half-second delay before TickPrompt looks at the main menu.
    /// </summary>
    private static void SchedulePrompt(MainMenu __instance)
    {
        mainMenu = __instance;
        promptPending = true;
        nextCheck = Time.realtimeSinceStartup + .5f;
    }

    /// <summary>
    /// First handles an accepted prompt: within its 30-second window and once settings is Ready it
    /// selects this tab, shows the pane and opens the device, provided it still needs matching and
    /// is joined. Otherwise, after the delay, it offers the match dialog for the first joined
    /// device that needs matching and has not been prompted.
    /// </summary>
    private static void TickPrompt()
    {
        if (openMatch != null)
        {
            if (Time.realtimeSinceStartup > expires || !openMatch.added) { openMatch = null; return; }
            if (!Ready() || !tab) return;
            var device = openMatch; openMatch = null;
            RefreshJoined();
            if (!InstrumentStore.NeedsMatch(device) || !joined.Any(j => j.Device.Pointer == device.Pointer)) return;
            sidebar!.SelectNavigatable(tab, true, SelectionOrigin.Keyboard);
            ShowPreview();
            if (preview!.activeInHierarchy) Choose(device);
            return;
        }
        if (Time.realtimeSinceStartup < nextCheck) return;
        promptPending = false;
        if (!mainMenu || !mainMenu!.isActiveAndEnabled || MainMenu.IsInOpenParty()) return;
        var page = mainMenu!.GetComponent<Page>();
        var dialogs = mainMenu._dialogManager;
        if (!page || !dialogs) return;
        // While the main menu is still starting, transitioning, showing a dialog or loading, the
        // check is rescheduled rather than dropped.
        if (!mainMenu._started || page.PageManager.Transitioning ||
            dialogs.IsDialogOpen || GlobalVariables.LoadingManager?.IsLoading != false) { SchedulePrompt(mainMenu); return; }
        // A main menu that is not the current page drops the check until the next schedule.
        if (!page.IsCurrentPage) return;
        RefreshJoined();
        var deviceToMatch = joined.FirstOrDefault(j => InstrumentStore.NeedsMatch(j.Device) && !prompted.Contains(j.Device.Pointer)).Device;
        if (deviceToMatch == null) return;
        var target = mainMenu.transform.parent.GetComponentInChildren<SettingsMenu>(true)?.GetComponent<Page>();
        if (!target || !target.PageConfig) return;
        var names = InstrumentStore.Candidates(deviceToMatch);
        // Every device with the same candidate list is marked prompted, so one dialog covers
        // identical instruments.
        foreach (var j in joined)
            if (InstrumentStore.NeedsMatch(j.Device) && InstrumentStore.Candidates(j.Device).SequenceEqual(names)) prompted.Add(j.Device.Pointer);
        dialogs.SpawnTwoButtonDialog("Match instrument",
            "The game can’t tell these instruments apart. Match a saved name to use its timing, or choose Later to keep player timing.",
            "Match now", Accept(true), "Later", Accept(false));

        Il2CppSystem.Action<Dialog> Accept(bool match) =>
            DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(dialog =>
            {
                dialog.Dismiss();
                if (!match || !page || !page.IsCurrentPage || !target || !deviceToMatch.added) return;
                openMatch = deviceToMatch;
                expires = Time.realtimeSinceStartup + 30;
                page.PushPage(target.PageConfig);
            }));
    }

    /// <summary>
    /// The local After helper adds each handler as a last-priority postfix on a SettingsMenu
    /// method, ordered after one other patch id. A missing method throws MissingMethodException,
    /// which stops the remaining patches and is logged through Warn; patches already applied stay
    /// in place.
    /// </summary>
    internal static void Install(Harmony patches)
    {
        void After(string method, string handler)
        {
            var target = AccessTools.DeclaredMethod(typeof(SettingsMenu), method) ??
                throw new MissingMethodException(typeof(SettingsMenu).FullName, method);
            patches.Patch(target, postfix: new HarmonyMethod(typeof(SettingsEntry), handler) { priority = Priority.Last, after = new[] { "local.stagetour.customsongs" } });
        }

        try
        {
            // Each stock tab method hides this pane when another tab opens.
            foreach (var method in new[]
            {
                "ShowGeneralSettings", "ShowAudioSettings", "ShowGraphicsSettings", "ShowAccountSettings", "ShowCredits"
            }) After(method, nameof(StockTab));
            After(nameof(SettingsMenu.OnDisable), nameof(Disabled));
            After(nameof(SettingsMenu.OnEnable), nameof(Enabled));
            After(nameof(SettingsMenu.OnLanguageChanged), nameof(UpdateTitle));
            After(nameof(SettingsMenu.OnDestroy), nameof(Teardown));
            After(nameof(SettingsMenu.Start), nameof(AddTab));
            InstallInstruments(patches);
        }
        catch (Exception error) { Warn(error); }
    }

    private static void Warn(Exception error)
    {
        Debug.LogWarning("Controls shortcut unavailable in Settings: " + error.Message);
    }

    /// <summary>
    /// Turns a cloned button into this tab's own: the stock button component is disabled and the
    /// navigatable's events are replaced by fresh ones, so listeners from the cloned source no
    /// longer fire, then the given action is added.
    /// </summary>
    private static ButtonNavigatable ButtonFor(Transform root, UnityEngine.Events.UnityAction action)
    {
        var navigatable = root.GetComponent<ButtonNavigatable>();
        var button = root.GetComponent<ButtonComponent>();
        if (button) button.enabled = false;
        navigatable._onSubmit = new Button.ButtonClickedEvent();
        navigatable._onPlayerSubmit = new UnityEngine.Events.UnityEvent<Player>();
        navigatable._onHoldSubmit = new UnityEngine.Events.UnityEvent<Player>();
        navigatable._onSelected = new UnityEngine.Events.UnityEvent();
        navigatable.AddOnSubmitListener(action);
        return navigatable;
    }

    /// <summary>
    /// Disables the label's localizer before returning the text component, so text set on the clone
    /// is what appears.
    /// </summary>
    private static TMP_Text Label(Transform root)
    {
        var localized = root.GetComponent<LocalizeText>();
        if (localized) localized.enabled = false;
        return root.GetComponent<TMP_Text>();
    }

    /// <summary>
    /// Postfix on settings Start. It does nothing when the sidebar or bindings editor is missing or
    /// the tab already exists. Everything is built under an inactive staging object and only
    /// reparented into the sidebar and pane area when complete. The tab goes after the tab named in
    /// anchor when present, otherwise after General. On failure the clones are destroyed, and
    /// staging is destroyed in every case.
    /// </summary>
    private static void AddTab(SettingsMenu __instance)
    {
        var sidebar = __instance.transform.Find("SafeZone/Sidebar");
        var editorRoot = __instance.transform.parent.Find("BindingsMenu");
        if (!sidebar || sidebar.Find(EntryName) ||
            !editorRoot || !editorRoot.GetComponent<RebirthClient.Menu.Bindings.BindingsPage>()) return;
        GameObject? staging = null;
        GameObject? staged = null;
        try
        {
            settings = __instance;
            editor = editorRoot.GetComponent<Page>();
            SettingsEntry.sidebar = sidebar.GetComponent<HierarchicalNavGroup>();
            if (!editor || !editor!.PageConfig || !SettingsEntry.sidebar) return;
            previous = null;
            returning = false;
            rows.Clear();
            select ??= DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(ShowPreview));
            submit ??= DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(OpenEditor));
            leave ??= DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => Hide(false)));

            staging = new GameObject("Controls Settings Staging");
            staging.SetActive(false);
            var general = sidebar.Find("General");
            staged = UnityEngine.Object.Instantiate(general.gameObject, staging.transform, false);
            staged.SetActive(false);
            staged.name = EntryName;
            tab = ButtonFor(staged.transform, Click(FocusControls));
            tab.AddOnSelectedListener(select);
            tabText = Label(staged.transform.Find("ButtonText"));
            tabText.fontSizeMax = tabText.fontSize;
            tabText.fontSizeMin = 20;
            tabText.enableAutoSizing = true;

            // The credits pane is cloned as the body; its own title is hidden and replaced by a
            // copy of the general pane's title section.
            preview = UnityEngine.Object.Instantiate(settings._creditsTab, staging.transform, false);
            preview.SetActive(false);
            preview.name = PaneName;
            var stockPane = settings._generalSettingsTab.transform;
            preview.transform.Find("TitleSection").gameObject.SetActive(false);
            var heading = UnityEngine.Object.Instantiate(stockPane.Find("TitleSection"), preview.transform, false);
            heading.name = "Controls Title";
            title = Label(heading.Find("Title"));
            subtitle = Label(heading.Find("Subtitle"));
            subtitle.richText = false;
            subtitle.fontSizeMax = subtitle.fontSize;
            subtitle.fontSizeMin = 16;
            subtitle.enableAutoSizing = true;
            subtitle.text = ControlsHint;
            UpdateTitle(settings);

            content = preview.transform.Find("Viewport/Content");
            // Hides the child of the cloned credits content.
            content.Find("GameObject").gameObject.SetActive(false);
            var list = stockPane.Find("Viewport/Content");
            rowTemplate = list.Find("Gameplay Header");
            if (!rowTemplate) throw new InvalidOperationException("Missing Settings header.");
            var configureRoot = UnityEngine.Object.Instantiate(list.Find("CalibrateButton"), content, false);
            configureRoot.name = "Control Configuration";
            configure = ButtonFor(configureRoot, submit);
            // The configure button keeps its localizer and is given a key, so its text follows the
            // game language.
            configureRoot.Find("Text").GetComponent<LocalizeText>()._localizationKey = "Menu.SplashScreen.ControlConfiguration";
            SetupInstruments(list);

            preview.transform.SetParent(settings._generalSettingsTab.transform.parent, false);
            staged.transform.SetParent(sidebar, false);
            var anchor = sidebar.Find("Stage Tour Custom Songs Settings Tab");
            staged.transform.SetSiblingIndex((anchor ? anchor : general).GetSiblingIndex() + 1);
            staged.SetActive(true);
            SettingsEntry.sidebar.SetHierarchyDirty();
            sidebar.GetComponent<Gilzoide.FlexUi.FlexLayout>()?.FullRefreshRootLayoutImmediate();
            // Selecting or submitting the neighbouring anchor tab hides this pane without
            // restoring a stock pane.
            if (anchor) { var sibling = anchor.GetComponent<ButtonNavigatable>(); if (sibling != null) { sibling.AddOnSelectedListener(leave); sibling.AddOnSubmitListener(leave); } }
            var manager = settings.GetComponentInParent<MenuManager>(true);
            if (manager)
            {
                // Any player add, removal or device change refreshes the pane.
                playerChanged ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Player, int>>(new Action<Player, int>((_, _) => UpdatePlayers()));
                manager.PlayerAdded += playerChanged; manager.PlayerRemoved += playerChanged; manager.PlayerDeviceChanged += playerChanged;
            }
        }
        catch (Exception error)
        {
            if (staged) { staged!.SetActive(false); UnityEngine.Object.Destroy(staged); }
            if (preview) UnityEngine.Object.Destroy(preview);
            Warn(error);
        }
        finally { if (staging) UnityEngine.Object.Destroy(staging); }
    }

    /// <summary>
    /// Acts only for the settings menu this tab was attached to: it unsubscribes player events and
    /// drops pooled rows and instrument state before forgetting the menu.
    /// </summary>
    private static void Teardown(SettingsMenu __instance)
    {
        if (!settings || settings!.Pointer != __instance.Pointer) return;
        var manager = settings.GetComponentInParent<MenuManager>(true);
        if (manager && playerChanged != null) { manager.PlayerAdded -= playerChanged; manager.PlayerRemoved -= playerChanged; manager.PlayerDeviceChanged -= playerChanged; }
        rows.Clear();
        ResetInstruments();
        settings = null;
    }

    /// <summary>
    /// English keeps the fixed name; other languages use the game's localized bindings-list string
    /// when it exists and is not blank. The pane title follows only on the controls view, since the
    /// instrument screens set their own.
    /// </summary>
    private static void UpdateTitle(SettingsMenu __instance)
    {
        if (!settings || settings!.Pointer != __instance.Pointer || !tabText || !title) return;
        string value = "Controls";
        if (LocalizationManager.Language?.Code != "en-US" &&
            LocalizationManager.TryGetLocalizedKey("Menu.BindingsList", out var key) && !string.IsNullOrWhiteSpace(key))
            value = key!;
        tabText.text = value;
        if (screen == ScreenMode.Controls) title.text = value;
    }

    /// <summary>
    /// When the pane is not yet active, it remembers the stock pane that was showing so Hide(true)
    /// can restore it; if none was showing it opens General first and swaps that out. Then the
    /// content is refreshed. A failure hides the pane, restores the stock pane and logs.
    /// </summary>
    private static void ShowPreview()
    {
        if (!settings || !settings!.isActiveAndEnabled || !preview || !tab) return;
        try
        {
            if (!preview!.activeSelf)
            {
                previous = null;
                foreach (var pane in new[] { settings._generalSettingsTab, settings._audioSettingsTab, settings._graphicsSettingsTab, settings._accountSettingsTab, settings._creditsTab })
                    if (pane && pane.activeSelf) { previous = pane; break; }
                if (!previous)
                {
                    settings.ShowGeneralSettings();
                    if (!settings._generalSettingsTab.activeSelf) return;
                    previous = settings._generalSettingsTab;
                }
                previous!.SetActive(false);
                preview.SetActive(true);
            }
            UpdatePlayers();
        }
        catch (Exception error) { Hide(true); Warn(error); }
    }

    /// <summary>
    /// Rebuilds rows on the controls view but only schedules a redraw on instrument screens; a read
    /// failure hides all rows.
    /// </summary>
    internal static void UpdatePlayers()
    {
        if (!settings || !preview || !preview!.activeInHierarchy) return;
        try { if (screen == ScreenMode.Controls) RefreshPlayers(); else redraw = true; }
        catch (Exception error)
        {
            foreach (var row in rows) if (row.Root) row.Root.gameObject.SetActive(false);
            Debug.LogWarning("Controls could not read player assignments: " + error.Message);
        }
    }

    /// <summary>
    /// Falls back when the key is missing, blank or returned unchanged as the key itself.
    /// </summary>
    private static string Text(string key, string fallback)
    {
        return LocalizationManager.TryGetLocalizedKey(key, out var value) && !string.IsNullOrWhiteSpace(value) && value != key ? value! : fallback;
    }

    /// <summary>
    /// Instruments without a listed action map get null, so their preview shows only the device
    /// row.
    /// </summary>
    private static string? MapFor(Instrument instrument)
    {
        return instrument switch
        {
            Instrument.Guitar or Instrument.KeysGuitar => "FiveFretGuitar",
            Instrument.Drums or Instrument.UniversalDrums => "FourLaneDrums",
            Instrument.Gamepad => "FourLaneGamepad",
            Instrument.GamepadFive => "FiveLaneGamepad",
            Instrument.Vocals or Instrument.VocalHarmony => "Vocals",
            _ => null
        };
    }

    /// <summary>
    /// Collects the labels of this device's controls bound to the action within one scheme group.
    /// Composite and empty bindings, bindings outside the group (from a list such as A;B), and
    /// paths that resolve to another device are skipped. Drum map paths go through Polish.DrumLabel
    /// first; other controls fall back to display name, then name. Duplicates are dropped and the
    /// rest joined with slashes.
    /// </summary>
    private static string AssignedControls(InputAction action, InputDevice device, string group)
    {
        var names = new List<string>();
        for (int index = 0; index < action.bindings.Count; index++)
        {
            var binding = action.bindings[index];
            if (binding.isComposite || string.IsNullOrEmpty(binding.effectivePath)) continue;
            if (Array.IndexOf((binding.groups ?? "").Split(';'), group) < 0) continue;
            var control = InputControlPath.TryFindControl(device, binding.effectivePath);
            if (control?.device.Pointer != device.Pointer) continue;
            var label = action.actionMap?.name == "FourLaneDrums" ? Polish.DrumLabel(binding.effectivePath) : null;
            label ??= control.displayName ?? control.name;
            if (!string.IsNullOrWhiteSpace(label) && !names.Contains(label)) names.Add(label);
        }
        return string.Join("   /   ", names);
    }

    /// <summary>
    /// Builds one header row per active device (human player, main or paired MIDI, added and
    /// enabled) plus a few binding rows beneath it, reusing pooled rows and hiding the unused ones.
    /// The large instrument picture appears only when exactly one device is active.
    /// </summary>
    private static void RefreshPlayers()
    {
        ControlsArt.Prepare(settings!.transform.parent);
        var input = GlobalVariables.Input;
        var players = GlobalVariables.Players?._players;
        var inputs = input?._playerInputs;
        var active = new List<(int Slot, Profile Profile, PlayerActions Actions)>();

        void Add(PlayerActions? actions, int slot, Profile profile)
        {
            var device = actions?.CurrentDevice;
            if (device?.added != true || !device!.enabled) return;
            active.Add((slot, profile, actions!));
        }

        int used = 0;
        for (int slot = 0; slot < Math.Min(players?.Length ?? 0, inputs?.Length ?? 0); slot++)
        {
            var player = players![slot]?.TryCast<LocalPlayer>();
            if (player?.Profile is not { IsBot: false }) continue;
            Add(inputs![slot]?.Item1?._actions, slot, player.Profile);
            if (input!.HasMidiPairing(slot)) Add(inputs[slot]?.Item2?._actions, slot, player.Profile);
        }
        Sprite? emblem = active.Count == 1 ? ControlsArt.InstrumentArt(active[0].Profile.Instrument, active[0].Actions.CurrentDevice) : null;
        var picture = ControlsArt.Picture(preview!.transform.Find("Viewport"), "Player Instrument", emblem);
        picture.rectTransform.anchorMin = new Vector2(.67f, .36f);
        picture.rectTransform.anchorMax = new Vector2(.966f, .78f);
        picture.rectTransform.offsetMin = picture.rectTransform.offsetMax = Vector2.zero;

        foreach (var (slot, profile, actions) in active)
        {
            var device = actions.CurrentDevice;
            // The MIDI scheme applies when this actions object's device is the player's paired
            // MIDI device; otherwise the player's main scheme.
            var schemeId = input!.HasMidiPairing(slot) && input.GetPlayerMidiDevice(slot)?.Pointer == device.Pointer ? input.GetPlayerMidiScheme(slot) : input.GetPlayerInputScheme(slot);
            var scheme = actions.Asset.m_ControlSchemes.FirstOrDefault(s => s.name == schemeId || s.bindingGroup == schemeId);
            string schemeName = scheme?.name ?? "";
            // Custom schemes keep their own name; stock ones use the localized scheme string,
            // falling back to the name with .Default removed and dots as spaces, so A.B.Default
            // shows as A B.
            if (scheme != null && !scheme.bindingGroup.StartsWith("custom-", StringComparison.Ordinal))
                schemeName = Text("Input.ControlScheme." + scheme.name, scheme.name.Replace(".Default", "").Replace(".", " "));
            string instrumentName = profile.Instrument.ToLocalizedName();
            // Without a badge sprite for the slot, the player number is written into the caption
            // instead.
            if (!ControlsArt.Badge(slot)) instrumentName = $"P{slot + 1}   ·   {instrumentName}";
            Next().Show(InstrumentStore.Name(device) ?? device.displayName ?? device.name, schemeName, instrumentName, null, slot,
                ControlsArt.InstrumentBadge(profile.Instrument), false, false, null);
            // Binding rows per device: one device gives min(5, 6) = 5, two give 7/2 - 1 = 2, three
            // give 1, four or more give 0, so the list stays short.
            int bindingRows = Math.Min(5, 7 / active.Count - 1);
            string? map = MapFor(profile.Instrument);
            if (bindingRows > 0 && map != null && scheme != null && actions.Asset?.FindActionMap(map, false)?.m_Actions is { } mapped)
                foreach (var action in mapped)
                {
                    string right = AssignedControls(action, device, scheme.bindingGroup);
                    if (right.Length == 0) continue;
                    Next().Show(action.GetLocalizedName(), right, null, action.GetActionGlyph(profile.LeftyFlip), -1, null,
                        device.layout == "Keyboard", emblem, null);
                    if (--bindingRows == 0) break;
                }
        }
        while (used < rows.Count) rows[used++].Root.gameObject.SetActive(false);
        content!.GetComponent<HierarchicalNavGroup>()?.SetHierarchyDirty();
        content.GetComponent<Gilzoide.FlexUi.FlexLayout>()?.FullRefreshRootLayoutImmediate();

        // Returns the next pooled row, creating one when the pool is used up.
        PreviewLine Next()
        {
            if (used == rows.Count) rows.Add(new PreviewLine());
            return rows[used++];
        }
    }

    /// <summary>
    /// Submit handler of the configure button: pushes the bindings editor over settings only when
    /// settings is the current page, not transitioning and free of dialogs. If this pane is not
    /// active it first selects the tab, and returning makes Enabled reopen it afterwards.
    /// </summary>
    private static void OpenEditor()
    {
        if (!settings || !editor || !editor!.PageConfig || !settings._page.IsCurrentPage ||
            settings._page.PageManager.Transitioning || settings._dialogManager.IsDialogOpen) return;
        try
        {
            if (!preview!.activeSelf)
            {
                sidebar!.SelectNavigatable(tab!, true, SelectionOrigin.Keyboard);
                if (!preview.activeSelf) ShowPreview();
            }
            if (!preview.activeSelf) return;
            returning = true;
            settings._page.PushPage(editor!.PageConfig);
            settings._page.PlaySubmitSound();
        }
        catch (Exception error) { returning = false; Warn(error); }
    }

    /// <summary>
    /// Hides the pane and closes the instrument screens; with restore set, the stock pane swapped
    /// out by ShowPreview comes back.
    /// </summary>
    private static void Hide(bool restore)
    {
        if (!preview || !preview!.activeSelf) return;
        preview.SetActive(false);
        CloseInstruments();
        if (restore && previous) previous!.SetActive(true);
        previous = null;
    }

    /// <summary>
    /// Postfix on every stock tab method: opening another tab hides this pane without restoring,
    /// since the stock method shows its own pane.
    /// </summary>
    private static void StockTab(SettingsMenu __instance)
    {
        if (settings && settings!.Pointer == __instance.Pointer) Hide(false);
    }

    /// <summary>
    /// Postfix on settings disable: hides the pane and restores the stock pane that was showing.
    /// </summary>
    private static void Disabled(SettingsMenu __instance)
    {
        if (settings && settings!.Pointer == __instance.Pointer) Hide(true);
    }

    /// <summary>
    /// Postfix on settings enable: only after a page this code pushed, it reselects the tab and
    /// reopens the pane, and flags a guided calibration run to resume in TickGuide.
    /// </summary>
    private static void Enabled(SettingsMenu __instance)
    {
        if (!settings || settings!.Pointer != __instance.Pointer || !tab || !returning) return;
        returning = false;
        sidebar!.SelectNavigatable(tab!, true, SelectionOrigin.Keyboard);
        ShowPreview();
        if (guidedDevice != null) resumeTiming = true;
    }

    /// <summary>
    /// One preview row cloned from the stock settings header: its own label is hidden and replaced
    /// by pictures for badge, instrument and key, four captions and an action icon, all placed by
    /// anchor fractions of the row.
    /// </summary>
    private sealed class PreviewLine
    {
        internal readonly Transform Root;
        private readonly TMP_Text name, value, player, scheme;
        private readonly Image icon, badge, instrument, keycap;

        internal PreviewLine()
        {
            Root = Object.Instantiate(rowTemplate!, content, false);
            Root.name = "Controls Assignment";
            Label(Root).enabled = false;
            badge = ControlsArt.Picture(Root, "Player", null);
            instrument = ControlsArt.Picture(Root, "Instrument", null);
            keycap = ControlsArt.Picture(Root, "Key", ControlsArt.KeySprite);
            var heading = settings!._generalSettingsTab.transform.Find("TitleSection");
            player = Caption(TextAlignmentOptions.MidlineLeft, 21);
            scheme = Caption(TextAlignmentOptions.MidlineRight, 21);
            name = Caption(TextAlignmentOptions.MidlineLeft, 25);
            value = Caption(TextAlignmentOptions.MidlineRight, 25);
            value.color = name.color = Color.white;
            icon = Object.Instantiate(heading.Find("Icon"), Root, false).GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            Place(icon.rectTransform, .012f, .21f, .065f, .79f);
            Place(player.rectTransform, .015f, .49f, .54f, .95f);
            Place(scheme.rectTransform, .55f, .49f, .985f, .95f);

            // Captions are copies of the general pane's subtitle set to one line with ellipsis,
            // auto-sizing from the given size down to 17.
            TMP_Text Caption(TextAlignmentOptions alignment, float size)
            {
                var text = Label(Object.Instantiate(heading.Find("Subtitle"), Root, false));
                text.richText = false;
                text.raycastTarget = false;
                text.characterSpacing = 0;
                text.fontSizeMax = text.fontSize = size;
                text.fontSizeMin = 17;
                text.enableAutoSizing = true;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.alignment = alignment;
                return text;
            }
        }

        /// <summary>
        /// Stretches a rect to fractions of its parent, with zero offsets.
        /// </summary>
        private static void Place(RectTransform rect, float left, float bottom, float right, float top)
        {
            rect.anchorMin = new Vector2(left, bottom);
            rect.anchorMax = new Vector2(right, top);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// A non-null heading switches to a two-line layout with player and caption in the top half
        /// and name and value below. The key picture is drawn only for keyboard values of at most
        /// four characters, sized max(.05, .022 + length × .015): one character gives .05, three
        /// give .067. Compact rows end at .635 of the width instead of .985.
        /// </summary>
        internal void Show(string left, string right, string? heading = null, Sprite? action = null, int slot = -1,
            Sprite? emblem = null, bool keyboard = false, bool compact = false, string? caption = null)
        {
            bool headed = heading != null;
            player.gameObject.SetActive(headed);
            scheme.gameObject.SetActive(headed);
            if (headed)
            {
                player.text = heading;
                scheme.text = caption ?? SettingsEntry.Text("Input.ControlScheme", "Control Scheme");
            }
            badge.sprite = ControlsArt.Badge(slot);
            badge.enabled = badge.sprite;
            instrument.sprite = emblem;
            instrument.enabled = emblem;
            Place(badge.rectTransform, .011f, .12f, .068f, .88f);
            Place(instrument.rectTransform, .074f, .08f, .139f, .92f);
            Place(player.rectTransform, badge.enabled ? .154f : .015f, .49f, .6f, .99f);
            icon.sprite = action;
            icon.gameObject.SetActive(action);
            float end = compact ? .635f : .985f;
            keycap.enabled = keyboard && keycap.sprite && right.Length <= 4;
            keycap.preserveAspect = false;
            float width = Math.Max(.05f, .022f + right.Length * .015f);
            Place(keycap.rectTransform, end - width, .18f, end, .82f);
            Place(name.rectTransform, headed && badge.enabled ? .154f : action ? .08f : .015f, 0, compact ? .377f : .545f, headed ? .52f : 1);
            value.color = keycap.enabled ? new Color(.05f, .055f, .095f) : Color.white;
            value.alignment = keycap.enabled ? TextAlignmentOptions.Midline : TextAlignmentOptions.MidlineRight;
            Place(value.rectTransform, keycap.enabled ? end - width : compact ? .38f : .55f, 0, end, headed ? .52f : 1);
            name.text = left;
            value.text = right;
            Root.gameObject.SetActive(true);
        }
    }
}
