using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace CMMobility;

public class CMMobilityModSystem : ModSystem
{
    private const string HarmonyId = "zenmelor.cmmobility";
    /// <summary>
    /// Just over one block, so full one-block ledges can be stepped onto.
    /// </summary>
    private const float BoostedStepHeight = 1.01f;
    private const float BoostedStepUpSpeed = 0.5f;

    private Harmony? _harmony;

    // Block-id sets used at climb-test time, gathered in AssetsFinalize
    // once all blocks are registered.
    //   TreeBlockIds: trunks whose Climbable was switched on at load.
    //   RockBlockIds: stone/soil/gravel/sand variants whose Climbable was
    //   switched on at load.
    internal static readonly HashSet<int> TreeBlockIds = new();
    internal static readonly HashSet<int> RockBlockIds = new();

    /// <summary>
    /// Sets this system's place in the load order relative to other mod systems.
    /// </summary>
    public override double ExecuteOrder() => 0.5;

    public override void Start(ICoreAPI api)
    {
        // Skip patching if patches under this Harmony id are already in
        // place, so the behavior patches are never applied twice.
        if (!Harmony.HasAnyPatches(HarmonyId))
        {
            // When patches under this id already exist, _harmony stays null, and Dispose leaves
            // those patches alone.
            _harmony = new Harmony(HarmonyId);
            _harmony.PatchAll(typeof(CMMobilityModSystem).Assembly);
        }
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        // The same values are assigned on every call, so reaching the server through both join
        // events is harmless.
        capi.Event.PlayerEntitySpawn += player => ApplyStepHeight(player?.Entity);
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        sapi.Event.PlayerJoin += player => ApplyStepHeight(player?.Entity);
        sapi.Event.PlayerNowPlaying += player => ApplyStepHeight(player?.Entity);
    }

    private static void ApplyStepHeight(Entity? entity)
    {
        if (entity == null) return;

        // Entities without controlled physics are left unchanged.
        var behavior = entity.GetBehavior<EntityBehaviorControlledPhysics>();
        if (behavior != null)
        {
            behavior.StepHeight = BoostedStepHeight;

            // Raising the step-up speed makes one-block ledges feel less
            // springy without changing vertical climbing.
            behavior.stepUpSpeed = BoostedStepUpSpeed;
        }
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        // The sets are static and outlive a world, so they are emptied before being rebuilt.
        TreeBlockIds.Clear();
        RockBlockIds.Clear();

        int treeCount = 0;
        int rockCount = 0;

        // Iterate every registered block, classify, and flip Climbable on
        // the recognised categories. The patch downstream keys off these
        // markers to tell tree walls from rock walls.
        foreach (var block in api.World.Blocks)
        {
            // Id 0 and code-less blocks are skipped. ClassifyBlock also treats them as None.
            if (block?.Code == null || block.Id == 0) continue;

            var path = block.Code.Path;

            if (IsNaturalTrunkPath(path))
            {
                block.Climbable = true;
                TreeBlockIds.Add(block.Id);
                treeCount++;
                // Trunks are matched first and skip the rock test, so a block never lands in both
                // sets.
                continue;
            }

            // Natural-wall climb: stone, soil, gravel or sand blocks whose
            // sides are all solid.
            if (IsRockClimbMaterial(block.BlockMaterial) && block.SideSolid.All)
            {
                block.Climbable = true;
                RockBlockIds.Add(block.Id);
                rockCount++;
            }
        }

        api.Logger.Notification(
            "BRIVABEX Climb: enabled climbing on {0} tree trunk(s) and {1} rock/soil/gravel/sand variant(s).",
            treeCount,
            rockCount);
    }

    public override void Dispose()
    {
        // A server restart should not leave a stale harmony patchset
        // registered against the .NET process, because the next world's
        // AssetsFinalize will rebuild the id sets and ApplyTests would
        // otherwise be patched twice.
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;

        TreeBlockIds.Clear();
        RockBlockIds.Clear();
    }

    /// <summary>
    /// Tree and Rock come only from the id sets. Vanilla is any other real block, climbable or not.
    /// </summary>
    internal enum WallKind : byte
    {
        None = 0,
        Vanilla = 1,
        Tree = 2,
        Rock = 3
    }

    internal static bool IsRockClimbMaterial(EnumBlockMaterial material)
        => material is EnumBlockMaterial.Stone
            or EnumBlockMaterial.Soil
            or EnumBlockMaterial.Gravel
            or EnumBlockMaterial.Sand;

