// Stand-in for Vintage Story's Vintagestory.GameContent physics behaviour, written from the mod's calls; not the game.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

public class EntityBehaviorControlledPhysics(Entity entity) : EntityBehavior(entity)
{
    public const double ClimbSpeed = 0.04;

    public float StepHeight = 0.6f;
    public float stepUpSpeed = 0.07f;

    // The physics' plain climb test: a climbable block in the body or one
    // block ahead starts a climb, and moving forward rises at ClimbSpeed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyTests(EntityPos pos, EntityControls controls)
    {
        var facing = BlockFacing.HorizontalFromYaw((float)pos.Yaw);
        var accessor = entity.World.BlockAccessor;
        var body = new BlockPos((int)pos.X, (int)pos.Y, (int)pos.Z, pos.Dimension);
        var ahead = new BlockPos(body.X + facing.Normali.X, body.Y, body.Z + facing.Normali.Z, pos.Dimension);

        controls.IsClimbing = entity.Properties.CanClimb
            && (accessor.GetBlock(body).IsClimbable(body) || accessor.GetBlock(ahead).IsClimbable(ahead));
        entity.ClimbingOnFace = controls.IsClimbing ? facing : null;
        if (controls.IsClimbing && controls.Forward) pos.Motion.Y = ClimbSpeed;
    }
}
