using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>Tuyere block that forwards bellows air to the formed blast furnace it belongs to.</summary>
public class BlockBlastFurnaceTuyere : Block, IBellowsAirReceiver
{
    private static readonly Vec3i[] AuthoredTuyereOffsets =
    {
        new(-2, 1, -1),
        new(-1, 1, -1),
        new(1, 1, -1),
        new(2, 1, -1),
    };

    private static readonly Vec3i[] CoreOffsets = BuildCoreOffsets();

    /// <summary>
    /// Expand the south-facing authoring set to every one of the four horizontal 90-degree
    /// orientations and negate each rotated offset, giving the offsets from a tuyere back to the core.
    /// </summary>
    private static Vec3i[] BuildCoreOffsets()
    {
        // Each authored offset yields up to four rotations. Rotations that repeat an offset
        // already added are skipped.
        List<Vec3i> result = new(AuthoredTuyereOffsets.Length * 4);
        foreach (Vec3i south in AuthoredTuyereOffsets)
        {
            for (int rotation = 0; rotation < 360; rotation += 90)
            {
                // Rotation about the vertical axis, so Y is unchanged; e.g. (-2,1,-1) at 90
                // becomes (-1,1,2).
                Vec3i rotated = rotation switch
                {
                    90 => new Vec3i(south.Z, south.Y, -south.X),
                    180 => new Vec3i(-south.X, south.Y, -south.Z),
                    270 => new Vec3i(-south.Z, south.Y, south.X),
                    _ => south,
                };

                // Authored offsets point from core to tuyere, so negating gives the path back to
                // the core; e.g. (-1,1,2) becomes (1,-1,-2).
                Vec3i reverse = new(-rotated.X, -rotated.Y, -rotated.Z);
                if (!result.Contains(reverse)) result.Add(reverse);
            }
        }
        return result.ToArray();
    }

    public void BlowAirInto(IWorldAccessor world, BlockPos pos, float amount, BlockFacing direction)
    {
        foreach (Vec3i offset in CoreOffsets)
        {
            BlockPos furnacePos = pos.AddCopy(offset.X, offset.Y, offset.Z);
            // IsTuyerePosition confirms this tuyere belongs to that furnace, so a formed furnace
            // that merely sits at a candidate offset does not take the air.
            if (world.BlockAccessor.GetBlockEntity(furnacePos) is BlockEntityBlastFurnace { IsFormed: true } furnace
                && furnace.IsTuyerePosition(pos))
            {
                furnace.BlowAirInto(world, furnacePos, amount, direction);
                // Air goes to the first matching furnace only.
                return;
            }
        }
    }
}
