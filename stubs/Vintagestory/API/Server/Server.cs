// Stand-in for the Vintage Story API (Vintagestory.API.Server): the server side's API and players, written from the mod's callers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    /// <summary>
    /// The game's enum has more run phases than these two.
    /// </summary>
    public enum EnumServerRunPhase { RunGame, Shutdown }

    public enum EnumChatType { Notification }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface IServerEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
    }

    public interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        new IServerWorldAccessor World { get; }
    }
}
