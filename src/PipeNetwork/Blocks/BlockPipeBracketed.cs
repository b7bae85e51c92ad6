using ExpandedLib.Blocks.Networks;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory.PipeNetwork.Blocks;

/// <summary>
/// A pipe held by a bracket against one face of its neighbour. Its variant names the face it is
/// mounted on, the legs it connects along and, for climbing pipes, the side its riser stands on.
/// </summary>
public class BlockPipeBracketed : BlockPipe, IWrenchOrientable, INetworkConnector
{
    /// <summary>The type of a bracketed pipe.</summary>
    public const string TypeCode = "bracketed";

    /// <summary>The riser variant value meaning there is no riser.</summary>
    public const string NoRiser = "x";

    /// <inheritdoc />
    public override Dictionary<string, string[]> AllowedOrientations { get; } = new()
    {
        [TypeCode] = BuildMasks(),
    };

    /// <summary>The type whose orientations this block draws its masks from.</summary>
    protected virtual string MaskType => TypeCode;

    /// <summary>
    /// Positions whose network node is currently being re-added, so that the re-entrant call made
    /// while re-adding does not start the same work again.
    /// </summary>
    private static HashSet<BlockPos> resyncing
        => resyncingPositions ??= new HashSet<BlockPos>();
    /// <summary>
    /// ThreadStatic fields get no initialiser on other threads, so each thread's set is created
    /// lazily in the getter above.
    /// </summary>
    [ThreadStatic] private static HashSet<BlockPos>? resyncingPositions;

    private static HashSet<BlockPos> settling
        => settlingPositions ??= new HashSet<BlockPos>();
    /// <summary>
    /// This holds the positions whose neighbours are being settled, the guard used by Settle.
    /// </summary>
    [ThreadStatic] private static HashSet<BlockPos>? settlingPositions;

    /// <summary>The masks this block may take: 2 to 5 legs over the six faces.</summary>
    protected string[] Masks => AllowedOrientations[MaskType];
    
    /// <summary>
    /// This is true whenever the variant has a riser key, including a riser of "x". A climbing pipe
    /// without a riser still counts as climbing.
    /// </summary>
    private bool Climbs => Variant["riser"] is not null;

    /// <summary>The face this is mounted on, or <c>null</c> if it isn't mounted at all.</summary>
    public BlockFacing? MountFace
    {
        get
        {
            string? face = Variant["mount"];
            // The variant value is read by its first letter only, for example "d" for down.
            return string.IsNullOrEmpty(face) ? null : BlockFacing.FromFirstLetter(face[0]);
        }
    }

    /// <summary>The face opposite the mount.</summary>
    public BlockFacing? AwayFace => MountFace?.Opposite;

    /// <summary>The face the riser stands on, or <c>null</c> when there is no riser.</summary>
    public BlockFacing? RiserFace
    {
        get
        {
            string? face = Variant["riser"];
            return string.IsNullOrEmpty(face) || face == NoRiser ? null : BlockFacing.FromFirstLetter(face[0]);
        }
    }

    /// <summary>
    /// Whether a bracket on <paramref name="mount"/> can carry <paramref name="mask"/>: no leg into
    /// the mount face, and not five legs when one of them points away from the mount.
    /// </summary>
    public static bool CanCarry(BlockFacing mount, string mask)
        => !mask.Contains(mount.Code[0]) &&
           (!mask.Contains(mount.Opposite.Code[0]) || mask.Length != 5);

    /// <summary>Whether this variant's mount can carry the mask.</summary>
    public bool Carries(string mask)
    {
        var mount = MountFace;
        return mount is null || CanCarry(mount, mask);
    }

    /// <summary>
    /// The sides a riser may stand on for <paramref name="mask"/>: none unless the mask has a leg
    /// away from the mount, otherwise every side off the mount axis that the mask has no leg on.
    /// </summary>
    public static IEnumerable<char> LegalRisers(BlockFacing mount, string mask)
    {
        // The risers are the four sides off the mount axis, minus those the mask already has a leg
        // on.
        if (!mask.Contains(mount.Opposite.Code[0])) yield break;
        foreach (var face in BlockFacing.ALLFACES)
        {
            if (face != mount && face != mount.Opposite && !mask.Contains(face.Code[0]))
                yield return face.Code[0];
        }
    }

