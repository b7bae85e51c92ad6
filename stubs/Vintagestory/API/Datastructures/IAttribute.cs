// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): the attribute interfaces, written from the mod's callers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    /// <summary>One value of an attribute tree, with its own binary form.</summary>
    public interface IAttribute
    {
        /// <summary>The type id written before the value in a tree's binary form.</summary>
        int GetAttributeId();
        void ToBytes(BinaryWriter stream);
        void FromBytes(BinaryReader stream);
        bool Equals(IWorldAccessor worldForResolve, IAttribute attr);
        IAttribute Clone();
    }

    /// <summary>A string-keyed tree of attributes: stack attributes, block entity data, dialog values.</summary>
    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        /// <summary>The attribute under the key, or null; setting null removes the key.</summary>
        IAttribute this[string key] { get; set; }

        bool HasAttribute(string key);
        void RemoveAttribute(string key);

        void SetInt(string key, int value);
        void SetFloat(string key, float value);
        void SetDouble(string key, double value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        void SetItemstack(string key, ItemStack itemstack);

        int GetInt(string key, int defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        double GetDouble(string key, double defaultValue = 0);
        /// <summary>Any numeric attribute (int, long, float or double) as a double.</summary>
        double GetDecimal(string key, double defaultValue = 0);
        bool GetBool(string key, bool defaultValue = false);
        string GetString(string key, string defaultValue = null);
        /// <summary>The stored stack itself; a stack read from bytes still needs ResolveBlockOrItem.</summary>
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);

        new ITreeAttribute Clone();

        /// <summary>Same keys and equal values, leaving out the given paths ("key" or "key/subkey").</summary>
        bool Equals(IWorldAccessor worldForResolve, IAttribute attr, params string[] ignorePaths);
    }
}
