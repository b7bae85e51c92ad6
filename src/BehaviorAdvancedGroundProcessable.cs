using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace IndustrialStory
{
    /// <summary>
    /// A collectible that is processed on the ground with a tool (a hammer smashes it), up to a hardness tier and from a
    /// tool tier on (stone 0, metal 1). Properties: tool, maxHardnessTier, minToolTier.
    /// </summary>
    public class BehaviorAdvancedGroundProcessable : CollectibleBehavior
    {
        public EnumTool ProcessingTool { get; private set; } = EnumTool.Hammer;
        public int MaxHardnessTier { get; private set; } = int.MaxValue;
        public int MinToolTier { get; private set; }

        public BehaviorAdvancedGroundProcessable(CollectibleObject collObj) : base(collObj) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            ProcessingTool = Enum.Parse<EnumTool>(properties["tool"].AsString("hammer"), true);
            MaxHardnessTier = properties["maxHardnessTier"].AsInt(int.MaxValue);
            MinToolTier = properties["minToolTier"].AsInt(0);
        }
    }
}
