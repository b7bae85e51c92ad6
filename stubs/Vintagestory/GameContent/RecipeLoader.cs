// Stand-in for the Vintage Story game content (Vintagestory.GameContent): the game's own classes and recipe registries, loaded as the game's own mod systems.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent
{
    /// <summary>Registers the game's block, item, block entity and behavior classes under the names its assets use.</summary>
    public class GameContentClasses : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            foreach (Type type in new[] { typeof(BlockSmeltingContainer), typeof(BlockSmeltedContainer), typeof(BlockCookingContainer), typeof(BlockCookedContainer),
                typeof(BlockMeal), typeof(BlockLiquidContainerBase), typeof(BlockGroundStorage), typeof(BlockFruitingBush), typeof(BlockAnvil) })
            {
                api.RegisterBlockClass(type.Name, type);
            }
            api.RegisterItemClass("ItemChisel", typeof(ItemChisel));
            api.RegisterItemClass("ItemFirestarter", typeof(ItemFirestarter));
            api.RegisterBlockEntityClass("GroundStorage", typeof(BlockEntityGroundStorage));
            api.RegisterBlockEntityClass("CoalPile", typeof(BlockEntityCoalPile));
            api.RegisterBlockEntityClass("Anvil", typeof(BlockEntityAnvil));
            api.RegisterBlockEntityClass("SoilNutrition", typeof(BlockEntitySoilNutrition));
            api.RegisterBlockEntityClass("Generic", typeof(BlockEntityGeneric));
            api.RegisterBlockBehaviorClass("CanIgnite", typeof(BlockBehaviorCanIgnite));
            api.RegisterCollectibleBehaviorClass("GroundStorable", typeof(CollectibleBehaviorGroundStorable));
            api.RegisterBlockEntityBehaviorClass("FruitingBush", typeof(BEBehaviorFruitingBush));
        }
    }

    /// <summary>
    /// Loads the recipes of every domain once the blocks and items exist, on each side: recipes/grid, recipes/cooking,
    /// recipes/alloy and recipes/clayforming (a file holds one recipe or an array); only those that resolve are kept.
    /// </summary>
    public class RecipeLoader : ModSystem
    {
        public readonly List<GridRecipe> GridRecipes = new();
        public readonly List<CookingRecipe> CookingRecipes = new();
        public readonly List<AlloyRecipe> MetalAlloys = new();
        public readonly List<ClayFormingRecipe> ClayFormingRecipes = new();

        /// <summary>
        /// Recipes load on each side in this stub. The game's recipe loader runs only on the
        /// server, and the client receives the recipes from it.
        /// </summary>
        public override void AssetsLoaded(ICoreAPI api)
        {
            // The game's loader expands a grid recipe that names wildcard variants into one recipe
            // per variant. This stub keeps each recipe as written.
            Load(api, "recipes/grid/", GridRecipes, (r, source) => r.Enabled && r.Resolve(api.World, source));
            Load(api, "recipes/cooking/", CookingRecipes, (r, source) => r.Enabled && r.Resolve(api.World, source));
            Load(api, "recipes/alloy/", MetalAlloys, (r, source) => r.Enabled && r.Resolve(api.World, source));
            Load(api, "recipes/clayforming/", ClayFormingRecipes, (r, source) => r.Enabled && r.Resolve(api.World, source));
        }

        private static void Load<T>(ICoreAPI api, string folder, List<T> into, Func<T, string, bool> resolve)
        {
            foreach (IAsset asset in api.Assets.GetMany(folder).Where(a => a.Location.Path.EndsWith(".json")))
            {
                JToken root = JToken.Parse(asset.ToText());
                foreach (JToken token in root as JArray ?? new JArray(root))
                {
                    T recipe = token.ToObject<T>(asset.Location.Domain);
                    if (resolve(recipe, asset.Location.ToString())) into.Add(recipe);
                }
            }
            api.Logger.Notification("Loaded {0} recipes from {1}", into.Count, folder);
        }
    }

    /// <summary>A clay forming recipe: the clay it takes and the item it forms.</summary>
    public class ClayFormingRecipe
    {
        public bool Enabled = true;
        public CraftingRecipeIngredient Ingredient;
        public JsonItemStack Output;

        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging)
            => (Ingredient?.Resolve(world, sourceForErrorLogging) ?? true) & Output.Resolve(world, sourceForErrorLogging);
    }

    /// <summary>The game's recipe registries of a side.</summary>
    public static class ApiAdditions
    {
        private static RecipeLoader Recipes(ICoreAPI api) => api.ModLoader.GetModSystem<RecipeLoader>();
        public static List<CookingRecipe> GetCookingRecipes(this ICoreAPI api) => Recipes(api).CookingRecipes;
        public static List<AlloyRecipe> GetMetalAlloys(this ICoreAPI api) => Recipes(api).MetalAlloys;
        public static List<ClayFormingRecipe> GetClayformingRecipes(this ICoreAPI api) => Recipes(api).ClayFormingRecipes;
    }
}
