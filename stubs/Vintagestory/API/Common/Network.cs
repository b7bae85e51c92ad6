// Stand-in for the Vintage Story API (Vintagestory.API.Server and Client): network channels of each side, written from the mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
        void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers);
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel : INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
        bool Connected { get; }
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(int x, int y, int z, int packetId, byte[] data = null);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
        void SendBlockEntityPacket<T>(BlockPos pos, int packetId, T data);
        void SendBlockEntityPacket(int x, int y, int z, object packetClient);
    }
}
