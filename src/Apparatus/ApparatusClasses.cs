using Vintagestory.API.Common;

namespace IndustrialStory.Apparatus.Reaction
{
    // The chemistry apparatus block, block entity and item classes that the mod registers by name.

    public class ApparatusReactionVessel : Block { }
    /// <summary>
    /// These bodies are empty, so each behaves exactly like its Block, BlockEntity or Item base
    /// type.
    /// </summary>
    public class ApparatusReactionVesselEntity : BlockEntity { }
    public class ApparatusCondenser : Block { }
    public class ApparatusReceivingFlask : Block { }
    public class ApparatusReceivingFlaskEntity : BlockEntity { }
    public class BlockGlassware : Block { }
    public class ItemHeatingPan : Item { }
}
