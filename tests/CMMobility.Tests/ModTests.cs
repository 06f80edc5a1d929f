using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;
using static Vintagestory.GameContent.EntityBehaviorControlledPhysics;

// Harmony patches and the mod's block-id sets are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CMMobility.Tests;

public class ModTests : IDisposable
{
    /// <summary>
    /// Climbs five folders from the test binaries, then into the mod's Debug build, which must
    /// exist before the tests run.
    /// </summary>
    private static readonly string ModFolder = Path.Combine(AppContext.BaseDirectory, "../../../../../src/mod/1.3.1/bin/Debug/net8.0");
    private readonly List<GameApi> _games = new();

    private GameApi Load(EnumAppSide side, Action<GameWorld>? registerBlocks = null)
    {
        var game = new GameApi(side);
        registerBlocks?.Invoke(game.World);
        game.LoadMod(ModFolder);
        _games.Add(game);
        return game;
    }

    /// <summary>
    /// A second Shutdown is harmless, since the first clears Systems.
    /// </summary>
    public void Dispose() => _games.ForEach(game => game.Shutdown());

    private static int ApplyTestsPrefixes()
        => Harmony.GetPatchInfo(typeof(EntityBehaviorControlledPhysics).GetMethod("ApplyTests"))?.Prefixes.Count ?? 0;

    [Fact]
    public void LoadsSystemsPerSideAndPatchesOnceUntilShutdown()
    {
        var client = Load(EnumAppSide.Client);
        var server = Load(EnumAppSide.Server);
        // Client order follows ExecuteOrder; AutoWalkSystem declines the server side in
        // ShouldLoad.
        Assert.Equal(new[] { "AutoWalkSystem", "CMMobilityModSystem" }, client.Systems.Select(s => s.GetType().Name));
        Assert.Equal(new[] { "CMMobilityModSystem" }, server.Systems.Select(s => s.GetType().Name));
        // One prefix with both sides loaded, so the patch is shared rather than applied per side,
        // and none after both shut down.
        Assert.Equal(1, ApplyTestsPrefixes());
        client.Shutdown();
        server.Shutdown();
        Assert.Equal(0, ApplyTestsPrefixes());
    }

    [Fact]
    public void HotkeyCyclesWalkRunOff()
    {
        var client = Load(EnumAppSide.Client);
        var controls = client.JoinPlayer().Entity.Controls;
        client.PressKey(GlKeys.O);
        // Each press is followed by a Frame so the mod's tick listeners run before the controls
        // are read.
        client.Frame();
        Assert.True(controls.Forward && !controls.Sprint);
        client.PressKey(GlKeys.O);
        client.Frame();
        Assert.True(controls.Forward && controls.Sprint);
        client.PressKey(GlKeys.O);
        client.Frame();
        Assert.False(controls.Forward || controls.Sprint);
        Assert.Equal(new[] { "Auto-walk on", "Auto-run on", "Auto-move off" }, client.Chat);
    }

    [Fact]
    public void BackwardAndMountingCancelWithMessageDeathSilently()
    {
        var client = Load(EnumAppSide.Client);
        var player = client.JoinPlayer();
        client.PressKey(GlKeys.O);
        client.Frame();
        // Holding back ends auto-walk with a message, and releasing it does not start it again.
        client.HoldKey(GlKeys.S, true);
        client.Frame();
        client.HoldKey(GlKeys.S, false);
        client.Frame();
        Assert.False(player.Entity.Controls.Forward);

        client.PressKey(GlKeys.O);
        client.Frame();
        player.Entity.MountedOn = new object();
        client.Frame();
        player.Entity.MountedOn = null;
        client.Frame();
        Assert.False(player.Entity.Controls.Forward);

        client.PressKey(GlKeys.O);
        client.Frame();
        // The mod must have hooked PlayerDeath. Death ends auto-walk without a chat line, so the
        // list ends on the third "Auto-walk on".
        client.Event.PlayerDeath!(player);
        client.Frame();
        Assert.False(player.Entity.Controls.Forward);
        Assert.Equal(new[] { "Auto-walk on", "Auto-move off", "Auto-walk on", "Auto-move off", "Auto-walk on" }, client.Chat);
    }

    [Fact]
    public void PausedAndSpectatorSuspendWithoutTurningOff()
    {
        var client = Load(EnumAppSide.Client);
        var player = client.JoinPlayer();
        client.PressKey(GlKeys.O);
        // Paused, then spectating, the frame leaves Forward false, yet in survival again it is
        // true with no new press.
        client.IsGamePaused = true;
        client.Frame();
        Assert.False(player.Entity.Controls.Forward);
        client.IsGamePaused = false;
        player.WorldData.CurrentGameMode = EnumGameMode.Spectator;
        client.Frame();
        Assert.False(player.Entity.Controls.Forward);
        player.WorldData.CurrentGameMode = EnumGameMode.Survival;
        client.Frame();
        Assert.True(player.Entity.Controls.Forward);
    }

