using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common.Collectible.Block;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>The block entity of a multiblock's core block: told when its structure forms and when it comes apart.</summary>
public interface IMultiblockCore
{
    bool IsFormed { get; }
    void OnMultiblockFormed();
    void OnMultiblockDismantled();
}

public enum EnumMultiblockIO { None, MetalOutput }

public static class AMMultiblockStructure
{
    public static void HighlightIncompletePartsSafe(MultiblockStructure structure, IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
    {
        if (structure != null && byPlayer != null) structure.HighlightIncompleteParts(world, byPlayer, pos);
    }
}

/// <summary>
/// The core block of a multiblock. Its layout is the block attribute "multiblockStructure" {blockNumbers, offsets},
/// authored facing north and turned by the block's side. Right-clicking the unformed core whose parts all stand forms
/// it: each part becomes a dummy that remembers its core and its own block, except the parts whose codes the
/// property "keepParts" lists (blocks with a job of their own, such as tuyeres or fireboxes).
/// </summary>
public class MultiblockBehavior : BlockBehavior
{
    private static readonly AssetLocation DummyCode = new("industrialstory:multiblock-dummy");
    private string[] keepParts = Array.Empty<string>();
    private MultiblockStructure layout;
    private HashSet<int> keptNumbers;

    /// <summary>The formed structure: dummies where the parts were, the kept parts as they are.</summary>
    public MultiblockStructure Structure { get; private set; }

    /// <summary>
    /// Yaw in degrees taken from the side variant, or else horizontalorientation; north and any
    /// other value give 0.
    /// </summary>
    public int RotationY => (block.Variant["side"] ?? block.Variant["horizontalorientation"]) switch
    {
        "east" => 270,
        "south" => 180,
        "west" => 90,
        _ => 0
    };

    public MultiblockBehavior(Block block) : base(block) { }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        keepParts = properties["keepParts"].AsArray(Array.Empty<string>());
    }

    public override void OnLoaded(ICoreAPI api)
    {
        JsonObject json = block.Attributes["multiblockStructure"];
        layout = json.AsObject<MultiblockStructure>();
        // Block numbers whose codes keepParts lists, compared in full domain:path form. These
        // parts stay as they are when the structure forms.
        keptNumbers = layout.BlockNumbers.Where(p => keepParts.Contains(p.Key.ToString())).Select(p => p.Value).ToHashSet();
        // The dummy takes a number one above the layout's highest so it clashes with none: numbers
        // 0 to 3 give 4.
        int dummyNumber = layout.BlockNumbers.Values.Max() + 1;
        // Parsed a second time rather than copied, so rewriting its numbers and offsets leaves
        // layout untouched.
        Structure = json.AsObject<MultiblockStructure>();
        Structure.BlockNumbers = Structure.BlockNumbers.Where(p => keptNumbers.Contains(p.Value)).ToDictionary(p => p.Key, p => p.Value);
        Structure.BlockNumbers[DummyCode] = dummyNumber;
        // Every offset of a part that is not kept now wants the dummy.
        foreach (var offset in Structure.Offsets) if (!keptNumbers.Contains(offset.W)) offset.W = dummyNumber;
        // Both are rotated only after the offsets have been rewritten.
        layout.InitForUse(RotationY);
        Structure.InitForUse(RotationY);
    }

