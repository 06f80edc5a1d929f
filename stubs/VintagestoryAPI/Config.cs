// Stand-in for Vintage Story's Vintagestory.API.Config, written from the mod's calls; not the game.
namespace Vintagestory.API.Config;

public static class Lang
{
    internal static readonly Dictionary<string, string> Texts = new();

    // The text for "domain:key", or the key itself where there is none.
    public static string Get(string key) => Texts.GetValueOrDefault(key, key);
}