    /// <summary>The order the legs go in.</summary>
    private static readonly string[] Legs = { "u", "d", "n", "s", "e", "w" };

    /// <inheritdoc />
    protected override string[] ComputeValidOrientations(
        IBlockAccessor blockAccessor, BlockPos pos, string type, string? currentOrientation)
    {
        var mount = MountFace;
        if (mount is null) return base.ComputeValidOrientations(blockAccessor, pos, type, currentOrientation);

        // The legs the neighbours ask for.
        string wanted = "";
        foreach (var face in BlockFacing.ALLFACES)
        {
            // The mount face is never asked for, since no carried mask may have a leg there.
            if (face != mount && WantsLeg(blockAccessor, pos, mount, face)) wanted += face.Code[0];
        }

        string[] carried = Masks.Where(Carries).ToArray();
        // Fewest legs come first. The ordinal tie-break keeps the order the same across runs, and
        // callers take the first entry as the best mask.
        string[] found = carried
            .Where(mask => wanted.All(mask.Contains))
            .OrderBy(mask => mask.Length)

            // Among masks of equal size, prefer those whose extra legs reach less into nothing.
            .ThenBy(mask => StrayLegs(mask, wanted))
            .ThenBy(mask => BuriedLegs(blockAccessor, pos, mask, wanted))
            .ThenBy(mask => LegsNotLeadingFromWall(blockAccessor, pos, mask, wanted))

            .ThenBy(mask => RunsStraightThrough(mask) ? 0 : 1)
            .ThenBy(mask => mask, StringComparer.Ordinal)
            .ToArray();

        // If no carried mask covers every wanted leg, all carried masks are offered in their Masks
        // order.
        if (found.Length == 0) return carried;
        return found;
    }

    /// <summary>
    /// Legs that are not wanted and whose opposite leg is not wanted either.
    /// </summary>
    private static int StrayLegs(string mask, string wanted)
    {
        int strays = 0;
        foreach (char leg in mask)
        {
            if (wanted.Contains(leg)) continue;
            char? opposite = Opposite(leg);

            // A leg that continues a wanted leg straight through is not a stray.
            if (opposite is { } away && wanted.Contains(away)) continue;
            strays++;
        }
        return strays;
    }

    /// <summary>
    /// Unwanted legs that run into a solid side of the neighbouring block.
    /// </summary>
    private static int BuriedLegs(IBlockAccessor blockAccessor, BlockPos pos, string mask, string wanted)
    {
        int buried = 0;
        foreach (char leg in mask)
        {
            if (wanted.Contains(leg)) continue;
            var face = BlockFacing.FromFirstLetter(leg);
            if (face is null) continue;
            var far = pos.AddCopy(face);
            // SideSolid is read on the neighbour's face that points back at this pipe.
            if (blockAccessor.GetBlock(far).SideSolid[face.Opposite.Index]) buried++;
        }
        return buried;
    }

    /// <summary>
    /// Unwanted legs with no solid side behind the pipe on the opposite face.
    /// </summary>
    private static int LegsNotLeadingFromWall(
        IBlockAccessor blockAccessor, BlockPos pos, string mask, string wanted)
    {
        int strays = 0;
        foreach (char leg in mask)
        {
            if (wanted.Contains(leg)) continue;
            var face = BlockFacing.FromFirstLetter(leg);
            if (face is null) continue;

            var from = pos.AddCopy(face.Opposite);
            // This checks the block behind the pipe, opposite the leg, on its face towards the
            // pipe.
            if (!blockAccessor.GetBlock(from).SideSolid[face.Index]) strays++;
        }
        return strays;
    }

    /// <summary>Whether the mask is a straight run of two opposite legs.</summary>
    private static bool RunsStraightThrough(string mask)
        => mask.Length == 2 && Opposite(mask[0]) is { } away && mask[1] == away;

    /// <summary>The leg letter facing the other way.</summary>
    private static char? Opposite(char leg) => BlockFacing.FromFirstLetter(leg)?.Opposite.Code[0];

