// Stand-in for the Vintage Story game itself (its client and server, world, events and mod
// loader), written from what the mod calls; not the game.
using System.Reflection;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Host;

public class Logger(string side)
{
    public readonly List<string> Lines = new();

    public void Notification(string format, params object[] args)
    {
        Lines.Add(string.Format(format, args));
        Console.WriteLine($"[{side}] {Lines[^1]}");
    }
}

public class GameEvents
{
    public Action<IPlayer>? PlayerDeath, PlayerEntitySpawn, PlayerJoin, PlayerNowPlaying;
    public readonly Dictionary<long, Action<float>> TickListeners = new();
    private long _lastListenerId;

    /// <summary>
    /// Interval and initial delay are ignored: every listener runs on each Frame, whereas the game
    /// calls it only once its interval has passed.
    /// </summary>
    public long RegisterGameTickListener(Action<float> onTick, int millisecondInterval, int initialDelayOffsetMs)
    {
        TickListeners[++_lastListenerId] = onTick;
        return _lastListenerId;
    }

    public void UnregisterGameTickListener(long listenerId) => TickListeners.Remove(listenerId);
}

public class Player(EntityPlayer entity) : IClientPlayer
{
    public EntityPlayer Entity { get; } = entity;
    public PlayerWorldData WorldData { get; } = new();
}

public class GameWorld(EnumAppSide side)
{
    public readonly EnumAppSide Side = side;
    public readonly List<Block> Blocks = new() { new Block { Code = new AssetLocation("air") } };
    public readonly List<Entity> Entities = new();
    private readonly Dictionary<(int, int, int, int), Block> _placed = new();
    public IPlayer? Player;

    public GameWorld BlockAccessor => this;

    public Block GetBlock(BlockPos pos) => _placed.GetValueOrDefault((pos.X, pos.Y, pos.Z, pos.dimension), Blocks[0]);

    public void SetBlock(Block block, int x, int y, int z) => _placed[(x, y, z, 0)] = block;

    public Block Register(string code, EnumBlockMaterial material, bool climbable = false)
    {
        Blocks.Add(new Block { Id = Blocks.Count, Code = new AssetLocation(code), BlockMaterial = material, Climbable = climbable });
        return Blocks[^1];
    }

    public void PhysicsStep()
    {
        // Only the climb test runs: unlike the game's physics, nothing moves the entity by its
        // Motion, so callers add it to the position.
        foreach (var entity in Entities)
            entity.GetBehavior<EntityBehaviorControlledPhysics>()?.ApplyTests(entity.Pos, entity.Controls);
    }
}

// The client or the server of one game, as the mod sees it through ICoreClientAPI or ICoreServerAPI.
public class GameApi(EnumAppSide side) : ICoreClientAPI, ICoreServerAPI
{
    public GameWorld World { get; } = new(side);
    public Logger Logger { get; } = new(side.ToString());
    public GameEvents Event { get; } = new();
    public ClientInput Input { get; } = new();
    public bool IsGamePaused { get; set; }
    public readonly List<string> Chat = new();
    public readonly List<ModSystem> Systems = new();

    public void ShowChatMessage(string message)
    {
        Chat.Add(message);
        Console.WriteLine($"[chat] {message}");
    }

    // Reads the mod folder's modinfo.json, lang file and assemblies, then runs the mod lifecycle.
    public void LoadMod(string folder)
    {
        var modid = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json"))).RootElement.GetProperty("modid").GetString();
        var lang = Path.Combine(folder, "assets", modid!, "lang", "en.json");
        if (File.Exists(lang))
            foreach (var (key, text) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(lang))!)
                Lang.Texts[modid + ":" + key] = text;

        Systems.AddRange(Directory.GetFiles(folder, "*.dll").SelectMany(dll => Assembly.LoadFrom(dll).GetTypes())
            .Where(type => type.IsSubclassOf(typeof(ModSystem)) && !type.IsAbstract)
            .Select(type => (ModSystem)Activator.CreateInstance(type)!)
            .Where(system => system.ShouldLoad(side))
            .OrderBy(system => system.ExecuteOrder()));
        // Three passes over all systems in ExecuteOrder: Start, then the side's start, then
        // AssetsFinalize. The game's further lifecycle steps, such as StartPre and AssetsLoaded,
        // are not called here.
        foreach (var system in Systems) system.Start(this);
        foreach (var system in Systems)
            if (side == EnumAppSide.Client) system.StartClientSide(this); else system.StartServerSide(this);
        foreach (var system in Systems) system.AssetsFinalize(this);
    }

    public void Shutdown()
    {
        foreach (var system in Systems) system.Dispose();
        Systems.Clear();
    }

    // A player spawns (client) or joins and starts playing (server), with the controlled physics behaviour.
    public Player JoinPlayer()
    {
        var entity = new EntityPlayer { World = World };
        entity.Behaviors.Add(new EntityBehaviorControlledPhysics(entity));
        World.Entities.Add(entity);
        var player = new Player(entity);
        if (side == EnumAppSide.Client)
        {
            World.Player = player;
            Event.PlayerEntitySpawn?.Invoke(player);
        }
        else
        {
            Event.PlayerJoin?.Invoke(player);
            Event.PlayerNowPlaying?.Invoke(player);
        }
        return player;
    }

    public void PressKey(GlKeys key)
    {
        foreach (var (code, bound) in Input.HotKeys)
            if (bound == key) Input.Handlers[code](new KeyCombination());
    }

    // A movement key goes down or up; the control it drives sticks until the next change.
    public void HoldKey(GlKeys key, bool down)
    {
        if (World.Player?.Entity.Controls is not { } controls) return;
        if (key == GlKeys.W) controls.Forward = down;
        if (key == GlKeys.S) controls.Backward = down;
        if (key == GlKeys.LControl) controls.Sprint = down;
    }

    // One client frame: the tick listeners.
    public void Frame(float dt = 0.02f)
    {
        foreach (var onTick in Event.TickListeners.Values.ToList()) onTick(dt);
    }
}
