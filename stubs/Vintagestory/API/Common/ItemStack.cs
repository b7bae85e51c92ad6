// Stand-in for the Vintage Story API (Vintagestory.API.Common): item stacks and JSON item stacks, written from the mod's callers.
using Newtonsoft.Json;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>A quantity of one collectible, with its own attributes.</summary>
    public class ItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public int StackSize = 1;
        public CollectibleObject Collectible;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute TempAttributes = new TreeAttribute();

        public ItemStack() { }

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible ?? throw new ArgumentNullException(nameof(collectible));
            Class = collectible.ItemClass;
            Id = collectible.Id;
            StackSize = stacksize;
        }

        public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }

        public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }

        public ItemStack(BinaryReader reader) { FromBytes(reader); }

        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;
        public JsonObject ItemAttributes => Collectible?.Attributes;

        public string GetName() => Collectible.GetHeldItemName(this);

        public bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            Collectible = Class == EnumItemClass.Block ? resolver.GetBlock(Id) : resolver.GetItem(Id);
            return Collectible != null;
        }

        public ItemStack Clone()
        {
            var clone = new ItemStack
            {
                Class = Class,
                Id = Id,
                StackSize = StackSize,
                Collectible = Collectible,
                Attributes = Attributes.Clone(),
                TempAttributes = TempAttributes.Clone()
            };
            return clone;
        }

        public ItemStack GetEmptyClone()
        {
            ItemStack clone = Clone();
            clone.StackSize = 0;
            return clone;
        }

        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
        {
            if (sourceStack == null || Collectible == null) return false;
            return Collectible.Equals(this, sourceStack, ignoreAttributeSubTrees);
        }

        public void ToBytes(BinaryWriter stream)
        {
            stream.Write((int)Class);
            stream.Write(Id);
            stream.Write(StackSize);
            Attributes.ToBytes(stream);
        }

        public void FromBytes(BinaryReader stream)
        {
            Class = (EnumItemClass)stream.ReadInt32();
            Id = stream.ReadInt32();
            StackSize = stream.ReadInt32();
            var tree = new TreeAttribute();
            tree.FromBytes(stream);
            Attributes = tree;
        }

        public override string ToString() => StackSize + "x " + (Collectible?.Code?.ToString() ?? (Class + " " + Id));
    }

    /// <summary>An item stack as written in JSON: a code and type, resolved to a real stack once the collectibles are known.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        [JsonProperty("attributes"), JsonConverter(typeof(JsonAttributesConverter))]
        public JsonObject Attributes;
        [JsonIgnore] public ItemStack ResolvedItemstack;

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, AssetLocation assetLoc = null, bool printWarningOnError = true)
        {
            CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (collectible == null)
            {
                if (printWarningOnError)
                {
                    resolver.Logger.Warning("Failed resolving a {0} with code {1} in {2}", Type.ToString().ToLowerInvariant(), Code, sourceForErrorLogging);
                }
                return false;
            }
            ResolvedItemstack = new ItemStack(collectible, StackSize);
            if (Attributes?.ToAttribute() is ITreeAttribute attributes)
            {
                ResolvedItemstack.Attributes = attributes;
            }
            return true;
        }

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, bool printWarningOnError)
            => Resolve(resolver, sourceForErrorLogging, null, printWarningOnError);

        /// <summary>
        /// The clone shares this stack's Attributes object in this stub, so a change to one clone's
        /// attributes token shows in the other. The game's Clone copies the attributes.
        /// </summary>
        public JsonItemStack Clone() => new JsonItemStack
        {
            Type = Type,
            Code = Code?.Clone(),
            StackSize = StackSize,
            Attributes = Attributes,
            ResolvedItemstack = ResolvedItemstack?.Clone()
        };
    }

    /// <summary>Reads a JSON "attributes" value as a <see cref="JsonObject"/>.</summary>
    public class JsonAttributesConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(JsonObject);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => new JsonObject(Newtonsoft.Json.Linq.JToken.ReadFrom(reader));

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => ((JsonObject)value).Token.WriteTo(writer);
    }
}