    /// <summary>
    /// Whether the neighbour on <paramref name="leg"/> asks for a connection: another bracketed
    /// pipe whose mounting surface can meet this one, a compatible network connector facing back,
    /// or a valid non-network connection.
    /// </summary>
    private bool WantsLeg(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing mount, BlockFacing leg)
    {
        var there = pos.AddCopy(leg);
        var block = blockAccessor.GetBlock(there);
        // Another bracketed pipe is judged by its mounting surface alone, before the general
        // connector test.
        if (block is BlockPipeBracketed bracketed)
            return SurfacesCouldMeet(mount, leg, bracketed);
        if (block is INetworkConnector connector &&
            BlockNetworkModSystem.IsCompatibleNetworkBlockAt(blockAccessor, there, block, NetworkType) &&
            connector.HasConnectorAt(blockAccessor, there, leg.Opposite)) return true;
        return IsValidNonNetworkConnection(block, leg);
    }

    /// <summary>
    /// Whether two bracketed pipes' mounting surfaces can meet across <paramref name="leg"/>.
    /// </summary>
    public static bool SurfacesCouldMeet(BlockFacing mount, BlockFacing leg, BlockPipeBracketed neighbour)
    {
        var surface = neighbour.MountFace;
        if (surface is null) return false;

        // The neighbour must be able to carry a leg pointing back at this pipe.
        if (!CanCarry(surface, leg.Opposite.Code[..1])) return false;

        // Sideways, the neighbour must share this mount or be mounted on the leg's face; away from
        // the mount, it must be mounted on another axis.
        if (leg != mount.Opposite) return surface == mount || surface == leg;
        return surface.Axis != mount.Axis;
    }

    /// <summary>
    /// Whether two bracketed pipes actually join across <paramref name="leg"/>, given this pipe's
    /// mount and riser.
    /// </summary>
    public static bool SurfacesMeet(
        BlockFacing mount, BlockFacing? riser, BlockFacing leg, BlockPipeBracketed neighbour)
    {
        if (!SurfacesCouldMeet(mount, leg, neighbour)) return false;
        var surface = neighbour.MountFace;
        // The same mount always joins. Across the away leg, this pipe's riser must stand on the
        // neighbour's mount face. Sideways, the neighbour's riser must stand on this pipe's mount.
        if (surface == mount) return true;
        return mount == leg.Opposite
            ? riser == surface
            : neighbour.RiserFace == mount;
    }

    /// <summary>
    /// Whether this pipe connects on <paramref name="face"/>; towards another bracketed pipe only
    /// when the two surfaces meet.
    /// </summary>
    public bool HasConnectorAt(IBlockAccessor world, BlockPos pos, BlockFacing face)
    {
        // The base face test comes first. An unmounted pipe then behaves like a plain node.
        if (!HasConnectorAt(face)) return false;
        var mount = MountFace;
        if (mount is null) return true;
        return world.GetBlock(pos.AddCopy(face)) is not BlockPipeBracketed other ||
               SurfacesMeet(mount, RiserFace, face, other);
    }

    /// <summary>
    /// Requires support on the clicked face and places the variant mounted on that face.
    /// </summary>
    public override bool TryPlaceBlock(
        IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        // The clicked face points out of the supporting block, so its opposite is the new pipe's
        // face towards that block, which is the mount.
        var face = blockSel.Face.Opposite;
        if (!HasSupport(world.BlockAccessor, blockSel.Position, face))
        {
            failureCode = "requireattachable";
            return false;
        }

        // Any variant of the item may be placed. The work is handed to the variant mounted on this
        // face, whose MountFace then matches, so the handoff goes only one level deep.
        if (MountFace != face)
        {
            var mounted = MountedVariant(world, face);
            if (mounted is null)
            {
                failureCode = "requireattachable";
                return false;
            }

            return mounted.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        }

        return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
    }

