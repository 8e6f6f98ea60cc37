/*
 * Applies saved instrument calibration to local players when a highway controller initializes.
 * Install attaches Apply as a postfix to Initialize on three controller types. It logs and skips
 * any type whose method is missing or whose patch fails. Apply finds the player's device through
 * Device, looks up InstrumentStore.Offset, and writes the result into the engine config and the
 * highway's offset setting.
 */
using System; using System.Reflection; using HarmonyLib; using Il2CppInterop.Runtime.InteropTypes;
using RebirthClient.Common; using RebirthClient.Common.Input; using RebirthClient.Common.Players; using RebirthClient.Common.Visuals.Highway;
using RebirthClient.Gameplay.Controllers; using RebirthCommon.Engine; using RebirthCommon.Parsing; using UnityEngine; using UnityEngine.InputSystem;
namespace TourKeys;
internal static class InstrumentTiming {
    internal static void Install(Harmony harmony) { foreach (var type in new[] { typeof(FiveFretController), typeof(PadController), typeof(FourLaneDrumsController) }) try {
        var target = AccessTools.DeclaredMethod(type, "Initialize") ?? throw new MissingMethodException(type.FullName, "Initialize");
        harmony.Patch(target, postfix: new HarmonyMethod(typeof(InstrumentTiming), nameof(Apply)));
    } catch (Exception e) { Debug.LogWarning("Rebinding: instrument timing unavailable for " + type.Name + ". " + e.Message); } }
    // Resolve the player object, not InputManager's array index, because players can move between slots.
    internal static InputDevice Device(Player player, bool midi) {
        var local = player?.TryCast<LocalPlayer>();
        if (local?.Profile == null || local.Profile.IsBot) return null;
        var players = GlobalVariables.Players?._players; var input = GlobalVariables.Input;
        // Using the shorter array length keeps the index valid in both arrays.
        var count = Math.Min(players?.Length ?? 0, input?._playerInputs?.Length ?? 0);
        for (var i = 0; i < count; i++) { var slot = players[i];
            // The player is matched by object pointer to find its slot index. Drum controllers use
            // the MIDI device when that slot has a MIDI pairing.
            if (slot == null || slot.Pointer != local.Pointer) continue;
            var device = midi && input.HasMidiPairing(i) ? input.GetPlayerMidiDevice(i) : input.GetPlayerMainDevice(i);
            // A device that is not added is treated as no device.
            return device?.added == true ? device : null; }
        return null; }
    /// <summary>
    /// Skips when the fourth Initialize argument is true or the controller object is destroyed,
    /// which is checked through Unity's bool conversion.
    /// </summary>
    private static void Apply(HighwayController __instance, bool __3) { if (__3 || !__instance) return; try {
        var device = Device(__instance.Player, __instance.TryCast<FourLaneDrumsController>() != null);
        // A null offset leaves the game's own calibration untouched.
        if (device == null || InstrumentStore.Offset(device) is not { } ms) return;
        var config = __instance.EngineControl?.GetConfig();
        // Replays, bots and remote players keep their configured offset.
        if (config == null || config.IsReplay || config.IsBot || config.IsRemotePlayer) return;
        // For example, 25 ms becomes Microseconds for the config and 0.025 seconds for the highway
        // setting.
        var offset = Microseconds.FromMilliseconds(ms); config._InputOffset_k__BackingField = offset;
        var highway = __instance.Highway; if (highway) highway.InputOffsetSetting = offset.ToSeconds(); }
    catch (Exception e) { Debug.LogWarning("Rebinding: could not apply instrument timing. " + e.Message); } }
}
