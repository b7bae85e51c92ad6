// Stand-in for the Vintage Story API (Vintagestory.API.Common): the core API, mod systems, logging and assets, written from the mod's callers.
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// This stub has only these two values. The game's enum also has Universal (3), which stands
    /// for both sides.
    /// </summary>
    public enum EnumAppSide { Server = 1, Client = 2 }

    public delegate bool ActionConsumable<T>(T t);

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        IAssetManager Assets { get; }
        IModLoader ModLoader { get; }
        INetworkAPI Network { get; }
        IChatCommandApi ChatCommands { get; }
        Dictionary<string, object> ObjectCache { get; }
        string GetOrCreateDataPath(string foldername);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        ModSystem GetModSystem(string fullName);
        bool IsModEnabled(string modID);
        IEnumerable<ModSystem> Systems { get; }
    }

    /// <summary>A mod's entry point: the game calls these in its load order, the server side before the client side.</summary>
    public abstract class ModSystem
    {
        public virtual double ExecuteOrder() => 0.1;
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void Dispose() { }
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }

    /// <summary>
    /// The game's enum has more levels than these six, such as Build and Fatal.
    /// </summary>
    public enum EnumLogType { Event, VerboseDebug, Debug, Notification, Warning, Error }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Event(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
    }

    /// <summary>A logger that formats each entry and hands it on to <see cref="LogEntry"/>.</summary>
    public abstract class LoggerBase : ILogger
    {
        protected abstract void LogEntry(EnumLogType logType, string message);

        public void Log(EnumLogType logType, string format, params object[] args)
        {
            LogEntry(logType, args == null || args.Length == 0 ? format : string.Format(format, args));
        }
        public void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
        public void Event(string format, params object[] args) => Log(EnumLogType.Event, format, args);
        public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
        public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
        public void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
        public void VerboseDebug(string format, params object[] args) => Log(EnumLogType.VerboseDebug, format, args);
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        T ToObject<T>(Newtonsoft.Json.JsonSerializerSettings settings = null);
        string ToText();
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation Location, bool loadAsset = true);
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null);
    }

    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> onRequireCreate)
        {
            if (api.ObjectCache.TryGetValue(key, out object value) && value is T cached) return cached;
            T created = onRequireCreate();
            api.ObjectCache[key] = created;
            return created;
        }

        public static void Delete(ICoreAPI api, string key)
        {
            api.ObjectCache.Remove(key);
        }
    }
}
