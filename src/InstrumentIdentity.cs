/*
 * Turns a Unity input device into an instrument family label and a 64-character hex key. Read maps
 * the layout to a family and returns default, with both values null, for unsupported layouts. It
 * then collects cleaned description strings, selected capability JSON fields and a filtered serial
 * into an array with fixed positions. That array is JSON-serialized and hashed with SHA-256.
 * Changing the field order, the field count or the cleaning rules changes every key.
 */
using System; using System.Text.Json; using System.Security.Cryptography;
using UnityEngine.InputSystem; using UnityEngine.InputSystem.Layouts;
namespace TourKeys;
// One physical instrument. This is a hardware fingerprint, never device.deviceId
// or an InputUser.
internal static class InstrumentIdentity {
    /// <summary>
    /// Checks run in order and the first match wins. Layouts outside these five families return
    /// null, and Read then skips the device.
    /// </summary>
    static string Family(string layout) {
        static bool Is(string l, string parent) => l == parent || InputSystem.IsFirstLayoutBasedOnSecond(l, parent);
        if (string.IsNullOrEmpty(layout)) return null;
        if (Is(layout, "Keyboard")) return "Keyboard";
        if (Is(layout, "MidiDevice")) return "MIDI Drums";
        if (Is(layout, "FiveFretGuitar")) return "Guitar";
        if (Is(layout, "FourLaneDrumkit")) return "Drum Kit";
        if (Is(layout, "Gamepad")) return "Controller";
        return null;
    }
    /// <summary>
    /// Null becomes an empty string, so " abc " and "ABC" compare equal.
    /// </summary>
    static string Clean(string text) => text?.Trim().ToUpperInvariant() ?? "";
    // Placeholder serials and serials made only of zeros, spaces, dashes or colons
    // count as missing.
    static string Serial(string value) {
        var serial = Clean(value);
        // Clean runs first, so "n/a " is caught as "N/A".
        if (serial is "UNKNOWN" or "DEFAULT" or "NONE" or "NULL" or "N/A" or "NOT AVAILABLE" or "") return "";
        // For example, "00:00-00" holds only filler characters and counts as missing, while "00A0"
        // is kept.
        foreach (var c in serial)
            if (c is not (' ' or '-' or '0' or ':')) return serial;
        return "";
    }
    /// <summary>
    /// A missing property, or a root that is not an object (which includes the default element left
    /// when parsing failed), gives an empty string. Strings are cleaned, numbers and booleans keep
    /// their raw JSON text such as 1118 or true, and arrays, objects and null give an empty string.
    /// </summary>
    static string Field(JsonElement root, string property) {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(property, out var value)) return "";
        return value.ValueKind switch {
            JsonValueKind.String => Clean(value.GetString()),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => ""
        };
    }
    /// <summary>
    /// If the 2 bit of the parsed flags is clear this gives "C", and if it is set it gives "W".
    /// Missing or non-integer flags give an empty string.
    /// </summary>
    static string XInputLink(JsonElement root) => int.TryParse(Field(root, "flags"), out var flags) ? (flags & 2) == 0 ? "C" : "W" : "";
    internal static (string Family, string Key) Read(InputDevice device) {
        var layout = device.layout;
        var family = Family(layout);
        if (family == null) return default;
        var description = device.description;
        var interfaceName = Clean(description.interfaceName);
        var capabilities = description.capabilities;
        JsonDocument capabilityDocument = null;
        // Capability text longer than 131072 characters, or text that is not valid JSON, leaves
        // the document null. Every Field call then returns an empty string.
        if (!string.IsNullOrWhiteSpace(capabilities) && capabilities.Length <= 131072)
            try { capabilityDocument = JsonDocument.Parse(capabilities); } catch (JsonException) { }
        // The using declaration accepts null and disposes the document when Read returns.
        using var capabilityDocumentDispose = capabilityDocument;
        var root = capabilityDocument?.RootElement ?? default;
        // Every position is always present, even when empty, so a missing field cannot shift a
        // later value into its slot.
        var key = new[] {
            // Canonical layout and backend interface.
            Clean(layout), interfaceName,
            // Human-readable device information.
            Clean(description.manufacturer), Clean(description.product),
            // Native USB/HID capability JSON. Missing fields stay missing.
            Field(root, "vendorId"), Field(root, "productId"), Field(root, "subType"),
            Field(root, "transport"), Field(root, "connectionType"), Field(root, "busType"),
            interfaceName == "XINPUT" ? XInputLink(root) : Field(root, "wireless"),
            family == "MIDI Drums" ? Field(root, "channel") : "",
            // Native serial number.
            Serial(description.serial)
        };
        // SHA-256 produces 32 bytes, which become 64 upper-case hex characters. This is exactly
        // the form InstrumentStore.Validate requires.
        return (family, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(key))));
    }
}
