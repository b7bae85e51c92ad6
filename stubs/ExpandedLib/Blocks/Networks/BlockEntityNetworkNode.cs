// Stand-in for the ExpandedLib mod (ExpandedLib.Blocks.Networks): written from the IndustrialStory mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace ExpandedLib.Blocks.Networks;

/// <summary>
/// The block entity of a network node: holds the network state last broadcast to it and saves it in its tree, so that the
/// network gets it back when it is rebuilt on load.
/// </summary>
public class BlockEntityNetworkNode : BlockEntity
{
    protected object _networkState;
    protected object _savedNetworkState;

    public virtual string NetworkType { get; set; }

    internal object SavedState => _savedNetworkState != null && IsNetworkStateMeaningful(_savedNetworkState) ? _savedNetworkState : null;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server && NetworkType != null) api.ModLoader.GetModSystem<BlockNetworkModSystem>()?.OnNodeLoaded(this);
    }

    protected virtual bool IsNetworkStateMeaningful(object state) => state != null;

    protected virtual object DeserializeNetworkState(ITreeAttribute tree) => null;

    protected virtual void SerializeNetworkState(ITreeAttribute tree, object state) { }

    public virtual void OnNetworkUpdate(object state) => _networkState = state;

    public virtual void OnOpenConnectorsChanged(BlockFacing[] openFaces) { }

    public virtual bool IsConnectionBroken() => false;

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (_networkState != null && IsNetworkStateMeaningful(_networkState)) SerializeNetworkState(tree, _networkState);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        _savedNetworkState = DeserializeNetworkState(tree);
    }
}
