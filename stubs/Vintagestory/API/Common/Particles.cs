// Stand-in for the Vintage Story API (Vintagestory.API.Common): particle descriptions, written from the mod's callers. Nothing is drawn.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumParticleModel { Quad, Cube }

    /// <summary>Particles spawned uniformly between two corners with velocities between two bounds.</summary>
    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public Vec3d MinPos = new Vec3d(), AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f(), AddVelocity = new Vec3f();
        public float LifeLength = 1, GravityEffect = 1, MinSize = 1, MaxSize = 1, WindAffectednes;
        public EnumParticleModel ParticleModel = EnumParticleModel.Cube;
        public EvolvingNatFloat OpacityEvolve, SizeEvolve;
        public bool SelfPropelled, WithTerrainCollision = true;
        public int VertexFlags;

        public SimpleParticleProperties() { }

        /// <summary>
        /// The color argument is ignored in this stub, whereas the game's constructor stores it as
        /// the particles' Color.
        /// </summary>
        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity,
            float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity;
            AddQuantity = maxQuantity - minQuantity;
            MinPos = minPos;
            AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinVelocity = minVelocity;
            AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength;
            GravityEffect = gravityEffect;
            MinSize = minSize;
            MaxSize = maxSize;
            ParticleModel = model;
        }
    }

    /// <summary>Particles whose every property is a randomly varying number around a base position.</summary>
    public class AdvancedParticleProperties : IParticlePropertiesProvider
    {
        public NatFloat[] HsvaColor = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(255, 0), NatFloat.createUniform(255, 0) };
        public NatFloat[] PosOffset = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0) };
        public NatFloat[] Velocity = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0) };
        public NatFloat Quantity = NatFloat.createUniform(1, 0), Size = NatFloat.createUniform(1, 0), LifeLength = NatFloat.createUniform(1, 0), GravityEffect = NatFloat.createUniform(1, 0);
        public EvolvingNatFloat OpacityEvolve, SizeEvolve;
        public EnumParticleModel ParticleModel = EnumParticleModel.Cube;
        public bool SelfPropelled;
        public Vec3d basePos = new Vec3d();
    }
}
