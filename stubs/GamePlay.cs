// Stand-in for the game's players, gameplay controllers, engine config and calibration screens
// (RebirthClient.Common.Players, Gameplay, Menu.Calibration, RebirthCommon). Not the game's code;
// written from the plug-in's calls.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RebirthClient.Common.Menu.Pages;
using RebirthClient.Common.Players;
using RebirthCommon.Engine;
using RebirthCommon.Parsing;
using UnityEngine;

namespace RebirthClient.Common.Players
{
    public class Profile : Il2CppSystem.Object
    {
        public bool IsBot { get; set; }
        public RebirthCommon.Info.Instrument Instrument { get; set; }
        public bool LeftyFlip { get; set; }
        /// <summary>The player's own input calibration in milliseconds.</summary>
        public int InputCalibrationMilliseconds { get; set; }
    }

    public class Player : Il2CppSystem.Object { public Profile Profile { get; set; } }
    public class LocalPlayer : Player { }

    public class PlayerManager : Il2CppSystem.Object { public Il2CppReferenceArray<Player> _players = new(4); }

    public static class PlayerExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetInputCalibrationMilliseconds(this Player player) => player.Profile.InputCalibrationMilliseconds;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetInputCalibration(this Player player) => player.Profile.InputCalibrationMilliseconds / 1000.0;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInputCalibrationMilliseconds(this Player player, int milliseconds) => player.Profile.InputCalibrationMilliseconds = milliseconds;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInputCalibration(this Player player, double seconds) => player.Profile.InputCalibrationMilliseconds = (int)Math.Round(seconds * 1000);
    }
}

namespace RebirthCommon.Parsing
{
    public readonly struct Microseconds
    {
        public Microseconds(long value) => Value = value;
        public long Value { get; }
        public static Microseconds FromMilliseconds(double milliseconds) => new((long)Math.Round(milliseconds * 1000));
        public double ToSeconds() => Value / 1_000_000.0;
    }
}

namespace RebirthCommon.Engine
{
    public class EngineConfig : Il2CppSystem.Object
    {
        public bool IsReplay { get; set; }
        public bool IsBot { get; set; }
        public bool IsRemotePlayer { get; set; }
        public Microseconds _InputOffset_k__BackingField;
        public Microseconds InputOffset => _InputOffset_k__BackingField;
    }

    public class EngineControl : Il2CppSystem.Object
    {
        public EngineConfig Config { get; set; } = new();
        public EngineConfig GetConfig() => Config;
    }
}

namespace RebirthClient.Common.Visuals.Highway
{
    public class Highway : MonoBehaviour { public double InputOffsetSetting { get; set; } }

    public class HighwayController : MonoBehaviour
    {
        public Player Player { get; private set; }
        public EngineControl EngineControl { get; private set; }
        public Highway Highway { get; private set; }
        /// <summary>Takes the player, the engine and the highway; a preview skips player settings.</summary>
        public virtual void Initialize(Player player, EngineControl engine, Highway highway, bool preview)
        {
            Player = player; EngineControl = engine; Highway = highway;
            var offset = Microseconds.FromMilliseconds(player.GetInputCalibrationMilliseconds());
            engine.GetConfig()._InputOffset_k__BackingField = offset;
            if (highway) highway.InputOffsetSetting = offset.ToSeconds();
        }
    }
}

namespace RebirthClient.Gameplay.Controllers
{
    using RebirthClient.Common.Visuals.Highway;

    public class FiveFretController : HighwayController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(Player player, EngineControl engine, Highway highway, bool preview) => base.Initialize(player, engine, highway, preview);
    }
    public class PadController : HighwayController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(Player player, EngineControl engine, Highway highway, bool preview) => base.Initialize(player, engine, highway, preview);
    }
    public class FourLaneDrumsController : HighwayController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(Player player, EngineControl engine, Highway highway, bool preview) => base.Initialize(player, engine, highway, preview);
    }
}

namespace RebirthClient.Menu.Calibration
{
    public enum DeviceTypeForCalibration { Keyboard, Controller, Midi, Gamepad = Controller, MIDI = Midi }

    public class InputDeviceCalibrationAdjust : MonoBehaviour
    {
        public Player _inputTestingPlayer;
        public DeviceTypeForCalibration _deviceType;
        public Microseconds _lastLatencyResult;
        public InputCalibrationMenu _menu;
        /// <summary>Saves the measured latency as the testing player's calibration.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StoreResults() => _inputTestingPlayer.SetInputCalibration(_lastLatencyResult.ToSeconds());
    }

    public class CalibrationTab : MonoBehaviour
    {
        public Player Player { get; set; }
        public DeviceTypeForCalibration DeviceType { get; set; }
        public InputDeviceCalibrationAdjust Adjust { get; set; }
        public bool Selected { get; private set; }
        public Player GetPlayer() => Player;
        public void Focus() { }
        public void SelectTab() { foreach (var tab in Adjust._menu._tabs) tab.Selected = tab == this; }
    }

    public class InputCalibrationMenu : MonoBehaviour
    {
        public Page _page;
        public Il2CppSystem.Collections.Generic.List<CalibrationTab> _tabs = new();
    }
}

namespace RebirthClient.Audio { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class AudioPlaceholder { } }
namespace RebirthClient.Game.Gameplay.Lanes { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class LanesPlaceholder { } }
namespace RebirthClient.Localization { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class LocalizationPlaceholder { } }
namespace RebirthClient.Menu.Masks { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class MasksPlaceholder { } }
namespace RebirthClient.Menu.Instruments { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class InstrumentsPlaceholder { } }
namespace RebirthClient.Profile { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class ProfilePlaceholder { } }
namespace RebirthCommon.Common.Json { /** <summary>The plug-in imports this namespace; nothing in it is called.</summary> */ public static class JsonPlaceholder { } }
