/*
 * Keeps the saved instrument list from Instruments.json and a session map from live devices to
 * connections. Refresh loads the profile once and reads every added device's family and key. It
 * reuses connections that still match, groups them by key, and has Resolve assign saved entries,
 * creating entries when there are too few. The queries look a device up by its pointer. Match,
 * Rename and SetOffset edit entries, and Rename and SetOffset undo their edit if saving fails. A
 * load failure switches to read-only mode, where Refresh never saves and edits are refused.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic;
using System.IO; using System.Linq; using BepInEx; using UnityEngine;
using UnityEngine.InputSystem; using UnityEngine.InputSystem.Utilities;
namespace TourKeys;
internal static class InstrumentStore {
    private sealed class Profile { public int Version { get; set; } public List<Entry> Instruments { get; set; } }
    private sealed class Entry { public string Key { get; set; } public string Name { get; set; } public int? Milliseconds { get; set; } }
    private sealed class Connection {
        /// <summary>
        /// Selected is the saved entry in use, and Confirmed keeps that choice through later
        /// Resolve calls. Shared holds an offset that all unclaimed entries agree on. Conflict
        /// marks an unmatched peer whose candidate offsets disagree.
        /// </summary>
        internal string Family, Key; internal int DeviceId; internal Entry Selected; internal int? Shared; internal bool Conflict, Confirmed;
    }
    private const int Limit = 256, NameLimit = 32;
    private static readonly ProfileFile<Profile> file = new(Path.Combine(Paths.ConfigPath, "StageTourRebinding", "Instruments.json"));
    private static readonly StringComparer names = StringComparer.OrdinalIgnoreCase;
    private static Profile profile;
    // Active connections are keyed by Unity IL2CPP object identity.
    private static readonly Dictionary<nint, Connection> active = new();
    /// <summary>
    /// dirty is set when Resolve adds entries and cleared by a successful Save.
    /// </summary>
    private static bool readOnly, dirty;
    static bool ValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= NameLimit && name == name.Trim() &&
        // Reject line/paragraph/format characters, not only Unity rich-text delimiters.
        !name.Any(c => c is '<' or '>' || char.IsControl(c) || char.GetUnicodeCategory(c) is
            System.Globalization.UnicodeCategory.LineSeparator or System.Globalization.UnicodeCategory.ParagraphSeparator or
            System.Globalization.UnicodeCategory.Format);
    /// <summary>
    /// The file must be version 1 with at most 256 rows. Each row needs a 64-character upper-case
    /// hex key, a valid name that is unique ignoring case, and an offset that is null or from 0 to
    /// 999. Any breach throws, and Save checks the same rules again before writing.
    /// </summary>
    private static void Validate(Profile data) {
        if (data.Version != 1 || data.Instruments == null || data.Instruments.Count > Limit)
            throw new InvalidDataException("Unsupported instrument file.");
        var used = new HashSet<string>(names);
        foreach (var row in data.Instruments)
            if (row == null || row.Key?.Length != 64 || row.Key.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F')))
                || !ValidName(row.Name) || !used.Add(row.Name) || row.Milliseconds is < 0 or > 999) throw new InvalidDataException("Invalid instrument or calibration.");
    }
    private static void Load() {
        // Loads only once per session. Any exception leaves readOnly set and falls back to an
        // empty list.
        if (profile != null) return;
        try { profile = file.Load(Validate, _ => Debug.LogWarning("Rebinding: restored Instruments.json from its backup.")); }
        catch { readOnly = true; Debug.LogWarning("Rebinding: could not read Instruments.json. Using game calibration and leaving the files untouched."); }
        profile ??= new Profile { Version = 1, Instruments = new List<Entry>() };
    }
    private static void Save() {
        // Any failure is wrapped in an InvalidOperationException with a message fit for display.
        // Refresh logs it, and Change undoes its edit.
        try { file.Save(profile, Validate, () => { }, () => { }); dirty = false; }
        catch (Exception e) { throw new InvalidOperationException("Could not save Instruments.json. Check the config folder and available space.", e); }
    }
    /// <summary>
    /// Returns the first unused name, compared ignoring case. For example, Keyboard tries
    /// "Keyboard" and then "Keyboard 2", while Guitar starts at "Guitar 1".
    /// </summary>
    private static string NextName(string family) {
        for (var n = 1; ; n++) { var candidate = n == 1 && family == "Keyboard" ? family : family + " " + n;
            if (!profile.Instruments.Any(row => names.Equals(row.Name, candidate))) return candidate; }
    }
    /// <summary>
    /// All peers share one key. Entries are created until there is one per peer or the Limit is
    /// reached. For example, two identical guitars with no saved rows get new rows "Guitar 1" and
    /// "Guitar 2" and are both confirmed.
    /// </summary>
    private static void Resolve(List<Connection> peers) {
        var first = peers[0];
        foreach (var peer in peers) { peer.Shared = null; peer.Conflict = false; }
        var matches = profile.Instruments.FindAll(row => row.Key == first.Key);
        var firstContact = matches.Count == 0;
        while (matches.Count < peers.Count && profile.Instruments.Count < Limit) {
            var row = new Entry { Key = first.Key, Name = NextName(first.Family) };
            matches.Add(row); profile.Instruments.Add(row); dirty = true;
        }
        // When the Limit stops creation, unconfirmed peers stay unmatched. Offset then returns
        // null for them and Name returns the family.
        if (matches.Count < peers.Count) { foreach (var peer in peers) if (!peer.Confirmed) peer.Selected = null; return; }
        if (firstContact) {
            // Accept the new connections together, including settings already saved.
            for (var i = 0; i < peers.Count; i++) { peers[i].Selected = matches[i]; peers[i].Confirmed = true; }
            return;
        }
        // After the loop there are at least as many matches as peers, so a single match means a
        // single peer. It is selected without being confirmed.
        if (matches.Count == 1) { first.Selected = matches[0]; return; }
        // Pairs: keep completed matches stable; offer only the unclaimed saved
        // instrument to a newly added peer. Do not guess otherwise.
        foreach (var peer in peers) if (peer.Confirmed) matches.Remove(peer.Selected);
        else peer.Selected = null;
        // For example, with saved rows Guitar 1 and Guitar 2, a confirmed peer keeps Guitar 1 and
        // a newly added guitar receives Guitar 2.
        if (matches.Count == 1 && peers.Count(p => p.Selected == null) == 1) {
            var unpaired = peers.First(p => p.Selected == null);
            unpaired.Selected = matches[0]; unpaired.Confirmed = true; return;
        }
        if (matches.Count == 0) return;
        // The remaining entries are unclaimed. If they all agree, for example 20 and 20 or null
        // and null, each unmatched peer gets Shared. Offsets of 20 and null set Conflict instead,
        // so NeedsMatch is true until Match is called.
        var common = matches[0].Milliseconds;
        var conflict = matches.Any(row => row.Milliseconds != common);
        foreach (var peer in peers) if (peer.Selected == null) {
            peer.Conflict = conflict; if (!conflict) peer.Shared = common;
        }
    }
    internal static void Refresh() {
        Load();
        // On any exception active ends empty, so every query reports the device as unknown and
        // Offset returns null.
        try {
            var devices = InputSystem.devices;
            var detected = new Dictionary<nint, Connection>();
            for (var i = 0; i < devices.Count; i++) { var device = devices[i]; if (device == null || !device.added) continue;
                var (family, key) = InstrumentIdentity.Read(device); if (key == null) continue;
                // A connection is reused only when the pointer, device id and key all still match,
                // which keeps Selected and Confirmed across refreshes.
                if (!active.TryGetValue(device.Pointer, out var peer) || peer.DeviceId != device.deviceId || peer.Key != key) peer = new Connection { DeviceId = device.deviceId, Key = key, Family = family };
                detected[device.Pointer] = peer; }
            active.Clear();
            foreach (var group in detected.Values.GroupBy(d => d.Key)) Resolve(group.ToList());
            foreach (var pair in detected) active.Add(pair.Key, pair.Value);
        } catch (Exception e) { active.Clear(); Debug.LogWarning("Rebinding: instrument detection failed. Using game calibration. " + e.GetType().Name); return; }
        // Saves only when new entries were added and the file was readable. A failure to save is
        // logged, not thrown.
        if (!dirty || readOnly) return;
        try { Save(); } catch (InvalidOperationException e) { Debug.LogWarning("Rebinding: " + e.Message); }
    }
    /// <summary>
    /// After removal, Offset, Name and Known report the device as unknown until a Refresh detects
    /// it again.
    /// </summary>
    internal static void Lost(InputDevice device) { if (device == null) return; try {
        active.Remove(device.Pointer); }
        // Ignore a queued disconnect for an object that can no longer be read.
        catch (Exception) { }
    }
    private static Connection Find(InputDevice device) { if (device == null) return null;
        try { return active.TryGetValue(device.Pointer, out var peer) ? peer : null; }
        // Pointer throws if this Il2CppObject is gone. A later Refresh removes that stale connection.
        catch (Exception) { return null; } }
    /// <summary>
    /// Uses the matched entry's offset, then the shared offset, and otherwise returns null, which
    /// leaves the game's calibration in place.
    /// </summary>
    internal static int? Offset(InputDevice device) {
        var peer = Find(device);
        return peer?.Selected?.Milliseconds ?? peer?.Shared;
    }
    internal static bool Known(InputDevice device) => Find(device) != null;
    internal static bool NeedsMatch(InputDevice device) => Find(device)?.Conflict == true;
    internal static string Name(InputDevice device) { var peer = Find(device); return peer?.Selected?.Name ?? peer?.Family; }
    /// <summary>
    /// An entry is offered only for the same key and only while no active connection has selected
    /// it.
    /// </summary>
    private static bool Available(Entry row, Connection connection) => row.Key == connection.Key && !active.Values.Any(peer => peer.Selected == row);
    /// <summary>
    /// Returns an empty array for unknown or already matched devices and in read-only mode.
    /// </summary>
    internal static string[] Candidates(InputDevice device) { var connection = Find(device); if (connection == null || connection.Selected != null || readOnly) return Array.Empty<string>();
        return profile.Instruments.Where(row => Available(row, connection)).Select(row => row.Name).ToArray(); }
    private static Connection Require(InputDevice device) { if (readOnly) throw new InvalidOperationException("Instruments.json could not be read. Check the file and its backup."); return Find(device) ?? throw new InvalidOperationException("This instrument is no longer connected."); }
    /// <summary>
    /// Resolve runs again for the same key group, so a single remaining peer may be paired
    /// automatically and Shared or Conflict are recomputed.
    /// </summary>
    internal static void Match(InputDevice device, string savedName) { var connection = Require(device); if (connection.Selected != null) throw new InvalidOperationException("This instrument is already matched.");
        var row = profile.Instruments.Find(r => names.Equals(r.Name, savedName) && Available(r, connection)) ?? throw new InvalidOperationException("That saved instrument is no longer available.");
        connection.Selected = row; connection.Confirmed = true; Resolve(active.Values.Where(peer => peer.Key == connection.Key).ToList()); }
    private static void Change(InputDevice device, Action<Entry> edit) { var connection = Require(device); var row = connection.Selected ?? throw new InvalidOperationException("Choose a saved instrument first.");
        // Saves when entries are pending or the name or offset changed. Any exception, whether
        // from the edit or from Save, restores the old name and offset before it is rethrown.
        // Confirmed is set only after success.
        var old = row.Name; var oldMs = row.Milliseconds; try { edit(row); if (dirty || old != row.Name || row.Milliseconds != oldMs) Save(); connection.Confirmed = true; } catch { row.Name = old; row.Milliseconds = oldMs; throw; } }
    /// <summary>
    /// Trimming before validation turns " Bass " into "Bass".
    /// </summary>
    internal static void Rename(InputDevice device, string name) { name = name?.Trim(); if (!ValidName(name)) throw new ArgumentException("Enter a name of 1–32 characters without markup or line breaks.");
        Change(device, row => { if (profile.Instruments.Any(other => other != row && names.Equals(other.Name, name))) throw new ArgumentException("Another instrument already uses that name."); row.Name = name; }); }
    /// <summary>
    /// Null clears the calibration. The 0 to 999 range matches the range Validate enforces.
    /// </summary>
    internal static void SetOffset(InputDevice device, int? ms) { if (ms is < 0 or > 999) throw new ArgumentException("Choose a calibration from 0 to 999 ms."); Change(device, row => row.Milliseconds = ms); }
}
