// Stand-in for Vintage Story's Vintagestory.API.MathTools, written from the mod's calls; not the game.
namespace Vintagestory.API.MathTools;

public class Vec3d
{
    public double Y;
}

public record Vec3i(int X, int Z);

public class BlockPos(int x, int y, int z, int dimension)
{
    public int X = x, Y = y, Z = z, dimension = dimension;

    public void Set(int x, int y, int z) => (X, Y, Z) = (x, y, z);
}

public class BlockFacing
{
    // Convention of this stand-in: yaw in radians, 0 faces south (+Z),
    // π/2 east (+X), π north (-Z), 3π/2 west (-X).
    private static readonly BlockFacing[] Horizontals = { new(0, 1), new(1, 0), new(0, -1), new(-1, 0) };

    public readonly Vec3i Normali;

    private BlockFacing(int x, int z) => Normali = new Vec3i(x, z);

    public static BlockFacing HorizontalFromYaw(float yaw)
        => Horizontals[((int)Math.Round(yaw / (Math.PI / 2)) % 4 + 4) % 4];
}
