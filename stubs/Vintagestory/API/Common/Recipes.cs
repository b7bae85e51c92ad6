// Stand-in for the Vintage Story API (Vintagestory.API.Common): grid recipes, their ingredients and metal alloys, written from the mod's callers.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    /// <summary>What a recipe asks for in one place: a code (maybe with a wildcard) and a quantity.</summary>
    public interface IRecipeIngredient
    {
        EnumItemClass Type { get; set; }
        AssetLocation Code { get; set; }
        string[] AllowedVariants { get; set; }
        bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true);
    }

    public class CraftingRecipeIngredient : IRecipeIngredient
    {
        public EnumItemClass Type { get; set; }
        public AssetLocation Code { get; set; }
        /// <summary>For a wildcard code: the name under which the matched part is known.</summary>
        public string Name { get; set; }
        public string[] AllowedVariants { get; set; }
        public string[] SkipVariants { get; set; }
        public int Quantity { get; set; } = 1;
        [JsonConverter(typeof(JsonAttributesConverter))] public JsonObject Attributes;
        [JsonIgnore] public ItemStack ResolvedItemstack;
        [JsonIgnore] public bool IsWildCard;

        public int Id => ResolvedItemstack?.Id ?? 0;

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging)
        {
            IsWildCard = Code.IsWildCard;
            if (IsWildCard) return true;
            var stack = new JsonItemStack { Type = Type, Code = Code, StackSize = Quantity, Attributes = Attributes };
            if (!stack.Resolve(resolver, sourceForErrorLogging)) return false;
            ResolvedItemstack = stack.ResolvedItemstack;
            return true;
        }

        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
        {
            if (inputStack?.Collectible == null || inputStack.Class != Type) return false;
            if (checkStacksize && inputStack.StackSize < Quantity) return false;
            // Only the id is compared (or the code, when nothing was resolved), so the
            // ingredient's Attributes need not be on the input here. In the game, a non-wildcard
            // ingredient also needs the input stack to carry those attributes.
            if (!IsWildCard && !Code.IsWildCard) return ResolvedItemstack != null ? inputStack.Id == ResolvedItemstack.Id : inputStack.Collectible.Code == Code;
            if (!WildcardUtil.Match(Code, inputStack.Collectible.Code)) return false;
            string part = WildcardPart(inputStack.Collectible.Code.Path);
            return (AllowedVariants == null || AllowedVariants.Contains(part)) && (SkipVariants == null || !SkipVariants.Contains(part));
        }

        /// <summary>The part of the path that the first '*' of the code stands for.</summary>
        public string WildcardPart(string path)
        {
            string[] pieces = Code.Path.Split('*');
            string pattern = "^" + Regex.Escape(pieces[0]) + "(.*)" + string.Join(".*", pieces.Skip(1).Select(Regex.Escape)) + "$";
            Match match = Regex.Match(path, pattern, RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// This is a shallow copy, so the clone shares ResolvedItemstack, Attributes and the
        /// variant arrays with this ingredient. The game's Clone copies the resolved stack and the
        /// attributes.
        /// </summary>
        public CraftingRecipeIngredient Clone() => (CraftingRecipeIngredient)MemberwiseClone();

        public override string ToString() => Quantity + "x " + Code;
    }

    public abstract class RecipeBase
    {
        public bool Enabled = true;

        /// <summary>
        /// Whether the supplied stacks fill the ingredients one to one: each ingredient (nulls are skipped) takes one stack
        /// that satisfies it, and no stack is left over.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MatchWildcardIngredients(List<ItemStack> suppliedStacks, IRecipeIngredient[] ingredients)
        {
            var left = new List<ItemStack>(suppliedStacks);
            foreach (IRecipeIngredient ingredient in ingredients)
            {
                if (ingredient == null) continue;
                int index = left.FindIndex(stack => ingredient.SatisfiesAsIngredient(stack) && stack.Collectible.MatchesForCrafting(stack, this as GridRecipe, ingredient));
                if (index < 0) return false;
                left.RemoveAt(index);
            }
            return left.Count == 0;
        }
    }

    /// <summary>A crafting grid recipe: a pattern of letters naming ingredients, or (shapeless) just the ingredients.</summary>
    public class GridRecipe : RecipeBase
    {
        public string IngredientPattern;
        public Dictionary<string, CraftingRecipeIngredient> Ingredients;
        public int Width = 3;
        public int Height = 3;
        public bool Shapeless;
        public CraftingRecipeIngredient Output;
        /// <summary>Width × Height ingredients, row by row (null = an empty place); filled by <see cref="Resolve"/>.</summary>
        [JsonIgnore] public CraftingRecipeIngredient[] ResolvedIngredients;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging)
        {
            if (Ingredients == null || IngredientPattern == null || Output == null) return false;
            string pattern = new string(IngredientPattern.Where(c => c != ',' && c != '\t').ToArray());
            if (pattern.Length != Width * Height)
            {
                world.Logger.Error("Grid recipe {0}: the pattern has {1} places, not {2}x{3}", sourceForErrorLogging, pattern.Length, Width, Height);
                return false;
            }
            bool ok = Output.Resolve(world, sourceForErrorLogging);
            var resolved = new Dictionary<string, CraftingRecipeIngredient>();
            foreach (var (key, ingredient) in Ingredients)
            {
                ok &= ingredient.Resolve(world, sourceForErrorLogging);
                resolved[key] = ingredient;
            }
            ResolvedIngredients = pattern.Select(c => resolved.TryGetValue(c.ToString(), out var ingredient) ? ingredient.Clone() : null).ToArray();
            return ok;
        }

        /// <summary>Whether the grid's slots (gridWidth per row) hold this recipe.</summary>
        public bool Matches(IPlayer forPlayer, ItemSlot[] inputSlots, int gridWidth)
        {
            // forPlayer is never read, so any player can match. The game also rejects the recipe
            // when it needs a trait that the player lacks.
            if (Shapeless)
            {
                var supplied = inputSlots.Where(s => !s.Empty).Select(s => s.Itemstack).ToList();
                return MatchWildcardIngredients(supplied, ResolvedIngredients.Cast<IRecipeIngredient>().ToArray());
            }
            int gridHeight = inputSlots.Length / gridWidth;
            // Each offset tries the pattern only as it is written. The game also tries the pattern
            // mirrored for recipes marked that way.
            for (int dx = 0; dx <= gridWidth - Width; dx++)
            {
                for (int dy = 0; dy <= gridHeight - Height; dy++)
                {
                    if (MatchesAt(inputSlots, gridWidth, gridHeight, dx, dy)) return true;
                }
            }
            return false;
        }

        private bool MatchesAt(ItemSlot[] inputSlots, int gridWidth, int gridHeight, int dx, int dy)
        {
            for (int x = 0; x < gridWidth; x++)
            {
                for (int y = 0; y < gridHeight; y++)
                {
                    ItemStack stack = inputSlots[y * gridWidth + x].Itemstack;
                    bool inside = x >= dx && x < dx + Width && y >= dy && y < dy + Height;
                    CraftingRecipeIngredient ingredient = inside ? ResolvedIngredients[(y - dy) * Width + x - dx] : null;
                    if (ingredient == null ? stack != null : !(ingredient.SatisfiesAsIngredient(stack) && stack.Collectible.MatchesForCrafting(stack, this, ingredient))) return false;
                }
            }
            return true;
        }
    }

    public class MetalAlloyIngredient : JsonItemStack
    {
        public float MinRatio;
        public float MaxRatio;
    }

    /// <summary>Metals that melt together, each within its share of the whole, into one alloy.</summary>
    public class AlloyRecipe
    {
        public bool Enabled = true;
        public MetalAlloyIngredient[] Ingredients;
        public JsonItemStack Output;

        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging)
        {
            bool ok = Output.Resolve(world, sourceForErrorLogging);
            foreach (MetalAlloyIngredient ingredient in Ingredients) ok &= ingredient.Resolve(world, sourceForErrorLogging);
            return ok;
        }

        /// <summary>Whether the metal stacks (stack size = units) make this alloy: the same metals, each within its ratio.</summary>
        public bool Matches(ItemStack[] metalUnits)
        {
            var byMetal = metalUnits.GroupBy(s => s.Collectible.Code).ToDictionary(g => g.Key, g => g.Sum(s => s.StackSize));
            float total = byMetal.Values.Sum();
            if (total <= 0 || byMetal.Count != Ingredients.Length) return false;
            return Ingredients.All(i => i.ResolvedItemstack != null && byMetal.TryGetValue(i.ResolvedItemstack.Collectible.Code, out int units)
                && units / total >= i.MinRatio - 0.0001f && units / total <= i.MaxRatio + 0.0001f);
        }
    }
}
