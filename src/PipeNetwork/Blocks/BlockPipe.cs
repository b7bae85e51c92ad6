using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// A node of the industrial pipe network. Its volume, flow limit and burst pressure are read from its
    /// attributes.pipeNetwork (see <see cref="PipeNodeProperties"/>); a pipe without valid attributes adds nothing to
    /// its network.
    /// </summary>
    public class BlockPipe : BlockNetworkNode
    {
        /// <summary>
        /// This string must match the one used by the condenser tubing and other connectors, or
        /// they are never joined into one network.
        /// </summary>
        public override string NetworkType => "industrialstory-pipe";

        /// <summary>The face a tunnel leaves this pipe by, across the block next to it; a plain pipe has none.</summary>
        public virtual BlockFacing? TunnelFacing => null;

        public bool HasValidPipeProperties { get; private set; }
        public PipeNodeProperties PipeProperties { get; private set; } = PipeNodeProperties.Invalid;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // The attributes are parsed once, at load. Until then PipeProperties holds Invalid,
            // and callers should check HasValidPipeProperties before using it.
            HasValidPipeProperties = PipeNodeProperties.TryFromBlock(this, api.Logger, out var pipeProperties);
            PipeProperties = pipeProperties;
        }
    }
}
