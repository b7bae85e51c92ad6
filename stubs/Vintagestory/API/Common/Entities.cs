// Stand-in for the Vintage Story API (Vintagestory.API.Common.Entities and Common): entities, players' entities and dropped items, written from the mod's callers.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public enum EnumDespawnReason { Death, Removed }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));

        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public abstract class EntityBehavior
    {
        public virtual string PropertyName() => GetType().Name;
    }

    /// <summary>Anything that moves about the world on its own: players, creatures, dropped items.</summary>
    public abstract class Entity
    {
        public IWorldAccessor World;
        public EntityPos Pos = new EntityPos();
        public EntityPos ServerPos = new EntityPos();
        public bool Alive = true;
        public List<EntityBehavior> SidedBehaviors = new List<EntityBehavior>();

        public EntityPos SidedPos => World?.Side == EnumAppSide.Server ? ServerPos : Pos;

        /// <summary>The flames of a burning fire: a small flame, a large flame and smoke.</summary>
        public static AdvancedParticleProperties[] FireParticleProps =
        {
            FireParticles(20, 0.5f, 0.3f, 0.5f), FireParticles(30, 1f, 0.5f, 0.8f), FireParticles(0, 0.6f, 0.4f, 3f)
        };

        private static AdvancedParticleProperties FireParticles(float hue, float quantity, float size, float life) => new AdvancedParticleProperties
        {
            HsvaColor = new[] { NatFloat.createUniform(hue, 5), NatFloat.createUniform(hue > 0 ? 255 : 0, 0), NatFloat.createUniform(hue > 0 ? 255 : 60, 0), NatFloat.createUniform(255, 0) },
            Quantity = NatFloat.createUniform(quantity, 0),
            Size = NatFloat.createUniform(size, 0.1f),
            LifeLength = NatFloat.createUniform(life, 0.2f),
            SelfPropelled = true
        };

        /// <summary>
        /// This stub applies no damage and only reports whether the entity is alive, whereas the
        /// game's Entity passes the damage to its behaviors, which can lower health and kill the
        /// entity.
        /// </summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => Alive;

        public EntityBehavior GetBehavior(string name) => SidedBehaviors.FirstOrDefault(b => b.PropertyName() == name);

        public virtual void TeleportToDouble(double x, double y, double z, Action onTeleported = null)
        {
            Pos.SetPos(x, y, z);
            ServerPos.SetPos(x, y, z);
            onTeleported?.Invoke();
        }

        /// <summary>
        /// Only clears Alive in this stub, whereas the game's Entity also tells its behaviors about
        /// the death and despawns the entity.
        /// </summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            Alive = false;
        }
    }

    public class DamageSource
    {
        public EnumDamageType Type;
        public Vec3d SourcePos;
        public Block SourceBlock;
        public int DamageTier;
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public enum EnumDamageType { Fire }

    public class EntityControls
    {
        public bool ShiftKey;
        public bool CtrlKey;
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public Vec3d CameraPos => new Vec3d(Pos.X, Pos.Y + 1.6, Pos.Z);
    }

    /// <summary>An item stack lying in the world.</summary>
    public class EntityItem : Entity
    {
        public ItemSlot Slot = new DummySlot();
        public ItemStack Itemstack { get => Slot.Itemstack; set => Slot.Itemstack = value; }
    }
}
