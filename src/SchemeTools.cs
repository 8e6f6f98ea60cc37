/*
 * Extends the bindings page with rename and reset rows for custom control schemes, and repairs the
 * page after a custom scheme is deleted. Install hooks three game methods. Opening the scheme
 * picker adds the rows through Offer, opening the edit prompt records the page in a static field,
 * and a later deletion reads that field to choose a fallback scheme. Each deferred action rechecks
 * through Current that the same page still shows the same scheme. Reset builds new binding arrays
 * for all affected action maps before swapping any of them in, and restores the old arrays if the
 * swap throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Menu;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Menu.Bindings;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TourKeys;

internal static class SchemeTools
{
    /// <summary>
    /// Set by EditingScheme and read by Deleted. It holds the last page that opened the edit prompt
    /// and is never cleared, so Current must confirm that the page is still the visible one.
    /// </summary>
    private static BindingsPage editing;

    // The page whose scheme is being renamed, recorded as soon as the rename
    // prompt fires.
    internal static BindingsPage RenamePage { get; private set; }

    internal static void Install(Harmony h)
    {
        // The picker postfix runs after the game has spawned its list dialog, which is why Offer
        // looks for that dialog at the top of the open dialog stack.
        h.Patch(
            AccessTools.Method(typeof(BindingsPage), nameof(BindingsPage.PromptSelectScheme)),
            postfix: new HarmonyMethod(typeof(SchemeTools), nameof(Offer)));

        h.Patch(
            AccessTools.Method(typeof(BindingsPage), nameof(BindingsPage.PromptEditCurrentScheme)),
            prefix: new HarmonyMethod(typeof(SchemeTools), nameof(EditingScheme)));

        // Deletion is patched on the player actions, not on the page, so the page comes from the
        // editing field. If no edit prompt was opened first, that field is null and Current
        // rejects it.
        h.Patch(
            AccessTools.Method(typeof(PlayerActions), nameof(PlayerActions.DeleteControlScheme)),
            postfix: new HarmonyMethod(typeof(SchemeTools), nameof(Deleted)));
    }

    private static void EditingScheme(BindingsPage __instance) => editing = __instance;

    private static void Deleted(InputControlScheme __0)
    {
        BindingsPage page = editing;
        // Acts only when the deleted scheme is custom and the recorded page's selection still
        // names the deleted group.
        if (!Scheme.Custom(__0.bindingGroup) || !Current(page, __0.bindingGroup))
        {
            return;
        }

        // Remove only the deleted group, then try its source before any
        // other preset.
        InputControlScheme[] left = page._supportedSchemes
            .Where(s => s.bindingGroup != __0.bindingGroup)
            .ToArray();
        // Example: deleting a custom scheme copied from preset P picks P if P is still listed.
        // Otherwise the first non-custom scheme in list order wins.
        InputControlScheme fallback = left.FirstOrDefault(s => s.bindingGroup == SchemeStore.Original(__0.bindingGroup))
            ?? left.FirstOrDefault(s => !Scheme.Custom(s.bindingGroup));
        // With no fallback the page is left untouched, including its supported list.
        if (fallback == null)
        {
            return;
        }

        // The trimmed list is written back before SetControlScheme and Refresh, so both work on
        // the list without the deleted group.
        page._supportedSchemes = new Il2CppReferenceArray<InputControlScheme>(left);
        page.SetControlScheme(fallback);
        page.Refresh();
    }

    private static void Offer(BindingsPage __instance)
    {
        // The scheme and its id are captured now and compared again when a row is clicked.
        InputControlScheme current = SchemeStore.Selected(__instance);
        string id = current?.bindingGroup;
        if (!Scheme.Custom(id))
        {
            return;
        }

        Il2CppSystem.Collections.Generic.List<Dialog> open = __instance._dialogManager._dialogsOpen;
        if (open.Count == 0)
        {
            return;
        }

        // The picker must be the most recently opened dialog. An empty stack, or some other dialog
        // on top, means no rows are added.
        var list = open[open.Count - 1].TryCast<ListDialog>();
        if (!list)
        {
            return;
        }

        // Row appends a button whose click is converted to a Unity event delegate. The click
        // closes the picker first and then runs the action.
        void Row(string title, Action action) =>
            list.SpawnListButton(title, DelegateSupport.ConvertDelegate<UnityAction>(new Action(() =>
            {
                // A delayed click from a previous menu tree can land after
                // this selection changed.
                if (!list || !list.isActiveAndEnabled || !Current(__instance, id))
                {
                    return;
                }

                ((Dialog)list).Dismiss();
                action();
            })));

        Row("Rename current scheme", () =>
        {
            RenamePage = __instance;
            __instance.PromptRenameScheme(current);
        });

        Row("Reset current scheme", () => Prompt(__instance, current));
    }

    /// <summary>
    /// True only while the page exists, is active, is the current menu page, has an added device
    /// selected and still shows the scheme with this id. Every deferred callback uses it to drop
    /// stale clicks.
    /// </summary>
    private static bool Current(BindingsPage page, string id) =>
        page &&
        page.isActiveAndEnabled &&
        page._page.IsCurrentPage &&
        page.SelectedDevice?.added == true &&
        SchemeStore.Selected(page)?.bindingGroup == id;

    private static void Prompt(BindingsPage page, InputControlScheme current)
    {
        InputActionAsset asset = GlobalVariables.Input.DefaultActions.Asset;
        string id = current.bindingGroup;
        string source = SchemeStore.Original(id);
        // The current scheme's first device requirement decides which presets qualify. Candidates
        // are non-custom schemes with exactly one requirement on the same control path.
        string device = current.deviceRequirements[0].controlPath;
        InputControlScheme[] candidates = asset.m_ControlSchemes
            .Where(s => !Scheme.Custom(s.bindingGroup) && s.deviceRequirements.Count == 1 && s.deviceRequirements[0].controlPath == device)
            .ToArray();
        // Prefer the scheme this one came from, then any preset for the same
        // device.
        InputControlScheme preset = candidates.FirstOrDefault(s => s.bindingGroup == source) ?? candidates.FirstOrDefault();
        // No matching preset means no dialog is shown at all.
        if (preset == null)
        {
            return;
        }

        // Both buttons route here. A dialog that is already dismissed or disabled is ignored, so a
        // second click does nothing. Because the dialog is dismissed before the Current check, a
        // stale accept only closes it.
        void Close(Dialog d, bool accept)
        {
            if (!d || !d.isActiveAndEnabled)
            {
                return;
            }

            d.Dismiss();
            if (!accept || !Current(page, id))
            {
                return;
            }

            try
            {
                // Reset rethrows after restoring the maps, so this catch reports the failure. The
                // error dialog's button calls Close with false, which only dismisses that dialog.
                Reset(page, asset, id, preset.bindingGroup);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Rebinding: could not reset the current scheme. " + e);
                page._dialogManager.SpawnOneButtonDialog("Reset failed", "Your bindings have been kept.", "OK",
                    DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(x => Close(x, false))));
            }
        }

        page._dialogManager.SpawnTwoButtonDialog(
            "Reset control scheme",
            $"Replace all bindings in {current.name} with the {preset.GetLocalizedName()} defaults?",
            "Reset", DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(d => Close(d, true))),
            "Cancel", DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(new Action<Dialog>(d => Close(d, false))));
    }

    private static void Reset(BindingsPage page, InputActionAsset asset, string id, string source)
    {
        // Each entry keeps the map, its old array and the replacement, so the swap below can be
        // undone map by map.
        var changes = new List<(InputActionMap map, Il2CppReferenceArray<InputBinding> original, Il2CppReferenceArray<InputBinding> changed)>();
        foreach (InputActionMap map in asset.m_ActionMaps)
        {
            // The Settings map is never reset, and maps without bindings are skipped.
            if (map.name == "Settings" || map.m_Bindings == null)
            {
                continue;
            }

            var plain = new List<InputBinding>();
            var copies = new List<InputBinding>();
            bool retagged = false;
            foreach (InputBinding binding in map.m_Bindings)
            {
                // A null groups string is read as empty.
                string[] groups = (binding.groups ?? "").Split(';');
                if (groups.Contains(id))
                {
                    // A binding that belongs only to this scheme is dropped. One shared with other
                    // groups stays but loses this id, so groups A;C with id C become A.
                    if (groups.Length == 1)
                    {
                        continue;
                    }

                    binding.groups = string.Join(";", groups.Where(g => g != id));
                    retagged = true;
                }

                plain.Add(binding);
                // The source test uses the split taken before the id was removed. A binding tagged
                // C;K with source K is therefore both kept and queued for copying.
                if (groups.Contains(source))
                {
                    copies.Add(binding);
                }
            }

            // A map with nothing queued, dropped or retagged keeps its array.
            if (copies.Count == 0 && plain.Count == map.m_Bindings.Length && !retagged)
            {
                continue;
            }

            // The new array is the kept bindings followed by the queued ones. Only the tail from
            // plain.Count on is retagged to this scheme alone and given a fresh binding id. With
            // 10 kept and 3 queued, indices 10 to 12 are retagged.
            Il2CppReferenceArray<InputBinding> bindings = new(plain.Concat(copies).ToArray());
            for (int i = plain.Count; i < bindings.Length; i++)
            {
                InputBinding b = bindings[i];
                b.groups = id;
                b.GenerateId();
                bindings[i] = b;
            }

            changes.Add((map, map.m_Bindings, bindings));
        }

        // Maps are changed only here, after every new array has been built. Each change is
        // announced through OnBindingModified before the page refreshes.
        try
        {
            foreach (var change in changes)
            {
                change.map.m_Bindings = change.changed;
                change.map.OnBindingModified();
            }

            page.Refresh();
        }
        catch
        {
            // Put every map back so a failed reset leaves the bindings as
            // they were.
            foreach (var change in changes)
            {
                change.map.m_Bindings = change.original;
                change.map.OnBindingModified();
            }

            page.Refresh();
            // Rethrowing hands the error to Close in Prompt, which shows the failure dialog.
            throw;
        }
    }
}
