// Does the game's part, through the Vintage Story stand-in: loads the built mod for a client and a
// server, then walks, climbs and steps with a player.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.Host;

// The first argument, if given, replaces the mod folder; the default is the Debug build output,
// taken relative to the working directory.
var modFolder = args.Length > 0 ? args[0] : "src/mod/1.3.1/bin/Debug/net8.0";
var client = new GameApi(EnumAppSide.Client);
var server = new GameApi(EnumAppSide.Server);
// Each side has its own world, so the trunk is registered in both. It is registered before LoadMod
// because loading is when the mod marks blocks climbable. The client's copy is kept for placing.
var trunk = client.World.Register("log-grown-oak-ud", EnumBlockMaterial.Wood);
server.World.Register("log-grown-oak-ud", EnumBlockMaterial.Wood);
client.LoadMod(modFolder);
server.LoadMod(modFolder);
Console.WriteLine($"client systems: {string.Join(", ", client.Systems.Select(s => s.GetType().Name))}");
Console.WriteLine($"server systems: {string.Join(", ", server.Systems.Select(s => s.GetType().Name))}");

var physics = server.JoinPlayer().Entity.GetBehavior<EntityBehaviorControlledPhysics>()!;
Console.WriteLine($"server player joined: step height {physics.StepHeight}, step-up speed {physics.stepUpSpeed}");

var player = client.JoinPlayer().Entity;
for (var press = 0; press < 3; press++)
{
    client.PressKey(GlKeys.O);
    client.Frame();
    Console.WriteLine($"  forward {player.Controls.Forward}, sprint {player.Controls.Sprint}");
}

// A trunk column three high at block (0, y, 1), just ahead of the player standing in block (0, 1,
// 0) with yaw 0, which faces +Z.
for (var y = 1; y <= 3; y++) client.World.SetBlock(trunk, 0, y, 1);
(player.Pos.X, player.Pos.Y, player.Pos.Z, player.Pos.Yaw) = (0.5, 1, 0.5, 0);
for (var step = 0; step < 3; step++)
{
    player.Controls.Forward = true;
    client.World.PhysicsStep();
    Console.WriteLine($"step {step}: climbing {player.Controls.IsClimbing}, rise {player.Pos.Motion.Y} (a ladder gives {EntityBehaviorControlledPhysics.ClimbSpeed})");
    // The physics step only sets Motion.Y, so the rise is added to the height here by hand.
    player.Pos.Y += player.Pos.Motion.Y;
}

client.Shutdown();
server.Shutdown();
