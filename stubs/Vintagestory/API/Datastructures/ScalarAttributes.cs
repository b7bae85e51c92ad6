// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): the single-value attributes, written from the mod's callers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    /// <summary>An attribute holding one value that compares with <see cref="object.Equals(object)"/>.</summary>
    public abstract class ScalarAttribute<T> : IAttribute
    {
        public T value;

        public abstract int GetAttributeId();
        public abstract void ToBytes(BinaryWriter stream);
        public abstract void FromBytes(BinaryReader stream);
        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr) => attr is ScalarAttribute<T> other && Equals(value, other.value);
        public IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override string ToString() => value?.ToString() ?? "";
    }

    public class IntAttribute : ScalarAttribute<int>
    {
        public IntAttribute() { }
        public IntAttribute(int value) { this.value = value; }
        public override int GetAttributeId() => 1;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadInt32();
    }

    public class LongAttribute : ScalarAttribute<long>
    {
        public LongAttribute() { }
        public LongAttribute(long value) { this.value = value; }
        public override int GetAttributeId() => 2;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadInt64();
    }

    public class DoubleAttribute : ScalarAttribute<double>
    {
        public DoubleAttribute() { }
        public DoubleAttribute(double value) { this.value = value; }
        public override int GetAttributeId() => 3;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadDouble();
    }

    public class FloatAttribute : ScalarAttribute<float>
    {
        public FloatAttribute() { }
        public FloatAttribute(float value) { this.value = value; }
        public override int GetAttributeId() => 4;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadSingle();
    }

    public class StringAttribute : ScalarAttribute<string>
    {
        public StringAttribute() { }
        public StringAttribute(string value) { this.value = value; }
        public override int GetAttributeId() => 5;

        public override void ToBytes(BinaryWriter stream)
        {
            stream.Write(value != null);
            if (value != null) stream.Write(value);
        }

        public override void FromBytes(BinaryReader stream) => value = stream.ReadBoolean() ? stream.ReadString() : null;
    }

    public class BoolAttribute : ScalarAttribute<bool>
    {
        public BoolAttribute() { }
        public BoolAttribute(bool value) { this.value = value; }
        public override int GetAttributeId() => 9;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadBoolean();
    }

    public class ByteArrayAttribute : IAttribute
    {
        public byte[] value;

        public ByteArrayAttribute() { }
        public ByteArrayAttribute(byte[] value) { this.value = value; }
        public int GetAttributeId() => 8;

        public void ToBytes(BinaryWriter stream)
        {
            stream.Write(value?.Length ?? 0);
            if (value != null) stream.Write(value);
        }

        public void FromBytes(BinaryReader stream) => value = stream.ReadBytes(stream.ReadInt32());

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr)
            => attr is ByteArrayAttribute other && (value ?? Array.Empty<byte>()).AsSpan().SequenceEqual(other.value ?? Array.Empty<byte>());

        public IAttribute Clone() => new ByteArrayAttribute((byte[])value?.Clone());
    }
}