    /// <summary>Each part's position around the core and its block number, turned as the cores turn their offsets.</summary>
    private IEnumerable<(BlockPos pos, int number)> Parts(BlockPos core) => layout.Offsets
        .Where(o => o.X != 0 || o.Y != 0 || o.Z != 0)
        .Select(o => (RotationY switch
        {
            90 => core.AddCopy(o.Z, o.Y, -o.X),
            180 => core.AddCopy(-o.X, o.Y, -o.Z),
            270 => core.AddCopy(-o.Z, o.Y, o.X),
            _ => core.AddCopy(o.X, o.Y, o.Z)
        }, o.W));

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
    {
        BlockPos pos = blockSel.Position;
        // On a formed core the click is left to the block's other handling.
        if ((world.BlockAccessor.GetBlockEntity(pos) as IMultiblockCore)?.IsFormed == true) return false;
        handling = EnumHandling.PreventDefault;
        var missing = new List<string>();
        // Missing parts are counted per wanted code for the message.
        if (layout.InCompleteBlockCount(world, pos, (have, want) => missing.Add(want.ToString())) > 0)
        {
            if (world.Api is ICoreClientAPI capi)
            {
                capi.TriggerIngameError(this, "incomplete", Lang.Get("industrialstory:multiblock-incomplete",
                    string.Join(", ", missing.GroupBy(code => code).Select(g => g.Count() + " " + g.Key))));
                AMMultiblockStructure.HighlightIncompletePartsSafe(layout, world, byPlayer, pos);
            }
            return true;
        }
        // Only the server swaps blocks; the client stops after the completeness check.
        if (world.Side != EnumAppSide.Server) return true;

        IBlockAccessor ba = world.BlockAccessor;
        int dummyId = world.GetBlock(DummyCode).BlockId;
        foreach (var (partPos, number) in Parts(pos))
        {
            // Kept parts keep their own block and block entity.
            if (keptNumbers.Contains(number)) continue;
            // Read before SetBlock so the dummy can later put the original block back.
            int originalId = ba.GetBlockId(partPos);
            ba.SetBlock(dummyId, partPos);
            (ba.GetBlockEntity(partPos) as BEMultiblockDummy)?.SetOffset(
                new Vec3i(pos.X - partPos.X, pos.Y - partPos.Y, pos.Z - partPos.Z), EnumMultiblockIO.None, originalId, 1f);
        }
        (ba.GetBlockEntity(pos) as IMultiblockCore)?.OnMultiblockFormed();
        return true;
    }

    /// <summary>Puts the parts' own blocks back in place of this core's dummies and tells the core.</summary>
    public void DismantleMultiblock(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer = null)
    {
        foreach (var (partPos, _) in Parts(pos))
        {
            // Only dummies of this core that recorded a block are restored; a dummy of another
            // core is left alone.
            if (world.BlockAccessor.GetBlockEntity(partPos) is BEMultiblockDummy dummy && pos.Equals(dummy.CorePos) && dummy.OriginalBlockId != 0)
            {
                world.BlockAccessor.SetBlock(dummy.OriginalBlockId, partPos);
            }
        }
        (world.BlockAccessor.GetBlockEntity(pos) as IMultiblockCore)?.OnMultiblockDismantled();
    }

    /// <summary>
    /// Dummies that an older version left in the structure give way to the block the callback names for their
    /// position and block number, or, where the layout now keeps the part, to their own block.
    /// </summary>
    public void RetrofitLegacyDummies(IWorldAccessor world, BlockPos corePos, Func<BlockPos, int, int>? replacementBlockId = null)
    {
        foreach (var (partPos, number) in Parts(corePos))
        {
            if (world.BlockAccessor.GetBlockEntity(partPos) is not BEMultiblockDummy dummy) continue;
            int blockId = replacementBlockId?.Invoke(partPos, number) ?? 0;
            // With no callback, or when it returns 0, a kept part gets its own block back; any
            // other dummy stays.
            if (blockId == 0 && keptNumbers.Contains(number)) blockId = dummy.OriginalBlockId;
            if (blockId != 0) world.BlockAccessor.SetBlock(blockId, partPos);
        }
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is IMultiblockCore { IsFormed: true }) return Lang.Get("industrialstory:multiblock-formed") + "\n";
        int missing = layout.InCompleteBlockCount(world, pos);
        return (missing > 0 ? Lang.Get("industrialstory:multiblock-missing", missing) : Lang.Get("industrialstory:multiblock-ready")) + "\n";
    }
}
