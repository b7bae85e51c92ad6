// Stand-in for the Vintage Story API (Vintagestory.API.Util): array helpers, written from the mod's callers.
namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        /// <summary>A new array: the elements of <paramref name="array"/> (none when null) followed by <paramref name="value"/>.</summary>
        public static T[] Append<T>(this T[] array, T value)
        {
            T[] source = array ?? Array.Empty<T>();
            T[] result = new T[source.Length + 1];
            Array.Copy(source, result, source.Length);
            result[source.Length] = value;
            return result;
        }

        /// <summary>A new array: the elements of <paramref name="array"/> followed by those of <paramref name="values"/>.</summary>
        public static T[] Append<T>(this T[] array, params T[] values)
        {
            T[] source = array ?? Array.Empty<T>();
            T[] tail = values ?? Array.Empty<T>();
            T[] result = new T[source.Length + tail.Length];
            Array.Copy(source, result, source.Length);
            Array.Copy(tail, 0, result, source.Length, tail.Length);
            return result;
        }

        /// <summary>Sets every element to <paramref name="value"/> and returns the same array.</summary>
        public static T[] Fill<T>(this T[] array, T value)
        {
            Array.Fill(array, value);
            return array;
        }
    }
}
