// Stand-in for Vintage Story's Vintagestory.API.Common.Entities, written from the mod's calls; not the game.
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace Vintagestory.API.Common.Entities;

public class Entity
{
    public GameWorld World = null!;
    public EntityPos Pos = new();
    public EntityProperties Properties = new();
    public EntityControls Controls = new();
    public BlockFacing? ClimbingOnFace;
    public bool CollidedVertically, OnGround, Swimming;
    /// <summary>
    /// Behaviours sit in a list on the entity; the game keeps them in its sided properties.
    /// </summary>
    public readonly List<EntityBehavior> Behaviors = new();

    public T? GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
}

public class EntityPlayer : Entity
{
    public object? MountedOn;
}

public class EntityProperties
{
    public bool CanClimb = true;
}

public class EntityControls
{
    public bool Forward, Backward, Sprint, IsClimbing;
}

public class EntityPos
{
    public double X, Y, Z, Yaw;
    public int Dimension;
    public Vec3d Motion = new();
}

public abstract class EntityBehavior(Entity entity)
{
    public Entity entity = entity;
}
