/*
 * Harmony prefixes and postfixes on the handbook's extra-info behavior route page, heading and
 * slideshow calls into one static helper that rewrites crushing-related sections. On a created-by
 * pass, BeginPage arms per-thread state and the subheading prefix skips the vanilla crushing or
 * smashing subheading. The next slideshow call then either redraws the crushing sources grouped by
 * hammer requirement or drops the smashing sources, and EndPage removes a leftover newline. On a
 * processes-into pass, the heading prefix rewrites the pulverize heading and suppresses the
 * ore-smash heading. It records component indices that FinishProcessesInto uses to remove orphaned
 * graphics and restate the crushed count.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>Regroups handbook crushing sources by the hammer they need and restates pulverize outputs.</summary>
    public static class HandbookCrushingSections
    {
        public const string VanillaCrushingHeading = "Crushing";
        public const string VanillaSmashingHeading = "handbook-createdby-smashing";
        public const string VanillaPulverizesHeading = "pulverizesdesc-title";
        public const string VanillaOreSmashesHeading = "oresmasheddesc-title";
        // Tool tiers: stone 0, metal 1.
        public const int StoneHammerTier = 0;
        public const int MetalHammerTier = 1;

        private const double GraphicSize = 40;
        private const double GraphicRightPadding = 10;
        /// <summary>
        /// Bounds how many components after a recorded index are examined when looking for
        /// graphics.
        /// </summary>
        private const int BlockScanDepth = 4;

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so state set by a prefix is read by later
        /// patches running on the same thread. These four fields cover one created-by pass.
        /// </summary>
        [ThreadStatic] private static IWorldAccessor pageWorld;
        [ThreadStatic] private static bool crushingHeadingClaimed;
        [ThreadStatic] private static bool smashingHeadingClaimed;
        /// <summary>
        /// The list position where the dropped smashing slideshow would have started, or -1 when
        /// nothing was dropped.
        /// </summary>
        [ThreadStatic] private static int droppedSmashingNewline;

        /// <summary>
        /// These six fields cover one processes-into pass; BeginProcessesInto sets them and
        /// ClearProcessScope resets them.
        /// </summary>
        [ThreadStatic] private static IWorldAccessor processWorld;
        [ThreadStatic] private static ICoreClientAPI processCapi;
        [ThreadStatic] private static ItemStack processStack;
        [ThreadStatic] private static ActionConsumable<string> processOpenDetailPage;
        /// <summary>
        /// List counts taken just before the heading was handled, i.e. where the next component
        /// lands, or -1 when unset.
        /// </summary>
        [ThreadStatic] private static int pulverizeHeadingAt;
        [ThreadStatic] private static int oreSmashOrphansAt;

        public static void BeginPage(IWorldAccessor world)
        {
            pageWorld = world;
            crushingHeadingClaimed = false;
            smashingHeadingClaimed = false;
            droppedSmashingNewline = -1;
            // Starting a page also discards any processes-into state left from an earlier pass.
            ClearProcessScope();
        }

        public static void EndPage(List<RichTextComponentBase> components)
        {
            // The component is removed only if a bare newline still sits at the recorded index, so
            // a shorter or reshuffled list is left alone.
            if (components != null && droppedSmashingNewline >= 0 && droppedSmashingNewline < components.Count
                && components[droppedSmashingNewline] is RichTextComponent newline && newline.DisplayText == "\n")
            {
                components.RemoveAt(droppedSmashingNewline);
            }

            pageWorld = null;
            crushingHeadingClaimed = false;
            smashingHeadingClaimed = false;
            droppedSmashingNewline = -1;
        }

        public static bool ClaimCrushingHeading(string subheading)
        {
            // Claims only happen inside a BeginPage/EndPage scope; returning true makes the
            // subheading prefix skip the vanilla subheading so the sources can be redrawn under
            // several headings.
            if (pageWorld == null || subheading != VanillaCrushingHeading) return false;
            crushingHeadingClaimed = true;
            return true;
        }

        public static bool ClaimSmashingHeading(List<RichTextComponentBase> components, string subheading)
        {
            if (pageWorld == null || subheading != VanillaSmashingHeading) return false;

            int last = components.Count - 1;
            // A trailing float-clearing component in front of the suppressed heading is removed
            // along with it.
            if (last >= 0 && components[last] is ClearFloatTextComponent) components.RemoveAt(last);

            smashingHeadingClaimed = true;
            return true;
        }

        public static bool TryDropSmashingSources(List<RichTextComponentBase> components, List<ItemStack> stacks)
        {
            if (!smashingHeadingClaimed) return false;

            // The first slideshow after the heading consumes the claim; clearing its stacks and
            // returning true suppresses that slideshow.
            smashingHeadingClaimed = false;
            stacks?.Clear();
            // Records the current end of the list; EndPage removes a bare newline found at that
            // index.
            droppedSmashingNewline = components.Count;
            return true;
        }

        public static bool TryRenderCrushingSources(
            CollectibleBehaviorHandbookTextAndExtraInfo host,
            List<RichTextComponentBase> components,
            ICoreClientAPI capi,
            List<ItemStack> stacks,
            ActionConsumable<string> openDetailPageFor,
            bool showStackSize)
        {
            if (!crushingHeadingClaimed) return false;

            // The claim is cleared before rendering, so the AddSlideShowComponent calls below are
            // not redirected back into this method.
            crushingHeadingClaimed = false;
            var world = pageWorld;
            // With no world or no sources it returns false, and the vanilla slideshow draws
            // whatever stacks there are.
            if (world == null || stacks == null || stacks.Count == 0) return false;

            // Groups follow GroupOrder: sources no hammer can smash first, then any-hammer, then
            // metal-hammer; an empty group gets no heading.
            foreach (var requirement in GroupOrder)
            {
                var group = stacks.FindAll(source => RequirementFor(world, source) == requirement);
                if (group.Count == 0) continue;

                CollectibleBehaviorHandbookTextAndExtraInfo.AddSubHeading(
                    components, capi, openDetailPageFor, HeadingFor(requirement), null);
                host.AddSlideShowComponent(components, capi, group, openDetailPageFor, showStackSize);
            }

            stacks.Clear();
            return true;
        }

        public static string HeadingFor(OreSmashRequirement requirement) => requirement switch
        {
            OreSmashRequirement.AnyHammer => "industrialstory:handbook-createdby-pulverizing-hammer",
            OreSmashRequirement.MetalHammer => "industrialstory:handbook-createdby-pulverizing-metalhammer",
            _ => "industrialstory:handbook-createdby-pulverizing"
        };

        // Process pages say whether any hammer or only a metal hammer can also smash the source.
        public static string ProcessHeadingFor(OreSmashRequirement requirement) => requirement switch
        {
            OreSmashRequirement.AnyHammer => "industrialstory:handbook-pulverizesorsmashes-hammer",
            OreSmashRequirement.MetalHammer => "industrialstory:handbook-pulverizesorsmashes-metalhammer",
            _ => VanillaPulverizesHeading
        };

        public static void BeginProcessesInto(IWorldAccessor world, ICoreClientAPI capi, ItemStack stack, ActionConsumable<string> openDetailPageFor)
        {
            processWorld = world;
            processCapi = capi;
            processStack = stack;
            processOpenDetailPage = openDetailPageFor;
            pulverizeHeadingAt = -1;
            oreSmashOrphansAt = -1;
        }

        // Returns false to drop the ore-smash heading; its graphics are removed when the section finishes.
        public static bool KeepProcessHeading(List<RichTextComponentBase> components, ref string heading)
        {
            // Outside a processes-into scope or for a stack without a collectible, every heading
            // is kept unchanged.
            if (processStack?.Collectible == null || processWorld == null) return true;

            if (heading == VanillaPulverizesHeading)
            {
                var requirement = RequirementFor(processWorld, processStack);
                // The heading is rewritten only when a hammer can also smash the source; its index
                // is recorded either way for RestateCrushedCount.
                if (requirement != OreSmashRequirement.None) heading = ProcessHeadingFor(requirement);
                pulverizeHeadingAt = components.Count;
                return true;
            }

            // The ore-smash heading is suppressed only for collectibles with the advanced
            // ground-processing behavior; the recorded index is where its graphics are expected.
            if (heading == VanillaOreSmashesHeading && processStack.Collectible.GetBehavior<BehaviorAdvancedGroundProcessable>() != null)
            {
                oreSmashOrphansAt = components.Count;
                return false;
            }

            return true;
        }

        public static void FinishProcessesInto(List<RichTextComponentBase> components)
        {
            if (components != null)
            {
                // Both steps rely on indices recorded during this pass, so they run once, after
                // every heading has been added.
                DropOreSmashOrphans(components);
                RestateCrushedCount(components);
            }
            ClearProcessScope();
        }

        private static void ClearProcessScope()
        {
            processWorld = null;
            processCapi = null;
            processStack = null;
            processOpenDetailPage = null;
            pulverizeHeadingAt = -1;
            oreSmashOrphansAt = -1;
        }

        private static void DropOreSmashOrphans(List<RichTextComponentBase> components)
        {
            if (oreSmashOrphansAt < 0) return;

            int end = oreSmashOrphansAt;
            // Example: a recorded index of 10, item graphics at 10 and 11 and a float clear at 12
            // removes components 10 through 12.
            int scanLimit = Math.Min(components.Count, oreSmashOrphansAt + BlockScanDepth);
            while (end < scanLimit && components[end] is ItemstackComponentBase) end++;
            // Nothing is removed unless at least one item graphic follows the recorded index.
            if (end == oreSmashOrphansAt) return;

            if (end < components.Count && components[end] is ClearFloatTextComponent) end++;
            components.RemoveRange(oreSmashOrphansAt, end - oreSmashOrphansAt);
        }

        // ItemstackTextComponent exposes no stack size of its own, so the pulverize graphic is replaced by one showing the rolled count.
        private static void RestateCrushedCount(List<RichTextComponentBase> components)
        {
            if (pulverizeHeadingAt < 0 || processCapi == null || processStack?.Collectible == null) return;

            var props = processStack.Collectible.GetCrushingProperties(processCapi.World, processStack);
            var crushed = props?.CrushedStack?.ResolvedItemstack;
            if (crushed == null) return;

            int rolled = RolledOutputCount(props);
            // Example: a crushed stack of 1 with an average quantity of 2.5 rolls 2, which exceeds
            // 1, so the graphic is replaced; an average of 1.2 rolls 1 and nothing changes.
            if (rolled <= crushed.StackSize) return;

            // Only the first ItemstackTextComponent within BlockScanDepth of the pulverize heading
            // is replaced.
            int slot = IndexOfMergedGraphic(components);
            if (slot < 0) return;

            // The code works on a clone so the resolved prototype keeps its own size.
            var restated = crushed.Clone();
            restated.StackSize = rolled;

            var openDetailPageFor = processOpenDetailPage;
            // Clicking the new graphic opens the stack's handbook page through the callback
            // captured at BeginProcessesInto; copying the left padding keeps the layout.
            var merged = new ItemstackTextComponent(processCapi, restated, GraphicSize, GraphicRightPadding, EnumFloat.Left, stack => openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(stack))) { ShowStacksize = true };
            merged.PaddingLeft = components[slot].PaddingLeft;
            components[slot] = merged;
        }

        private static int IndexOfMergedGraphic(List<RichTextComponentBase> components)
        {
            int scanLimit = Math.Min(components.Count, pulverizeHeadingAt + BlockScanDepth);
            for (int i = pulverizeHeadingAt; i < scanLimit; i++)
            {
                if (components[i] is ItemstackTextComponent) return i;
            }
            return -1;
        }

        // The average crushed quantity rounded, at least one; without a quantity the stack's own size is used.
        public static int RolledOutputCount(CrushingProperties props)
        {
            var prototype = props?.CrushedStack?.ResolvedItemstack;
            // 0 means there is no crushed output.
            if (prototype == null) return 0;

            // Math.Round rounds halves to even, so an average of 2.5 gives 2, and 0.4 gives 0,
            // which is then raised to 1.
            return (int)Math.Max(1, Math.Round(props.Quantity?.avg ?? prototype.StackSize));
        }

        public static OreSmashRequirement RequirementFor(IWorldAccessor world, ItemStack source)
        {
            var props = source?.Collectible?.GetCrushingProperties(world, source);
            var groundable = source?.Collectible?.GetBehavior<BehaviorAdvancedGroundProcessable>();
            // A source that lacks crushing properties or the advanced ground-processing behavior
            // has no hammer option.
            if (props == null || groundable == null) return OreSmashRequirement.None;

            return RequirementFor(groundable.ProcessingTool == EnumTool.Hammer,
                props.HardnessTier, groundable.MaxHardnessTier, groundable.MinToolTier);
        }

        // Hammer processing within the hardness ceiling, on a stone or metal hammer.
        public static OreSmashRequirement RequirementFor(bool hammerBehavior, int hardnessTier, int maxHardnessTier, int minToolTier)
        {
            // With a hammer behavior, hardness 3 and a ceiling of 4: a minimum tool tier of 0
            // gives AnyHammer, 1 gives MetalHammer and 2 gives None; a hardness of 5 gives None
            // whatever the tier.
            if (!hammerBehavior || hardnessTier > maxHardnessTier || minToolTier > MetalHammerTier) return OreSmashRequirement.None;
            return minToolTier <= StoneHammerTier ? OreSmashRequirement.AnyHammer : OreSmashRequirement.MetalHammer;
        }

        private static readonly OreSmashRequirement[] GroupOrder = {
            OreSmashRequirement.None, OreSmashRequirement.AnyHammer, OreSmashRequirement.MetalHammer
        };
    }

    // Scopes the crushing-section state to one created-by pass of a handbook page.
    [HarmonyPatch(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addCreatedByInfo")]
    public static class Patch_Handbook_CrushingPage
    {
        /// <summary>
        /// Page state is armed before vanilla builds the created-by section and torn down after it,
        /// including the newline removal.
        /// </summary>
        public static void Prefix(ICoreClientAPI capi) => HandbookCrushingSections.BeginPage(capi?.World);

        public static void Postfix(List<RichTextComponentBase> components) => HandbookCrushingSections.EndPage(components);
    }

    [HarmonyPatch(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addProcessesIntoInfo")]
    public static class Patch_Handbook_ProcessesIntoPage
    {
        public static void Prefix(ICoreClientAPI capi, ActionConsumable<string> openDetailPageFor, ItemStack stack)
            => HandbookCrushingSections.BeginProcessesInto(capi?.World, capi, stack, openDetailPageFor);

        public static void Postfix(List<RichTextComponentBase> components) => HandbookCrushingSections.FinishProcessesInto(components);
    }

    [HarmonyPatch(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "AddSubHeading")]
    public static class Patch_Handbook_CrushingHeading
    {
        /// <summary>
        /// Returning false skips the vanilla AddSubHeading; the crushing claim is tried first, then
        /// the smashing one.
        /// </summary>
        public static bool Prefix(List<RichTextComponentBase> components, string subheading)
            => !HandbookCrushingSections.ClaimCrushingHeading(subheading)
                && !HandbookCrushingSections.ClaimSmashingHeading(components, subheading);
    }

    [HarmonyPatch(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "AddHeading")]
    public static class Patch_Handbook_ProcessHeading
    {
        /// <summary>
        /// Vanilla draws the heading after it may have been rewritten in place, or is skipped when
        /// false is returned.
        /// </summary>
        public static bool Prefix(List<RichTextComponentBase> components, ref string heading)
            => HandbookCrushingSections.KeepProcessHeading(components, ref heading);
    }

    [HarmonyPatch(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "AddSlideShowComponent")]
    public static class Patch_Handbook_CrushingSources
    {
        /// <summary>
        /// The vanilla slideshow runs only when neither the crushing redraw nor the smashing drop
        /// takes the call.
        /// </summary>
        public static bool Prefix(CollectibleBehaviorHandbookTextAndExtraInfo __instance, List<RichTextComponentBase> components, ICoreClientAPI capi, List<ItemStack> stacks, ActionConsumable<string> openDetailPageFor, bool showStackSize)
            => !HandbookCrushingSections.TryRenderCrushingSources(__instance, components, capi, stacks, openDetailPageFor, showStackSize)
                && !HandbookCrushingSections.TryDropSmashingSources(components, stacks);
    }
}
