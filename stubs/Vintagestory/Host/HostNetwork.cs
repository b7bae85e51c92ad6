// Stand-in for the Vintage Story game's networking: channels and block entity packets between the server and client of one process, serialized with protobuf-net.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.Host
{
    public abstract class HostChannel : INetworkChannel
    {
        protected readonly Dictionary<Type, Delegate> handlers = new();
        protected readonly List<Type> messageTypes = new();

        protected HostChannel(string name) { ChannelName = name; }

        public string ChannelName { get; }

        public INetworkChannel RegisterMessageType<T>()
        {
            messageTypes.Add(typeof(T));
            return this;
        }

        protected void CheckRegistered(Type type)
        {
            if (!messageTypes.Contains(type)) throw new InvalidOperationException($"Message type {type.Name} is not registered on channel {ChannelName}");
        }

        /// <summary>Hands a packet that arrived from the other side to this channel's handler for its type.</summary>
        public void Deliver(byte[] data, Type type)
        {
            CheckRegistered(type);
            object message = typeof(SerializerUtil).GetMethod(nameof(SerializerUtil.Deserialize), new[] { typeof(byte[]) })!.MakeGenericMethod(type).Invoke(null, new object[] { data });
            if (handlers.TryGetValue(type, out Delegate handler)) handler.DynamicInvoke(message);
        }
    }

    public class ServerChannel : HostChannel, IServerNetworkChannel
    {
        private readonly ServerApi api;

        public ServerChannel(ServerApi api, string name) : base(name) { this.api = api; }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            CheckRegistered(typeof(T));
            byte[] data = SerializerUtil.Serialize(message);
            // Each listed player queues its own delivery to the one client, so naming a player
            // twice delivers the packet twice.
            foreach (IServerPlayer player in players) api.Host.QueueToClient(() => api.Host.Client.NetworkImpl.Channel(ChannelName)?.Deliver(data, typeof(T)));
        }
    }

    public class ClientChannel : HostChannel, IClientNetworkChannel
    {
        public ClientChannel(string name) : base(name) { }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = handler;
            return this;
        }
    }

    public class ServerNetwork : IServerNetworkAPI
    {
        private readonly ServerApi api;
        private readonly Dictionary<string, ServerChannel> channels = new();

        public ServerNetwork(ServerApi api) { this.api = api; }

        public ServerChannel Channel(string name) => channels.GetValueOrDefault(name);

        public INetworkChannel RegisterChannel(string channelName) => channels[channelName] = new ServerChannel(api, channelName);
        public IServerNetworkChannel GetChannel(string channelName) => Channel(channelName);
    }

    public class ClientNetwork : IClientNetworkAPI
    {
        private readonly ClientApi api;
        private readonly Dictionary<string, ClientChannel> channels = new();

        public ClientNetwork(ClientApi api) { this.api = api; }

        public ClientChannel Channel(string name) => channels.GetValueOrDefault(name);

        public INetworkChannel RegisterChannel(string channelName) => channels[channelName] = new ClientChannel(channelName);
        public IClientNetworkChannel GetChannel(string channelName) => Channel(channelName);

        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
        {
            pos = pos.Copy();
            IServerPlayer player = api.Host.ServerPlayer;
            api.Host.QueueToServer(() => api.Host.Server.WorldImpl.BlockAccessor.GetBlockEntity(pos)?.OnReceivedClientPacket(player, packetId, data));
        }

        /// <summary>An inventory operation of a block entity's dialog, applied to the server's copy of that inventory.</summary>
        public void SendBlockEntityPacket(int x, int y, int z, object packetClient)
        {
            var pos = new BlockPos(x, y, z);
            IServerPlayer player = api.Host.ServerPlayer;
            // A packet that is not a HostInventoryPacket is dropped in this stub, whereas the game
            // sends it on to the server.
            if (packetClient is HostInventoryPacket packet)
            {
                api.Host.QueueToServer(() => packet.ApplyOnServer(api.Host, pos, player));
            }
        }
    }

    /// <summary>A slot move that a dialog on the client asks the server to make.</summary>
    public abstract class HostInventoryPacket
    {
        public abstract void ApplyOnServer(GameHost host, BlockPos pos, IServerPlayer player);
    }
}
