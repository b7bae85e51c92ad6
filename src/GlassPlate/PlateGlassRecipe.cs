using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    /// <summary>
    /// One conversion option of the plate glass item: takes a specific kind of glass
    /// and yields an output stack at a fixed unit cost.
    ///
    /// Output may contain the placeholder "{glassvariant}", which is replaced with the path
    /// of the glass code. If the resulting block or item does not exist, the conversion
    /// yields nothing.
    /// </summary>
    public class PlateGlassRecipe
    {
        public string Code { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>Glass this conversion accepts: "*" for any, otherwise a code that may contain wildcards.</summary>
        public string GlassType { get; set; }
        /// <summary>Units of glass consumed per conversion.</summary>
        public int UnitsCost { get; set; } = 100;
        /// <summary>Output item, may contain "{glassvariant}".</summary>
        public JsonItemStack Output { get; set; }

        /// <summary>True when the output code depends on the glass instance.</summary>
        public bool HasVariantPlaceholder => Output?.Code?.ToString().Contains("{glassvariant}") ?? false;

        public bool Resolve(IWorldAccessor world)
        {
            if (Output == null) return false;

            // The existence of a placeholder output can only be checked per glass instance, so a
            // missing block or item appears as null from ResolveOutput.
            if (HasVariantPlaceholder)
            {
                // Placeholder output gets validated when the concrete glass instance resolved
                return true;
            }

            if (!Output.Resolve(world, "plateglass recipe '" + Code + "'"))
            {
                world.Logger.Warning($"[PlateGlass] Recipe '{Code}': output '{Output.Code}' not found");
                return false;
            }
            return true;
        }

        /// <summary>Produces the output stack for a given glass instance, or null if not buildable.</summary>
        public ItemStack ResolveOutput(IWorldAccessor world, AssetLocation glassCode)
        {
            if (!HasVariantPlaceholder)
            {
                // Cloned so callers can change the stack without altering the recipe. This is null
                // if Resolve failed.
                return Output.ResolvedItemstack?.Clone();
            }

            // Only the path is substituted, so the domain comes from the output code, not the
            // glass. For example, "plate-{glassvariant}" with glass path "glass-green" gives
            // "plate-glass-green".
            string variant = glassCode.Path;
            var resolvedCode = new AssetLocation(Output.Code.ToString().Replace("{glassvariant}", variant));

            // Any type other than Block is looked up as an item. A StackSize of zero or less
            // yields 1.
            if (Output.Type == EnumItemClass.Block)
            {
                var block = world.GetBlock(resolvedCode);
                if (block == null) return null;
                return new ItemStack(block, Output.StackSize > 0 ? Output.StackSize : 1);
            }

            var item = world.GetItem(resolvedCode);
            if (item == null) return null;
            return new ItemStack(item, Output.StackSize > 0 ? Output.StackSize : 1);
        }

        /// <summary>True when this recipe accepts the given glass instance code.</summary>
        public bool MatchesGlass(AssetLocation glassCode)
        {
            // Checked before the null test, so "*" accepts even a null glass code.
            if (GlassType == "*") return true;
            if (glassCode == null) return false;
            return WildcardUtil.Match(new AssetLocation(GlassType), glassCode);
        }
    }
}
