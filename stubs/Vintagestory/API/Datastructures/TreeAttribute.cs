// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): the attribute tree, written from the mod's callers.
using System.Collections;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    /// <summary>
    /// A string-keyed tree of attributes, kept in insertion order. Its binary form is, per entry, the type id
    /// (one byte), the key and the value, closed by a zero byte.
    /// </summary>
    public class TreeAttribute : ITreeAttribute
    {
        protected readonly OrderedDictionary<string, IAttribute> attributes = new OrderedDictionary<string, IAttribute>(StringComparer.Ordinal);

        public int Count => attributes.Count;

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out IAttribute value) ? value : null;
            set => SetAttribute(key, value);
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Called after the value under <paramref name="key"/> was set or removed.</summary>
        protected virtual void OnAttributeChanged(string key) { }

        public bool HasAttribute(string key) => attributes.ContainsKey(key);

        public void RemoveAttribute(string key)
        {
            if (attributes.Remove(key)) OnAttributeChanged(key);
        }

        public void SetAttribute(string key, IAttribute value)
        {
            if (value == null)
            {
                RemoveAttribute(key);
                return;
            }
            attributes[key] = value;
            OnAttributeChanged(key);
        }

        public void SetInt(string key, int value) => SetAttribute(key, new IntAttribute(value));
        public void SetFloat(string key, float value) => SetAttribute(key, new FloatAttribute(value));
        public void SetDouble(string key, double value) => SetAttribute(key, new DoubleAttribute(value));
        public void SetBool(string key, bool value) => SetAttribute(key, new BoolAttribute(value));
        public void SetString(string key, string value) => SetAttribute(key, new StringAttribute(value));
        public void SetItemstack(string key, ItemStack itemstack) => SetAttribute(key, new ItemstackAttribute(itemstack));

        public int GetInt(string key, int defaultValue = 0) => this[key] is IntAttribute attr ? attr.value : defaultValue;
        public float GetFloat(string key, float defaultValue = 0) => this[key] is FloatAttribute attr ? attr.value : defaultValue;
        public double GetDouble(string key, double defaultValue = 0) => this[key] is DoubleAttribute attr ? attr.value : defaultValue;
        public bool GetBool(string key, bool defaultValue = false) => this[key] is BoolAttribute attr ? attr.value : defaultValue;
        public string GetString(string key, string defaultValue = null) => this[key] is StringAttribute attr ? attr.value : defaultValue;
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => this[key] is ItemstackAttribute attr ? attr.value : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public double GetDecimal(string key, double defaultValue = 0) => this[key] switch
        {
            IntAttribute attr => attr.value,
            LongAttribute attr => attr.value,
            FloatAttribute attr => attr.value,
            DoubleAttribute attr => attr.value,
            _ => defaultValue
        };

        public int GetAttributeId() => 6;

        public void ToBytes(BinaryWriter stream)
        {
            foreach (KeyValuePair<string, IAttribute> entry in attributes)
            {
                stream.Write((byte)entry.Value.GetAttributeId());
                stream.Write(entry.Key);
                entry.Value.ToBytes(stream);
            }
            stream.Write((byte)0);
        }

        /// <summary>Replaces the contents with the entries read from <paramref name="stream"/>.</summary>
        public void FromBytes(BinaryReader stream)
        {
            attributes.Clear();
            byte id;
            while ((id = stream.ReadByte()) != 0)
            {
                string key = stream.ReadString();
                IAttribute attr = CreateAttribute(id);
                attr.FromBytes(stream);
                attributes[key] = attr;
            }
            OnAttributeChanged(null);
        }

        public byte[] ToBytes()
        {
            using var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory)) ToBytes(writer);
            return memory.ToArray();
        }

        /// <summary>
        /// Any id other than 1 to 9 throws here. The game's TreeAttribute also maps higher ids to
        /// its array attribute types, such as string, int and tree arrays.
        /// </summary>
        private static IAttribute CreateAttribute(byte id) => id switch
        {
            1 => new IntAttribute(),
            2 => new LongAttribute(),
            3 => new DoubleAttribute(),
            4 => new FloatAttribute(),
            5 => new StringAttribute(),
            6 => new TreeAttribute(),
            7 => new ItemstackAttribute(),
            8 => new ByteArrayAttribute(),
            9 => new BoolAttribute(),
            _ => throw new InvalidDataException("Unknown attribute type id " + id)
        };

        /// <summary>A deep copy (stacks are cloned too).</summary>
        public TreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (KeyValuePair<string, IAttribute> entry in attributes) copy.attributes[entry.Key] = entry.Value.Clone();
            return copy;
        }

        ITreeAttribute ITreeAttribute.Clone() => Clone();
        IAttribute IAttribute.Clone() => Clone();

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr) => Equals(worldForResolve, attr, Array.Empty<string>());

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr, params string[] ignorePaths)
            => attr is TreeAttribute other && EqualTrees(worldForResolve, this, other, ignorePaths ?? Array.Empty<string>(), "");

        // Both trees hold the same keys outside the ignored paths, with equal values; subtrees compare the same way.
        private static bool EqualTrees(IWorldAccessor world, TreeAttribute a, TreeAttribute b, string[] ignorePaths, string prefix)
        {
            foreach (KeyValuePair<string, IAttribute> entry in a.attributes)
            {
                string path = prefix + entry.Key;
                if (ignorePaths.Contains(path)) continue;
                if (!b.attributes.TryGetValue(entry.Key, out IAttribute otherValue)) return false;
                bool equal = entry.Value is TreeAttribute subtree && otherValue is TreeAttribute otherSubtree
                    ? EqualTrees(world, subtree, otherSubtree, ignorePaths, path + "/")
                    : entry.Value.Equals(world, otherValue);
                if (!equal) return false;
            }
            foreach (string key in b.attributes.Keys)
            {
                if (!a.attributes.ContainsKey(key) && !ignorePaths.Contains(prefix + key)) return false;
            }
            return true;
        }
    }
}
