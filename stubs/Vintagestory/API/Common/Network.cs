// Stand-in for the Vintage Story API (Vintagestory.API.Server and Client): network channels of each side, written from the mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public interface IServerNetworkChannel : INetworkChannel
    {
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        IClientNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
        void SendBlockEntityPacket(int x, int y, int z, object packetClient);
    }
}
