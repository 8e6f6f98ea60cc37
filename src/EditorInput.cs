/*
 * Harmony patches on the game's bindings page share two static fields: the enabled page and the
 * end of a quiet period. Open and Close track the page. After a device switch, Selected starts the
 * quiet period, and during it Submit swallows confirm presses inside the page. Move redirects
 * keyboard one-row steps in the bindings list to the next action's header row. Choose replaces
 * action submits on custom schemes with a dialog listing that action's bindings. Nothing takes
 * effect until Install runs with a Harmony instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using RebirthClient.Common.Input;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Menu.Bindings;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace TourKeys;

// Harmony patches on the game's bindings page.
internal static class EditorInput
{
    /// <summary>
    /// The page shown now. All the other patches skip their work while this is null.
    /// </summary>
    private static BindingsPage editor;
    /// <summary>
    /// Unscaled time in seconds until which submits inside the page are swallowed. Zero means no
    /// quiet period.
    /// </summary>
    private static float quietUntil;

    internal static void Install(Harmony h)
    {
        void Before(Type type, string name, string method)
            => h.Patch(AccessTools.DeclaredMethod(type, name),
                prefix: new HarmonyMethod(typeof(EditorInput), method));

        Before(typeof(BindingsPage), "OnEnable", "Open");
        Before(typeof(BindingsPage), "OnDisable", "Close");
        // These are postfixes, so Selected sees the device after the game has applied it.
        h.Patch(AccessTools.DeclaredMethod(typeof(BindingsPage), "SetInputDevice"),
            postfix: new HarmonyMethod(typeof(EditorInput), "Selected"));
        h.Patch(AccessTools.DeclaredMethod(typeof(BindingsPage), "DevicePromptFinished"),
            postfix: new HarmonyMethod(typeof(EditorInput), "Selected"));
        Before(typeof(ButtonNavigatable), "OnSubmit", "Submit");
        Before(typeof(BindingNavItem), "OnSubmit", "Submit");
        Before(typeof(NavGroup), "Jump", "Move");
        Before(typeof(ActionNavItem), "OnSubmit", "Choose");
    }

    private static void Open(BindingsPage __instance)
    {
        editor = __instance;
        quietUntil = 0;
        editor._requiredInputCount = 1;
    }

    private static void Close(BindingsPage __instance)
    {
        // Compares native pointers, so a different page closing leaves the tracked page in place.
        if (editor?.Pointer == __instance.Pointer) editor = null;
    }

    // After the page's device has been switched, submits inside the page are
    // ignored for a short while and the page's input is reset.
    private static void Selected(BindingsPage __instance, InputDevice __0)
    {
        // Acts only when the tracked page now shows the device that was passed in.
        if (editor?.Pointer != __instance.Pointer || __0 is null
            || __instance.SelectedDevice?.Pointer != __0.Pointer) return;
        quietUntil = Time.unscaledTime + 0.35f;
        __instance._page.ResetInput();
    }

    private static bool Submit(Navigatable __instance, ref bool __result)
    {
        // The `!editor` check uses Unity's null test, which also catches a destroyed page whose
        // wrapper still exists. Submits outside the page's hierarchy run normally.
        if (editor is null || Time.unscaledTime >= quietUntil
            || !editor || !__instance.transform.IsChildOf(editor.transform))
            return true;
        // Skipping the original while reporting true consumes the press.
        __result = true;
        return false;
    }

    // A keyboard step of one row in the bindings list jumps to the header row
    // of the next other action; without one, the jump is cancelled.
    private static bool Move(NavGroup __instance, ref int __0, bool __1, SelectionOrigin __2, ref bool __result)
    {
        if (editor is null || __2 != SelectionOrigin.Keyboard
            || __0 is not 1 and not -1) return true;
        // Navigating inside the page ends the quiet period.
        if (quietUntil > 0 && __instance.transform.IsChildOf(editor.transform)) quietUntil = 0;
        var list = editor._bindingsList;
        if (!list || list.NavGroup?.Pointer != __instance.Pointer) return true;
        var items = list._bindingsData;
        var n = items is null ? 0 : items.Count;
        var current = list.NavGroup.SelectedElement;
        // The uint cast also rejects a negative selection. Counts must match so that list indices
        // line up with data rows.
        if ((uint)current >= n || n != list.NavGroup.ElementCount) return true;
        var j = current;
        // Visits each other row at most once. For example, with n=5, current=3 and a step of +1
        // with wrap allowed, j goes to 4 and then wraps to 0. If row 0 is another action's header,
        // the step becomes -3.
        for (var step = 1; step < n; step++)
        {
            j += __0;
            if (j < 0 || j >= n)
            {
                // Wrap around only when the jump allows it, otherwise stop.
                if (!__1) break;
                j = j < 0 ? n - 1 : 0;
            }
            // Rows with a negative BindingIndex are headers. Two null actions count as the same
            // action.
            if (items[j].BindingIndex < 0 && items[j].Action?.Pointer != items[current].Action?.Pointer)
            {
                // Header row of another action.
                __0 = j - current;
                return true;
            }
        }
        // Returns false with a false result, so the cursor stays put.
        __result = false;
        return false;
    }

    // On a custom scheme, submitting an action opens a list of its bindings to
    // edit, plus an option to add a new one. Everywhere else the game's own
    // handler runs.
    private static bool Choose(ActionNavItem __instance, ref bool __result)
    {
        // Routes through Submit so the quiet period also covers action rows.
        if (!Submit(__instance, ref __result)) return false;
        var page = __instance._page;
        var action = __instance._action;
        if (!page || editor?.Pointer != page.Pointer || action is null
            || page._dialogManager.IsDialogOpen) return true;
        var group = SchemeStore.Selected(page)?.bindingGroup;
        if (!Scheme.Custom(group)) return true;
        var items = page._bindingsList._bindingsData;
        var choices = new List<(int idx, string text, string path)>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var idx = item.BindingIndex;
            if (idx < 0 || item.Action?.Pointer != action.Pointer) continue;
            var path = action.bindings[idx].effectivePath;
            var text = page.LocalizeBinding(action, idx);
            // A blank localized label falls back to the raw path.
            choices.Add((idx, string.IsNullOrWhiteSpace(text) ? path : text, path));
        }
        // With no bindings to list, the game's handler runs.
        if (choices.Count == 0) return true;
        var device = page.SelectedDevice;
        var dialog = page._dialogManager.SpawnListDialog(action.GetLocalizedName(),
            "Choose an input to edit or remove, or add a new binding.",
            new Il2CppSystem.Collections.Generic.List<InputDevice>().Cast<Il2CppSystem.Collections.Generic.IEnumerable<InputDevice>>(),
            null, null, "Cancel",
            DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(d => d.Dismiss())));
        // A choice runs only while the page still shows the same device,
        // action map and scheme as when the dialog was opened.
        bool Current() => page && page.isActiveAndEnabled && page._page.IsCurrentPage
            && device?.added == true && page.SelectedDevice?.Pointer == device.Pointer
            && action.actionMap?.Pointer == page.SelectedActionMap?.Pointer
            && SchemeStore.Selected(page)?.bindingGroup == group;
        void Button(string text, Action run)
            => dialog.SpawnListButton(text, DelegateSupport.ConvertDelegate<UnityAction>(new Action(() =>
                {
                    // Ignores clicks after the dialog is gone. The dialog is dismissed before the
                    // choice runs.
                    if (!dialog || !dialog.isActiveAndEnabled) return;
                    dialog.Dismiss();
                    if (Current()) run();
                })));
        foreach (var choice in choices)
            Button(choice.text, () =>
            {
                var bindings = action.bindings;
                // Skips the edit if the binding at the stored index was removed or changed since
                // the dialog opened.
                if (choice.idx >= bindings.Count || bindings[choice.idx].effectivePath != choice.path) return;
                page.PromptEditBinding(action, choice.idx);
            });
        Button("Add New Binding", () => page.PromptAddNewBinding(action));
        // Reports the submit as handled in place of the game's handler.
        __result = true;
        return false;
    }
}
