/*
 * Harmony postfixes on the binding menus set titles and prompts at once and queue further work
 * along with the frame it is due. That work is a second label pass for each refreshed scheme
 * panel, hiding the navbar hints when a rebind prompt opens, and restyling the latest refreshed
 * bindings list. Tick compares the frame count with those marks and does the work. On a keyboard,
 * a row drops value text that repeats another label, and MIDI drum rows get drum names. Install
 * must run first for any postfix to fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common;
using RebirthClient.Common.Menu.NavIcons;
using RebirthClient.Common.Menu.PlayerPanels;
using RebirthClient.Menu.Bindings;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace TourKeys;

// Presentation and refresh ordering on the base UI; input behaviour stays in plugin code.
internal static class Polish
{
    /// <summary>
    /// Holds at most one entry per native panel, each due at the frame stored with it.
    /// </summary>
    private static readonly List<(PanelMenu Panel, int Until)> panels = [];
    /// <summary>
    /// Only the latest list is kept; a later call replaces an earlier one before Tick reaches it.
    /// </summary>
    private static BindingsList refreshed;
    private static BindingsPage listening;
    private static int hintFrame;
    private static int layoutFrame;

    /// <summary>
    /// Relabels now and queues a repeat pass. Destroyed panels and any older entry for the same
    /// pointer are dropped first, so a refresh at frame 100 leaves one entry due at 102.
    /// </summary>
    private static void PlayerPanel(PanelMenu __instance)
    {
        panels.RemoveAll(item => !item.Panel || item.Panel.Pointer == __instance.Pointer);
        panels.Add((__instance, Time.frameCount + 2));
        PanelLabels(__instance);
    }

    /// <summary>
    /// A key "Input.ControlScheme.X" becomes X only when X names a scheme with a custom binding
    /// group. Other such keys and blank labels skip the sizing below. Inactive children are
    /// included.
    /// </summary>
    private static void PanelLabels(PanelMenu panel)
    {
        Il2CppReferenceArray<InputControlScheme> schemes = GlobalVariables.Input?._defaultActions?.Asset?.m_ControlSchemes;
        if (!panel || schemes == null) return;

        foreach (var label in panel.GetComponentsInChildren<TMP_Text>(true))
        {
            var text = label.text;
            if (text?.StartsWith("Input.ControlScheme.", System.StringComparison.Ordinal) == true)
            {
                var group = text["Input.ControlScheme.".Length..];
                if (!schemes.Any(scheme => scheme.name == group && Scheme.Custom(scheme.bindingGroup))) continue;
                label.text = group;
            }
            else if (text?.StartsWith("Drumkit - Swap Blue/Green", System.StringComparison.OrdinalIgnoreCase) == true)
            {
                label.text = "Swap blue/green cymbals";
            }
            else if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }
            // Once autosizing is on, max keeps the larger of the old max and the current size, so
            // the repeat pass cannot lower it. Size 24 gives max 24 and min 15; size 12 gives 12
            // for both.
            label.fontSizeMax = label.enableAutoSizing ? System.Math.Max(label.fontSizeMax, label.fontSize) : label.fontSize;
            label.fontSizeMin = System.Math.Min(15, label.fontSizeMax);
            label.enableAutoSizing = true;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    private static void Updated(BindingsList __instance)
    {
        refreshed = __instance;
        layoutFrame = Time.frameCount + 2;
    }

    /// <summary>
    /// This is due in the current frame, so a recycle also pulls forward a restyle that Refresh had
    /// set two frames ahead.
    /// </summary>
    private static void Recycled(BindingsList __instance)
    {
        refreshed = __instance;
        layoutFrame = Time.frameCount;
    }

    /// <summary>
    /// Work runs in order: navbar hints, then panel labels, then list rows. A pending page or list
    /// is cleared before its checks, so one whose dialog has closed, or that is inactive, is
    /// dropped rather than retried.
    /// </summary>
    internal static void Tick()
    {
        ControlsArt.Tick();
        if (listening != null && Time.frameCount >= hintFrame)
        {
            var page = listening;
            listening = null;
            if (page && page._rebindDialog && page._rebindDialog.isActiveAndEnabled)
            {
                // Only active labels reading exactly "Navbar." under the page's root are matched.
                // The enclosing entry is deactivated, or the label is blanked when no entry
                // encloses it.
                foreach (var text in page.transform.root.GetComponentsInChildren<TMP_Text>().Where(text => text.text == "Navbar."))
                {
                    var entry = text.GetComponentInParent<NavbarEntry>(true);
                    if (entry) entry.gameObject.SetActive(false);
                    else text.text = string.Empty;
                }
            }
        }
        // Walking backwards keeps RemoveAt from skipping the next item.
        for (int i = panels.Count - 1; i >= 0; i--)
        {
            var item = panels[i];
            if (Time.frameCount < item.Until) continue;
            panels.RemoveAt(i);
            if (item.Panel) PanelLabels(item.Panel);
        }
        if (refreshed == null || Time.frameCount < layoutFrame) return;
        var list = refreshed;
        refreshed = null;
        if (!list || !list.isActiveAndEnabled) return;
        SchemeStore.CheckDevice(list._page);
        ControlsArt.Page(list._page);
        foreach (var action in list.GetComponentsInChildren<ActionNavItem>())
        {
            ControlsArt.ActionRow(action);
        }
        foreach (var row in list.GetComponentsInChildren<BindingNavItem>())
        {
            Row(row);
        }
    }

    /// <summary>
    /// DeclaredMethod finds OnRefresh only where each panel type declares it. Row is bound to the
    /// Initialize overload that takes a page, an action and a binding index.
    /// </summary>
    internal static void Install(Harmony patches)
    {
        ControlsArt.Install(patches);
        foreach (var panel in new[] { typeof(ControlSchemePanelMenu), typeof(MidiControlSchemePanelMenu) })
        {
            patches.Patch(AccessTools.DeclaredMethod(panel, "OnRefresh"), postfix: new HarmonyMethod(typeof(Polish), nameof(PlayerPanel)));
        }
        patches.Patch(AccessTools.Method(typeof(BindingsList), "Refresh"),
            postfix: new HarmonyMethod(typeof(Polish), nameof(Updated)));
        patches.Patch(AccessTools.Method(typeof(BindingsList), "RebirthClient_Common_Menu_IDynamicNavProvider_InitializeListItemAt"),
            postfix: new HarmonyMethod(typeof(Polish), nameof(Recycled)));
        patches.Patch(AccessTools.Method(typeof(BindingsPage), "OnEnable"),
            postfix: new HarmonyMethod(typeof(Polish), nameof(Title)));
        patches.Patch(AccessTools.Method(typeof(BindingsPage), "StartRebindOperation"),
            postfix: new HarmonyMethod(typeof(Polish), nameof(Prompt)));
        patches.Patch(AccessTools.Method(typeof(BindingNavItem), "Initialize",
            [typeof(BindingsPage), typeof(InputAction), typeof(int)]),
            postfix: new HarmonyMethod(typeof(Polish), nameof(Row)));
    }

    /// <summary>
    /// The fallback is used when the lookup fails, yields blank text or returns the key itself.
    /// </summary>
    private static string Text(string key, string fallback) =>
        RebirthClient.Common.Localization.LocalizationManager.TryGetLocalizedKey(key, out var text)
            && !string.IsNullOrWhiteSpace(text)
            && text != key ? text : fallback;

    private static void Title(BindingsPage __instance)
    {
        ControlsArt.Page(__instance);
        var heading = __instance.transform.Find("MenuBase/Title Container");
        if (!heading) return;
        var mainText = heading.Find("Title")?.GetComponent<TMP_Text>();
        var effect = heading.Find("Effect Mask/Title Effect")?.GetComponent<TMP_Text>();
        var title = Text("Menu.BindingsList", "Control Bindings");
        if (mainText) mainText.text = title;
        if (effect) effect.text = $"{title} {title} {title} {title}";
    }

    /// <summary>
    /// The header changes only while it still shows the raw key. Without a dialog or header, no
    /// hint hiding is scheduled.
    /// </summary>
    private static void Prompt(BindingsPage __instance)
    {
        var dialog = __instance._rebindDialog;
        if (!dialog || !dialog._headerText) return;
        if (dialog._headerText.text == "Menu.ControlPrompt")
            dialog._headerText.text = Text("Menu.BindingsList.ControlPrompt", "Bind a Control");
        listening = __instance;
        hintFrame = Time.frameCount + 2;
    }

    /// <summary>
    /// On a keyboard, unless ControlsArt.Key returns true, a row with an icon clears its value text
    /// when another enabled, active label shows the same text, ignoring case. On a MIDI device in
    /// the FourLaneDrums map, the value shows the drum name for the binding's path.
    /// </summary>
    private static void Row(BindingNavItem __instance)
    {
        var value = __instance._value;
        var page = __instance._page;
        if (!value || !page) return;
        var layout = page.SelectedDevice?.layout;
        ControlsArt.Binding(__instance);
        if (layout == "Keyboard") {
            if (ControlsArt.Key(__instance)) return;
            if (!__instance._icon) return;
            foreach (var label in __instance.GetComponentsInChildren<TMP_Text>()
                .Where(label => label.Pointer != value.Pointer && label.enabled && label.gameObject.activeSelf)
                .Where(label => string.Equals(label.text, value.text, System.StringComparison.OrdinalIgnoreCase)))
            {
                value.text = string.Empty;
                break;
            }
        } else if (layout == "MidiDevice" && page.SelectedActionMap?.name == "FourLaneDrums" && __instance._action != null) {
            var bindings = __instance._action.bindings;
            var index = __instance._bindingIndex;
            // The unsigned cast rejects negatives too: -1 becomes 4294967295.
            if ((uint)index >= (uint)bindings.Count) return;
            var path = bindings[index].effectivePath;
            var label = DrumLabel(path);
            if (label != null) value.text = label;
        }
    }

    /// <summary>
    /// Returns null unless the path is "&lt;MidiDevice&gt;/note" plus a number from 0 to 127;
    /// "note-1" fails the cast check. Without an English language code the label is "MIDI 38". In
    /// English, "note38" gives "Snare (38)", and unnamed note 90 gives "MIDI 90".
    /// </summary>
    internal static string DrumLabel(string path)
    {
        const string prefix = "<MidiDevice>/note";
        if (path == null || !path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(path.AsSpan(prefix.Length), out var note) || (uint)note > 127) return null;
        var language = RebirthClient.Common.Localization.LocalizationManager.Language;
        if (language?.Code?.StartsWith("en", System.StringComparison.OrdinalIgnoreCase) != true)
            return $"MIDI {note}";
        // These names are GM Percussion (MIDI channel 10).
        var name = note switch
        {
            35 or 36 => "Kick", 37 => "Side stick", 38 or 40 => "Snare", 39 => "Clap",
            41 or 43 => "Floor tom", 42 => "Closed hi-hat", 44 => "Pedal hi-hat",
            45 or 47 => "Low tom", 46 => "Open hi-hat", 48 or 50 => "High tom",
            49 or 57 => "Crash", 51 or 59 => "Ride", 52 => "China", 53 => "Ride bell",
            54 => "Tambourine", 55 => "Splash", 56 => "Cowbell", 58 => "Vibraslap",
            60 or 61 => "Bongo", 62 or 63 or 64 => "Conga", 65 or 66 => "Timbale",
            67 or 68 => "Agogo", 69 => "Cabasa", 70 => "Maracas", 71 or 72 => "Whistle",
            73 or 74 => "Guiro", 75 => "Claves", 76 or 77 => "Woodblock",
            78 or 79 => "Cuica", 80 or 81 => "Triangle", _ => null
        };
        return name != null ? $"{name} ({note})" : $"MIDI {note}";
    }
}