    /// <summary>
    /// The comparison is ordinal and case-sensitive. The trailing hyphen is part of each prefix, so
    /// "log-resin-" does not match "log-resinharvested-x", and that prefix needs its own entry.
    /// </summary>
    internal static bool IsNaturalTrunkPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;

        // Path-prefix match on natural trunk blocks. Covers:
        //
        //   log-grown-<subtype>-<axis>          full straight trunks
        //   logsection-grown-<...>              trunk section blocks
        //   lognarrow-grown-<subtype>-<axis>    narrow logs
        //   log-resin-<subtype>-<axis>          resin-bleeding variants
        //   log-resinharvested-<subtype>-<axis> post-harvest resin variants
        return  path.StartsWith("log-grown-",        System.StringComparison.Ordinal)
             || path.StartsWith("logsection-grown-", System.StringComparison.Ordinal)
             || path.StartsWith("lognarrow-grown-",  System.StringComparison.Ordinal)
             || path.StartsWith("log-resin-",        System.StringComparison.Ordinal)
             || path.StartsWith("log-resinharvested-", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Until AssetsFinalize fills the sets, every real block classifies as Vanilla. Callers check
    /// IsClimbable first, because Vanilla alone does not mean climbable.
    /// </summary>
    internal static WallKind ClassifyBlock(Block? block)
    {
        if (block == null || block.Id == 0 || block.Code == null) return WallKind.None;
        int id = block.Id;
        if (TreeBlockIds.Contains(id)) return WallKind.Tree;
        if (RockBlockIds.Contains(id)) return WallKind.Rock;
        return WallKind.Vanilla;
    }

    // Wall-type classification on a 2-block stance.
    //
    // A climb candidate has TWO climbable blocks: one at face-level (pos.Y)
    // and one at the upper-body level (pos.Y + 1).
    //
    // The contract:
    //   1. a vanilla climbable overlapping either stance block wins outright;
    //   2. otherwise the blocks one step ahead along the facing must both be
    //      the same wall kind (Tree+Tree or Rock+Rock);
    //   3. while already climbing, a matching block below the forward
    //      face-level block keeps the tree/rock climb going;
    //   4. a vanilla climbable ahead on either level falls back to vanilla.
    internal static WallKind ResolveClimbKind(Entity entity, EntityPos pos)
    {
        // Yaw is snapped to one of the four horizontal faces, so only a straight-ahead block is
        // tested.
        var facing = BlockFacing.HorizontalFromYaw((float)pos.Yaw);

        var accessor = entity.World.BlockAccessor;
        // The casts truncate toward zero. For example, X = 2.7 gives 2 and X = -0.5 gives 0.
        int x = (int)pos.X;
        int z = (int)pos.Z;
        int yFace = (int)pos.Y;
        int yUpper = yFace + 1;

        // Step 1 - block-level "body in climbable" test for both stance
        // blocks, vanilla climbables only.
        var blockPos = new BlockPos(x, yFace, z, pos.Dimension);
        var blockFace = accessor.GetBlock(blockPos);
        // A tree or rock block in the stance does not count here. Only vanilla climbables return
        // early.
        if (blockFace.IsClimbable(blockPos) && ClassifyBlock(blockFace) == WallKind.Vanilla)
        {
            return WallKind.Vanilla;
        }

        // blockPos is reused. Each step sets Y before reading, so the order of these assignments
        // matters.
        blockPos.Y = yUpper;
        var blockUpper = accessor.GetBlock(blockPos);
        if (blockUpper.IsClimbable(blockPos) && ClassifyBlock(blockUpper) == WallKind.Vanilla)
        {
            return WallKind.Vanilla;
        }

        // Step 2 - forward one block along facing, both y-levels.
        int fwdX = x + facing.Normali.X;
        int fwdZ = z + facing.Normali.Z;

        blockPos.Set(fwdX, yFace, fwdZ);
        var fwdClimbableFace = accessor.GetBlock(blockPos).IsClimbable(blockPos);
        var forwardKindFace = fwdClimbableFace ? ClassifyBlock(accessor.GetBlock(blockPos)) : WallKind.None;

        blockPos.Y = yUpper;
        var fwdClimbableUpper = accessor.GetBlock(blockPos).IsClimbable(blockPos);
        var forwardKindUpper = fwdClimbableUpper ? ClassifyBlock(accessor.GetBlock(blockPos)) : WallKind.None;

        // Mixed pairs such as Tree over Rock fall through to the later steps.
        if (forwardKindFace == WallKind.Rock && forwardKindUpper == WallKind.Rock) return WallKind.Rock;
        if (forwardKindFace == WallKind.Tree && forwardKindUpper == WallKind.Tree) return WallKind.Tree;

        // Step 3 - forward fails. Only when the entity is already clinging
        // to a face do we check the block below the forward face-level
        // block for the same tree/rock kind. There is no vanilla downward
        // sweep.
        if (entity.ClimbingOnFace != null)
        {
            // Step 2 already failed, so the upper block differs from the face block. For example,
            // rock at face height with air above still counts as Rock while clinging, provided the
            // block below the forward face block is rock too.
            if (forwardKindFace == WallKind.Rock)
            {
                blockPos.Y = yFace - 1;
                var blockBelow = accessor.GetBlock(blockPos);
                if (blockBelow.IsClimbable(blockPos) && ClassifyBlock(blockBelow) == WallKind.Rock) return WallKind.Rock;
            }
            if (forwardKindFace == WallKind.Tree)
            {
                blockPos.Y = yFace - 1;
                var blockBelow = accessor.GetBlock(blockPos);
                if (blockBelow.IsClimbable(blockPos) && ClassifyBlock(blockBelow) == WallKind.Tree) return WallKind.Tree;
            }
        }

        // Step 4 - vanilla fallback: a vanilla climbable ahead on at least
        // one level keeps vanilla climbing available.
        if (forwardKindFace == WallKind.Vanilla || forwardKindUpper == WallKind.Vanilla)
        {
            return WallKind.Vanilla;
        }

        return WallKind.None;
    }
}

// Per-tick climb gate on the local player. If no climbable wall is in reach
// climbing is disabled for the physics pass; on tree and rock walls the
// rise rate is halved.
[HarmonyPatch(typeof(EntityBehaviorControlledPhysics), "ApplyTests")]
internal static class ApplyTestsClimbGatePatch
{
    public static void Prefix(
        EntityBehaviorControlledPhysics __instance,
        EntityPos pos,
        out CMMobilityModSystem.WallKind __state)
    {
        // Every early return leaves None in the state passed to Postfix.
        __state = CMMobilityModSystem.WallKind.None;

        var entity = __instance.entity;
        // Only client-side players are gated. Server-side physics keeps the vanilla climb test.
        if (entity is not EntityPlayer) return;
        if (entity.World.Side != EnumAppSide.Client) return;
        if (!entity.Properties.CanClimb) return;

        var kind = CMMobilityModSystem.ResolveClimbKind(entity, pos);
        __state = kind;
        // CanClimb is cleared only for the duration of ApplyTests. Postfix sets it back when the
        // state is None.
        if (kind == CMMobilityModSystem.WallKind.None)
        {
            // No climbable wall in reach: clear CanClimb so the vanilla
            // climb test inside ApplyTests does not start a climb.
            entity.Properties.CanClimb = false;
        }

        // Vertical collision while not on the ground and out of water is
        // treated as standing on the ground.
        if (entity.CollidedVertically && !entity.OnGround && !entity.Swimming)
        {
            entity.OnGround = true;
        }
    }

    /// <summary>
    /// Harmony runs this after ApplyTests and passes in the kind Prefix resolved.
    /// </summary>
    public static void Postfix(
        EntityBehaviorControlledPhysics __instance,
        EntityPos pos,
        EntityControls controls,
        CMMobilityModSystem.WallKind __state)
    {
        var entity = __instance.entity;

        if (entity is not EntityPlayer) return;
        if (entity.World.Side != EnumAppSide.Client) return;

        if (__state == CMMobilityModSystem.WallKind.None)
        {
            // Restore CanClimb after the vanilla climb test.
            entity.Properties.CanClimb = true;
        }

        // The halving applies only while climbing, and to downward motion as well. For example,
        // Motion.Y of 0.2 becomes 0.1, and -0.2 becomes -0.1.
        if (!controls.IsClimbing) return;

        if (__state is CMMobilityModSystem.WallKind.Tree or CMMobilityModSystem.WallKind.Rock)
        {
            // Halve the rise rate on tree and rock walls.
            pos.Motion.Y *= 0.5;
        }
    }
}
