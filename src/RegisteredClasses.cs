/*
 * Declares empty subclasses of the API's Block, BlockEntity and Item. They override nothing and
 * hold no fields, so each block, block entity and item of these classes behaves, saves and syncs
 * exactly as its base class does.
 */
using Vintagestory.API.Common;

namespace IndustrialStory;

// Block, block entity and item classes that the mod registers by name: each is the plainest class of its kind.

public class BlockPitFurnace : Block { }
public class BlockEntityPitFurnace : BlockEntity { }
public class BlockRoastingHeap : Block { }
public class BlockEntityRoastingHeap : BlockEntity { }
public class BlockBrickFurnace : Block { }
public class BlockEntityBrickFurnace : BlockEntity { }
public class BlockCupel : Block { }
public class BlockImpregnatedCupel : Block { }
public class BlockRetortSmelter : Block { }
public class BlockEntityRetortSmelter : BlockEntity { }
public class BlockSaggar : Block { }
public class BlockEntitySaggar : BlockEntity { }
public class BlockPlateGlassTable : Block { }
public class BlockEntityPlateGlassTable : BlockEntity { }
public class ItemStoneHammer : Item { }
public class ItemMetalMass : Item { }
public class ItemCrushedStone : Item { }
public class ItemShockableQuartz : Item { }
public class ItemMeteoricIronPiece : Item { }
public class ItemMeteoricIronLayer : Item { }
public class ItemMeteoricIronDrawn : Item { }
public class ItemRoastableNugget : Item { }
