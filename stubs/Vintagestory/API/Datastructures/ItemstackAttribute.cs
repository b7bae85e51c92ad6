// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): an item stack stored in an attribute tree, written from the mod's callers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public class ItemstackAttribute : IAttribute
    {
        public ItemStack value;

        public ItemstackAttribute() { }
        public ItemstackAttribute(ItemStack value) { this.value = value; }

        public int GetAttributeId() => 7;

        public void ToBytes(BinaryWriter stream)
        {
            stream.Write(value == null);
            value?.ToBytes(stream);
        }

        /// <summary>Reads the stack unresolved: its collectible is found later with ResolveBlockOrItem.</summary>
        public void FromBytes(BinaryReader stream) => value = stream.ReadBoolean() ? null : new ItemStack(stream);

        /// <summary>Both empty, or stacks of the same size, collectible and attributes.</summary>
        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr)
        {
            if (attr is not ItemstackAttribute other) return false;
            if (value == null || other.value == null) return value == null && other.value == null;
            return value.StackSize == other.value.StackSize && value.Equals(worldForResolve, other.value);
        }

        public IAttribute Clone() => new ItemstackAttribute(value?.Clone());

        public override string ToString() => value?.ToString() ?? "";
    }
}
