/*
 * Redirects the game's input-calibration reads and writes to a stored per-device offset for each
 * player's current instrument, and falls back to the game's own value when the store has none for
 * that device. Harmony prefixes on the PlayerExtensions calibration methods, the settings panel's
 * adjust handler and StoreWizard all pass milliseconds to Route, which validates, rounds and saves
 * the value and records a warning instead of throwing. Writes and panel openings only set a
 * refresh flag. Tick then resyncs the sliders and labels of registered panels, updates the
 * settings entry and shows the pending warning once. The thread-static Native flag lets
 * PlayerTiming read the unredirected value through the same patched getter.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using RebirthClient.Common;
using RebirthClient.Common.Players;
using RebirthClient.Common.Menu.PlayerPanels;
using RebirthClient.Common.Menu.Settings;
using RebirthClient.Menu.Calibration;
using RebirthCommon.Info;

namespace TourKeys
{
    /// <summary>Keeps calibration interactions explicitly per instrument.</summary>
    internal static class CalibrationSync
    {
        /// <summary>
        /// While true on the current thread, Active returns null, so every prefix here lets the
        /// game's original method run.
        /// </summary>
        [ThreadStatic]
        internal static bool Native;
        /// <summary>
        /// One slot per player index 0–3. PanelOpened fills a slot, and Tick clears it once that
        /// panel is destroyed or inactive.
        /// </summary>
        private static readonly AdvancedSettingsPanelMenu[] panels = new AdvancedSettingsPanelMenu[4];
        /// <summary>
        /// Several changes before the next Tick cause only one refresh.
        /// </summary>
        private static bool refresh;
        /// <summary>
        /// Holds at most one pending message, so a later problem overwrites an earlier one that has
        /// not been shown yet.
        /// </summary>
        private static string warning;

        internal static void Install(Harmony h)
        {
            void Before(string method, string handler) => h.Patch(
                AccessTools.DeclaredMethod(typeof(PlayerExtensions), method),
                prefix: new(typeof(CalibrationSync), handler));

            Before("GetInputCalibrationMilliseconds", nameof(ReadMs));
            Before("GetInputCalibration", nameof(ReadSeconds));
            Before("SetInputCalibrationMilliseconds", nameof(WriteMs));
            Before("SetInputCalibration", nameof(WriteSeconds));
            foreach (var method in new[] { "OnInitialize", "OnRefresh" })
                h.Patch(
                    AccessTools.DeclaredMethod(typeof(AdvancedSettingsPanelMenu), method),
                    postfix: new(typeof(CalibrationSync), nameof(PanelOpened)));
            // Adjust treats this handler's int argument as milliseconds.
            h.Patch(
                AccessTools.DeclaredMethod(
                    typeof(AdvancedSettingsPanelMenu), "_OnInitialize_b__3_2"),
                prefix: new(typeof(CalibrationSync), nameof(Adjust)));
        }

        /// <summary>Reads the game's original global timing, even while routed.</summary>
        internal static int PlayerTiming(Player player)
        {
            // Saving and restoring the previous flag keeps nested calls correct, and the finally
            // block restores it even if the getter throws.
            bool before = Native;
            Native = true;
            try
            {
                return player.GetInputCalibrationMilliseconds();
            }
            finally
            {
                Native = before;
            }
        }

        /// <summary>The instrument whose device-specific timing applies now.</summary>
        private static InputDevice Active(Player player)
        {
            if (Native || player == null) return null;
            try
            {
                var instrument = player.Profile?.Instrument;
                // A missing profile, Vocals and Harmony have no per-device timing, so the game's
                // value applies to them.
                if (instrument is null or Instrument.Vocals or Instrument.Harmony) return null;
                // The flag is true only for DrumsPro and GuitarPro.
                return InstrumentTiming.Device(
                    player, instrument is Instrument.DrumsPro or Instrument.GuitarPro);
            }
            catch (Exception)
            {
                // Any failure while resolving the device falls back to the game's own timing.
                return null;
            }
        }

        private static bool ReadMs(Player __0, ref int __result)
        {
            var value = InstrumentStore.Offset(Active(__0));
            // Null means the store holds no offset for this device, and returning true runs the
            // original getter.
            if (value == null) return true;
            __result = value.Value;
            return false;
        }

        private static bool ReadSeconds(Player __0, ref double __result)
        {
            var value = InstrumentStore.Offset(Active(__0));
            if (value == null) return true;
            // For example, a stored 35 ms is returned as 0.035 s.
            __result = value.Value / 1000.0;
            return false;
        }

        private static bool WriteMs(Player __0, int __1) => Route(Active(__0), __1);
        /// <summary>
        /// For example, 0.035 s becomes 35.0 ms before Route checks the range.
        /// </summary>
        private static bool WriteSeconds(Player __0, double __1) => Route(Active(__0), __1 * 1000.0);

        /// <summary>Stores a calibration wizard result for the tested device.</summary>
        internal static bool StoreWizard(InputDeviceCalibrationAdjust test)
        {
            var player = test._inputTestingPlayer;
            var type = test._deviceType;
            // Other device types return true, so the game keeps the wizard result itself.
            if (type is not (DeviceTypeForCalibration.Gamepad or DeviceTypeForCalibration.MIDI)) return true;
            var device = InstrumentTiming.Device(player, type == DeviceTypeForCalibration.MIDI);
            if (type == DeviceTypeForCalibration.MIDI &&
                device?.TryCast<Minis.MidiDevice>() == null) return true;
            return Route(device, test._lastLatencyResult.ToSeconds() * 1000.0);
        }

        private static bool Route(InputDevice device, double milliseconds)
        {
            var current = InstrumentStore.Offset(device);
            // Returning true lets the game's setter save its global value.
            if (current == null) return true;

            // This is set before validation so that a rejected or failed write still resyncs the
            // slider to the stored value.
            Changed();
            // The small tolerance lets 999.00005 pass and round to 999. NaN and infinities are
            // rejected.
            if (!double.IsFinite(milliseconds) || milliseconds is < -0.0001 or > 999.0001)
            {
                warning = "Timing was not saved. Choose a value from 0 to 999 ms.";
                return false;
            }

            // For example, 12.5 becomes 13.
            var value = (int)Math.Round(milliseconds, MidpointRounding.AwayFromZero);
            if (current == value) return false;
            try
            {
                // If there are any candidates, the write is refused until an instrument name is
                // chosen.
                if (InstrumentStore.Candidates(device).Length > 0)
                {
                    warning = "Choose the instrument’s name in Settings → Controls → " +
                        "Instrument Calibration before changing its shared timing.";
                    return false;
                }
                InstrumentStore.SetOffset(device, value);
            }
            catch (Exception e)
            {
                warning = "Could not save the new timing. Check the Rebinding configuration folder. " +
                    "The previous timing is still active.";
                Debug.LogWarning("Rebinding: failed to save instrument timing. " + e.Message);
            }
            // Every path after the stored-offset check returns false, so the game's setter never
            // runs for such a device, even when the value is rejected.
            return false;
        }

        internal static void Changed() => refresh = true;

        private static bool Adjust(AdvancedSettingsPanelMenu __instance, int __0)
        {
            Changed();
            return Route(Active(__instance.Player), __0);
        }

        private static void PanelOpened(AdvancedSettingsPanelMenu __instance)
        {
            // The bool check on a Unity object also catches destroyed instances.
            if (!__instance || __instance.Player == null) return;
            var index = __instance.PlayerIndex;
            // The uint cast turns a negative index into a large number, so one comparison rejects
            // both negatives and indexes of 4 or more.
            if ((uint)index >= (uint)panels.Length) return;
            panels[index] = __instance;
            Changed();
            // Only the label is set here, and the slider moves on the next Tick because Changed
            // was called.
            try { UpdatePanel(__instance, labelOnly: true); }
            catch (Exception e) { Debug.LogWarning("Rebinding: could not initialize timing label. " + e.Message); }
        }

        private static void UpdatePanel(AdvancedSettingsPanelMenu panel, bool labelOnly = false)
        {
            var slider = panel._inputCalibrationSlider;
            if (!slider || panel.Player == null) return;
            var device = Active(panel.Player);
            var value = InstrumentStore.Offset(device);
            if (!labelOnly)
            {
                // Without a stored offset, the slider shows the game's global value read through
                // PlayerTiming.
                var shown = value ?? PlayerTiming(panel.Player);
                if (slider.Value != shown) slider.SetValueWithoutNotify(shown);
            }
            var label = slider.GetComponent<SettingFieldLocalizer>()?._nameText;
            // The fallback takes the first text under the slider that is not its value text,
            // compared by native pointer.
            if (!label)
                foreach (var text in slider.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    if (text.Pointer != slider._valueText?.Pointer) { label = text; break; }
            if (!label) return;
            // "Player" marks the game's shared timing rather than an instrument's stored timing.
            var name = value == null ? "Player" : InstrumentStore.Name(device);
            TimingLabel.Show(panel.PlayerIndex, label, slider, name);
        }

        internal static void Tick()
        {
            TimingLabel.Tick();
            // TimingLabel still ticks on every call, even when there is nothing to refresh.
            if (!refresh) return;
            refresh = false;
            try
            {
                for (int i = 0; i < panels.Length; i++)
                {
                    var panel = panels[i];
                    // Panels that are destroyed or hidden are dropped, so they are not updated
                    // again.
                    if (!panel || !panel.isActiveAndEnabled) { panels[i] = null; continue; }
                    UpdatePanel(panel);
                }
                SettingsEntry.UpdatePlayers();
                if (warning == null) return;
                var message = warning;
                // Clearing the warning before showing it means each message appears only once.
                warning = null;
                SettingsEntry.TimingWarning(message);
            }
            catch (Exception e)
            {
                // The refresh flag is already cleared, so a failed refresh is not retried until
                // the next Changed call.
                Debug.LogWarning("Rebinding: could not refresh timing. " + e.Message);
            }
        }
    }
}