    /// <summary>
    /// The first existing variant mounted on <paramref name="mount"/>, trying the current
    /// orientation first and then every mask, each without riser and then with each legal riser.
    /// </summary>
    public BlockPipeBracketed? MountedVariant(IWorldAccessor world, BlockFacing mount)
    {
        // The item's own orientation is tried first, so its legs are kept wherever the mount
        // allows them.
        var orientations = Variant["orientation"] is { } current
            ? new[] { current }.Concat(Masks).ToArray()
            : Masks;

        foreach (string orientation in orientations)
        {
            if (!CanCarry(mount, orientation)) continue;
            // The variant without a riser is tried before any riser side.
            var risers = new List<string> { NoRiser }
                .Concat(LegalRisers(mount, orientation).Select(side => side.ToString()));
            foreach (string riser in risers)
            {
                var mounted = world.GetBlock(CodeWithVariants(new()
                {
                    ["mount"] = mount.Code[..1],
                    ["orientation"] = orientation,
                    ["riser"] = riser,
                })) as BlockPipeBracketed;
                if (mounted is not null) return mounted;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes the block and lets adjacent lamps realign their feed.
    /// </summary>
    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        base.OnBlockRemoved(world, pos);
        // Lamps are realigned after the base removal, so they see the position as it is after
        // removal.
        AlignAdjacentLamps(world, pos);
    }

    /// <inheritdoc />
    /// <remarks>
    /// After the base recalculation the block switches itself to the variant its legs and riser
    /// call for and realigns adjacent lamps. If that changed the block, its network node is removed
    /// and added again so the network sees the new variant.
    /// </remarks>
    public override void RecalculateAndSyncOrientations(IWorldAccessor world, BlockPos pos)
    {
        // The id is taken before any recalculation, so any exchange made below is detected.
        int previous = world.BlockAccessor.GetBlock(pos).BlockId;
        base.RecalculateAndSyncOrientations(world, pos);
        ApplyDesiredVariant(world, pos);
        AlignAdjacentLamps(world, pos);

        var block = world.BlockAccessor.GetBlock(pos);
        if (block.BlockId == previous) return;

        // A copy serves as the set key and the network position, so later changes to pos cannot
        // break the set removal.
        var position = pos.Copy();
        if (!resyncing.Add(position)) return;
        try
        {
            var networkSystem = world.Api.ModLoader.GetModSystem<BlockNetworkModSystem>(true);
            networkSystem.RemoveNode(world.BlockAccessor, position, false);
            // If the position no longer holds a bracketed pipe, its node is only removed.
            if (block is BlockPipeBracketed)
                networkSystem.AddNode(world.BlockAccessor, position.Copy(), NetworkType, false);
        }
        catch (Exception e)
        {
            world.Logger.Error(
                "[IndustrialStory] Re-masking bracketed tubing at {0} ({1}) failed: {2}",
                position, block.Code, e);
            // The failure is logged with position and code, then rethrown. The finally still
            // clears the guard.
            throw;
        }
        finally { resyncing.Remove(position); }
    }

    /// <summary>
    /// Exchanges the bracket at <paramref name="pos"/> for the orientation and riser its
    /// neighbours now call for, then lets the neighbours settle.
    /// </summary>
    private static void ApplyDesiredVariant(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlock(pos) is not BlockPipeBracketed self) return;
        var mount = self.MountFace;
        if (mount is null) return;

        string current = self.Variant["orientation"] ?? "";
        string[] allowed = self.ComputeValidOrientations(world.BlockAccessor, pos, self.MaskType, current);
        // With no allowed orientation, the block is left as it is.
        if (allowed.Length == 0) return;

        // Keep the current orientation while it is still valid, otherwise take the best one.
        string orientation = allowed.Contains(current) ? current : allowed[0];

        bool climbs = self.Variant["riser"] is not null;
        string riser = climbs ? self.ChooseRiser(world.BlockAccessor, pos, mount, orientation) : NoRiser;
        // A missing riser key compares as NoRiser, so a non-climbing pipe that keeps its
        // orientation is not exchanged.
        if (orientation == current && riser == (self.Variant["riser"] ?? NoRiser)) return;

        var variant = new Dictionary<string, string> { ["orientation"] = orientation };
        // The riser is set only for climbing variants, since the others carry no riser in their
        // code.
        if (climbs) variant["riser"] = riser;

        var exchange = world.GetBlock(self.CodeWithVariants(variant));
        // Stopping when there is no block or the same block avoids settling neighbours for
        // nothing.
        if (exchange is null || exchange.BlockId == self.BlockId) return;

        world.BlockAccessor.ExchangeBlock(exchange.BlockId, pos);
        world.BlockAccessor.MarkBlockDirty(pos, null);
        // Neighbours are recalculated after the exchange, so they see this pipe's new legs.
        Settle(world, pos);
    }

    /// <summary>
    /// Asks every gas lamp next to <paramref name="pos"/> to realign its feed.
    /// </summary>
    private static void AlignAdjacentLamps(IWorldAccessor world, BlockPos pos)
    {
        foreach (var face in BlockFacing.ALLFACES)
        {
            var near = pos.AddCopy(face);
            if (world.BlockAccessor.GetBlock(near) is BlockGasLamp lamp) lamp.AlignFeed(world, near);
        }
    }

    /// <summary>
    /// Tells every network node next to <paramref name="pos"/> to recalculate its orientation,
    /// guarded against re-entry for the same position.
    /// </summary>
    private static void Settle(IWorldAccessor world, BlockPos pos)
    {
        var position = pos.Copy();
        // Recalculating a neighbour can exchange blocks and call Settle for this position again.
        // Such a re-entry returns at once.
        if (!settling.Add(position)) return;
        try
        {
            foreach (var face in BlockFacing.ALLFACES)
            {
                var neighbour = pos.AddCopy(face);
                if (world.BlockAccessor.GetBlock(neighbour) is BlockNetworkNode node)
                    node.RecalculateAndSyncOrientations(world, neighbour);
            }
        }
        finally { settling.Remove(position); }
    }

    /// <summary>
    /// The block side a thin box lies against, or <c>"middle"</c> if it touches none.
    /// </summary>
    public static string FaceOf(Cuboidf box)
    {
        var faces = new[]
        {
            ("west", "east", box.X1, box.X2),
            ("floor", "ceiling", box.Y1, box.Y2),
            ("north", "south", box.Z1, box.Z2),
        };
        foreach (var (low, high, from, to) in faces)
        {
            // An axis 0.4 or thicker cannot lie against a side. X, Y and Z are checked in that
            // order, and the first thin axis touching an edge wins. For example, Y from 0 to 0.05
            // gives "floor".
            if (to - from >= 0.4f) continue;
            if (from <= 0.06f) return low;
            if (to >= 0.94f) return high;
        }
        return "middle";
    }

    /// <summary>
    /// The variants a wrench can cycle through here, each written as <c>mask-riser</c>: every mask
    /// the mount can carry, with every legal riser for climbing pipes whose mask leads away from
    /// the mount, kept if it is the current variant or usable at this position.
    /// </summary>
    public string[] VariantCycle(IBlockAccessor blockAccessor, BlockPos pos)
    {
        var mount = MountFace;
        if (mount is null) return Array.Empty<string>();
        // The current variant is written like the options, with a missing riser as "x", so it can
        // be matched below.
        string current = Variant["orientation"] + "-" + (Variant["riser"] ?? NoRiser);

        var options = new List<string>();

        string opposite = mount.Opposite.Code[..1];
        foreach (string mask in Masks)
        {
            if (!CanCarry(mount, mask)) continue;

            // CanCarry rules out five legs with one leading away, so at least one side stays free
            // and this riser list is never empty.
            string[] risers = Climbs && mask.Contains(opposite[0])
                ? LegalRisers(mount, mask).Select(side => side.ToString()).ToArray()
                : new[] { NoRiser };
            foreach (string riser in risers)
            {
                string variant = mask + "-" + riser;
                // The current variant is always kept, so Rotate can find its index.
                if (variant == current || IsUsableHere(blockAccessor, pos, mount, mask, riser))
                    options.Add(variant);
            }
        }
        return options.ToArray();
    }

    /// <summary>
    /// A riser needs a wall on its side, and no leg other than the one away from the mount may
    /// run into a wall.
    /// </summary>
    private bool IsUsableHere(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing mount, string mask, string riser)
    {
        if (riser != NoRiser && !IsWall(blockAccessor, pos, riser[0])) return false;
        foreach (char leg in mask)
        {
            // The leg away from the mount may run into a wall.
            if (leg == mount.Opposite.Code[0]) continue;
            if (IsWall(blockAccessor, pos, leg)) return false;
        }
        return true;
    }

    /// <summary>Steps the bracket to the next or previous variant in its cycle.</summary>
    public void Rotate(EntityAgent byEntity, BlockSelection blockSel, int dir)
    {
        var world = byEntity.World;
        var position = blockSel.Position;
        if (world.BlockAccessor.GetBlock(position) is not BlockPipeBracketed self) return;

        string[] options = self.VariantCycle(world.BlockAccessor, position);
        if (options.Length < 2) return;

        string current = self.Variant["orientation"] + "-" + (self.Variant["riser"] ?? NoRiser);
        int index = Array.IndexOf(options, current);
        // The double modulo keeps negative steps in range. With 4 options, index 0 and dir -1 give
        // 3. An unknown current variant goes to option 0 without stepping.
        int next = (((index < 0 ? 0 : index + dir) % options.Length) + options.Length) % options.Length;

        // Masks and risers contain no '-', so the split gives exactly the mask and the riser.
        var pieces = options[next].Split('-');
        var variant = new Dictionary<string, string> { ["orientation"] = pieces[0] };
        if (self.Climbs) variant["riser"] = pieces[1];

        var swap = world.GetBlock(self.CodeWithVariants(variant));
        if (swap is null || swap.BlockId == self.BlockId) return;

        var networkSystem = world.Api.ModLoader.GetModSystem<BlockNetworkModSystem>(true);
        var place = position.Copy();
        // The node is removed before the exchange and added after it, so the network is rebuilt
        // from the new legs.
        networkSystem.RemoveNode(world.BlockAccessor, place, false);
        world.BlockAccessor.ExchangeBlock(swap.BlockId, position);
        world.BlockAccessor.MarkBlockDirty(position, null);
        networkSystem.AddNode(world.BlockAccessor, place.Copy(), NetworkType, false);
    }

    /// <inheritdoc />
    protected override bool CanWrenchRotate(IWorldAccessor world, BlockPos pos)
        => VariantCycle(world.BlockAccessor, pos).Length > 1;

    /// <summary>
    /// Picks the riser side for <paramref name="mask"/>: the mount face of a bracketed pipe ahead
    /// on another axis, then the side behind the single heading leg if a wall is there, then any
    /// legal side with a wall, then the side behind the heading leg, then the first legal side.
    /// </summary>
    private string ChooseRiser(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing mount, string mask)
    {
        char[] options = LegalRisers(mount, mask).ToArray();
        if (options.Length == 0) return NoRiser;

        var along = pos.AddCopy(mount.Opposite);
        var neighbour = blockAccessor.GetBlock(along);

        if (neighbour is BlockPipeBracketed over)
        {
            var surface = over.MountFace;
            if (surface is not null && surface.Axis != mount.Axis &&
                Array.IndexOf(options, surface.Code[0]) >= 0)
            {
                // Taking the neighbour's mount face as the riser satisfies SurfacesMeet's riser
                // test, so the two pipes join.
                return surface.Code[..1];
            }
        }

        if (HeadingSide(mount, mask) is { } clear && Array.IndexOf(options, clear) >= 0 &&
            IsWall(blockAccessor, pos, clear))
        {
            return clear.ToString();
        }

        foreach (char side in options)
        {
            if (IsWall(blockAccessor, pos, side)) return side.ToString();
        }

        if (HeadingSide(mount, mask) is { } headingSide && Array.IndexOf(options, headingSide) >= 0)
            return headingSide.ToString();

        return options[0].ToString();
    }

    /// <summary>
    /// The side opposite the only leg besides the one away from the mount, or <c>null</c> if there
    /// is not exactly one such leg.
    /// </summary>
    private static char? HeadingSide(BlockFacing mount, string mask)
    {
        char? heading = null;
        foreach (char leg in mask)
        {
            if (leg == mount.Opposite.Code[0]) continue;
            // A second leg besides the away leg means there is no single heading leg.
            if (heading is not null) return null;
            heading = leg;
        }
        if (heading is not { } side) return null;
        return BlockFacing.FromFirstLetter(side)?.Opposite.Code[0];
    }

    /// <summary>Whether the block on this side shows a solid face towards this one.</summary>
    private static bool IsWall(IBlockAccessor blockAccessor, BlockPos pos, char side)
    {
        var face = BlockFacing.FromFirstLetter(side);
        if (face is null) return false;
        var neighbour = pos.AddCopy(face);
        return blockAccessor.GetBlock(neighbour).SideSolid[face.Opposite.Index];
    }

    /// <inheritdoc />
    /// <remarks>
    /// On the server, the bracket breaks when the block it is mounted on changes and no longer
    /// supports it.
    /// </remarks>
    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neighbourPos)
    {
        base.OnNeighbourBlockChange(world, pos, neighbourPos);
        var mount = MountFace;
        // Support is rechecked only on the server, and only when the changed block is the one this
        // pipe is mounted on.
        if (world.Side != EnumAppSide.Server || mount == null) return;
        if (!pos.AddCopy(mount).Equals(neighbourPos)) return;

        if (!HasSupportAt(world.BlockAccessor, pos))
        {
            world.BlockAccessor.BreakBlock(pos, null);
        }
    }

