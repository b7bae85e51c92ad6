using ExpandedLib.Blocks.Networks;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks;

/// <summary>
/// A bracketed pipe that also connects through the face it is mounted on. Its masks are single
/// legs.
/// </summary>
public class BlockPipeBracketedPassthrough : BlockPipeBracketed
{
    /// <summary>The type of a passthrough bracket.</summary>
    public const string TypeCode = "bracketedpassthrough";

    /// <inheritdoc />
    protected override string MaskType => TypeCode;

    /// <inheritdoc />
    public override BlockFacing TunnelFacing => MountFace!;

    /// <summary>
    /// Connects on the mount face as well as wherever the base block connects.
    /// </summary>
    public override bool HasConnectorAt(BlockFacing face)
        => face == MountFace || base.HasConnectorAt(face);

    /// <summary>
    /// Falls back to the first mask, <c>n</c>.
    /// </summary>
    protected override string GetFallbackOrientation(string type) => Masks[0];

    /// <inheritdoc />
    public override Dictionary<string, string[]> AllowedOrientations { get; } = new()
    {
        [TypeCode] = new[] { "n", "s", "w", "e", "u", "d" },
    };
}
