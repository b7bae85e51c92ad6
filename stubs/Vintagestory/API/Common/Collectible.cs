// Stand-in for the Vintage Story API (Vintagestory.API.Common): collectibles, items and their behaviors, written from the mod's callers.
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class RelaxedReadOnlyDictionary<TKey, TValue> where TValue : class
    {
        public readonly OrderedDictionary<TKey, TValue> Inner;
        public RelaxedReadOnlyDictionary(OrderedDictionary<TKey, TValue> inner) { Inner = inner; }
        public TValue this[TKey key] => Inner.TryGetValue(key, out TValue value) ? value : null;
    }

    public enum EnumItemClass { Block = 0, Item = 1 }

    public enum EnumTool { Knife, Hammer }

    public enum EnumHandling { PassThrough, PreventDefault, PreventSubsequent }

    public enum EnumHandHandling { NotHandled, PreventDefault, PreventDefaultAction }

    public enum EnumSmeltType { Smelt }

    public enum EnumHandInteract { HeldItemInteract }

    public enum EnumMouseButton { Left, Right }

    public class CombustibleProperties
    {
        public int BurnTemperature;
        public float BurnDuration;
        public int MeltingPoint;
        public float MeltingDuration;
        public float SmeltingRatio = 1;
        public EnumSmeltType SmeltingType;
        public JsonItemStack SmeltedStack;
        public bool RequiresContainer = true;
        public int MaxTemperature;
        public int SmeltedRatio { get => (int)SmeltingRatio; set => SmeltingRatio = value; }
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
        /// <summary>
        /// The Baked getter creates this on first read, so reading Baked in this stub never gives
        /// null, whereas in the game it stays null until the texture has been baked into the atlas.
        /// </summary>
        private BakedCompositeTexture baked;
        /// <summary>The texture as placed in the atlas (by its own path).</summary>
        public BakedCompositeTexture Baked { get => baked ??= new BakedCompositeTexture { BakedName = Base }; set => baked = value; }
    }

    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
    }

    public class SkillItem
    {
        public AssetLocation Code;
        public string Name;
        /// <summary>Draws the icon once (into nothing).</summary>
        public SkillItem WithIcon(ICoreClientAPI capi, DrawSkillIconDelegate onDrawIcon)
        {
            onDrawIcon(new Cairo.Context(), 0, 0, 48, 48, new double[] { 1, 1, 1, 1 });
            return this;
        }
        public void Dispose() { }
    }

    public delegate void DrawSkillIconDelegate(Cairo.Context cr, int x, int y, float w, float h, double[] rgba);

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public string[] HotKeyCodes;
        public ItemStack[] Itemstacks;
        public Func<WorldInteraction, BlockSelection, EntitySelection, ItemStack[]> GetMatchingStacks;
    }

    /// <summary>Anything that can be held: an item or a block.</summary>
    public abstract class CollectibleObject
    {
        [JsonIgnore] public ICoreAPI api;
        public AssetLocation Code;
        /// <summary>The variant group states of this collectible, in group order; a missing group reads as null.</summary>
        public RelaxedReadOnlyDictionary<string, string> Variant = new(new OrderedDictionary<string, string>());
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public int Durability;
        public EnumTool? Tool;
        public CombustibleProperties CombustibleProps;
        public CrushingProperties CrushingProps;
        public CompositeTexture[] TexturesInventory;
        public Dictionary<string, CompositeTexture> Textures = new();
        public CollectibleBehavior[] CollectibleBehaviors = System.Array.Empty<CollectibleBehavior>();
        public bool IsMissing;

        public abstract int Id { get; }
        public abstract EnumItemClass ItemClass { get; }

        public string FirstCodePart(int posFromLeft = 0)
        {
            string[] parts = Code?.Path.Split('-');
            return parts == null || posFromLeft >= parts.Length ? null : parts[posFromLeft];
        }

        public string LastCodePart(int posFromRight = 0)
        {
            string[] parts = Code?.Path.Split('-');
            return parts == null || posFromRight >= parts.Length ? null : parts[parts.Length - 1 - posFromRight];
        }


        /// <summary>This collectible's code with one variant group's state replaced.</summary>
        public AssetLocation CodeWithVariant(string type, string value)
        {
            var states = new OrderedDictionary<string, string>(Variant.Inner);
            if (states.ContainsKey(type)) states[type] = value;
            return new AssetLocation(Code.Domain, CodeStartWithoutVariants() + string.Concat(states.Values.Select(v => "-" + v)));
        }

        /// <summary>This collectible's code with several variant group states replaced.</summary>
        public AssetLocation CodeWithVariants(Dictionary<string, string> valuesByType)
        {
            var states = new OrderedDictionary<string, string>(Variant.Inner);
            foreach (var pair in valuesByType) if (states.ContainsKey(pair.Key)) states[pair.Key] = pair.Value;
            return new AssetLocation(Code.Domain, CodeStartWithoutVariants() + string.Concat(states.Values.Select(v => "-" + v)));
        }

        private string CodeStartWithoutVariants()
        {
            string path = Code.Path;
            string suffix = string.Concat(Variant.Inner.Values.Select(v => "-" + v));
            return suffix.Length > 0 && path.EndsWith(suffix) ? path.Substring(0, path.Length - suffix.Length) : path;
        }

        public T GetBehavior<T>() where T : class
        {
            if (this is Block block) foreach (var behavior in block.BlockBehaviors) if (behavior is T match) return match;
            foreach (var behavior in CollectibleBehaviors) if (behavior is T match) return match;
            return null;
        }

        /// <summary>Whether a behavior of type T (or, withInheritance, of a subtype) is attached.</summary>
        public bool HasBehavior<T>(bool withInheritance = false) where T : class
            => withInheritance ? GetBehavior<T>() != null : AllBehaviors.Any(b => b.GetType() == typeof(T));

        /// <summary>The collectible behaviors, and for a block also its block behaviors.</summary>
        protected IEnumerable<CollectibleBehavior> AllBehaviors => this is Block block ? CollectibleBehaviors.Concat(block.BlockBehaviors) : CollectibleBehaviors;

        /// <summary>Whether this stack may fill the ingredient of a grid recipe (a tool too worn may not).</summary>
        public virtual bool MatchesForCrafting(ItemStack inputStack, GridRecipe gridRecipe, IRecipeIngredient ingredient) => true;

        public virtual void OnLoaded(ICoreAPI api)
        {
            this.api = api;
            foreach (var behavior in CollectibleBehaviors) behavior.OnLoaded(api);
        }

        public virtual void OnUnloaded(ICoreAPI api)
        {
            foreach (var behavior in CollectibleBehaviors) behavior.OnUnloaded(api);
        }

        public virtual string GetHeldItemName(ItemStack itemStack)
        {
            string type = ItemClass == EnumItemClass.Block ? "block" : "item";
            return Vintagestory.API.Config.Lang.GetMatching(Code.Domain + ":" + type + "-" + Code.Path);
        }

        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            // Only the behaviors add text in this stub, whereas the game's collectible first
            // writes its own lines, such as durability and temperature, before calling them.
            foreach (var behavior in CollectibleBehaviors) behavior.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            foreach (var behavior in AllBehaviors)
            {
                EnumHandling bhHandling = EnumHandling.PassThrough;
                behavior.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref bhHandling);
                if (bhHandling == EnumHandling.PreventSubsequent) return;
            }
        }

        /// <summary>Goes on while a behavior that took part wants to (false when none did).</summary>
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            bool result = false;
            foreach (var behavior in AllBehaviors)
            {
                EnumHandling bhHandling = EnumHandling.PassThrough;
                bool goOn = behavior.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref bhHandling);
                if (bhHandling != EnumHandling.PassThrough) result = goOn;
                if (bhHandling == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }

        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            foreach (var behavior in AllBehaviors)
            {
                EnumHandling bhHandling = EnumHandling.PassThrough;
                behavior.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref bhHandling);
                if (bhHandling == EnumHandling.PreventSubsequent) return;
            }
        }

        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;

        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => 0;

        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) { }

        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            ItemStack stack = itemslot.Itemstack;
            if (stack == null || Durability <= 0) return;
            int remaining = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, remaining));
            // A broken tool is simply removed here, whereas the game's collectible also plays a
            // tool-break sound.
            if (remaining <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", Durability);

        // Temperature: stored on the stack with the game hour it was set, and cooling towards 20°C as hours pass.
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack)
        {
            if (itemstack?.Attributes?["temperature"] is not ITreeAttribute tree) return 20;
            double nowHours = world.Calendar.TotalHours;
            double lastHours = tree.GetDouble("temperatureLastUpdate");
            float temperature = tree.GetFloat("temperature", 20);
            double hoursPassed = nowHours - lastHours;
            if (hoursPassed > 1 / 85.0 && temperature > 20)
            {
                float cooling = (float)(hoursPassed * tree.GetFloat("cooldownSpeed", 90));
                temperature = Math.Max(20, temperature - cooling);
                SetTemperature(world, itemstack, temperature, false);
            }
            return temperature;
        }

        public virtual void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature, bool delayCooldown = true)
        {
            if (itemstack == null) return;
            if (itemstack.Attributes["temperature"] is not ITreeAttribute tree)
            {
                tree = new TreeAttribute();
                itemstack.Attributes["temperature"] = tree;
            }
            double nowHours = world.Calendar.TotalHours;
            if (delayCooldown && tree.GetFloat("temperature") < temperature) nowHours += 0.5;
            tree.SetDouble("temperatureLastUpdate", nowHours);
            tree.SetFloat("temperature", temperature);
        }

        public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos) => CombustibleProps;

        public virtual float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => CombustibleProps?.MeltingPoint ?? 0;

        public virtual float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => CombustibleProps?.MeltingDuration ?? 0;

        public virtual bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
        {
            ItemStack smelted = CombustibleProps?.SmeltedStack?.ResolvedItemstack;
            return smelted != null
                && inputStack.StackSize >= CombustibleProps.SmeltingRatio
                && (outputStack == null || (outputStack.Collectible.Equals(outputStack, smelted, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes)
                    && outputStack.StackSize + smelted.StackSize <= outputStack.Collectible.MaxStackSize));
        }

        public virtual void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
        {
            if (!CanSmelt(world, cookingSlotsProvider, inputSlot.Itemstack, outputSlot.Itemstack)) return;
            // The smelted stack keeps the temperature of its resolved template here, unlike the
            // game's collectible, which gives it the temperature of the input stack.
            ItemStack smelted = CombustibleProps.SmeltedStack.ResolvedItemstack.Clone();
            int batches = Math.Max(1, inputSlot.Itemstack.StackSize / Math.Max(1, (int)CombustibleProps.SmeltingRatio));
            smelted.StackSize *= batches;
            if (outputSlot.Itemstack == null) outputSlot.Itemstack = smelted;
            else outputSlot.Itemstack.StackSize += smelted.StackSize;
            inputSlot.TakeOut(batches * Math.Max(1, (int)CombustibleProps.SmeltingRatio));
            inputSlot.MarkDirty();
            outputSlot.MarkDirty();
        }

        public virtual bool OnSmeltAttempt(InventoryBase inventory) => false;

        public virtual CrushingProperties GetCrushingProperties(IWorldAccessor world, ItemStack stack) => CrushingProps;

        public virtual List<ItemStack> GetHandBookStacks(ICoreClientAPI capi)
        {
            // This stub gives every collectible that is not excluded one plain stack, whereas the
            // game's version also leaves out collectibles that are in no creative tab and not
            // explicitly included, and lists a collectible's creative inventory stacks.
            if (Attributes?["handbook"]?["exclude"]?.AsBool() == true) return null;
            return new List<ItemStack> { new ItemStack(this) };
        }

        /// <summary>Two stacks of this collectible are alike when their attributes match, apart from the ignored ones.</summary>
        public virtual bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees)
        {
            return thisStack.Class == otherStack.Class
                && thisStack.Id == otherStack.Id
                && thisStack.Attributes.Equals(api?.World, otherStack.Attributes, ignoreAttributeSubTrees);
        }

        public override string ToString() => Code?.ToString() ?? base.ToString();
    }

    public class Item : CollectibleObject
    {
        public int ItemId;
        public CompositeShape Shape;
        public CompositeTexture FirstTexture => Textures.Values.FirstOrDefault();
        public override int Id => ItemId;
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;

        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }

        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
    }

    /// <summary>What an item crushes into under a pulverizer or hammer.</summary>
    public class CrushingProperties
    {
        public JsonItemStack CrushedStack;
        public NatFloat Quantity = NatFloat.One;
        public int HardnessTier = 1;
    }
}