    /// <inheritdoc />
    /// <remarks>Every variant drops one stocked variant.</remarks>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
        => new[] { new ItemStack(StockedVariant(world), 1) };

    /// <inheritdoc />
    /// <remarks>Picking gives the stocked variant.</remarks>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        => new(StockedVariant(world), 1);

    /// <inheritdoc />
    /// <remarks>The first of <c>ns</c>, <c>we</c> and <c>ud</c> the mount can carry.</remarks>
    protected override string GetFallbackOrientation(string type)
    {
        var mount = MountFace;
        if (mount is null) return "ns";
        // Example: mount n rejects "ns" and gets "we".
        foreach (string orientation in new[] { "ns", "we", "ud" })
        {
            if (CanCarry(mount, orientation)) return orientation;
        }
        return "ns";
    }

    public bool HasSupportAt(IBlockAccessor blockAccessor, BlockPos pos)
    {
        var mount = MountFace;
        // An unmounted pipe always counts as supported.
        return mount == null || HasSupport(blockAccessor, pos, mount);
    }

    /// <summary>
    /// The floor-mounted straight without riser, or this block if that variant does not exist.
    /// </summary>
    private Block StockedVariant(IWorldAccessor world)
        => world.GetBlock(CodeWithVariants(new()
        {
            ["mount"] = "d",
            ["orientation"] = "ns",
            ["riser"] = NoRiser,
        })) ?? this;

