// Stand-in for the Vintage Story API (Vintagestory.API.Util): protobuf packet payloads, written from the mod's callers.

namespace Vintagestory.API.Util
{
    /// <summary>Turns values into protobuf bytes and back, as packets carry them.</summary>
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, data);
            return stream.ToArray();
        }

        public static T Deserialize<T>(byte[] data)
        {
            using var stream = new MemoryStream(data ?? Array.Empty<byte>());
            return ProtoBuf.Serializer.Deserialize<T>(stream);
        }
    }
}
