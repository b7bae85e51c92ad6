/*
 * Runs a condenser multiblock as an industrial machine keyed "industrialstory:condenser", exposing
 * its condensate buffer, gas connection points and formed-state piping meshes. The multiblock
 * callbacks set IsFormed, which is saved with the block. On the client they also mark both columns
 * for retesselation, so OnTesselation can draw the rotated piping meshes. GetFarColumnOffset
 * places the second column, and the gas positions, connection faces, dirty-marking and mesh
 * translation all rely on it. Saves without an "industrialMachine" tree are treated as old format,
 * and their first inventory slot is moved into the condensate buffer.
 */
using System.Text;
using ExpandedLib.Blocks.Networks;

using IndustrialStory.IndustrialMachines;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.Util;

namespace IndustrialStory.PipeNetwork.BlockEntities;

public class BlockEntityCondenserDrain : BlockEntityIndustrialMachine, IMultiblockCore
{
    /// <summary>
    /// Cached piping meshes for the near and far columns. formedMeshRotationY records the rotation
    /// they were built for; -1 means they were never built, so the first tesselation always builds
    /// them.
    /// </summary>
    private MeshData? formedNearColumnMesh;
    private MeshData? formedFarColumnMesh;
    private int formedMeshRotationY = -1;

    public BlockEntityCondenserDrain() : base("industrialstory:condenser") { }

    public bool IsFormed { get; private set; }
    public override bool IsMachineOperational => IsFormed;
    public bool IsRunning => IsMachineRunning;
    public double BatchProgress => MachineRuntime.Progress;
    public double BufferCapacityLitres
        => MachineRuntime.Definition.buffers.Find(buffer => buffer.id == "condensate").capacityLitres;
    public double BufferLitres => MachineRuntime.MediumBuffer("condensate")?.Litres ?? 0;

