// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): randomly varying numbers, written from the mod's callers.
using Newtonsoft.Json;

namespace Vintagestory.API.MathTools
{
    public enum EnumDistribution
    {
        /// <summary>Any value in avg ± var equally likely.</summary>
        UNIFORM,
        /// <summary>Values near avg more likely, falling off linearly to avg ± var.</summary>
        TRIANGLE,
        /// <summary>Values near avg much more likely, bell-shaped within avg ± var.</summary>
        GAUSSIAN
    }

    /// <summary>A number around <see cref="avg"/> that varies by up to <see cref="var"/> each time it is drawn.</summary>
    public class NatFloat
    {
        private static readonly Random SharedRandom = new Random();

        public float avg;
        public float var;
        public EnumDistribution dist;

        [JsonConstructor]
        private NatFloat() { }

        public NatFloat(float averagevalue, float variance, EnumDistribution distribution)
        {
            avg = averagevalue;
            var = variance;
            dist = distribution;
        }

        /// <summary>Always 1.</summary>
        public static NatFloat One => new NatFloat(1, 0, EnumDistribution.UNIFORM);

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance, EnumDistribution.UNIFORM);

        /// <summary>One draw, times <paramref name="multiplier"/>.</summary>
        public float nextFloat(float multiplier = 1, Random rand = null)
        {
            rand ??= SharedRandom;
            double offset = dist switch
            {
                EnumDistribution.TRIANGLE => (rand.NextDouble() + rand.NextDouble()) - 1,
                EnumDistribution.GAUSSIAN => (rand.NextDouble() + rand.NextDouble() + rand.NextDouble()) / 1.5 - 1,
                _ => rand.NextDouble() * 2 - 1
            };
            return (float)(avg + offset * var) * multiplier;
        }
    }

    public enum EnumTransformFunction { LINEAR, QUADRATIC }

    /// <summary>How a particle value (size, opacity, ...) changes over the particle's life; particles are not simulated.</summary>
    public class EvolvingNatFloat
    {
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { }

        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new EvolvingNatFloat(transform, factor);
    }
}
