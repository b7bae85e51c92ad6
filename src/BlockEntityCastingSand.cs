/*
 * Holds the state of one casting-sand block, which is blank, a channel that carries molten metal,
 * or a mold that collects metal and turns into cast items once it cools. `BlockState` selects the
 * role: null means blank, "channel" means channel, and any other string is a mold key, either from
 * `MoldTypes` or a ceramic-mold code that begins with `CastingSandMoldRegistry.CeramicMoldPrefix`.
 * Player interaction and client packets set that role, and `UpdateConnections` then works out
 * links to neighbouring sand blocks and to small smelters one block up. Poured metal comes in
 * through `ReceiveLiquidMetal`, travels depth-first along connected channels into molds, and is
 * later taken out by hand or dropped when the block breaks. On the client, the role and
 * connections pick a mesh from a static cache, and a renderer is kept registered while the block
 * is a channel or mold.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public partial class BlockEntityCastingSand : BlockEntity, ILiquidMetalSink, ITemperatureSensitive
    {
        /// <summary>
        /// Describes one fixed mold shape in `MoldTypes`: how much metal fills it, what it casts
        /// into, and which held item paths stamp it.
        /// </summary>
        public struct MoldEntry
        {
            /// <summary>
            /// Units of metal needed to fill the mold; `GetRequiredUnits` returns this for fixed
            /// molds, and `IsFull` and `FillMold` cap the fill level at it.
            /// </summary>
            public int RequiredUnits;
            /// <summary>
            /// Smallest fill level that can be cast. Zero means `RequiredUnits` is used, so only
            /// "doubleingot" can be emptied part-full, at 100 units.
            /// </summary>
            public int MinCastUnits;

            /// <summary>
            /// Asset code of the cast result. `{metal}` is replaced by the last code part of the
            /// poured metal, so copper in a "pickaxe" mold gives "game:pickaxehead-copper".
            /// </summary>
            public string OutputTemplate;

            /// <summary>
            /// Code path prefixes of held items that stamp this mold into blank sand; an empty
            /// array means no held item matches it in `GetMoldTypeFromToolHead`.
            /// </summary>
            public string[] InputPrefixes;
        }

        /// <summary>
        /// Fixed mold definitions, keyed by the string that is stored in `BlockState`; the key also
        /// forms part of the mold's shape asset name in `GetShapePath`.
        /// </summary>
        public static readonly Dictionary<string, MoldEntry> MoldTypes = new Dictionary<string, MoldEntry>
        {
            ["ingot"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:ingot-{metal}",
                InputPrefixes = Array.Empty<string>(),
            },
            ["doubleingot"] = new MoldEntry
            {
                RequiredUnits = 200,
                MinCastUnits = 100,
                OutputTemplate = "game:ingot-{metal}",
                InputPrefixes = Array.Empty<string>(),
            },
            ["pickaxe"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:pickaxehead-{metal}",
                InputPrefixes = new[] { "pickaxehead-" },
            },
            ["axe"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:axehead-{metal}",
                InputPrefixes = new[] { "axehead-" },
            },
            ["shovel"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:shovelhead-{metal}",
                InputPrefixes = new[] { "shovelhead-" },
            },
            ["hammer"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:hammerhead-{metal}",
                InputPrefixes = new[] { "hammerhead-" },
            },
            ["hoe"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:hoehead-{metal}",
                InputPrefixes = new[] { "hoehead-" },
            },
            ["prospectingpick"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:prospectingpickhead-{metal}",
                InputPrefixes = new[] { "prospectingpickhead-" },
            },
            ["blade-falx"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:bladehead-falx-{metal}",
                InputPrefixes = new[] { "bladehead-falx-" },
            },
            ["lamellae"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:metallamellae-{metal}",
                InputPrefixes = new[] { "metallamellae-" },
            },
            ["helvehammer"] = new MoldEntry
            {
                RequiredUnits = 100,
                OutputTemplate = "game:helvehammerhead-{metal}",
                InputPrefixes = new[] { "helvehammerhead-" },
            },
            ["anvil"] = new MoldEntry
            {
                RequiredUnits = 900,
                OutputTemplate = "game:anvil-{metal}",
                InputPrefixes = new[] { "anvil-" },
            },
        };

        /// <summary>
        /// Role of this block: null is blank, "channel" is a channel, and anything else is a mold
        /// key. It is saved as "blockState" only when it is not null.
        /// </summary>
        public string? BlockState = null;

        /// <summary>
        /// Links to neighbouring casting sand on the same level. A channel sets each one for any
        /// non-blank neighbour; a mold sets at most the one that matches `MoldConnectionDirection`.
        /// </summary>
        public bool ConnectedNorth = false;
        public bool ConnectedSouth = false;
        public bool ConnectedEast = false;
        public bool ConnectedWest = false;

        /// <summary>
        /// Set only for channels, when a small smelter one block up on that side faces this
        /// channel; molds and blank sand always clear them.
        /// </summary>
        public bool SmelterNorth = false;
        public bool SmelterSouth = false;
        public bool SmelterEast = false;
        public bool SmelterWest = false;

        /// <summary>
        /// The single side ("north", "south", "east" or "west") where a mold is fed by a channel,
        /// or null when it has no channel beside it.
        /// </summary>
        public string? MoldConnectionDirection = null;

        /// <summary>
        /// A one-item copy of the poured metal that holds its type, temperature and silver grade;
        /// the amount is held in `FillLevel`, not in the stack size.
        /// </summary>
        public ItemStack? MetalContent = null;
        /// <summary>
        /// Metal units in the mold, from 0 up to `RequiredUnits`; it drops again when casts are
        /// taken out.
        /// </summary>
        public int FillLevel = 0;

        /// <summary>
        /// Metal and pour temperature most recently routed through this channel, kept for display
        /// while a pour is active and cleared by `StopPourState`.
        /// </summary>
        public ItemStack? ChannelMetalType = null;
        public float ChannelPourTemperature = 0f;
        /// <summary>
        /// Set by routing or filling and cleared by `OnPourOver`, which spreads the stop through
        /// connected channels.
        /// </summary>
        public bool IsPourActive = false;

        /// <summary>
        /// Mesh key this block last tesselated with; `OnTesselation` rebuilds the mesh when the
        /// current key differs from it.
        /// </summary>
        protected string? lastMeshKey = null;

        /// <summary>
        /// Client-only renderer, created while the block is a channel or mold and disposed when it
        /// turns blank, is removed or is unloaded.
        /// </summary>
        private CastingSandRenderer? renderer;
        private ICoreClientAPI? capi;

        /// <summary>
        /// Packet id this block entity handles in `OnReceivedClientPacket` as a mold selection
        /// carrying a serialized mold code.
        /// </summary>
        private const int PacketSelectMold = 8752;

        /// <summary>
        /// Unit count used when a ceramic mold has no "requiredUnits" attribute, and the unit size
        /// of one ingot when a "doubleingot" mold is split.
        /// </summary>
        private const int FallbackRequiredUnits = 100;

        /// <summary>
        /// Static mesh cache shared by every casting-sand block entity and keyed by `GetMeshKey`,
        /// so blocks with the same role and connections reuse one mesh.
        /// </summary>
        protected static Dictionary<string, MeshData> meshCache = new Dictionary<string, MeshData>();

        /// <summary>
        /// Zero for blank sand and channels; see `GetRequiredUnits`.
        /// </summary>
        public int RequiredUnits => GetRequiredUnits();

        /// <summary>
        /// True only while a channel is taking part in an active pour and has metal recorded.
        /// </summary>
        public bool IsChannelFlowing => IsChannel && IsPourActive && ChannelMetalType != null;

        public bool IsBlank => BlockState == null;

        public bool IsChannel => BlockState == "channel";

        /// <summary>
        /// Ceramic-mold states count as molds here too, since they are neither null nor "channel".
        /// </summary>
        public bool IsMold => BlockState != null && BlockState != "channel";

        /// <summary>
        /// Because `RequiredUnits` is 0 for blank sand and channels, this is true for them;
        /// `CanReceive` returns for those before it checks this.
        /// </summary>
        public bool IsFull => FillLevel >= RequiredUnits;

        /// <summary>
        /// Requires both a zero fill level and no stored metal; emptying a mold through
        /// `TryTakeContents` resets both together.
        /// </summary>
        public bool IsEmpty => FillLevel == 0 && MetalContent == null;

        public bool HasSmelterConnection => SmelterNorth || SmelterSouth || SmelterEast || SmelterWest;

        /// <summary>
        /// Any channel or mold accepts metal through the sink interface; blank sand does not.
        /// </summary>
        public bool CanReceiveAny => !IsBlank;

        /// <summary>
        /// Gives the capacity for the current role. A ceramic mold reads "requiredUnits" from its
        /// mold block's attributes and falls back to 100 when the block or attribute is missing. A
        /// fixed mold takes the value from `MoldTypes`, and channels, blank sand and unknown keys
        /// give 0.
        /// </summary>
        protected int GetRequiredUnits()
        {
            if (IsDynamicMoldState(out _))
            {
                return GetMoldBlock()?.Attributes?["requiredUnits"].AsInt(FallbackRequiredUnits) ?? FallbackRequiredUnits;
            }
            if (BlockState != null && MoldTypes.TryGetValue(BlockState, out var entry))
            {
                return entry.RequiredUnits;
            }
            return 0;
        }

        /// <summary>
        /// Current temperature of the stored metal, read through the collectible so that cooling
        /// over time is applied; 0 when the mold holds nothing.
        /// </summary>
        public float Temperature => MetalContent?.Collectible.GetTemperature(Api.World, MetalContent) ?? 0f;

        /// <summary>
        /// Solid below 30% of the melting point. With no metal, the melting point falls back to
        /// 1084, so the limit is 325.2 and a temperature of 0 counts as hardened.
        /// </summary>
        public bool IsHardened => Temperature < 0.3f * GetMeltingPoint();

        /// <summary>
        /// Liquid above 80% of the melting point. Between the two limits, `GetBlockInfo` reports
        /// the metal as "soft".
        /// </summary>
        public bool IsLiquid => Temperature > 0.8f * GetMeltingPoint();

        public bool IsHot => Temperature >= 200f;

        /// <summary>
        /// Short code for the open sides in N, S, E, W order, used in the mesh key and the block
        /// info. Channels also count smelter sides; molds count only their single channel link. For
        /// example, a channel linked north with a smelter to the east gives "ne". Blank sand gives
        /// an empty string, and a non-blank block with no links gives "none".
        /// </summary>
        public string ConnectionCode
        {
            get
            {
                if (IsBlank) return "";

                string result = "";
                if (ConnectedNorth || (IsChannel && SmelterNorth)) result += "n";
                if (ConnectedSouth || (IsChannel && SmelterSouth)) result += "s";
                if (ConnectedEast || (IsChannel && SmelterEast)) result += "e";
                if (ConnectedWest || (IsChannel && SmelterWest)) result += "w";

                return result == "" ? "none" : result;
            }
        }

        /// <summary>
        /// Melting point of the stored metal. With no metal it falls back to 1084 so that the state
        /// limits still have a value.
        /// </summary>
        private float GetMeltingPoint()
        {
            if (MetalContent == null) return 1084f;
            return MetalContent.Collectible.GetMeltingPoint(Api.World, null, new DummySlot(MetalContent));
        }

        /// <summary>
        /// Registers the client renderer only for channels and molds, and on both sides starts a 50
        /// ms tick and works out connections now that `Api` is set.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            capi = api as ICoreClientAPI;

            if (capi != null)
            {
                if (IsMold || IsChannel)
                {
                    RegisterRenderer();
                }
            }
            // The tick only refreshes the renderer, so on the server it does nothing.
            RegisterGameTickListener(OnGameTick, 50);
            UpdateConnections();
        }

        /// <summary>
        /// Does nothing on the server or when a renderer already exists, so it can be called again
        /// after each state change without creating a second one.
        /// </summary>
        private void RegisterRenderer()
        {
            if (capi == null || renderer != null) return;
            renderer = new CastingSandRenderer(this, capi);
            capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "castingsandrenderer");
            renderer.Update();
        }

        /// <summary>
        /// Disposes the renderer and clears the field so that a later `RegisterRenderer` can create
        /// a new one.
        /// </summary>
        private void UnregisterRenderer()
        {
            if (renderer != null)
            {
                renderer.Dispose();
                renderer = null;
            }
        }

        private void OnGameTick(float dt)
        {
            renderer?.Update();
        }

        /// <summary>
        /// Recomputes the link flags for the current role from the neighbouring blocks and calls
        /// `MarkDirty` only if a flag changed, so neighbours can call it freely. It returns early
        /// when `Api` is not yet set.
        /// </summary>
        public void UpdateConnections()
        {
            if (Api == null) return;

            bool oldN = ConnectedNorth, oldS = ConnectedSouth, oldE = ConnectedEast, oldW = ConnectedWest;
            bool oldSmN = SmelterNorth, oldSmS = SmelterSouth, oldSmE = SmelterEast, oldSmW = SmelterWest;

            // Channels link to every non-blank casting-sand neighbour, whether channel or mold,
            // and separately to smelters that sit one block up and face back toward this block.
            if (IsChannel)
            {
                ConnectedNorth = CheckChannelConnection(Pos.NorthCopy());
                ConnectedSouth = CheckChannelConnection(Pos.SouthCopy());
                ConnectedEast = CheckChannelConnection(Pos.EastCopy());
                ConnectedWest = CheckChannelConnection(Pos.WestCopy());

                // Each check passes the side the smelter must pour toward: a smelter to the north
                // and one up has to face so that its opposite facing is south.
                SmelterNorth = CheckSmelterConnection(Pos.NorthCopy().Up(), BlockFacing.SOUTH);
                SmelterSouth = CheckSmelterConnection(Pos.SouthCopy().Up(), BlockFacing.NORTH);
                SmelterEast = CheckSmelterConnection(Pos.EastCopy().Up(), BlockFacing.WEST);
                SmelterWest = CheckSmelterConnection(Pos.WestCopy().Up(), BlockFacing.EAST);
            }
            else if (IsMold)
            {
                // A mold keeps its locked side only while that neighbour is still a channel;
                // otherwise the link is dropped and chosen again below.
                if (MoldConnectionDirection != null)
                {
                    var check = MoldConnectionDirection switch
                    {
                        "north" => Pos.NorthCopy(),
                        "south" => Pos.SouthCopy(),
                        "east" => Pos.EastCopy(),
                        "west" => Pos.WestCopy(),
                        _ => null
                    };
                    if (check == null || !IsValidMoldConnection(check))
                    {
                        MoldConnectionDirection = null;
                    }
                }
                // Picks the first adjacent channel in N, S, E, W order, or leaves the mold
                // unlinked.
                if (MoldConnectionDirection == null)
                {
                    LockMoldConnection();
                }
                ConnectedNorth = MoldConnectionDirection == "north";
                ConnectedSouth = MoldConnectionDirection == "south";
                ConnectedEast = MoldConnectionDirection == "east";
                ConnectedWest = MoldConnectionDirection == "west";
                SmelterNorth = SmelterSouth = SmelterEast = SmelterWest = false;
            }
            else
            {
                ConnectedNorth = ConnectedSouth = ConnectedEast = ConnectedWest = false;
                SmelterNorth = SmelterSouth = SmelterEast = SmelterWest = false;
            }

            // Only a change in links triggers a resync and retesselation; an unchanged result
            // leaves the block untouched.
            if (oldN != ConnectedNorth || oldS != ConnectedSouth || oldE != ConnectedEast || oldW != ConnectedWest ||
                oldSmN != SmelterNorth || oldSmS != SmelterSouth || oldSmE != SmelterEast || oldSmW != SmelterWest)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// A channel links to any casting-sand neighbour that is a channel or a mold.
        /// </summary>
        private bool CheckChannelConnection(BlockPos neighborPos)
        {
            return Api.World.BlockAccessor.GetBlockEntity(neighborPos) is BlockEntityCastingSand cs && !cs.IsBlank;
        }

        /// <summary>
        /// A mold's locked side stays valid only while the neighbour there is a channel; two molds
        /// side by side do not link.
        /// </summary>
        private bool IsValidMoldConnection(BlockPos neighborPos)
        {
            return Api.World.BlockAccessor.GetBlockEntity(neighborPos) is BlockEntityCastingSand cs && cs.IsChannel;
        }

        /// <summary>
        /// The smelter's facing comes from the last part of its block code. For the north neighbour
        /// (required facing south), a smelter whose code ends in "north" matches, because its
        /// opposite is south. Any other facing, a code that is not a facing, or a block entity that
        /// is not a small smelter gives false.
        /// </summary>
        private bool CheckSmelterConnection(BlockPos smelterPos, BlockFacing requiredFacing)
        {
            if (Api.World.BlockAccessor.GetBlockEntity(smelterPos) is not BlockEntitySmallSmelter)
                return false;
            Block smelterBlock = Api.World.BlockAccessor.GetBlock(smelterPos);
            if (smelterBlock == null) return false;
            BlockFacing smelterOrientation = BlockFacing.FromCode(smelterBlock.LastCodePart());
            if (smelterOrientation == null) return false;
            return smelterOrientation.Opposite == requiredFacing;
        }

        /// <summary>
        /// Assigns the mold's feed side to the first adjacent channel in fixed N, S, E, W order.
        /// With channels both north and east, the mold locks north.
        /// </summary>
        private void LockMoldConnection()
        {
            if (IsAdjacentChannel(Pos.NorthCopy()))
            {
                MoldConnectionDirection = "north";
            }
            else if (IsAdjacentChannel(Pos.SouthCopy()))
            {
                MoldConnectionDirection = "south";
            }
            else if (IsAdjacentChannel(Pos.EastCopy()))
            {
                MoldConnectionDirection = "east";
            }
            else if (IsAdjacentChannel(Pos.WestCopy()))
            {
                MoldConnectionDirection = "west";
            }
            else
            {
                MoldConnectionDirection = null;
            }
        }

        /// <summary>
        /// Same test as `IsValidMoldConnection`, used here when a mold first picks its feed side.
        /// </summary>
        private bool IsAdjacentChannel(BlockPos neighborPos)
        {
            return Api.World.BlockAccessor.GetBlockEntity(neighborPos) is BlockEntityCastingSand cs && cs.IsChannel;
        }

        /// <summary>
        /// Asks the four horizontal casting-sand neighbours to recompute their links after this
        /// block's role changes or the block breaks.
        /// </summary>
        public void NotifyNeighborsOfChange()
        {
            var neighbors = new[] { Pos.NorthCopy(), Pos.SouthCopy(), Pos.EastCopy(), Pos.WestCopy() };
            foreach (var npos in neighbors)
            {
                (Api.World.BlockAccessor.GetBlockEntity(npos) as BlockEntityCastingSand)?.UpdateConnections();
            }
        }

        /// <summary>
        /// Handles right-click in a fixed order: mold dialog, clearing, carving, stamping, then
        /// taking the cast. Each branch whose item matches returns true, even when the block's
        /// state stops it from acting, so the click is consumed.
        /// </summary>
        public bool OnPlayerInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemStack? heldStack = activeSlot?.Itemstack;

            // Shift with an empty hand on the top face of blank sand opens the mold selection on
            // the client; the server only consumes the click.
            if (byPlayer.Entity.Controls.ShiftKey && heldStack == null && IsBlank && blockSel.Face == BlockFacing.UP)
            {
                if (Api.Side == EnumAppSide.Client)
                {
                    OpenMoldSelectDialog();
                }
                return true;
            }

            // Shift with an empty hand on any other face, or on a non-blank block, turns an empty
            // channel or mold back into blank sand. A block that still holds metal is left
            // unchanged.
            if (byPlayer.Entity.Controls.ShiftKey && heldStack == null)
            {
                if (!IsBlank && IsEmpty)
                {
                    UnregisterRenderer();
                    BlockState = null;
                    MoldConnectionDirection = null;
                    Api.World.PlaySoundAt(new AssetLocation("sounds/block/sand"), Pos, 0, byPlayer, true, 32);
                    UpdateConnections();
                    NotifyNeighborsOfChange();
                    MarkDirty();
                }
                return true;
            }

            // Any item whose path starts with "shovel-" carves a channel into blank sand and takes
            // one point of durability.
            if (heldStack != null && heldStack.Collectible.Code.Path.StartsWith("shovel-"))
            {
                if (IsBlank)
                {
                    CarveChannel(byPlayer, activeSlot);
                }
                return true;
            }

            // Ingots stamp a "doubleingot" mold, which can later be emptied at 100 or 200 units.
            if (heldStack != null && heldStack.Collectible.Code.Path.StartsWith("ingot-"))
            {
                if (IsBlank)
                {
                    StampMold("doubleingot", byPlayer);
                }
                return true;
            }

            // Other held items stamp a fixed mold when their path matches one of the
            // `InputPrefixes`, such as an "axehead-" item stamping the "axe" mold.
            if (heldStack != null && IsBlank)
            {
                string? moldType = GetMoldTypeFromToolHead(heldStack);
                if (moldType != null)
                {
                    StampMold(moldType, byPlayer);
                    return true;
                }
            }

            // An empty hand on a mold that holds metal tries to take out the cast.
            if (heldStack == null && IsMold && !IsEmpty)
            {
                return TryTakeContents(byPlayer);
            }

            return false;
        }

        /// <summary>
        /// Turns blank sand into a channel, damages the shovel, links it up, and lets the
        /// neighbours relink to it.
        /// </summary>
        private void CarveChannel(IPlayer byPlayer, ItemSlot toolSlot)
        {
            BlockState = "channel";
            toolSlot.Itemstack?.Collectible.DamageItem(Api.World, byPlayer.Entity, toolSlot);
            Api.World.PlaySoundAt(new AssetLocation("sounds/block/sand"), Pos, 0, byPlayer, true, 32);
            UpdateConnections();
            NotifyNeighborsOfChange();
            if (capi != null) RegisterRenderer();
            MarkDirty();
        }

        /// <summary>
        /// Sets the mold role, locks a feed side before the general link update runs, registers the
        /// client renderer, and has the neighbouring channels relink.
        /// </summary>
        private void StampMold(string moldType, IPlayer byPlayer)
        {
            BlockState = moldType;
            LockMoldConnection();
            Api.World.PlaySoundAt(new AssetLocation("sounds/block/sand"), Pos, 0, byPlayer, true, 32);
            UpdateConnections();
            NotifyNeighborsOfChange();
            if (capi != null) RegisterRenderer();
            MarkDirty();
        }

        /// <summary>
        /// Returns the first `MoldTypes` key that has an input prefix matching the held item's
        /// path, or null for an item with no code or no match.
        /// </summary>
        protected string? GetMoldTypeFromToolHead(ItemStack heldStack)
        {
            string? heldPath = heldStack?.Collectible?.Code?.Path;
            if (heldPath == null) return null;
            foreach (var (moldCode, entry) in MoldTypes)
            {
                foreach (var prefix in entry.InputPrefixes)
                {
                    if (heldPath.StartsWith(prefix))
                    {
                        return moldCode;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the player the cast when the metal has hardened. It returns true whenever the
        /// click was handled, even if it only showed a message, and false when there is nothing to
        /// take or nothing could be cast.
        /// </summary>
        private bool TryTakeContents(IPlayer byPlayer)
        {
            if (MetalContent == null || FillLevel == 0) return false;

            // Metal at or above 30% of its melting point cannot be taken; the client shows an
            // error, and the click still counts as handled.
            if (!IsHardened)
            {
                if (Api.Side == EnumAppSide.Client)
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "toohot", Lang.Get("The metal is still too hot to handle."));
                }
                return true;
            }

            // A full anvil is only released through `OnBlockBroken`, so taking it by hand is
            // refused.
            if (BlockState == "anvil" && FillLevel >= RequiredUnits)
            {
                if (Api.Side == EnumAppSide.Client)
                {
                    (Api as ICoreClientAPI)?.TriggerIngameError(this, "excavate", Lang.Get("The anvil must be excavated - break the casting sand to recover it."));
                }
                return true;
            }

            ItemStack?[]? outputs = GetCastOutput();

            if (outputs != null && outputs.Length > 0)
            {
                // A "doubleingot" mold uses up 100 units for each ingot given. At 150 units one
                // ingot comes out and 50 stay behind; at 200 units two come out and it empties.
                // Other molds use up the whole fill level.
                int unitsConsumed = BlockState == "doubleingot" ? outputs.Length * FallbackRequiredUnits : FillLevel;
                foreach (var output in outputs)
                {
                    if (!byPlayer.InventoryManager.TryGiveItemstack(output, false))
                    {
                        Api.World.SpawnItemEntity(output, Pos.ToVec3d().Add(0.5, 0.2, 0.5));
                    }
                }
                Api.World.PlaySoundAt(new AssetLocation("sounds/block/ingot"), Pos, -0.5, byPlayer, false, 32);
                // The metal stack is dropped only when nothing is left, so the metal stays behind
                // in a part-emptied double-ingot mold.
                FillLevel -= unitsConsumed;

                if (FillLevel <= 0)
                {
                    MetalContent = null;
                    FillLevel = 0;
                }
                MarkDirty();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the cast items for the current fill level. Ceramic molds use their block's drop
        /// attributes; fixed molds use `MoldTypes`. It returns null when there is no metal, the
        /// fill is below the minimum, or the output asset does not exist.
        /// </summary>
        protected ItemStack[]? GetCastOutput()
        {
            if (IsDynamicMoldState(out _)) return GetDynamicCastOutput();
            if (MetalContent == null || !IsMold) return null;
            if (!MoldTypes.TryGetValue(BlockState, out MoldEntry moldEntry)) return null;

            // For example, "doubleingot" has a minimum of 100 of its 200 units, while "pickaxe"
            // has none, so it needs its full 100.
            int minUnits = moldEntry.MinCastUnits > 0 ? moldEntry.MinCastUnits : moldEntry.RequiredUnits;
            if (FillLevel < minUnits) return null;

            // The metal's last code part becomes the material in the output code, so the stored
            // metal decides which metal item is cast.
            string metalCode = MetalContent.Collectible.LastCodePart();
            string outputCode = moldEntry.OutputTemplate.Replace("{metal}", metalCode);

            // Every template in `MoldTypes` carries a "game:" domain and is parsed as written; a
            // template without a colon would be placed in the "game" domain.
            var outputLoc = outputCode.Contains(':') ? new AssetLocation(outputCode) : new AssetLocation("game", outputCode);
            // Looks for an item first and then a block, since "game:anvil-{metal}" is a block.
            CollectibleObject outputObject = Api.World.GetItem(outputLoc) ?? (CollectibleObject)Api.World.GetBlock(outputLoc);
            if (outputObject == null) return null;

            // Integer division: 199 units in a double-ingot mold gives one ingot.
            int outputCount = BlockState == "doubleingot" ? FillLevel / FallbackRequiredUnits : 1;
            var stacks = new List<ItemStack>(outputCount);
            for (int i = 0; i < outputCount; i++)
            {
                ItemStack stack = new ItemStack(outputObject, 1);
                // Each cast keeps the mold's current temperature and the silver grade of the
                // metal.
                stack.Collectible.SetTemperature(Api.World, stack, Temperature);

                double silverGrade = MetalContent.Attributes?.GetDouble("silverGrade") ?? 0;
                if (silverGrade > 0) stack.Attributes.SetDouble("silverGrade", silverGrade);

                stacks.Add(stack);
            }
            return stacks.ToArray();
        }

        /// <summary>
        /// Works out the height and horizontal extent of the liquid surface inside a ceramic mold
        /// cavity for a given fill fraction, in block units turned to match the mold. It returns
        /// false for fixed molds, a cavity with no depth, or an empty layer.
        /// </summary>
        public bool TryGetDynamicMetalSurface(float fillFraction, out float y, out float x1, out float z1, out float x2, out float z2)
        {
            y = x1 = z1 = x2 = z2 = 0;
            if (!HasDynamicMold) return false;
            var stamp = GetStamp();
            if (stamp == null || stamp.CavityDepthCells == 0) return false;

            fillFraction = GameMath.Clamp(fillFraction, 0f, 1f);
            // Picks the cavity layer at the current level, clamped to the top layer. With a cavity
            // 4 cells deep and a fraction of 0.5, layer 2 is used, and a full mold uses layer 3
            // rather than 4.
            int depth = Math.Min(stamp.CavityDepthCells - 1, (int)(fillFraction * stamp.CavityDepthCells));
            var b = stamp.CavityLayerBounds[depth];
            if (b[2] <= b[0]) return false;

            // Surface height measured from the cavity floor and capped just below the top of the
            // block.
            y = (stamp.CavityFloorCell + fillFraction * stamp.CavityDepthCells) / (float)MoldStampGeometry.R;
            y = Math.Min(y, 0.99375f);

            float wx1 = b[0] / (float)MoldStampGeometry.R, wz1 = b[1] / (float)MoldStampGeometry.R, wx2 = b[2] / (float)MoldStampGeometry.R, wz2 = b[3] / (float)MoldStampGeometry.R;
            // Turns the layer rectangle with the mold's yaw so that it lines up with the mesh,
            // which is rotated the same way in `GenerateDynamicMoldMesh`; at 180 degrees the
            // rectangle (x1,z1)-(x2,z2) becomes (1-x2,1-z2)-(1-x1,1-z1).
            int rotation = GetMoldShapeInfo().rotation;
            (x1, z1, x2, z2) = rotation switch
            {
                90 => (wz1, 1 - wx2, wz2, 1 - wx1),
                180 => (1 - wx2, 1 - wz2, 1 - wx1, 1 - wz1),
                270 => (1 - wz2, wx1, 1 - wz1, wx2),
                _ => (wx1, wz1, wx2, wz2)
            };
            return true;
        }

        /// <summary>
        /// Channels accept any metal and pass it on. Molds accept the metal already in them, or any
        /// metal while empty, until they are full.
        /// </summary>
        public bool CanReceive(ItemStack metal)
        {
            if (IsBlank) return false;
            if (IsChannel) return true;

            // Metals are told apart by collectible, so a mold holding copper refuses tin until it
            // has been emptied.
            if (MetalContent != null && MetalContent.Collectible != metal.Collectible)
                return false;

            return !IsFull;
        }

        /// <summary>
        /// Left empty: this block does not react to where the pour lands.
        /// </summary>
        public void BeginFill(Vec3d hitPosition) { }

        /// <summary>
        /// Entry point for poured metal. `amount` is passed by reference and lowered by whatever
        /// the channel network or this mold takes, so the caller sees what is left over.
        /// </summary>
        public void ReceiveLiquidMetal(ItemStack metal, ref int amount, float temperature)
        {
            if (IsBlank) return;

            if (IsChannel)
            {
                RouteMetal(metal, ref amount, temperature, new HashSet<BlockPos>());
            }
            else if (IsMold)
            {
                FillMold(metal, ref amount, temperature);
            }
        }

        /// <summary>
        /// Depth-first spread through the channel network. It fills the acceptable molds beside
        /// this channel first, then hands what is left to each neighbouring channel in turn,
        /// stopping once `amount` reaches zero. The visited set, shared across the recursion, keeps
        /// a loop of channels from routing back into itself.
        /// </summary>
        private void RouteMetal(ItemStack metal, ref int amount, float temperature, HashSet<BlockPos> visited)
        {
            if (amount <= 0) return;

            // Marks this channel visited before looking at neighbours, so neighbours do not route
            // back into it.
            visited.Add(Pos);
            SetChannelFlowing(metal, temperature);

            var moldNeighbors = new List<BlockEntityCastingSand>();
            var channelNeighbors = new List<BlockEntityCastingSand>();

            if (ConnectedNorth) CheckNeighborForRouting(Pos.NorthCopy(), metal, visited, moldNeighbors, channelNeighbors);
            if (ConnectedSouth) CheckNeighborForRouting(Pos.SouthCopy(), metal, visited, moldNeighbors, channelNeighbors);
            if (ConnectedEast) CheckNeighborForRouting(Pos.EastCopy(), metal, visited, moldNeighbors, channelNeighbors);
            if (ConnectedWest) CheckNeighborForRouting(Pos.WestCopy(), metal, visited, moldNeighbors, channelNeighbors);

            // Molds next to this channel fill in N, S, E, W order, so one mold can take all the
            // metal before another gets any.
            foreach (var mold in moldNeighbors)
            {
                if (amount <= 0) break;
                mold.FillMold(metal, ref amount, temperature);
            }

            // Channels further along only get metal that the nearby molds did not take.
            foreach (var channel in channelNeighbors)
            {
                if (amount <= 0) break;
                channel.RouteMetal(metal, ref amount, temperature, visited);
            }
        }

        /// <summary>
        /// Records the metal and pour temperature on this channel, for display, and marks it as
        /// part of an active pour; molds skip this.
        /// </summary>
        private void SetChannelFlowing(ItemStack metal, float temperature)
        {
            if (!IsChannel) return;
            ChannelMetalType = metal.Clone();
            ChannelMetalType.ResolveBlockOrItem(Api.World);
            ChannelPourTemperature = temperature;
            IsPourActive = true;
            MarkDirty();
        }

        /// <summary>
        /// Sorts a neighbour that has not been visited: a mold that can take this metal goes to the
        /// mold list, a channel to the channel list. Full or mismatched molds and blank sand are
        /// skipped.
        /// </summary>
        private void CheckNeighborForRouting(BlockPos npos, ItemStack metal, HashSet<BlockPos> visited, List<BlockEntityCastingSand> molds, List<BlockEntityCastingSand> channels)
        {
            if (visited.Contains(npos)) return;
            if (Api.World.BlockAccessor.GetBlockEntity(npos) is not BlockEntityCastingSand neighbor) return;

            // A mold is never added to the channel list, so metal never passes through a mold.
            if (neighbor.IsMold && neighbor.CanReceive(metal))
            {
                molds.Add(neighbor);
                return;
            }

            if (neighbor.IsChannel)
            {
                channels.Add(neighbor);
            }
        }

        /// <summary>
        /// Takes up to the free space of the mold from `amount`. It mixes temperature and silver
        /// grade with any metal already present, then updates the fill level, sound, renderer and
        /// sync.
        /// </summary>
        private void FillMold(ItemStack metal, ref int amount, float temperature)
        {
            if (IsFull || amount <= 0 || !IsMold) return;

            // The first pour keeps a one-item copy of the metal at the pour temperature, with a
            // faster cooldown speed set in its temperature attributes.
            if (MetalContent == null)
            {
                MetalContent = metal.Clone();
                MetalContent.ResolveBlockOrItem(Api.World);
                MetalContent.Collectible.SetTemperature(Api.World, MetalContent, temperature, false);
                
                MetalContent.StackSize = 1;
                
                (MetalContent.Attributes["temperature"] as ITreeAttribute)?.SetFloat("cooldownSpeed", 300f);
            }
            else
            {
                // Averages by weight. At 50 units and 1000 degrees, adding 50 units at 1200 gives
                // (1000*50 + 1200*50) / 100 = 1100.
                int fillAmount = Math.Min(amount, RequiredUnits - FillLevel);
                float newTemp = (Temperature * FillLevel + temperature * fillAmount) / (FillLevel + fillAmount);
                MetalContent.Collectible.SetTemperature(Api.World, MetalContent, newTemp, false);

                // Silver grade is averaged by units in the same way; a pour with no grade counts
                // as 0 and thins the existing grade.
                double existingSilverGrade = MetalContent.Attributes?.GetDouble("silverGrade") ?? 0;
                double incomingSilverGrade = metal.Attributes?.GetDouble("silverGrade") ?? 0;
                if (existingSilverGrade > 0 || incomingSilverGrade > 0)
                {
                    if (FillLevel + fillAmount > 0)
                    {
                        MetalContent.Attributes.SetDouble("silverGrade",
                            (existingSilverGrade * FillLevel + incomingSilverGrade * fillAmount)
                            / (FillLevel + fillAmount));
                    }
                }
            }

            // Caps the fill at capacity. 80 units poured into a 100-unit mold that holds 50 adds
            // 50 and leaves 30 in `amount` for the next target.
            int amountToAdd = Math.Min(amount, RequiredUnits - FillLevel);
            FillLevel += amountToAdd;
            amount -= amountToAdd;

            IsPourActive = true;

            Api.World.PlaySoundAt(new AssetLocation("sounds/pourmetal"), Pos, 0.5, null);

            renderer?.Update();

            MarkDirty();
        }

        /// <summary>
        /// Ends the pour on this block and spreads the stop through every connected channel.
        /// </summary>
        public void OnPourOver()
        {
            StopPourState();
            PropagateOnPourOver(new HashSet<BlockPos> { Pos });
        }

        /// <summary>
        /// Clears the active flag, and on channels also the recorded metal and temperature.
        /// </summary>
        private void StopPourState()
        {
            IsPourActive = false;
            if (IsChannel)
            {
                ChannelMetalType = null;
                ChannelPourTemperature = 0f;
            }
            MarkDirty();
        }

        /// <summary>
        /// Stops each neighbour that is still pouring and keeps going only through channels, so a
        /// mold ends the spread. The shared visited set lets each position be handled at most once.
        /// </summary>
        private void PropagateOnPourOver(HashSet<BlockPos> visited)
        {
            var neighbors = new[] { Pos.NorthCopy(), Pos.SouthCopy(), Pos.EastCopy(), Pos.WestCopy() };
            foreach (var npos in neighbors)
            {
                if (visited.Contains(npos)) continue;
                // Marked when first met, even if it is not casting sand, so it is not checked
                // again.
                visited.Add(npos);

                if (Api.World.BlockAccessor.GetBlockEntity(npos) is BlockEntityCastingSand neighbor)
                {
                    // Neighbours that have already stopped are skipped, and the spread does not
                    // continue past them.
                    if (!neighbor.IsBlank && neighbor.IsPourActive)
                    {
                        neighbor.StopPourState();
                        if (neighbor.IsChannel)
                        {
                            neighbor.PropagateOnPourOver(visited);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Quenches the stored metal: each call lowers it by 30 degrees times `amountRel`, never
        /// below 20, and plays a hiss only when it was above 120.
        /// </summary>
        public void CoolNow(float amountRel, OnStackToCool onStackToCoolCallback)
        {
            if (MetalContent != null)
            {
                float temp = Temperature;

                if (temp > 120f)
                {
                    Api.World.PlaySoundAt(new AssetLocation("sounds/effect/extinguish"), Pos, -0.5, null, false, 16);
                }

                // With `amountRel` at 1, metal at 300 drops to 270, and metal at 40 drops to 20
                // rather than 10.
                MetalContent.Collectible.SetTemperature(Api.World, MetalContent, Math.Max(20, temp - amountRel * 30), false);
                MarkDirty();
            }
        }

        /// <summary>
        /// Restores all state with blank, unlinked and empty defaults, resolves the item stacks,
        /// and on the client updates the mesh and renderer to match the synced role.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            BlockState = tree.GetString("blockState", null);

            MoldConnectionDirection = tree.GetString("moldConnectionDirection", null);
            ConnectedNorth = tree.GetBool("connectedNorth", false);
            ConnectedSouth = tree.GetBool("connectedSouth", false);
            ConnectedEast = tree.GetBool("connectedEast", false);
            ConnectedWest = tree.GetBool("connectedWest", false);

            SmelterNorth = tree.GetBool("smelterNorth", false);
            SmelterSouth = tree.GetBool("smelterSouth", false);
            SmelterEast = tree.GetBool("smelterEast", false);
            SmelterWest = tree.GetBool("smelterWest", false);

            MetalContent = tree.GetItemstack("metalContent", null);
            FillLevel = tree.GetInt("fillLevel", 0);
            ChannelMetalType = tree.GetItemstack("channelMetalType", null);
            ChannelPourTemperature = tree.GetFloat("channelPourTemp", 0f);
            IsPourActive = tree.GetBool("isPourActive", false);

            // Stacks read from the tree need resolving against the world before their collectible
            // can be used.
            if (worldForResolving != null)
            {
                MetalContent?.ResolveBlockOrItem(worldForResolving);
            }
            if (worldForResolving != null)
            {
                ChannelMetalType?.ResolveBlockOrItem(worldForResolving);
            }

            // On the client, a resync can change the role, so the block is marked for
            // retesselation and the renderer is created or removed to match.
            if (Api?.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);

                if ((IsMold || IsChannel) && renderer == null)
                {
                    RegisterRenderer();
                }
                else if (IsBlank && renderer != null)
                {
                    UnregisterRenderer();
                }

                renderer?.Update();
            }
        }

        /// <summary>
        /// Stores the role and locked side only when they are set, so on loading an absent key
        /// reads back as null.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            if (BlockState != null)
                tree.SetString("blockState", BlockState);

            if (MoldConnectionDirection != null)
                tree.SetString("moldConnectionDirection", MoldConnectionDirection);

            tree.SetBool("connectedNorth", ConnectedNorth);
            tree.SetBool("connectedSouth", ConnectedSouth);
            tree.SetBool("connectedEast", ConnectedEast);
            tree.SetBool("connectedWest", ConnectedWest);

            tree.SetBool("smelterNorth", SmelterNorth);
            tree.SetBool("smelterSouth", SmelterSouth);
            tree.SetBool("smelterEast", SmelterEast);
            tree.SetBool("smelterWest", SmelterWest);

            tree.SetItemstack("metalContent", MetalContent);

            tree.SetInt("fillLevel", FillLevel);
            tree.SetBool("isPourActive", IsPourActive);

            // The pour temperature is written only with the channel metal; when it is absent it
            // loads as 0.
            if (ChannelMetalType != null)
            {
                tree.SetItemstack("channelMetalType", ChannelMetalType);
                tree.SetFloat("channelPourTemp", ChannelPourTemperature);
            }
        }

        /// <summary>
        /// Adds the role to the hover text, and for molds also the fill, the state (liquid, soft or
        /// hardened) and the temperature.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            if (IsBlank)
            {
                dsc.AppendLine(Lang.Get("Blank casting sand"));
                dsc.AppendLine(Lang.Get("Use shovel to carve channel, ingot to stamp an ingot mold, or shift + right-click the top with an empty hand to select a mold"));
            }
            else if (IsChannel)
            {
                dsc.AppendLine(Lang.Get("Channel (routes molten metal)"));
                dsc.AppendLine(Lang.Get("Connections: {0}", ConnectionCode));
            }
            else if (IsMold)
            {
                if (IsDynamicMoldState(out _))
                {
                    var moldBlock = GetMoldBlock();
                    dsc.AppendLine(Lang.Get("Mold: {0}", moldBlock != null ? moldBlock.GetHeldItemName(new ItemStack(moldBlock, 1)) : BlockState));
                }
                else
                {
                    dsc.AppendLine(Lang.Get("Mold: {0}", BlockState));
                }

                if (MetalContent != null && FillLevel > 0)
                {
                    string state = IsLiquid ? Lang.Get("liquid") : IsHardened ? Lang.Get("hardened") : Lang.Get("soft");
                    // Under 21 degrees it shows "Cold" instead of a number.
                    string temp = Temperature < 21f ? Lang.Get("Cold") : Lang.Get("{0}°C", (int)Temperature);
                    dsc.AppendLine(Lang.Get("{0}/{1} units of {2} {3} ({4})", FillLevel, RequiredUnits, state, MetalContent.GetName(), temp));
                }
                else
                {
                    dsc.AppendLine(Lang.Get("Empty"));
                }
            }
        }

        /// <summary>
        /// Cache key for the shared mesh, built from the role, the mold key and `ConnectionCode`,
        /// so the same key always means the same mesh.
        /// </summary>
        protected string GetMeshKey()
        {
            if (IsBlank) return "blank";
            if (IsChannel) return "channel-" + ConnectionCode;
            if (IsMold) return "mold-" + BlockState + "-" + ConnectionCode;
            return "blank";
        }

        /// <summary>
        /// Chooses the channel shape from how many sides are open, counting smelters, and the yaw
        /// that points that shape at the open sides.
        /// </summary>
        private (string shape, int rotation) GetChannelShapeInfo()
        {
            bool hasNorth = ConnectedNorth || SmelterNorth;
            bool hasSouth = ConnectedSouth || SmelterSouth;
            bool hasEast = ConnectedEast || SmelterEast;
            bool hasWest = ConnectedWest || SmelterWest;

            // For example, north and east open gives a count of 2 and an "elbow" at 0 degrees.
            int connectionCount = (hasNorth ? 1 : 0) + (hasSouth ? 1 : 0) + (hasEast ? 1 : 0) + (hasWest ? 1 : 0);

            return connectionCount switch
            {
                0 => ("none", 0),
                1 => GetConnectedRotation(hasNorth, hasSouth, hasEast, hasWest),
                2 => GetTwoConnectionShape(hasNorth, hasSouth, hasEast, hasWest),
                3 => GetTeeRotation(hasNorth, hasSouth, hasEast, hasWest),
                4 => ("cross", 0),
                _ => ("none", 0)
            };
        }

        /// <summary>
        /// A single open side picks the rotation that points the "connected" shape at it; west
        /// gives 90.
        /// </summary>
        private (string shape, int rotation) GetConnectedRotation(bool hasNorth, bool hasSouth, bool hasEast, bool hasWest)
        {
            if (hasNorth) return ("connected", 0);
            if (hasWest) return ("connected", 90);
            if (hasSouth) return ("connected", 180);
            if (hasEast) return ("connected", 270);
            return ("connected", 0);
        }

        /// <summary>
        /// Opposite pairs give a "straight" piece and adjacent pairs an "elbow", each with its own
        /// rotation.
        /// </summary>
        private (string shape, int rotation) GetTwoConnectionShape(bool hasNorth, bool hasSouth, bool hasEast, bool hasWest)
        {
            if (hasNorth && hasSouth) return ("straight", 0);
            if (hasEast && hasWest) return ("straight", 90);
            if (hasNorth && hasEast) return ("elbow", 0);
            if (hasEast && hasSouth) return ("elbow", 270);
            if (hasSouth && hasWest) return ("elbow", 180);
            if (hasWest && hasNorth) return ("elbow", 90);
            return ("straight", 0);
        }

        /// <summary>
        /// The one closed side sets the tee's rotation; a tee closed on the west is unrotated.
        /// </summary>
        private (string shape, int rotation) GetTeeRotation(bool hasNorth, bool hasSouth, bool hasEast, bool hasWest)
        {
            if (!hasWest) return ("tee", 0);
            if (!hasNorth) return ("tee", 270);
            if (!hasEast) return ("tee", 180);
            if (!hasSouth) return ("tee", 90);
            return ("tee", 0);
        }

        /// <summary>
        /// A mold linked to a channel uses its "connected" shape turned toward the feed side; an
        /// unlinked mold uses "none".
        /// </summary>
        protected (string shape, int rotation) GetMoldShapeInfo()
        {
            if (MoldConnectionDirection == null) return ("none", 0);
            return MoldConnectionDirection switch
            {
                "north" => ("connected", 0),
                "east" => ("connected", 270),
                "south" => ("connected", 180),
                "west" => ("connected", 90),
                _ => ("none", 0)
            };
        }

        /// <summary>
        /// Builds the shape asset path from the role and shape name, for example
        /// "castingsand-channel-elbow" or "castingsand-mold-axe-connected".
        /// </summary>
        private AssetLocation GetShapePath()
        {
            string shapeName;
            if (IsBlank) shapeName = "castingsand-blank";
            else if (IsChannel)
            {
                var (shape, _) = GetChannelShapeInfo();
                shapeName = $"castingsand-channel-{shape}";
            }
            else if (IsMold)
            {
                var (shape, _) = GetMoldShapeInfo();
                shapeName = $"castingsand-mold-{BlockState}-{shape}";
            }
            else shapeName = "castingsand-blank";

            return new AssetLocation("industrialstory:shapes/block/casting/" + shapeName + ".json");
        }

        private int GetShapeRotation()
        {
            if (IsChannel) return GetChannelShapeInfo().rotation;
            if (IsMold) return GetMoldShapeInfo().rotation;
            return 0;
        }

        /// <summary>
        /// Client only: reuses the cached mesh for this block's key, or builds and caches a new
        /// one, then adds it to the chunk mesh. It returns false when no mesh could be made.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            if (Api.Side != EnumAppSide.Client) return false;

            string key = GetMeshKey();

            // A missing cache entry or a key change since the last tesselation forces a rebuild,
            // and the rebuilt mesh then replaces the cached one under that key.
            if (key != lastMeshKey || !meshCache.TryGetValue(key, out MeshData? currentMesh))
            {
                currentMesh = GenerateMesh(tessThreadTesselator);
                if (currentMesh != null)
                {
                    meshCache[key] = currentMesh;
                    lastMeshKey = key;
                }
            }

            if (currentMesh != null)
            {
                mesher.AddMeshData(currentMesh, 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ceramic molds build their mesh from stamp geometry. Other roles load their shape asset,
        /// falling back to a plain cube, and tesselate it turned by the shape rotation.
        /// </summary>
        protected MeshData? GenerateMesh(ITesselatorAPI tesselator)
        {
            if (Api is not ICoreClientAPI) return null;

            if (IsDynamicMoldState(out _)) return GenerateDynamicMoldMesh(tesselator);

            var shapeAsset = GetShapePath();
            var shape = Api.Assets.TryGet(shapeAsset)?.ToObject<Shape>();

            // A missing shape asset falls back to the game's basic cube, so the block still
            // renders.
            if (shape == null)
            {
                shapeAsset = new AssetLocation("game:shapes/block/basic/cube.json");
                shape = Api.Assets.TryGet(shapeAsset)?.ToObject<Shape>();
                if (shape == null) return null;
            }

            var textureSource = new ShapeTextureSource(capi, shape, this.Block);
            // Only yaw is applied; the rotation values are multiples of 90 degrees.
            var rotation = new Vec3f(0, GetShapeRotation(), 0);
            tesselator.TesselateShape(GetMeshKey(), shape, out var mesh, textureSource, rotation);

            return mesh;
        }

        /// <summary>
        /// True for molds whose state carries the ceramic-mold prefix.
        /// </summary>
        public bool HasDynamicMold
        {
            get
            {
                return IsDynamicMoldState(out _);
            }
        }

        /// <summary>
        /// Splits a ceramic-mold state into its block code by removing the registry prefix; any
        /// other state gives false and a null code.
        /// </summary>
        private bool IsDynamicMoldState(out string moldCode)
        {
            if (BlockState != null && BlockState.StartsWith(CastingSandMoldRegistry.CeramicMoldPrefix))
            {
                moldCode = BlockState.Substring(CastingSandMoldRegistry.CeramicMoldPrefix.Length);
                return true;
            }
            moldCode = null;
            return false;
        }

        /// <summary>
        /// Looks up the mold block named in a ceramic-mold state; null for fixed molds or an
        /// unknown code.
        /// </summary>
        private Block GetMoldBlock() =>
            IsDynamicMoldState(out var code) ? Api.World.GetBlock(new AssetLocation(code)) : null;

        /// <summary>
        /// Gets the stamped sand and cavity geometry for the ceramic mold from the registry, in its
        /// linked or unlinked form depending on whether a feed side is locked.
        /// </summary>
        private MoldStampGeometry.StampResult GetStamp() =>
            IsDynamicMoldState(out var code) ? CastingSandMoldRegistry.GetStamp(Api, code, MoldConnectionDirection != null) : null;

        /// <summary>
        /// Server handling of a mold selection: the code is applied only while this block is still
        /// blank and the code is in the registry's valid list, and any other packet goes to the
        /// base class.
        /// </summary>
        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            if (packetid == PacketSelectMold)
            {
                string moldCode = SerializerUtil.Deserialize<string>(data);
                // The checks here keep a stale or unknown selection from overwriting a block that
                // has already been shaped.
                if (IsBlank && moldCode != null && CastingSandMoldRegistry.ValidMoldCodes.Contains(moldCode))
                {
                    StampMold(CastingSandMoldRegistry.ResolveStampState(Api.World, moldCode), fromPlayer);
                }
                return;
            }

            base.OnReceivedClientPacket(fromPlayer, packetid, data);
        }

        /// <summary>
        /// Casts a ceramic mold only when it is completely full. The items come from the mold
        /// block's "drop" object or "drops" array, with `{metal}` filled in, and carry over the
        /// temperature and silver grade; null when nothing resolves.
        /// </summary>
        private ItemStack[]? GetDynamicCastOutput()
        {
            if (MetalContent == null || FillLevel < RequiredUnits) return null;

            var mold = GetMoldBlock();
            if (mold?.Attributes == null)
            {
                Api.Logger.Warning($"[CastingSand] Mold '{BlockState}' not found; cannot cast.");
                return null;
            }

            // A single "drop" takes priority over a "drops" array when both are present.
            JsonItemStack[] defs;
            if (mold.Attributes["drop"].Exists)
            {
                var single = mold.Attributes["drop"].AsObject<JsonItemStack>(null, mold.Code.Domain);
                defs = single != null ? new[] { single } : Array.Empty<JsonItemStack>();
            }
            else if (mold.Attributes["drops"].Exists)
            {
                defs = mold.Attributes["drops"].AsObject<JsonItemStack[]>(null, mold.Code.Domain) ?? Array.Empty<JsonItemStack>();
            }
            else
            {
                Api.Logger.Warning($"[CastingSand] Mold '{BlockState}' has no drop attribute; cannot cast.");
                return null;
            }

            string metalCode = MetalContent.Collectible.LastCodePart();
            double silverGrade = MetalContent.Attributes?.GetDouble("silverGrade") ?? 0;

            var results = new List<ItemStack>();
            foreach (var def in defs)
            {
                if (def?.Code == null) continue;
                // Puts the stored metal's last code part into the drop code before resolving it,
                // so "ingot-{metal}" becomes, say, "ingot-tin".
                def.Code.Path = def.Code.Path.Replace("{metal}", metalCode);
                if (!def.Resolve(Api.World, "casting sand mold drop")) continue;

                var stack = def.ResolvedItemstack.Clone();
                // Drops that fail to resolve are skipped, so a partly valid list still gives the
                // items that do resolve.
                stack.Collectible.SetTemperature(Api.World, stack, Temperature, true);
                if (silverGrade > 0) stack.Attributes.SetDouble("silverGrade", silverGrade);
                results.Add(stack);
            }

            return results.Count > 0 ? results.ToArray() : null;
        }

        /// <summary>
        /// Client mesh for a ceramic mold: the stamped sand cells are merged into quads, turned
        /// into shape elements with one sand texture, and rotated to the feed side.
        /// </summary>
        private MeshData? GenerateDynamicMoldMesh(ITesselatorAPI tesselator)
        {
            if (Api is not ICoreClientAPI capi) return null;
            var stamp = GetStamp();
            if (stamp == null) return null;

            // Merges neighbouring sand cells into larger quads so that the mesh needs fewer
            // elements.
            var quads = MoldStampGeometry.GreedyMesh(stamp.Sand);
            var shape = new Shape
            {
                Elements = MoldStampGeometry.ToShapeElements(quads),
                Textures = new Dictionary<string, AssetLocation>
                {
                    ["sand"] = new AssetLocation("industrialstory:block/stone/sand/castingsand")
                },
            };

            // Uses the same yaw as `TryGetDynamicMetalSurface`, so the metal surface lines up with
            // the cavity.
            int rotation = GetMoldShapeInfo().rotation;
            var textureSource = new SandTextureSource(capi, base.Block);
            tesselator.TesselateShape(GetMeshKey(), shape, out var mesh, textureSource, new Vec3f(0, rotation, 0));
            return mesh;
        }

        /// <summary>
        /// Writes the current ceramic mold's stamped geometry as a shape JSON file in the mod data
        /// folder and returns its path, or null for fixed molds or a missing stamp.
        /// </summary>
        public string ExportShapeJson()
        {
            if (!IsDynamicMoldState(out var code)) return null;
            var stamp = GetStamp();
            if (stamp == null) return null;

            var quads = MoldStampGeometry.GreedyMesh(stamp.Sand);
            var elements = new JArray();
            foreach (var el in MoldStampGeometry.ToShapeElements(quads))
            {
                var faces = new JObject();
                // Face order expected in `FacesResolved`; faces with no value are left out of the
                // JSON.
                string[] order = { "north", "east", "south", "west", "up", "down" };
                for (int i = 0; i < 6; i++)
                {
                    var face = el.FacesResolved[i];
                    if (face == null) continue;
                    faces[order[i]] = new JObject { ["texture"] = "#" + face.Texture, ["uv"] = new JArray(face.Uv) };
                }
                elements.Add(new JObject { ["name"] = el.Name, ["from"] = new JArray(el.From), ["to"] = new JArray(el.To), ["faces"] = faces });
            }

            var root = new JObject
            {
                ["textureWidth"] = 16,
                ["textureHeight"] = 16,
                ["textures"] = new JObject { ["sand"] = "industrialstory:block/stone/sand/castingsand" },
                ["elements"] = elements
            };

            // Replaces colons and slashes so that the mold code can be used in a file name, and
            // adds "-connected" or "-none" for the stamp form used.
            string safe = code.Replace(':', '_').Replace('/', '_');
            string dir = Api.GetOrCreateDataPath(System.IO.Path.Combine("ModData", "IndustrialStory", "shape_exports"));
            string path = System.IO.Path.Combine(dir, $"stamp-{safe}{(MoldConnectionDirection != null ? "-connected" : "-none")}.json");
            System.IO.File.WriteAllText(path, root.ToString(Formatting.Indented));
            Api.Logger.Notification($"[CastingSand] Shape exported: {path}");
            return path;
        }

        /// <summary>
        /// Has the neighbours relink, then drops what hardened metal is in the mold. A full anvil
        /// drops the cast anvil, and any other fill drops metal bits at one per 5 units. Soft or
        /// liquid metal drops nothing.
        /// </summary>
        public void OnBlockBroken(IPlayer? byPlayer = null)
        {
            NotifyNeighborsOfChange();

            if (MetalContent != null && FillLevel > 0 && IsHardened)
            {
                // A full anvil mold drops its cast outputs and returns here, so no bits are made.
                if (BlockState == "anvil" && FillLevel >= RequiredUnits)
                {
                    var castOutputs = GetCastOutput();
                    if (castOutputs != null)
                    {
                        foreach (var castOutput in castOutputs)
                        {
                            Api.World.SpawnItemEntity(castOutput, Pos.ToVec3d().Add(0.5, 0.2, 0.5));
                        }
                    }
                    return;
                }

                string metalCode = MetalContent.Collectible.LastCodePart();
                var metalNugget = Api.World.GetItem(new AssetLocation("game:metalbit-" + metalCode));
                if (metalNugget != null)
                {
                    // Integer division: 100 units gives 20 bits, and under 5 units gives none.
                    int nuggetCount = FillLevel / 5;
                    if (nuggetCount > 0)
                    {
                        var nuggetStack = new ItemStack(metalNugget, nuggetCount);
                        double silverGrade = MetalContent.Attributes?.GetDouble("silverGrade") ?? 0;
                        if (silverGrade > 0) nuggetStack.Attributes.SetDouble("silverGrade", silverGrade);

                        Api.World.SpawnItemEntity(nuggetStack, Pos.ToVec3d().Add(0.5, 0.2, 0.5));
                    }
                }
            }
        }

        /// <summary>
        /// Removing or unloading the block disposes the renderer, so it stops drawing.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            UnregisterRenderer();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            UnregisterRenderer();
        }

        /// <summary>
        /// Resolves texture codes for shape assets: the shape's own texture map first, then the
        /// block's texture by the same code, then the block's "all" texture, then the atlas's
        /// unknown texture.
        /// </summary>
        protected class ShapeTextureSource : ITexPositionSource
        {
            private ICoreClientAPI capi;
            private Shape shape;
            private Block block;

            public ShapeTextureSource(ICoreClientAPI capi, Shape shape, Block block)
            {
                this.capi = capi;
                this.shape = shape;
                this.block = block;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string textureCode]
            {
                get
                {
                    // Textures named in the shape itself are looked up in the block atlas by asset
                    // location.
                    if (shape?.Textures != null && shape.Textures.TryGetValue(textureCode, out var textureLoc))
                    {
                        return capi.BlockTextureAtlas[textureLoc];
                    }

                    if (block.Textures.TryGetValue(textureCode, out var tex))
                    {
                        return capi.BlockTextureAtlas[tex.Baked.BakedName];
                    }

                    if (block.Textures.TryGetValue("all", out var allTex))
                    {
                        return capi.BlockTextureAtlas[allTex.Baked.BakedName];
                    }

                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }
        /// <summary>
        /// Texture source for ceramic-mold meshes that ignores the requested code and gives every
        /// face the sand block's "up" texture, or its "all" texture, or the unknown texture.
        /// </summary>
        private class SandTextureSource : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly Block sandBlock;

            public SandTextureSource(ICoreClientAPI capi, Block sandBlock)
            {
                this.capi = capi;
                this.sandBlock = sandBlock;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string textureCode]
            {
                get
                {
                    // Entries without a baked texture are skipped so the lookup can fall through
                    // to the next option.
                    if (sandBlock.Textures.TryGetValue("up", out var t) && t?.Baked != null) return capi.BlockTextureAtlas[t.Baked.BakedName];
                    if (sandBlock.Textures.TryGetValue("all", out var all) && all?.Baked != null) return capi.BlockTextureAtlas[all.Baked.BakedName];
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }
    }
}
