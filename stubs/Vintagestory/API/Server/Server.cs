// Stand-in for the Vintage Story API (Vintagestory.API.Server): the server side's API and players, written from the mod's callers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public enum EnumServerRunPhase { Start, Initialization, Configuration, LoadGamePre, GameReady, ModsAndConfigReady, WorldReady, RunGame, Shutdown, Exit }

    public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, AllGroups, JoinLeave }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerJoin;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
    }

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendIngameError(string code, string message = null, params object[] langparams);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        new IServerWorldAccessor World { get; }
    }
}