    public double LiquidOutputPressure
        => MachineRuntime.Definition.ports.Find(port => port.id == "condensate-outlet")?.outputPressure ?? 1;
    public BlockPos? GasInputPos
    {
        get
        {
            // Gas enters at the top layer (y+2) of the far column and leaves from the top of this
            // column. Both positions are null until the structure is formed.
            var farOffset = GetFarColumnOffset(Block);
            return IsFormed ? Pos.AddCopy(farOffset.dx, 2, farOffset.dz) : null;
        }
    }
    public BlockPos? GasOutputPos
        => IsFormed ? Pos.AddCopy(0, 2, 0) : null;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // On the client, marking the blocks dirty after a load makes a structure that was saved as
        // formed draw its piping meshes.
        if (api.Side == EnumAppSide.Client) MarkStructureDirty();
    }

    public void OnMultiblockFormed()
    {
        IsFormed = true;
        MarkDirty(true);
        MarkStructureDirty();
    }

    public void OnMultiblockDismantled()
    {
        IsFormed = false;
        MarkDirty(true);
        MarkStructureDirty();
    }

    public void RunCondenserStep(float elapsedSeconds)
        => RunIndustrialMachineStep(elapsedSeconds);

    public double RunLiquidOutputStep()
    {
        // Returns the litres pumped this step as the fall in buffer level across PumpOutputs(1).
        // If the buffer grew, the clamp reports 0.
        var before = BufferLitres;
        PumpOutputs(1);
        return Math.Max(0, before - BufferLitres);
    }

    public void DropBufferContents()
    {
        // Only the server spawns the liquid items, and the liquid is dropped before the held
        // stacks are cancelled and returned.
        if (Api?.Side != EnumAppSide.Server) return;
        DropLiquidBuffer("condensate");
        MachineRuntime.CancelAndReturnHeld(this);
    }
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("isFormed", IsFormed);
    }
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // This must be checked before the base class reads the tree. wasFormed is kept so that the
        // client re-meshes only when the formed state actually changes.
        var legacyImport = tree.GetTreeAttribute("industrialMachine") is null;
        var wasFormed = IsFormed;
        base.FromTreeAttributes(tree, worldForResolving);
        IsFormed = tree.GetBool("isFormed");
        if (legacyImport) ImportLegacyCondensate(tree, worldForResolving);
        if (wasFormed != IsFormed) MarkStructureDirty();
    }
    public override void GetBlockInfo(IPlayer? forPlayer, StringBuilder description)
    {
        base.GetBlockInfo(forPlayer, description);
        if (!IsFormed)
        {
            description.AppendLine(Lang.Get("industrialstory:condenser-info-noform"));
            return;
        }

        description.AppendLine(Lang.Get(
            "industrialstory:condenser-info-buffer", BufferLitres.ToString("0.#"), BufferCapacityLitres.ToString("0.#")));
        description.AppendLine(IsMachineRunning
            ? Lang.Get("industrialstory:condenser-info-running", (int)(100 * MachineRuntime.Progress))
            : Lang.Get("industrialstory:condenser-info-idle"));
    }

    /// <summary>
    /// Reads the "side" variant, or else "horizontalorientation". north, a missing variant or an
    /// unknown value gives (1,0); east gives (0,1); south gives (-1,0); west gives (0,-1).
    /// </summary>
    internal static (int dx, int dz) GetFarColumnOffset(Block? block)
        => (block?.Variant?["side"] ?? block?.Variant?["horizontalorientation"] ?? "north") switch
        {
            "east" => (0, 1),
            "south" => (-1, 0),
            "west" => (0, -1),
            _ => (1, 0),
        };
    internal BlockFacing? GetGasConnectionFace(BlockPos terminalPos)
    {
        // Only the top layer can connect. With offset (1,0), a terminal at (X+1, Y+2, Z) gets EAST
        // and a terminal on the core's own top gets WEST. Any other position returns null.
        if (terminalPos.Y != Pos.Y + 2) return null;
        var farOffset = GetFarColumnOffset(Block);
        var facing = (farOffset.dx, farOffset.dz) switch
        {
            (1, 0) => BlockFacing.EAST,
            (-1, 0) => BlockFacing.WEST,
            (0, -1) => BlockFacing.NORTH,
            (0, 1) => BlockFacing.SOUTH,
            _ => null,
        };
        if (facing is null) return null;
        if (terminalPos.X == Pos.X + farOffset.dx && terminalPos.Z == Pos.Z + farOffset.dz) return facing;
        return terminalPos.X == Pos.X && terminalPos.Z == Pos.Z ? facing.Opposite : null;
    }

    private void MarkStructureDirty()
    {
        if (Api?.Side != EnumAppSide.Client) return;
        var farOffset = GetFarColumnOffset(Block);
        // Covers all three layers of both columns so that every block of the structure re-meshes.
        for (var y = 0; y < 3; y++)
        {
            Api.World.BlockAccessor.MarkBlockDirty(Pos.AddCopy(0, y, 0));
            Api.World.BlockAccessor.MarkBlockDirty(Pos.AddCopy(farOffset.dx, y, farOffset.dz));
        }
    }

    private void GenerateFormedMeshes(ITesselatorAPI tesselator)
    {
        // Meshes are rebuilt only when one is missing or the multiblock rotation has changed since
        // the last build.
        var rotationY = Block?.GetBehavior<MultiblockBehavior>()?.RotationY ?? 0;
        if (formedNearColumnMesh is not null && formedFarColumnMesh is not null
            && formedMeshRotationY == rotationY) return;

        var shape = Api.Assets.TryGet(new AssetLocation("industrialstory:shapes/block/castironcondenser/condenserpiping.json"))
            ?.ToObject<Shape>();
        // Clearing both caches makes OnTesselation return false, so the default block mesh is
        // drawn.
        if (shape is null) { Api.Logger.Error("[IndustrialStory] Missing cast iron condenser piping shape."); formedNearColumnMesh = null; formedFarColumnMesh = null; return; }
        ShapeTextureSource textures = new((ICoreClientAPI)Api, shape);
        tesselator.TesselateShape("castironcondenser-piping", shape, out var piping, textures);
        // Each quad has 4 vertices and gets its own render-pass entry, all set to OpaqueNoCull.
        // XyzFaces is then zeroed for every face.
        var passCount = piping.VerticesCount / 4;
        piping.RenderPassesAndExtraBits = new short[passCount];
        Array.Fill(piping.RenderPassesAndExtraBits, (short)EnumChunkRenderPass.OpaqueNoCull);
        piping.RenderPassCount = passCount;
        if (piping.XyzFaces is not null) Array.Fill(piping.XyzFaces, (byte)0, 0, piping.XyzFacesCount);
        // With rotationY 90, the near column turns 180° and the far column 0°. The far copy always
        // faces opposite to the near one and is then shifted onto the far column.
        var pipeRotationDeg = (rotationY + 90) % 360;
        var tessCenter = new Vec3f(0.5f, 0, 0.5f);
        formedNearColumnMesh = piping.Clone().Rotate(tessCenter, 0, pipeRotationDeg * GameMath.DEG2RAD, 0);
        var farOffset = GetFarColumnOffset(Block);
        formedFarColumnMesh = piping.Clone().Rotate(tessCenter, 0, ((pipeRotationDeg + 180) % 360) * GameMath.DEG2RAD, 0)
            .Translate(farOffset.dx, 0, farOffset.dz);
        formedMeshRotationY = rotationY;
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        // Returning false leaves the default block mesh in place for an unformed or meshless
        // condenser.
        if (!IsFormed) return false;
        GenerateFormedMeshes(tesselator);
        if (formedNearColumnMesh is null || formedFarColumnMesh is null) return false;
        mesher.AddMeshData(formedNearColumnMesh, 1);
        mesher.AddMeshData(formedFarColumnMesh, 1);
        return true;
    }

    private void ImportLegacyCondensate(ITreeAttribute tree, IWorldAccessor world)
    {
        var stack = tree.GetTreeAttribute("inventory")?.GetTreeAttribute("slots")?.GetItemstack("0");
        stack?.ResolveBlockOrItem(world);
        if (stack is null
            || BlockLiquidContainerBase.GetContainableProps(stack) is not { ItemsPerLitre: > 0 } props) return;
        // Converts items to litres and caps the result at buffer capacity. For example, 500 items
        // at 100 items per litre gives 5 litres.
        var litres = Math.Min(BufferCapacityLitres, stack.StackSize / props.ItemsPerLitre);
        MachineRuntime.MediumBuffer("condensate")?.Set(stack.Collectible.Code.ToString(), litres, stack.Collectible.GetTemperature(world, stack));
    }

    private void DropLiquidBuffer(string bufferId)
    {
        // Levels of 0.0001 litres or less count as empty. As an example, 2.5 litres at 100 items
        // per litre drops 250 items. The buffer is cleared even when the amount rounds to 0, but
        // it is left as it is if the medium item cannot be resolved.
        if (MachineRuntime.MediumBuffer(bufferId) is not { MediumCode: not null } buffer || buffer.Litres <= 0.0001) return;
        var item = Api.World.GetItem(new AssetLocation(buffer.MediumCode));
        if (item is null) return;
        var stack = new ItemStack(item);
        var props = BlockLiquidContainerBase.GetContainableProps(stack);
        var amount = props is { ItemsPerLitre: > 0f } ? (int)Math.Round(buffer.Litres * props.ItemsPerLitre) : 0;
        if (amount > 0) { stack.StackSize = amount; Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.5, 0.5)); }
        buffer.Set(null, 0, buffer.TemperatureCelsius);
    }
}
