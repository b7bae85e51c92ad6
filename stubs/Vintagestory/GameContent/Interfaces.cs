// Stand-in for the Vintage Story game content (Vintagestory.GameContent): interfaces that game blocks and block entities answer, written from the mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>Something that gives off heat to a neighbouring receiver.</summary>
    public interface IHeatSource
    {
        float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
    }

    /// <summary>A block entity that molten metal can be poured into.</summary>
    public interface ILiquidMetalSink
    {
        bool CanReceiveAny { get; }
        bool CanReceive(ItemStack metal);
        void BeginFill(Vec3d hitPosition);
        void ReceiveLiquidMetal(ItemStack metal, ref int amount, float temperature);
        void OnPourOver();
    }

    /// <summary>A block that takes the air a bellows blows into it from a direction.</summary>
    public interface IBellowsAirReceiver
    {
        void BlowAirInto(IWorldAccessor world, BlockPos pos, float amount, BlockFacing direction);
    }

    public delegate void OnStackToCool(ItemSlot slot);

    /// <summary>Something hot that water or rain can cool.</summary>
    public interface ITemperatureSensitive
    {
        bool IsHot { get; }
        void CoolNow(float amountRel, OnStackToCool onStackToCoolCallback);
    }

    /// <summary>Something a player can harvest with a tool for a while.</summary>
    public interface IHarvestable
    {
        bool IsHarvestable(ItemSlot slot, Entity forEntity);
        float GetHarvestDuration(ItemSlot slot, Entity forEntity);
        void SetHarvested(IPlayer byPlayer, float dropQuantityMultiplier = 1);
    }

    /// <summary>A block a wrench turns: dir is +1 or -1.</summary>
    public interface IWrenchOrientable
    {
        void Rotate(EntityAgent byEntity, BlockSelection blockSel, int dir);
    }

    /// <summary>A block entity whose ticking a neighbour (a furnace) can take over.</summary>
    public interface IExternalTickable
    {
        void SetExternallyTicked();
        void SetInternallyTicked();
    }
}
