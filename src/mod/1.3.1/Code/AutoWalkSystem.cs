using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace CMMobility;

/// <summary>
/// Client-only auto-run. Press the hotkey once to start walking forward
/// hands-free, press again to start running, press a third time to stop.
///
/// Drives the local player entity's <see cref="EntityControls.Forward"/>
/// flag every 20 ms while auto-move is active. The native walk/run
/// physics (speed, climbing, swimming, stepping, animations, wetness) are
/// all reused unchanged from the base game; this system is just an input
/// source that synthesises forward+sprint over the player's manual input.
///
/// Cancellation: pressing the backward key or mounting something cancels
/// the auto-walk, and so does dying. Sideways/jump/sneak input is simply
/// ignored while auto-walking - the player still walks forward unless they
/// also press the backward key. While the game is paused or the player is
/// a spectator, auto-walk is suspended but stays on.
///
/// We deliberately do NOT consume mouse/swipe input because that would
/// kill head turning, tool use and mining while auto-walking, which makes
/// the feature useless.
/// </summary>
public class AutoWalkSystem : ModSystem
{
    /// <summary>
    /// The hotkey is registered under this code and its handler is attached to the same code, so
    /// both must change together.
    /// </summary>
    private const string HotkeyCode = "cmmobility-automove";

    /// <summary>
    /// Off is 0, so a new instance starts with auto-move off.
    /// </summary>
    private enum AutoMoveMode : byte
    {
        Off = 0,
        Walk,
        Run
    }

    private ICoreClientAPI? _capi;
    private AutoMoveMode _mode = AutoMoveMode.Off;
    private long _tickListenerId;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI capi)
    {
        _capi = capi;

        capi.Input.RegisterHotKey(
            HotkeyCode,
            Lang.Get("cmmobility:hotkey-automove"),
            GlKeys.O,
            HotkeyType.CharacterControls);

        capi.Input.SetHotKeyHandler(HotkeyCode, OnToggle);

        // Every 20 ms - controls.Forward sticks until we clear it, and
        // the physics tick re-reads it every game tick anyway.
        _tickListenerId = capi.Event.RegisterGameTickListener(OnTick, 20, 0);

        // Stopping on death avoids an awkward "auto-run into the void before
        // the respawn screen pops" feel.
        capi.Event.PlayerDeath += _ => SetMode(AutoMoveMode.Off, announce: false);
    }

    private bool OnToggle(KeyCombination _)
    {
        // Each press cycles Off, then Walk, then Run, then back to Off. Any other value also goes
        // to Off.
        var next = _mode switch
        {
            AutoMoveMode.Off => AutoMoveMode.Walk,
            AutoMoveMode.Walk => AutoMoveMode.Run,
            _ => AutoMoveMode.Off
        };

        SetMode(next, announce: true);
        // Returning true marks the key press as handled.
        return true;
    }

    private void SetMode(AutoMoveMode mode, bool announce)
    {
        _mode = mode;
        // OnTick only ever sets Forward and Sprint, so they must be cleared here or the player
        // keeps moving after auto-move ends. When there is no player entity yet, nothing is
        // cleared.
        if (mode == AutoMoveMode.Off && _capi?.World.Player?.Entity is { } entity)
            entity.Controls.Forward = entity.Controls.Sprint = false;

        // On death, announce is false, so the mode goes Off silently.
        if (!announce || _capi == null) return;

        var key = mode switch
        {
            AutoMoveMode.Walk => "cmmobility:automove-walk-on",
            AutoMoveMode.Run => "cmmobility:automove-run-on",
            _ => "cmmobility:automove-off"
        };

        _capi.ShowChatMessage(Lang.Get(key));
    }

    private void OnTick(float dt)
    {
        if (_mode == AutoMoveMode.Off || _capi == null) return;

        if (_capi.World.Player is not IClientPlayer player) return;
        if (player.Entity == null) return;

        // Paused and spectator return before touching controls and keep _mode, so auto-walk
        // resumes when the condition ends.
        if (_capi.IsGamePaused) return;                          // no walking through inventory/menu
        if (player.WorldData.CurrentGameMode == EnumGameMode.Spectator) return;
        if (player.Entity.MountedOn != null) { SetMode(AutoMoveMode.Off, announce: true); return; }

        var controls = player.Entity.Controls;
        // Backward is checked before Forward is forced, so holding back stops auto-walk on this
        // tick.
        if (controls.Backward) { SetMode(AutoMoveMode.Off, announce: true); return; }

        controls.Forward = true;
        // Walk mode never clears Sprint, so the player's own sprint input still works while
        // walking.
        if (_mode == AutoMoveMode.Run) controls.Sprint = true;
    }

    public override void Dispose()
    {
        // A listener id of 0 means nothing is registered, so a second Dispose does nothing.
        if (_capi != null && _tickListenerId != 0)
        {
            _capi.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = 0;
        }

        _mode = AutoMoveMode.Off;
        _capi = null;
    }
}
