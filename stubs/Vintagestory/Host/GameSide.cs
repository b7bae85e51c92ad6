// Stand-in for the Vintage Story game's core API on one side (server or client).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public class HostLogger : LoggerBase
    {
        private readonly string prefix;
        public readonly List<(EnumLogType type, string message)> Entries = new();
        public static bool Echo;

        public HostLogger(string prefix) { this.prefix = prefix; }

        /// <summary>
        /// The game's own loggers write to log files. This one keeps every entry in memory, in call
        /// order, for the tests to read through Messages. It writes to standard error only while
        /// the static Echo is set, and then only Event entries or those of Notification level and
        /// above.
        /// </summary>
        protected override void LogEntry(EnumLogType logType, string message)
        {
            lock (Entries) Entries.Add((logType, message));
            if (Echo && (logType >= EnumLogType.Notification || logType == EnumLogType.Event)) Console.Error.WriteLine($"[{prefix} {logType}] {message}");
        }

        public IEnumerable<string> Messages(EnumLogType type) => Entries.Where(e => e.type == type).Select(e => e.message);
    }

    public class HostModLoader : IModLoader
    {
        public readonly List<ModSystem> SystemList = new();
        public readonly HashSet<string> ModIds = new();
        public IEnumerable<ModSystem> Systems => SystemList;

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => SystemList.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));

        public ModSystem GetModSystem(string fullName) => SystemList.FirstOrDefault(s => s.GetType().FullName == fullName);

        public bool IsModEnabled(string modID) => ModIds.Contains(modID);
    }

    /// <summary>The parts of the core API both sides share.</summary>
    public abstract class GameSide : ICoreAPI
    {
        protected GameSide(GameHost host, HostCalendar calendar, string logPrefix)
        {
            Host = host;
            Logger = new HostLogger(logPrefix);
            WorldImpl = new HostWorld(this, calendar);
        }

        public GameHost Host { get; }
        public HostWorld WorldImpl { get; }
        public HostClassRegistry ClassRegistry { get; } = new();
        public HostModLoader ModLoaderImpl { get; } = new();
        public abstract EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public HostLogger Log => (HostLogger)Logger;
        public IAssetManager Assets => Host.Assets;
        public IModLoader ModLoader => ModLoaderImpl;
        public Dictionary<string, object> ObjectCache { get; } = new();
        public IWorldAccessor World => WorldImpl;
        INetworkAPI ICoreAPI.Network => NetworkBase;
        public HostChatCommands Commands { get; } = new();
        public IChatCommandApi ChatCommands => Commands;
        protected abstract INetworkAPI NetworkBase { get; }

        public string GetOrCreateDataPath(string foldername)
        {
            string path = Path.Combine(Host.DataPath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }

        public void RegisterBlockClass(string className, Type blockType) => ClassRegistry.BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => ClassRegistry.BlockEntityClasses[className] = blockentityType;
        public void RegisterItemClass(string className, Type itemType) => ClassRegistry.ItemClasses[className] = itemType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => ClassRegistry.BlockBehaviorClasses[className] = blockBehaviorType;
        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => ClassRegistry.BlockEntityBehaviorClasses[className] = blockEntityBehaviorType;
        public void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType) => ClassRegistry.CollectibleBehaviorClasses[className] = collectibleBehaviorType;
    }

    public class ServerEvents : IServerEventAPI
    {
        public event PlayerDelegate PlayerNowPlaying;
        public readonly Dictionary<EnumServerRunPhase, List<Action>> RunPhaseHandlers = new();

        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
        {
            if (!RunPhaseHandlers.TryGetValue(runPhase, out var list)) RunPhaseHandlers[runPhase] = list = new List<Action>();
            list.Add(handler);
        }

        public void TriggerRunPhase(EnumServerRunPhase runPhase)
        {
            if (RunPhaseHandlers.TryGetValue(runPhase, out var list)) foreach (Action handler in list.ToList()) handler();
        }

        public void TriggerPlayerJoin(IServerPlayer player)
        {
            PlayerNowPlaying?.Invoke(player);
        }
    }

    public class ServerApi : GameSide, ICoreServerAPI
    {
        public ServerApi(GameHost host, HostCalendar calendar) : base(host, calendar, "Server")
        {
            NetworkImpl = new ServerNetwork(this);
        }

        public override EnumAppSide Side => EnumAppSide.Server;
        public ServerEvents Events { get; } = new();
        public ServerNetwork NetworkImpl { get; }
        public IServerEventAPI Event => Events;
        public IServerNetworkAPI Network => NetworkImpl;
        public new IServerWorldAccessor World => WorldImpl;
        protected override INetworkAPI NetworkBase => NetworkImpl;
    }

    public class ClientEvents : IClientEventAPI
    {
        public readonly List<(IRenderer renderer, EnumRenderStage stage, string name)> Renderers = new();

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null)
            => Renderers.Add((renderer, renderStage, profilingName));

        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage)
            => Renderers.RemoveAll(r => r.renderer == renderer && r.stage == renderStage);

        /// <summary>Draws one frame: each renderer at each of its stages, in render order.</summary>
        public void RenderFrame(float deltaTime)
        {
            foreach (var entry in Renderers.OrderBy(r => r.stage).ThenBy(r => r.renderer.RenderOrder).ToList())
            {
                if (Renderers.Contains(entry)) entry.renderer.OnRenderFrame(deltaTime, entry.stage);
            }
        }
    }
}
