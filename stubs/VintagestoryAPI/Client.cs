// Stand-in for Vintage Story's Vintagestory.API.Client, written from the mod's calls; not the game.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public enum GlKeys { O, W, S, LControl }
public enum HotkeyType { CharacterControls }

public class KeyCombination
{
}

public interface IClientPlayer : IPlayer
{
}

public interface ICoreClientAPI : ICoreAPI
{
    ClientInput Input { get; }
    bool IsGamePaused { get; }
    void ShowChatMessage(string message);
}

public class ClientInput
{
    public readonly Dictionary<string, GlKeys> HotKeys = new();
    public readonly Dictionary<string, Func<KeyCombination, bool>> Handlers = new();

    /// <summary>
    /// This stub drops name and type; the game shows the name in its controls.
    /// </summary>
    public void RegisterHotKey(string code, string name, GlKeys key, HotkeyType type) => HotKeys[code] = key;
    public void SetHotKeyHandler(string code, Func<KeyCombination, bool> handler) => Handlers[code] = handler;
}
