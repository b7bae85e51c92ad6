/*
 * Stands in for each part of a formed multiblock. Right-clicking a part taps the reverberatory
 * furnace at a metal output, otherwise forwards to the core's block with the selection moved onto
 * the core. Breaking a part dismantles the structure through the core's MultiblockBehavior, puts
 * back the stored block and breaks that. The entity keeps the offset to the core, the part's IO
 * role, the replaced block's id and a box height. It saves these values and renders the replaced
 * block's mesh in the part's place.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

/// <summary>
/// A part of a formed multiblock. Right-clicking it uses its core (a metal output taps the reverberatory furnace);
/// breaking it dismantles the structure and breaks the part's own block.
/// </summary>
public class BlockMultiblockDummy : Block
{
    private static BEMultiblockDummy Dummy(IBlockAccessor blockAccessor, BlockPos pos) => blockAccessor.GetBlockEntity(pos) as BEMultiblockDummy;

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        BEMultiblockDummy dummy = Dummy(world.BlockAccessor, blockSel.Position);
        BlockPos corePos = dummy?.CorePos;
        // No entity or a zero offset falls back to the default interaction.
        if (corePos == null) return base.OnBlockInteractStart(world, byPlayer, blockSel);
        if (dummy.IO == EnumMultiblockIO.MetalOutput)
        {
            return world.BlockAccessor.GetBlockEntity(corePos) is BlockEntityReverberatoryFurnace furnace && furnace.TryTapMoltenMetal(blockSel.Position, byPlayer);
        }
        // The selection is cloned so the caller's copy stays unchanged; only its position moves to
        // the core.
        BlockSelection coreSel = blockSel.Clone();
        coreSel.Position = corePos;
        return world.BlockAccessor.GetBlock(corePos).OnBlockInteractStart(world, byPlayer, coreSel);
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        BEMultiblockDummy dummy = Dummy(world.BlockAccessor, pos);
        // Client side, a missing entity, or no recorded original block (id 0) all get a plain
        // break.
        if (world.Side != EnumAppSide.Server || dummy == null || dummy.OriginalBlockId == 0)
        {
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
            return;
        }
        int originalId = dummy.OriginalBlockId;
        if (dummy.CorePos is BlockPos corePos)
        {
            // The structure is dismantled through the core before the part itself is broken.
            world.BlockAccessor.GetBlock(corePos).GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world, corePos, byPlayer);
        }
        // Only if the position still holds this block is the original block put back; BreakBlock
        // then breaks whatever stands there, so the drops come from that block.
        if (world.BlockAccessor.GetBlock(pos) == this) world.BlockAccessor.SetBlock(originalId, pos);
        world.BlockAccessor.BreakBlock(pos, byPlayer, dropQuantityMultiplier);
    }

    /// <summary>
    /// The dummy itself never drops anything.
    /// </summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => Array.Empty<ItemStack>();

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => Dummy(blockAccessor, pos) is { } dummy ? new[] { new Cuboidf(0, 0, 0, 1, dummy.Height, 1) } : base.GetSelectionBoxes(blockAccessor, pos);

    /// <summary>
    /// Collision uses the same height-limited box as selection.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetSelectionBoxes(blockAccessor, pos);
}

/// <summary>Remembers the offset from the part to its core, the part's job, its own block and its height.</summary>
public class BEMultiblockDummy : BlockEntity
{
    public Vec3i OffsetToCore = new();
    public EnumMultiblockIO IO;
    public int OriginalBlockId;
    public float Height = 1;

    /// <summary>The core's position; null for a dummy with no core (a zero offset).</summary>
    public BlockPos CorePos => OffsetToCore.X == 0 && OffsetToCore.Y == 0 && OffsetToCore.Z == 0 ? null : Pos.AddCopy(OffsetToCore.X, OffsetToCore.Y, OffsetToCore.Z);

    public void SetOffset(Vec3i offsetToCore, EnumMultiblockIO io, int originalBlockId, float height)
    {
        OffsetToCore = offsetToCore;
        IO = io;
        OriginalBlockId = originalBlockId;
        Height = height;
        // MarkDirty(true) sends the new values to clients.
        MarkDirty(true);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetInt("coreDx", OffsetToCore.X);
        tree.SetInt("coreDy", OffsetToCore.Y);
        tree.SetInt("coreDz", OffsetToCore.Z);
        tree.SetInt("io", (int)IO);
        tree.SetInt("originalBlockId", OriginalBlockId);
        tree.SetFloat("height", Height);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        OffsetToCore = new Vec3i(tree.GetInt("coreDx"), tree.GetInt("coreDy"), tree.GetInt("coreDz"));
        IO = (EnumMultiblockIO)tree.GetInt("io");
        OriginalBlockId = tree.GetInt("originalBlockId");
        // A missing height reads as 1, a full block.
        Height = tree.GetFloat("height", 1);
    }

    /// <summary>Looks like the block it stands for.</summary>
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        // With no original block id, returning false leaves the default mesh to be drawn.
        if (OriginalBlockId == 0) return false;
        tessThreadTesselator.TesselateBlock(Api.World.GetBlock(OriginalBlockId), out MeshData mesh);
        mesher.AddMeshData(mesh);
        return true;
    }
}
