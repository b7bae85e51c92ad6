// Stand-in for the Vintage Story game's client core API: nothing is drawn on a screen; in-game errors are recorded.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public class ClientApi : GameSide, ICoreClientAPI
    {
        public ClientApi(GameHost host, HostCalendar calendar) : base(host, calendar, "Client")
        {
            NetworkImpl = new ClientNetwork(this);
            Gui = new HostGui(this);
            Tesselator = new HostTesselator(this);
            host.RedrawBlock = Redraw;
        }

        public override EnumAppSide Side => EnumAppSide.Client;
        public ClientEvents Events { get; } = new();
        public ClientNetwork NetworkImpl { get; }
        public IClientEventAPI Event => Events;
        public IClientNetworkAPI Network => NetworkImpl;
        public new IClientWorldAccessor World => WorldImpl;
        protected override INetworkAPI NetworkBase => NetworkImpl;

        public IRenderAPI Render { get; } = new HostRender();
        public IGuiAPI Gui { get; }
        public IInputAPI Input { get; } = new HostInput();
        public ITesselatorAPI Tesselator { get; }
        public ITextureAtlasAPI BlockTextureAtlas { get; } = new HostTextureAtlas();
        public ITextureAtlasAPI ItemTextureAtlas { get; } = new HostTextureAtlas();

        /// <summary>Each block's meshes as last tesselated: its block entity's, else its own shape's.</summary>
        public readonly Dictionary<BlockPos, List<MeshData>> BlockMeshes = new();

        /// <summary>The in-game errors shown to the player, in order.</summary>
        public readonly List<string> ShownMessages = new();

        public void TriggerIngameError(object sender, string errorCode, string text)
        {
            ShownMessages.Add("[error] " + text);
        }

        /// <summary>Tesselates a block as the game's chunk tesselator does; an exception is logged, as the game does.</summary>
        private void Redraw(BlockPos pos)
        {
            Block block = WorldImpl.BlockAccessor.GetBlock(pos);
            if (block.Id == 0)
            {
                BlockMeshes.Remove(pos);
                return;
            }
            var pool = new HostMeshPool();
            try
            {
                if (WorldImpl.BlockAccessor.GetBlockEntity(pos)?.OnTesselation(pool, Tesselator) != true)
                {
                    Tesselator.TesselateBlock(block, out MeshData mesh);
                    int[] light = WorldImpl.BlockAccessor.GetLightRGBs(pos);
                    block.OnJsonTesselation(ref mesh, ref light, pos, null, 0);
                    pool.AddMeshData(mesh);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception thrown when trying to tesselate block {0} at {1}: {2}", block.Code, pos, e);
            }
            BlockMeshes[pos.Copy()] = pool.Meshes;
        }
    }
}
