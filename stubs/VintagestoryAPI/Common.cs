// Stand-in for Vintage Story's Vintagestory.API.Common, written from the mod's calls; not the game.
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Host;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server, Client }
public enum EnumGameMode { Survival, Spectator }
public enum EnumBlockMaterial { Air, Wood, Stone, Soil, Gravel, Sand }

public abstract class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide side) => true;
    public virtual double ExecuteOrder() => 0.1;
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void Dispose() { }
}

public interface ICoreAPI
{
    /// <summary>
    /// Here World is the host's concrete GameWorld; the game's ICoreAPI gives an IWorldAccessor
    /// interface instead.
    /// </summary>
    GameWorld World { get; }
    Logger Logger { get; }
    GameEvents Event { get; }
}

public interface IPlayer
{
    EntityPlayer Entity { get; }
    PlayerWorldData WorldData { get; }
}

public class PlayerWorldData
{
    public EnumGameMode CurrentGameMode;
}

public class AssetLocation(string path)
{
    public string Path = path;
}

public class SideFlags(params bool[] sides)
{
    public bool All => sides.All(solid => solid);
}

public class Block
{
    public int Id;
    public AssetLocation? Code;
    public bool Climbable;
    public EnumBlockMaterial BlockMaterial;
    public SideFlags SideSolid = new(true, true, true, true, true, true);

    public virtual bool IsClimbable(BlockPos pos) => Climbable;
}