    [Fact]
    public void LoadMakesNaturalTrunksAndSolidRockClimbable()
    {
        Block trunk = null!, placedLog = null!, rock = null!, openStone = null!, ladder = null!;
        var server = Load(EnumAppSide.Server, world =>
        {
            trunk = world.Register("log-grown-oak-ud", EnumBlockMaterial.Wood);
            placedLog = world.Register("log-placed-oak-ud", EnumBlockMaterial.Wood);
            rock = world.Register("rock-granite", EnumBlockMaterial.Stone);
            openStone = world.Register("slab-granite", EnumBlockMaterial.Stone);
            // One open side makes SideSolid.All false, so this stone stays unclimbable.
            openStone.SideSolid = new SideFlags(true, true, true, true, true, false);
            ladder = world.Register("ladder-wood-north", EnumBlockMaterial.Wood, climbable: true);
            // A block without a code must not stop loading.
            world.Register("nameless", EnumBlockMaterial.Stone).Code = null;
        });
        Assert.True(trunk.Climbable && rock.Climbable && ladder.Climbable);
        Assert.False(placedLog.Climbable || openStone.Climbable || server.World.Blocks[0].Climbable);
        Assert.Contains("on 1 tree trunk(s) and 1 rock", server.Logger.Lines.Last());
    }

    // A world with a rock block and a ladder, and a player in it.
    private (GameWorld, Player, Block Rock, Block Ladder) World(EnumAppSide side = EnumAppSide.Client)
    {
        Block rock = null!, ladder = null!;
        var game = Load(side, world =>
        {
            rock = world.Register("rock-granite", EnumBlockMaterial.Stone);
            ladder = world.Register("ladder-wood-north", EnumBlockMaterial.Wood, climbable: true);
        });
        return (game.World, game.JoinPlayer(), rock, ladder);
    }

    // One physics step of the player at (5.5, y, 5.5) facing south (+Z, block z 6 ahead), moving
    // forward; the rise it gets.
    private static double Step(GameWorld world, Player player, double y = 1)
    {
        var entity = player.Entity;
        (entity.Pos.X, entity.Pos.Y, entity.Pos.Z, entity.Pos.Motion.Y) = (5.5, y, 5.5, 0);
        entity.Controls.Forward = true;
        world.PhysicsStep();
        return entity.Pos.Motion.Y;
    }

    [Fact]
    public void ClimbsTwoHighRockWallAtHalfTheLaddersRise()
    {
        var (world, player, rock, ladder) = World();
        world.SetBlock(ladder, 5, 1, 6);
        var ladderRise = Step(world, player);
        world.SetBlock(rock, 5, 1, 6);
        world.SetBlock(rock, 5, 2, 6);
        Assert.True(ladderRise > 0);
        // With the ladder at (5, 1, 6) the vanilla test gives ClimbSpeed, 0.04. SetBlock then
        // overwrites it with rock two high, which must give exactly half, 0.02.
        Assert.Equal(ladderRise / 2, Step(world, player));
    }

    [Fact]
    public void ClimbGateRules()
    {
        var (world, player, rock, ladder) = World();
        world.SetBlock(rock, 5, 1, 6);
        // One rock high gives no rise, though rock is climbable and CanClimb is still true, so the
        // mod refuses this climb.
        Assert.Equal(0, Step(world, player));
        Assert.True(player.Entity.Properties.CanClimb);

        // Already climbing: rock below the forward block keeps the rock climb.
        world.SetBlock(rock, 5, 2, 6);
        // This step at y 1 faces the two-high wall and starts the rock climb that the next step at
        // y 2 continues.
        Step(world, player);
        Assert.Equal(ClimbSpeed / 2, Step(world, player, 2));
        // Without ClimbingOnFace from the earlier step, the same position gives no rise.
        player.Entity.ClimbingOnFace = null;
        Assert.Equal(0, Step(world, player, 2));

        // A ladder in the body wins over the rock wall ahead; one ahead under rock falls back to vanilla.
        world.SetBlock(ladder, 5, 1, 5);
        Assert.Equal(ClimbSpeed, Step(world, player));
        world.SetBlock(world.Blocks[0], 5, 1, 5);
        world.SetBlock(ladder, 5, 1, 6);
        Assert.Equal(ClimbSpeed, Step(world, player));

        // On the client, a step that starts with CollidedVertically set leaves OnGround true; the
        // server test expects it false.
        player.Entity.CollidedVertically = true;
        Step(world, player);
        Assert.True(player.Entity.OnGround);
    }

    [Fact]
    public void ServerSideEntityIsLeftAlone()
    {
        var (world, player, rock, _) = World(EnumAppSide.Server);
        world.SetBlock(rock, 5, 1, 6);
        world.SetBlock(rock, 5, 2, 6);
        // Rock is climbable on the server too, but the server entity gets the vanilla full
        // ClimbSpeed rather than the client's half.
        Assert.Equal(ClimbSpeed, Step(world, player));
        player.Entity.CollidedVertically = true;
        Step(world, player);
        Assert.False(player.Entity.OnGround);
    }

    [Fact]
    public void PlayersGetRaisedStepHeightOnBothSides()
    {
        foreach (var side in new[] { EnumAppSide.Server, EnumAppSide.Client })
        {
            var physics = Load(side).JoinPlayer().Entity.GetBehavior<EntityBehaviorControlledPhysics>()!;
            Assert.Equal((1.01f, 0.5f), (physics.StepHeight, physics.stepUpSpeed));
        }
        // _games[0] is the server, loaded first. A join by a bare player with no physics behaviour
        // and no world must not throw.
        _games[0].Event.PlayerJoin!(new Player(new EntityPlayer()));
    }
}
