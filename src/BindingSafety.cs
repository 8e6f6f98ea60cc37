/*
 * Hooks the bindings menu with Harmony prefixes that run before the game's handlers for naming a
 * new, copied or renamed control scheme, starting a rebind and applying a rebound input. Scheme
 * names pass through Validate, which writes an error into the dialog and keeps it open instead of
 * letting the game's handler proceed; renames are then applied here to the input asset and the
 * page's scheme list. Begin records the page that started a rebind so Check can match the later
 * apply call to it. When the new input clashes with another binding, an Edit gathers the conflict,
 * shows a dialog a frame later, and Apply changes the bindings with a snapshot to restore on
 * failure.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Localization;
using RebirthClient.Common.Menu.Dialogs;
using RebirthClient.Menu.Bindings;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TourKeys;

internal static class BindingSafety
{
    /// <summary>
    /// Page that most recently began a rebind; set by Begin and read by Check, which lets through
    /// apply calls whose operation is not this page's current one.
    /// </summary>
    private static BindingsPage? editor;

    /// <summary>
    /// Called once with the Harmony instance; each patch attaches a prefix from this class, and a
    /// prefix returning false skips the game's method.
    /// </summary>
    internal static void Install(Harmony patches)
    {
        // Looks up the method declared on the type itself and attaches the named static method of
        // this class as its prefix.
        void Before(Type type, string method, string prefix)
        {
            patches.Patch(
                AccessTools.DeclaredMethod(type, method),
                new HarmonyMethod(typeof(BindingSafety), prefix));
        }

        // The new-scheme and copy-scheme confirm handlers share Create, since neither has an
        // existing scheme to exclude from the name checks.
        Before(
            typeof(BindingsPage),
            nameof(BindingsPage._PromptNewScheme_b__46_0),
            nameof(Create));
        Before(
            typeof(BindingsPage.__c__DisplayClass48_0),
            nameof(BindingsPage.__c__DisplayClass48_0._PromptCopyScheme_b__0),
            nameof(Create));
        Before(
            typeof(BindingsPage.__c__DisplayClass49_0),
            nameof(BindingsPage.__c__DisplayClass49_0._PromptRenameScheme_b__0),
            nameof(Rename));
        Before(
            typeof(BindingsPage),
            nameof(BindingsPage.StartRebindOperation),
            nameof(Begin));
        Before(
            typeof(PlayerRebindingOperation),
            nameof(PlayerRebindingOperation.OnApplyBinding),
            nameof(Check));
    }

    /// <summary>
    /// Returns the localized string for key, or fallback when lookup fails, gives blank text or
    /// returns the key itself unchanged.
    /// </summary>
    private static string Text(string key, string fallback)
    {
        return LocalizationManager.TryGetLocalizedKey(key, out string? value) &&
            !string.IsNullOrWhiteSpace(value) && value != key
                ? value : fallback;
    }

    /// <summary>
    /// False keeps the dialog open and skips the game's handler; true lets it create the scheme
    /// under the trimmed name Validate wrote back.
    /// </summary>
    private static bool Create(TextEntryDialog __0)
    {
        return Validate(__0, null);
    }

    /// <summary>
    /// Every path returns false, so the game's rename never runs; the rename is done here instead,
    /// and only when the name is valid and the page still shows the scheme being renamed.
    /// </summary>
    private static bool Rename(
        BindingsPage.__c__DisplayClass49_0 __instance,
        TextEntryDialog __0)
    {
        BindingsPage page = SchemeTools.RenamePage!;
        // The binding group is kept across the rename and only the display name changes, so
        // bindings tied to this group stay attached.
        string group = __instance.controlScheme.bindingGroup;

        if (!Validate(__0, __instance.controlScheme) ||
            !page || !page.isActiveAndEnabled ||
            SchemeStore.Selected(page)?.bindingGroup != group)
            return false;

        var schemes = GlobalVariables.Input.DefaultActions.Asset.m_ControlSchemes;
        // The updated scheme is stored back into the asset array and into each matching entry of
        // the page's list so both show the new name; the loop stops after the first scheme with
        // this group.
        for (int i = 0; i < schemes.Length; i++)
        {
            var scheme = schemes[i];
            if (scheme.bindingGroup != group)
                continue;

            scheme.SetNameAndBindingGroup(__0.InputField.text, group);
            schemes[i] = scheme;

            var list = page._supportedSchemes;
            for (int j = 0; j < list.Length; j++)
            {
                if (list[j].bindingGroup == group)
                    list[j] = scheme;
            }

            __0.Dismiss();
            page.SetControlScheme(scheme);
            page.Refresh();
            break;
        }

        return false;
    }

    /// <summary>
    /// Target is null for new and copied schemes and is the scheme being renamed otherwise. Checks
    /// run in order: name shape, read-only target, clashes with other schemes, target still
    /// present, and the custom-scheme cap; the first failure goes through Stop, which shows its
    /// message and returns false.
    /// </summary>
    private static bool Validate(TextEntryDialog dialog, InputControlScheme? target)
    {
        if (!dialog || !dialog.InputField)
            return false;

        var field = dialog.InputField;
        try
        {
            // Control characters are tested on the raw text, so a line break is rejected even
            // where trimming would remove it; length and bracket checks use the trimmed,
            // normalized name. Example: " Pad " becomes "Pad", length 3, and passes if unused.
            string text = field.text ?? "";
            string name = text.Trim().Normalize();
            if (name.Length == 0 || name.Length > 64 ||
                text.Any(char.IsControl) ||
                name.Contains('<') || name.Contains('>'))
                return Stop("Use 1–64 characters without line breaks or angle brackets.");

            string? targetGroup = target?.bindingGroup;
            // Renaming is refused for schemes Scheme.Custom rejects; new names have no target and
            // skip this check.
            if (target != null && !Scheme.Custom(targetGroup))
                return Stop(Text(
                    "Menu.BindingsList.ReadOnlyControlScheme.Description",
                    "This scheme is read-only. Make a copy to change it."));

            var schemes = GlobalVariables.Input.DefaultActions.Asset.m_ControlSchemes;
            int custom = 0;
            bool found = target == null;
            // Counts custom schemes and compares the name with every other scheme's name and
            // binding group, plus the localized name of non-custom ones; the target itself is only
            // marked found, so renaming a scheme to its own name in other casing passes.
            foreach (var other in schemes)
            {
                bool existing = Scheme.Custom(other.bindingGroup);
                if (existing) custom++;
                if (target != null && other.bindingGroup == targetGroup) found = true;
                else if (Same(other.name) || Same(other.bindingGroup) ||
                    (!existing && Same(other.GetLocalizedName())))
                    return Stop("That name is already in use. Choose another scheme name.");
            }
            // A rename fails here when no scheme in the asset still carries the target's binding
            // group.
            if (!found)
                return Stop("That scheme is no longer available.");
            // The cap of 128 custom schemes applies only to new and copied schemes, since a rename
            // adds none.
            if (target == null && custom >= 128)
                return Stop(
                    "The scheme list is full. Delete an unused custom scheme first.");

            // Writing back the cleaned name means whatever reads the field next, the game's
            // handler or Rename, gets the trimmed form.
            if (name != text) field.text = name;
            return true;

            // Blank names never match; others are trimmed and normalized like the input before an
            // ordinal case-insensitive compare.
            bool Same(string? other) =>
                !string.IsNullOrWhiteSpace(other) &&
                name.Equals(other.Trim().Normalize(),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported as a rejected name, so the dialog stays open
            // rather than the handler running on an unchecked name.
            Debug.LogWarning(
                "Could not validate this scheme name. " + ex.Message);
            return Stop("Could not use that name. Try another name or cancel.");
        }

        // Shows the message in the dialog's description when it has one and returns focus to the
        // field so the name can be corrected.
        bool Stop(string message)
        {
            if (dialog._descriptionText)
                dialog._descriptionText.text = message;
            field.Select();
            field.ActivateInputField();
            return false;
        }
    }

    /// <summary>
    /// Runs before each rebind starts, remembering the page so Check can tell its operations from
    /// others.
    /// </summary>
    private static void Begin(BindingsPage __instance)
    {
        editor = __instance;
    }

    /// <summary>
    /// __1 is the path about to be applied; true lets the game apply it, false drops it. For this
    /// page's own operation, read-only schemes, stale state and errors block the change, no
    /// conflict lets it through, and a conflict blocks it while a coroutine asks the user.
    /// </summary>
    private static bool Check(PlayerRebindingOperation __instance, string __1)
    {
        var page = editor;
        // Operations are compared by native pointer, so only the page's current rebind is handled
        // here.
        if (!page || !page.isActiveAndEnabled ||
            page._rebindOperation?.Pointer != __instance.Pointer)
            return true;

        try
        {
            var scheme = __instance._controlScheme;
            if (scheme == null || !Scheme.Custom(scheme.bindingGroup))
                return false;

            var edit = new Edit(page, __instance, __1);
            if (!edit.Current())
            {
                Debug.LogWarning(
                    "Binding unchanged. Stale operation " +
                    scheme.bindingGroup + " expected " +
                    SchemeStore.Selected(page)?.bindingGroup);
                return false;
            }
            if (!edit.Conflicts()) return true;

            // The original apply stays skipped; the binding changes only if a dialog button later
            // calls Apply.
            page.StartCoroutine(edit.Prompt().WrapToIl2Cpp());
        }
        catch (Exception e)
        {
            Debug.LogWarning("Binding unchanged. " + e.Message);
        }
        return false;
    }

    /// <summary>
    /// One pending rebind: the constructor captures device, scheme, action, map and binding slot,
    /// Conflicts scans the map for bindings on the same control, and Prompt, Button and Apply carry
    /// out the user's choice. Current is rechecked before showing and before applying, so a changed
    /// page, device, map or scheme drops the edit.
    /// </summary>
    private sealed class Edit
    {
        private readonly BindingsPage page;
        private readonly InputDevice? device;
        private readonly InputControlScheme scheme;
        private readonly InputAction action;
        private readonly InputActionMap map;
        /// <summary>
        /// Binding slot being rebound; negative means a binding is added to the scheme instead of
        /// one changed, and swap stays false.
        /// </summary>
        private readonly int index;
        private readonly string path;
        private readonly string? oldPath;
        /// <summary>
        /// Native address of the map's binding array at capture; Current compares against it to
        /// notice the array was replaced.
        /// </summary>
        private readonly IntPtr rows;
        private string? inputLabel;
        /// <summary>
        /// Last conflicting action and slot found; used for the owner name and as swap partner,
        /// which only applies when count is 1.
        /// </summary>
        private InputAction? other;
        private int otherIndex;
        private int count;
        /// <summary>
        /// Set when the new input already sits on another slot of the same action; the prompt then
        /// only reports it.
        /// </summary>
        private bool duplicate;
        /// <summary>
        /// Starts true only for a plain binding in exactly this scheme with an old path; Conflicts
        /// can only clear it.
        /// </summary>
        private bool swap;
        /// <summary>
        /// Set by the first accepted button press so a second click cannot apply the choice again.
        /// </summary>
        private bool resolved;

        internal Edit(
            BindingsPage page,
            PlayerRebindingOperation operation,
            string path)
        {
            this.page = page;
            this.path = path;
            device = operation._device;
            scheme = operation._controlScheme;
            action = operation._action;
            map = action.actionMap;
            rows = map.m_Bindings?.Pointer ?? IntPtr.Zero;
            index = operation._bindingIndex;

            if (index < 0)
                return;

            var binding = action.bindings[index];
            // The slot must still be a non-composite binding in this scheme; otherwise the thrown
            // exception is caught in Check and the change is dropped.
            if (!Belongs(binding))
                throw new InvalidOperationException(
                    "The selected binding has changed.");

            oldPath = binding.effectivePath;
            swap = binding is
            {
                isPartOfComposite: false,
                isComposite: false
            } &&
                binding.groups == scheme.bindingGroup &&
                !string.IsNullOrEmpty(oldPath);
        }

        /// <summary>
        /// True only while the page is shown and current, the device is still added and enabled,
        /// and the page's selected device, action map, binding array and scheme all match what was
        /// captured.
        /// </summary>
        internal bool Current() =>
            page && page.isActiveAndEnabled && page._page.IsCurrentPage &&
            device != null && device.added && device.enabled &&
            page.SelectedDevice?.Pointer == device.Pointer &&
            page.SelectedActionMap?.Pointer == map.Pointer &&
            map.m_Bindings?.Pointer == rows &&
            SchemeStore.Selected(page)?.bindingGroup == scheme.bindingGroup;

        /// <summary>
        /// Belongs when not a composite header and the semicolon-separated groups contain this
        /// scheme's group; groups "A;B" belong to group "B".
        /// </summary>
        private bool Belongs(InputBinding binding)
        {
            return !binding.isComposite &&
                Array.IndexOf(
                    (binding.groups ?? "").Split(';'),
                    scheme.bindingGroup) >= 0;
        }

        internal bool Conflicts()
        {
            // The new path must resolve to a control on the captured device itself, else the edit
            // is rejected.
            var found = InputControlPath.TryFindControl(device!, path);
            if (found == null || found.device.Pointer != device!.Pointer)
                throw new InvalidOperationException(
                    "The selected input could not be resolved.");

            inputLabel = found.displayName ?? found.name;

            // The old control is needed only as the swap target; if it no longer resolves,
            // swapping is off.
            var reverse = swap
                ? InputControlPath.TryFindControl(device!, oldPath!)
                : null;

            if (reverse == null)
                swap = false;

            // Resolves each scheme binding, except the slot being rebound, to a control on the
            // device, so different paths for the same control compare equal.
            foreach (var candidate in map.m_Actions)
            {
                var bindings = candidate.bindings;

                for (int i = 0; i < bindings.Count; i++)
                {
                    if (candidate.Pointer == action.Pointer && i == index)
                        continue;

                    var binding = bindings[i];
                    if (!Belongs(binding) || string.IsNullOrEmpty(binding.effectivePath))
                        continue;

                    var control = InputControlPath.TryFindControl(
                        device!,
                        binding.effectivePath);
                    if (control == null) continue;

                    // If another binding already uses the old control, swapping would create a
                    // clash there, so it is disabled.
                    if (swap && reverse!.Pointer == control.Pointer)
                        swap = false;

                    if (control.Pointer != found.Pointer)
                        continue;

                    if (candidate.Pointer == action.Pointer)
                        duplicate = true;

                    // A composite part or a binding listed under other groups as well disables
                    // swapping.
                    if (binding.isPartOfComposite ||
                        binding.groups != scheme.bindingGroup)
                        swap = false;

                    count++;
                    other = candidate;
                    otherIndex = i;
                }
            }

            // Example: Jump on A, rebinding Crouch to A gives count 1 and swap stays possible; a
            // second binding on A makes count 2 and only Keep both remains.
            swap &= count == 1 && !duplicate;
            return count > 0;
        }

        internal IEnumerator Prompt()
        {
            // Waits a frame so the dialog opens after Check has returned and the original apply
            // was skipped.
            yield return null;

            try
            {
                // Gives up without a dialog if the page state changed meanwhile or another dialog
                // is already open.
                if (!Current() || page._dialogManager.IsDialogOpen)
                    yield break;

                var dialogs = page._dialogManager;
                string actionName = action.GetLocalizedName();
                string cancel = Text("Menu.Common.Cancel", "Cancel");

                if (duplicate)
                {
                    dialogs.SpawnOneButtonDialog(
                        "Input already assigned",
                        inputLabel + " is already assigned to " + actionName + ". No bindings changed.",
                        "OK",
                        Button(null));
                    yield break;
                }

                // With several conflicts the message names a count, such as "2 actions", instead
                // of one action.
                string owner = count == 1
                    ? other!.GetLocalizedName()
                    : count + " actions";
                string message = inputLabel + " is already assigned to " + owner +
                    ". Use it for " + actionName + " too?";

                if (swap)
                {
                    dialogs.SpawnThreeButtonDialog(
                        "Input already assigned", message,
                        "Swap inputs", Button(() => Apply(true)),
                        "Keep both", Button(() => Apply(false)),
                        cancel, Button(null));
                }
                else
                {
                    dialogs.SpawnTwoButtonDialog(
                        "Input already assigned", message,
                        "Keep both", Button(() => Apply(false)),
                        cancel, Button(null));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    "Could not show the binding conflict. " + e.Message);
            }
        }

        /// <summary>
        /// A press counts only if no earlier press resolved this edit, the dialog is active and it
        /// is the top open dialog; it is then dismissed and the choice runs only if Current still
        /// holds. A null choice only dismisses, which is how OK and Cancel leave bindings
        /// unchanged.
        /// </summary>
        private Il2CppSystem.Action<Dialog> Button(Action? choice)
        {
            return DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Dialog>>(
                new Action<Dialog>(dialog =>
            {
                if (resolved || !dialog || !dialog.isActiveAndEnabled)
                    return;
                var open = dialog.DialogManager._dialogsOpen;
                if (open.Count == 0 || open[open.Count - 1].Pointer != dialog.Pointer) return;
                resolved = true;
                try
                {
                    dialog.Dismiss();
                    if (choice != null && Current()) choice.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Could not finish the binding edit. " + e.Message);
                }
            }));
        }

        /// <summary>
        /// Apply uses this to confirm a change took effect: any scheme binding of target whose
        /// effective path equals expected, ignoring case.
        /// </summary>
        private bool Assigned(InputAction target, string expected)
        {
            var bindings = target.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                var binding = bindings[i];
                if (Belongs(binding) &&
                    string.Equals(binding.effectivePath, expected, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the map's binding array first; on failure the copy is put back, the map is told
        /// its bindings changed, the page is redrawn and the exception goes on to Button, which
        /// logs it.
        /// </summary>
        private void Apply(bool exchange)
        {
            var backup = new Il2CppReferenceArray<InputBinding>(map.m_Bindings!.ToArray());

            try
            {
                // For a swap the other binding takes the old path before this action's slot takes
                // the new one.
                if (exchange)
                    other!.ChangeBindingOnScheme(otherIndex, scheme, oldPath!);
                if (index < 0)
                    action.AddBindingToScheme(scheme, path);
                else
                    action.ChangeBindingOnScheme(index, scheme, path);

                // Both actions are changed before verification so a late
                // failure leaves no partially swapped bindings behind.
                if (!Assigned(action, path) ||
                    (exchange && (!Assigned(other!, oldPath!) || Assigned(other!, path))))
                    throw new InvalidOperationException(
                        "Binding verification failed. Restored the previous assignments.");

                page.Refresh();
            }
            catch
            {
                map.m_Bindings = backup;
                map.OnBindingModified();
                page.Refresh();
                throw;
            }
        }
    }
}
