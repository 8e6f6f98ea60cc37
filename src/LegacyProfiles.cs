/*
 * Converts up to four legacy rebinding files into one new scheme list, returning null when there
 * is nothing to import. Import walks the files in slot order and asks Read for each file's
 * schemes. It keeps a file's schemes only if the combined list passes the caller's validator and
 * stays under the size cap. Read maps each legacy layout onto a stock control scheme, copies that
 * scheme's bindings and checks each listed path against AllowedPaths for its device. Stroke
 * supplies binding rows for paths the stock scheme lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using RebirthClient.Common.Input;
using RebirthClient.Common.Input.Bindings;
using RebirthClient.Common.Localization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TourKeys
{
    internal static class LegacyProfiles
    {
        /// <summary>
        /// Returns the imported schemes or null; failures while saving or moving the result are not
        /// caught here and reach the caller.
        /// </summary>
        internal static Scheme[] Import(
            InputManager manager,
            ProfileFile<Scheme[]> file,
            Action<Scheme[]> validate)
        {
            string root = Path.Combine(BepInEx.Paths.ConfigPath, "StageTourRebinding");
            string target = Path.Combine(root,"Schemes.json");
            // Once a scheme file or its backup exists the import is skipped, so existing
            // new-format data is never overwritten.
            if (File.Exists(target) || File.Exists(target + ".bak")) return null;
            // The array index is the slot passed to Read (0 for Active.json, 1–3 for the numbered
            // layouts) and decides each scheme's name prefix.
            string[] paths = new[] { "Active.json",
                "Layout1.json", "Layout2.json", "Layout3.json" };
            Scheme[] result = Array.Empty<Scheme>();
            for (int slot = 0; slot < paths.Length; slot++) {
                string path = Path.Combine(root, paths[slot]);
                if (!File.Exists(path)) continue;
                try {
                    // Read is an iterator, so its errors surface here when ToArray enumerates it,
                    // inside the try. A file therefore adds all its schemes or none, and validate
                    // sees them together with the earlier accepted files.
                    Scheme[] converted = result.Concat(Read(manager, path, slot)).ToArray();
                    validate(converted);
                    // The profile file's 2 MiB limit, measured on the UTF-8 encoding of the whole
                    // combined list.
                    if (Encoding.UTF8.GetByteCount(file.Encode(converted)) > ProfileFile<Scheme[]>.Limit)
                        throw new InvalidDataException("Converted profile is too large.");
                    result = converted;
                }
                catch(Exception exception) {
                    // A failure leaves result as it was, so later files still build on the last
                    // good list.
                    Debug.LogWarning($"Rebinding: skipped {Path.GetFileName(path)}. " +
                        exception.Message);
                }
            }
            if (result.Length == 0) return null;
            // The random suffix keeps the temporary name apart from the target, the backup and
            // leftovers of earlier runs.
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".import";
            try {
                new ProfileFile<Scheme[]>(temporary).Save(result, validate, () => {}, () => {});
                // Checked after the save because a backup could appear meanwhile. Throwing leaves
                // no target, and the finally block removes the temporary file.
                if (File.Exists(target + ".bak")) throw new IOException(
                    "A native backup appeared during import.");
                // The two-argument File.Move throws if the target exists, so a scheme file created
                // meanwhile is not replaced.
                File.Move(temporary, target);
                Debug.Log($"Rebinding: imported {result.Length} legacy layouts. " +
                    "Select an imported scheme in Controls.");
                return result;
            } finally {
                // After a successful move the temporary path is gone; this only clears it when
                // saving or moving failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        /// <summary>
        /// Yields one scheme per mapped layout or custom user. Each is a copy of its stock scheme's
        /// bindings with the layout's listed paths applied. Malformed input throws
        /// InvalidDataException, a JSON exception or a missing-key exception.
        /// </summary>
        private static IEnumerable<Scheme> Read(
            InputManager manager,
            string path,
            int slot)
        {
            using FileStream stream = File.OpenRead(path);
            // 524288 bytes is 512 KiB, checked on the file length before parsing.
            if (stream.Length > 524288L)
                throw new InvalidDataException("Legacy profile is too large.");
            using JsonDocument document = JsonDocument.Parse(stream,
                new JsonDocumentOptions { MaxDepth = 16 });
            // A missing Format or Layouts key throws KeyNotFoundException, which Import handles
            // like any other invalid file.
            Dictionary<string, JsonElement> root = Fields(document.RootElement);
            string version = root["Format"].GetString();
            Dictionary<string, JsonElement> legacy = Fields(root["Layouts"]);
            // Stock schemes are keyed by display name, as legacy layout keys are; ToDictionary
            // throws if two share one.
            Dictionary<string, PlayerControlScheme> targets = manager._defaultBindings.Schemes
                .Where(s => !Scheme.Custom(s.GroupName))
                .ToDictionary(s => s.DisplayName, StringComparer.Ordinal);
            var targetFor = new Dictionary<string, PlayerControlScheme>(StringComparer.Ordinal);
            foreach (string id in legacy.Keys) {
                if (targets.TryGetValue(id, out var target))
                    targetFor.Add(id, target);
            }
            // Version 2 needs exactly Format, Layouts and Users with at most 16 users. A version 2
            // file failing this falls through to the branch below and is rejected as unsupported.
            if (version == "TourKeys/2" && root.Count == 3 &&
                root["Users"].GetArrayLength() <= 16) {
                var seen = new HashSet<Guid>();
                foreach (JsonElement legacyUser in root["Users"].EnumerateArray()) {
                    var user = Fields(legacyUser);
                    string label = user["Label"].GetString();
                    string id = user["Group"].GetString();
                    // A user needs exactly three fields. The label must be 1–24 characters with no
                    // outer whitespace, made of letters, digits or the listed punctuation. The
                    // group must be "custom-" plus a non-empty 32-digit hex GUID that is unique in
                    // the file.
                    if (user.Count != 3 || string.IsNullOrWhiteSpace(label) ||
                        label.Length > 24 || label.Trim() != label ||
                        label.Any(c => !char.IsLetterOrDigit(c) &&
                            !" ._-+#'()".Contains(c)) ||
                        id == null || !id.StartsWith("custom-",
                            StringComparison.Ordinal) ||
                        !Guid.TryParseExact(id[7..], "N",
                            out var legacyId) || legacyId == Guid.Empty ||
                        !seen.Add(legacyId))
                        throw new InvalidDataException("Invalid legacy scheme.");
                    // This key matches how a custom layout is named under Layouts. A repeated
                    // label makes Add throw, and an unknown BaseId makes the lookup throw. The
                    // legacy group GUID is only validated, never reused.
                    targetFor.Add($"RM · {label}",
                        targets[user["BaseId"].GetString()]);
                }
            }
            else if (version != "TourKeys/1" || root.Count != 2) {
                throw new InvalidDataException("Unsupported legacy format.");
            }
            // A layout named after neither a stock scheme nor a listed user rejects the file.
            if (legacy.Keys.Any(k => !targetFor.ContainsKey(k)))
                throw new InvalidDataException("Unknown legacy preset.");

            foreach (var pair in targetFor) {
                string label = pair.Key;
                // "RM · " is five characters long, so custom entries keep just the user label.
                // Stock entries use the localized name if one exists, otherwise the display name.
                if (label.StartsWith("RM · ", StringComparison.Ordinal))
                    label = label[5..];
                else if (LocalizationManager.TryGetLocalizedKey(
                    "Input.ControlScheme." + pair.Key, out string keyLabel) &&
                    !string.IsNullOrWhiteSpace(keyLabel)) label = keyLabel;
                var source = pair.Value;
                // Example: a stock layout "Guitar" from Layout2.json becomes "Layout 2 · Guitar".
                // Each scheme gets a fresh hyphenated GUID group.
                var scheme = new Scheme {
                    Name = $"{(slot == 0 ? "Imported · " : $"Layout {slot} · ")}{label}",
                    Group = "custom-" + Guid.NewGuid().ToString("D"),
                    Original = source.GroupName, Device = source.DevicePath };
                // A custom user without an entry under Layouts gets an empty set, so its scheme is
                // an unchanged copy of the stock bindings.
                var remaining = legacy.TryGetValue(pair.Key,
                    out var layout) ? Fields(layout) : new Dictionary<string, JsonElement>();
                var allowed = AllowedPaths(scheme.Device);
                // Settings actions are never copied, so a layout entry for one stays in remaining
                // and is rejected below.
                foreach (InputActionMap map in manager.DefaultActions.Asset.m_ActionMaps) {
                    if (map.name == "Settings") continue;
                    foreach (InputAction action in map.m_Actions) {
                        var actionKey = map.name + "/" + action.name;
                        if (!source.Bindings.ContainsKey(actionKey)) continue;
                        // A copy of the stock strokes, kept as is when the layout doesn't mention
                        // the action.
                        var rows = source.Bindings[actionKey].Select(b =>
                            new Scheme.Stroke { Path = b.Path, Name = b.Name,
                                Processors = b.Processors,
                                Interactions = b.Interactions,
                                Composite = b.IsComposite, Part = b.IsPartOfComposite })
                            .ToList();
                        // Removing the entry marks it handled; anything still left after all
                        // actions counts as unknown.
                        if (remaining.Remove(actionKey, out var element)) {
                            string[] paths = element.EnumerateArray()
                                .Select(p => p.GetString()).ToArray();
                            // Only these actions may be left without any control.
                            bool mayClear = action.name is "Tilt" or "ResetSection" or "Lane3Alt" or
                                "JumpDown" or "Whammy" or "JumpUp" or "SpeedUp" or "JumpEnd" or
                                "SpeedDown" or "JumpStart" or "HoldToJump";
                            // Listed paths may be empty only for mayClear actions. There may be at
                            // most 128, with no duplicates, each in the device's allowed set. A
                            // null element fails the allowed check, and a non-string element
                            // throws.
                            if ((!mayClear && paths.Length == 0) || paths.Length > 128 ||
                                paths.Distinct().Count() != paths.Length ||
                                paths.Any(p => !allowed.Contains(p)))
                                throw new InvalidDataException($"Invalid control in {actionKey}");
                            // Follows the legacy order, reusing the stock stroke with the same
                            // path or building a new one. Unlisted stock strokes are dropped,
                            // composite parts included.
                            rows = paths.Select(p =>
                                rows.FirstOrDefault(row => row.Path == p)
                                    ?? Stroke(rows, action.name, p)).ToList();
                        }
                        scheme.Actions.Add(actionKey, rows);
                    }
                }
                // Any key that doesn't match a bound, non-Settings action rejects the file.
                if (remaining.Count != 0)
                    throw new InvalidDataException("Unknown action in legacy layout.");
                yield return scheme;
            }
        }
        // Added tilt/whammy axes borrow settings from a stock axis stroke.
        private static Scheme.Stroke Stroke(List<Scheme.Stroke> stock, string action,
            string path)
        {
            // An exact path match keeps all of the stock stroke's settings.
            Scheme.Stroke existing = stock.FirstOrDefault(row => row.Path == path);
            if (existing != null) return existing;
            // The sibling is the first stock stroke whose path ends in /x, /y or /tilt. Without
            // one, Tilt gets the AbsoluteValue processor and Whammy gets no processor.
            if (action is "Tilt" or "Whammy" && IsAxisPath(path)) {
                Scheme.Stroke sibling = stock.FirstOrDefault(row => IsAxisPath(row.Path));
                return new Scheme.Stroke {
                    Path = path, Name = sibling?.Name, Interactions = sibling?.Interactions,
                    Processors = sibling == null && action == "Tilt"
                        ? "AbsoluteValue" : sibling?.Processors };
            }
            // Other added paths carry only the path, with no name, processors, interactions or
            // composite flags.
            return new Scheme.Stroke { Path = path };
        }

        /// <summary>
        /// A suffix test only: "&lt;Gamepad&gt;/leftStick/x" matches,
        /// "&lt;Gamepad&gt;/leftStick/up" does not.
        /// </summary>
        internal static bool IsAxisPath(string p)
            => p.EndsWith("/x") || p.EndsWith("/y") || p.EndsWith("/tilt");
        // Unknown device ids fail closed.
        private static HashSet<string> AllowedPaths(string device) {
            var options = new HashSet<string>(StringComparer.Ordinal);
            // Each space-separated name becomes device + "/" + name, for example
            // "<Keyboard>/space".
            void Add(string names) {
                foreach (string name in names.Split(' ', StringSplitOptions.None))
                    options.Add(device + "/" + name);
            }
            switch (device) {
                case "<Keyboard>":
                    Add("a b c d e f g h i j k l m n o p q r s t u v w x y z 1 2 3 4 5 6 7 8 9 0");
                    Add("space enter tab escape backspace upArrow downArrow leftArrow " +
                        "rightArrow leftShift rightShift leftCtrl rightCtrl leftAlt rightAlt alt");
                    Add("backquote quote semicolon comma period slash backslash leftBracket rightBracket minus equals");
                    Add("pageUp pageDown home end insert delete capsLock numLock scrollLock pause contextMenu");
                    Add("numpad0 numpad1 numpad2 numpad3 numpad4 numpad5 numpad6 numpad7 " +
                        "numpad8 numpad9 numpadEnter numpadDivide numpadMultiply numpadPlus " +
                        "numpadMinus numpadPeriod numpadEquals");
                    for(int i=1;i<=24;i++)Add("f"+i);
                    break;
                case "<Gamepad>":
                    Add("buttonSouth buttonEast buttonWest buttonNorth leftTrigger " +
                        "leftShoulder rightShoulder rightTrigger select start");
                    Add("dpad/up dpad/down dpad/left dpad/right leftStickPress rightStickPress");
                    foreach (string side in new[]{"leftStick","rightStick"})
                        foreach (string a in new[]{"up","down","left","right","x","y"})
                            Add(side+"/"+a);
                    break;
                case "<MidiDevice>":
                    // Notes are zero-padded to three digits, giving note000 through note127, plus
                    // pitchBend.
                    for(int n=0;n<=127;n++)Add("note"+n.ToString("000"));Add("pitchBend");break;
                case "<FiveFretGuitar>":
                    Add("greenFret redFret yellowFret blueFret orangeFret dpad/up dpad/down " +
                        "dpad/left dpad/right select start tilt whammy");
                    // These entries skip the device prefix, so a five-fret scheme also accepts
                    // these controls of the named guitar layouts.
                    foreach (string pad in new[]{"Green","Red","Yellow","Blue","Orange"}) {
                        options.Add("<RockBandGuitar>/solo"+pad);
                        options.Add("<GuitarHeroGuitar>/touch"+pad);
                    }
                    options.Add("<GuitarHeroGuitar>/spPedal");
                    foreach (string a in new[]{"up","down","left","right"})
                        options.Add("<RiffmasterGuitar>/leftStick/"+a);
                    break;
                case "<FourLaneDrumkit>":
                    Add("redPad yellowPad bluePad greenPad yellowCymbal blueCymbal greenCymbal " +
                        "kick1 kick2 buttonSouth buttonEast buttonWest buttonNorth dpad/up dpad/down " +
                        "dpad/left dpad/right select start");
                    break;
                // An unlisted device throws rather than returning an empty set.
                default: throw new InvalidDataException("Unknown legacy device.");
            }
            return options;
        }

        /// <summary>
        /// Copies an object's properties into an ordinal dictionary. A non-object throws, and a
        /// repeated property name makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, JsonElement> Fields(JsonElement obj) => obj
            .EnumerateObject().ToDictionary(p => p.Name, p => p.Value,
                StringComparer.Ordinal);
    }
}
