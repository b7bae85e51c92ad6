// Stand-in for the Vintage Story game's client core API: nothing is drawn on a screen; errors and chat are recorded.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public class ClientApi : GameSide, ICoreClientAPI
    {
        public ClientApi(GameHost host, HostCalendar calendar) : base(host, calendar, "Client")
        {
            NetworkImpl = new ClientNetwork(this);
            Commands = new HostChatCommands(this);
        }

        public override EnumAppSide Side => EnumAppSide.Client;
        public ClientEvents Events { get; } = new();
        public ClientNetwork NetworkImpl { get; }
        public HostChatCommands Commands { get; }
        public override IChatCommandApi ChatCommands => Commands;
        public IClientEventAPI Event => Events;
        public IClientNetworkAPI Network => NetworkImpl;
        public new IClientWorldAccessor World => WorldImpl;
        protected override IEventAPI EventBase => Events;
        protected override INetworkAPI NetworkBase => NetworkImpl;

        public IRenderAPI Render { get; set; }
        public IGuiAPI Gui { get; set; }
        public IInputAPI Input { get; set; }
        public ITesselatorAPI Tesselator { get; set; }
        public ITextureAtlasAPI BlockTextureAtlas { get; set; }
        public ITextureAtlasAPI ItemTextureAtlas { get; set; }

        /// <summary>The in-game errors and chat lines shown to the player, in order.</summary>
        public readonly List<string> ShownMessages = new();

        public void TriggerIngameError(object sender, string errorCode, string text)
        {
            ShownMessages.Add("[error] " + text);
        }

        public void ShowChatMessage(string message)
        {
            ShownMessages.Add(message);
        }
    }
}
