// Stand-in for Vintage Story's Vintagestory.API.Server, written from the mod's calls; not the game.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface ICoreServerAPI : ICoreAPI
{
}
