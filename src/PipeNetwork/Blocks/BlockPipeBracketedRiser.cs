/*
 * Chooses orientations for a wall-mounted riser pipe whose codes are two face letters: the first
 * is the centre run and the second is the leg. Candidate pairs are those with neither face on the
 * mount axis. They are narrowed to pairs whose centre face meets a plain pipe and whose leg meets
 * a bracketed pipe on the same mount. Failing that, pairs matching either condition are used, and
 * failing that, every off-axis pair.
 */
using ExpandedLib.Blocks.Networks;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks;

/// <summary>
/// Wall-bracketed riser pipe. Its valid orientations are the face pairs that
/// avoid the mount axis, preferring those that meet neighbouring pipe runs.
/// </summary>
public class BlockPipeBracketedRiser : BlockPipeBracketed
{
    public const string TypeCode = "bracketedriser";

    protected override string MaskType => TypeCode;
    protected override string GetFallbackOrientation(string type) => "ns";

    /// <summary>
    /// BuildPairs yields 30 ordered pairs of distinct face letters, such as "nu" or "un".
    /// </summary>
    public override Dictionary<string, string[]> AllowedOrientations { get; } = new() {
        [TypeCode] = BuildPairs().ToArray(),
    };

    protected override string[] ComputeValidOrientations(IBlockAccessor blockAccessor, BlockPos pos, string type, string currentOrientation)
    {
        var mount = MountFace;
        if (mount == null) return base.ComputeValidOrientations(blockAccessor, pos, type, currentOrientation);
        // Collects the first letters of the matching sides. For a north mount (Z axis), only east,
        // west, up and down are tested.
        var centres = ""; var legs = "";
        foreach (var side in BlockFacing.ALLFACES)
        {
            if (side.Axis == mount.Axis) continue;
            if (MeetsCentreRun(blockAccessor, pos, side)) centres += side.Code[0];
            if (MeetsSurfaceRun(blockAccessor, pos, mount, side)) legs += side.Code[0];
        }
        var offAxisPairs = Masks.Where(pair => AvoidsMountAxis(mount, pair)).ToArray();
        var both = offAxisPairs.Where(pair => centres.Contains(pair[0]) && legs.Contains(pair[1])).ToArray();
        if (both.Length > 0) return both;
        var one = offAxisPairs.Where(pair => centres.Contains(pair[0]) || legs.Contains(pair[1])).ToArray();
        return one.Length > 0 ? one : offAxisPairs;
    }

    private bool MeetsCentreRun(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing side)
    {
        var neighbour = pos.AddCopy(side);
        var block = blockAccessor.GetBlock(neighbour);
        // The neighbour must be a non-bracketed pipe on a compatible network that has a connector
        // facing back at this block.
        return block is BlockPipe and not BlockPipeBracketed
            && block is INetworkConnector connector
            && BlockNetworkModSystem.IsCompatibleNetworkBlockAt(blockAccessor, neighbour, block, NetworkType)
            && connector.HasConnectorAt(blockAccessor, neighbour, side.Opposite);
    }

    private static bool MeetsSurfaceRun(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing mount, BlockFacing side)
        => blockAccessor.GetBlock(pos.AddCopy(side)) is BlockPipeBracketed neighbour
            && neighbour.MountFace == mount
            && CanCarry(mount, side.Opposite.Code[..1]);

    private static bool AvoidsMountAxis(BlockFacing mount, string pair) =>
        pair.Length == 2 && pair[0] != pair[1]
        && BlockFacing.FromFirstLetter(pair[0]) is { } a
        && BlockFacing.FromFirstLetter(pair[1]) is { } b
        && a.Axis != mount.Axis && b.Axis != mount.Axis;

    private static IEnumerable<string> BuildPairs()
    {
        foreach (var centre in BlockFacing.ALLFACES)
            foreach (var f in BlockFacing.ALLFACES)
                if (centre != f) yield return $"{centre.Code[0]}{f.Code[0]}";
    }
}