    /// <summary>
    /// Whether the block on <paramref name="mount"/> lets this block attach to it.
    /// </summary>
    private bool HasSupport(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing mount)
    {
        var on = pos.AddCopy(mount);
        // The mount block is asked, at its own position, whether it accepts attachment on its face
        // towards this pipe.
        return blockAccessor.GetBlock(on).CanAttachBlockAt(blockAccessor, this, on, mount.Opposite);
    }

    private static string[] BuildMasks()
    {
        var masks = new List<string>();
        // The 64 bit patterns cover every subset of the six legs.
        for (int bits = 0; bits < 64; bits++)
        {
            var legs = new List<char>();
            for (int i = 0; i < Legs.Length; i++)
            {
                if ((bits & (1 << i)) != 0) legs.Add(Legs[i][0]);
            }
            // Only subsets of 2 to 5 legs are kept, which gives 56 masks.
            if (legs.Count is < 2 or > 5) continue;
            // Legs are sorted by "udnswe", not by the Legs order, so e and w together give "we".
            // The masks must match the orientation codes of the variants.
            legs.Sort((left, right) => "udnswe".IndexOf(left).CompareTo("udnswe".IndexOf(right)));
            masks.Add(new string(legs.ToArray()));
        }
        return masks.ToArray();
    }
}
