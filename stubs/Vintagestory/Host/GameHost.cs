// Stand-in for the Vintage Story game itself: loads mods on a server side and a client side in one process, keeps time, passes
// packets and block entity state between the sides, and lets one joined player act in the world.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public class GameHost : IDisposable
    {
        public const int StepMilliseconds = 50;

        private readonly List<Assembly> modAssemblies;
        private readonly Queue<Action> toClient = new();
        private readonly Queue<Action> toServer = new();
        private readonly HashSet<BlockPos> pendingEntitySyncs = new();
        private readonly HashSet<BlockPos> pendingRedraws = new();
        private readonly HostCalendar calendar = new();

        public GameHost(params Assembly[] modAssemblies)
        {
            this.modAssemblies = new[] { typeof(GameHost).Assembly }.Concat(modAssemblies).Distinct().ToList();
            DataPath = Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Server = new ServerApi(this, calendar);
            Client = new ClientApi(this, calendar);
            foreach (string root in new[] { typeof(GameHost).Assembly }.Concat(modAssemblies).Select(a => Path.Combine(Path.GetDirectoryName(a.Location)!, "assets")).Distinct())
            {
                Assets.AddRoot(root);
            }
        }

        /// <summary>Redraws a block on the client (its tesselation); set by the client's rendering stand-in.</summary>
        public Action<BlockPos> RedrawBlock;

        public HostAssetManager Assets { get; } = new();
        public string DataPath { get; }
        public ServerApi Server { get; }
        public ClientApi Client { get; }
        public HostPlayer ServerPlayer { get; private set; }
        public HostPlayer ClientPlayer { get; private set; }
        public List<string> Domains { get; } = new();

        /// <summary>Loads the mods' systems on both sides, the server first, then joins the player.</summary>
        public GameHost Start()
        {
            HostLogger.Echo = Environment.GetEnvironmentVariable("VSHOST_ECHO") == "1";
            Domains.Add("game");
            Domains.AddRange(Assets.All.Select(a => a.Location.Domain).Distinct().Where(d => d != "game").OrderBy(d => d));
            LoadLang();

            StartSide(Server, () => { foreach (ModSystem system in Server.ModLoaderImpl.SystemList) system.StartServerSide(Server); }, afterAssets: true);
            Server.Events.TriggerRunPhase(EnumServerRunPhase.RunGame);
            StartSide(Client, () => { foreach (ModSystem system in Client.ModLoaderImpl.SystemList) system.StartClientSide(Client); }, afterAssets: false);

            Server.WorldImpl.Blocks_.OnBlockChanged = (pos, id, exchange) => toClient.Enqueue(() => MirrorBlockChange(pos, id, exchange));
            Server.WorldImpl.Blocks_.OnBlockEntityDirty = pos => { if (pendingEntitySyncs.Add(pos)) toClient.Enqueue(() => SyncBlockEntity(pos)); };
            Client.WorldImpl.Blocks_.OnBlockRedraw = pos => pendingRedraws.Add(pos);

            ServerPlayer = new HostPlayer(Server, "player-uid");
            ClientPlayer = new HostPlayer(Client, "player-uid");
            Server.WorldImpl.Players.Add(ServerPlayer);
            Client.WorldImpl.Players.Add(ClientPlayer);
            foreach (HostPlayer player in new[] { ServerPlayer, ClientPlayer }) player.Entity.TeleportToDouble(0.5, 1, 0.5);
            Server.Events.TriggerPlayerJoin(ServerPlayer);
            Flush();
            return this;
        }

        private void StartSide(GameSide side, Action startSided, bool afterAssets)
        {
            var systems = modAssemblies
                .SelectMany(a => a.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract))
                .Select(t => (ModSystem)Activator.CreateInstance(t))
                .Where(s => s.ShouldLoad(side.Side))
                .Select((s, index) => (s, index))
                .OrderBy(p => p.s.ExecuteOrder()).ThenBy(p => p.index)
                .Select(p => p.s)
                .ToList();
            side.ModLoaderImpl.SystemList.AddRange(systems);
            // Mod ids here are the asset domains, survival, creative and each mod assembly's name
            // in lower case, not the ids that the game reads from each mod's info.
            foreach (string id in Domains.Concat(new[] { "survival", "creative" }).Concat(modAssemblies.Select(a => a.GetName().Name!.ToLowerInvariant()))) side.ModLoaderImpl.ModIds.Add(id);

            foreach (ModSystem system in systems) system.StartPre(side);
            foreach (ModSystem system in systems) system.Start(side);
            if (!afterAssets) startSided();
            LoadTypes(side);
            foreach (ModSystem system in systems) system.AssetsLoaded(side);
            foreach (CollectibleObject collectible in side.WorldImpl.Collectibles.ToList()) collectible.OnLoaded(side);
            foreach (ModSystem system in systems) system.AssetsFinalize(side);
            if (afterAssets) startSided();
            side.Logger.Notification("Started mod systems: {0}", string.Join(", ", systems.Select(s => s.GetType().Name)));
        }

        private void LoadLang()
        {
            foreach (string domain in Domains)
            {
                // Only each domain's lang/en.json is read, so texts are always English, whereas
                // the game loads the file of the language it is set to.
                if (Assets.TryGet(new AssetLocation(domain, "lang/en.json")) is HostAsset asset)
                {
                    Lang.Load(JObject.Parse(asset.ToText()).Properties().ToDictionary(p => p.Name, p => p.Value.ToString()), domain);
                }
            }
        }

        /// <summary>Creates the blocks and items of every domain, air first, with the same ids on both sides.</summary>
        private void LoadTypes(GameSide side)
        {
            HostWorld world = side.WorldImpl;
            var air = new Block { Code = new AssetLocation("game", "air"), Replaceable = 9999, BlockId = 0, SideSolid = new bool[6] };
            world.BlockList.Add(air);
            world.ItemList.Add(null);
            foreach (var (code, json, variant, domain) in HostTypeLoader.ExpandTypes(Assets, "blocktypes", Domains))
            {
                var block = HostTypeLoader.Create<Block>(side.ClassRegistry, code, json, variant, domain);
                // Block ids follow load order: air is 0 and the rest count up as the types expand,
                // unlike the game, which keeps the id mapping stored with a save.
                block.BlockId = world.BlockList.Count;
                world.BlockList.Add(block);
            }
            foreach (var (code, json, variant, domain) in HostTypeLoader.ExpandTypes(Assets, "itemtypes", Domains))
            {
                var item = HostTypeLoader.Create<Item>(side.ClassRegistry, code, json, variant, domain);
                item.ItemId = world.ItemList.Count;
                world.ItemList.Add(item);
            }
            world.IndexCodes();
            foreach (CollectibleObject collectible in world.Collectibles) ResolveStacks(world, collectible);
        }

        private static void ResolveStacks(IWorldAccessor world, CollectibleObject collectible)
        {
            collectible.CombustibleProps?.SmeltedStack?.Resolve(world, "smeltedstack of " + collectible.Code);
            collectible.CrushingProps?.CrushedStack?.Resolve(world, "crushedstack of " + collectible.Code);
            if (collectible is Block block) foreach (BlockDropItemStack drop in block.Drops ?? System.Array.Empty<BlockDropItemStack>()) drop.Resolve(world, "drop of " + block.Code, block.Code);
        }

        public void QueueToClient(Action action) => toClient.Enqueue(action);
        public void QueueToServer(Action action) => toServer.Enqueue(action);

        private void MirrorBlockChange(BlockPos pos, int blockId, bool exchange)
        {
            HostBlockAccessor clientBlocks = Client.WorldImpl.Blocks_;
            if (exchange)
            {
                clientBlocks.SetBlockRaw(blockId, pos);
                clientBlocks.GetBlockEntity(pos)?.OnExchanged(clientBlocks.GetBlock(blockId));
            }
            else
            {
                clientBlocks.RemoveBlockEntity(pos);
                clientBlocks.SetBlockRaw(blockId, pos);
                BlockEntity serverEntity = Server.WorldImpl.BlockAccessor.GetBlockEntity(pos);
                if (serverEntity != null) clientBlocks.LoadBlockEntity(Server.ClassRegistry.GetBlockEntityClass(serverEntity.GetType()), pos);
            }
            pendingRedraws.Add(pos);
        }

        /// <summary>Sends the server block entity's tree to the client's (as a byte round trip).</summary>
        private void SyncBlockEntity(BlockPos pos)
        {
            pendingEntitySyncs.Remove(pos);
            BlockEntity serverEntity = Server.WorldImpl.BlockAccessor.GetBlockEntity(pos);
            HostBlockAccessor clientBlocks = Client.WorldImpl.Blocks_;
            BlockEntity clientEntity = clientBlocks.GetBlockEntity(pos);
            if (serverEntity == null) return;
            if (clientEntity == null || clientEntity.GetType() != serverEntity.GetType())
            {
                if (clientBlocks.GetBlockId(pos) != Server.WorldImpl.BlockAccessor.GetBlockId(pos)) return;
                clientEntity = clientBlocks.LoadBlockEntity(Server.ClassRegistry.GetBlockEntityClass(serverEntity.GetType()), pos);
            }
            var tree = new TreeAttribute();
            serverEntity.ToTreeAttributes(tree);
            var received = new TreeAttribute();
            using (var ms = new MemoryStream(tree.ToBytes()))
            using (var reader = new BinaryReader(ms)) received.FromBytes(reader);
            clientEntity.FromTreeAttributes(received, Client.WorldImpl);
            pendingRedraws.Add(pos);
        }

        /// <summary>Delivers everything queued between the sides, then copies the player's hotbar to the client.</summary>
        public void Flush()
        {
            for (int guard = 0; guard < 10000 && (toClient.Count > 0 || toServer.Count > 0); guard++)
            {
                if (toServer.Count > 0) toServer.Dequeue()();
                else toClient.Dequeue()();
            }
            if (ServerPlayer != null) SyncHotbar();
            foreach (BlockPos pos in pendingRedraws.ToList())
            {
                pendingRedraws.Remove(pos);
                RedrawBlock?.Invoke(pos);
            }
        }

        private void SyncHotbar()
        {
            InventoryGeneric serverBar = ServerPlayer.InventoryManagerImpl.Hotbar;
            InventoryGeneric clientBar = ClientPlayer.InventoryManagerImpl.Hotbar;
            for (int i = 0; i < serverBar.Count; i++)
            {
                ItemStack stack = serverBar[i].Itemstack?.Clone();
                if (stack != null && !stack.ResolveBlockOrItem(Client.World)) stack = null;
                clientBar[i].Itemstack = stack;
            }
            ClientPlayer.InventoryManagerImpl.ActiveHotbarSlotNumber = ServerPlayer.InventoryManagerImpl.ActiveHotbarSlotNumber;
        }

        /// <summary>Lets time pass on both sides in steps: tick listeners, callbacks, the calendar and the client's renderers.</summary>
        public void Wait(double seconds)
        {
            // Time moves in whole 50 ms steps rather than in real time as in the game, so 0.12
            // seconds gives Math.Ceiling(2.4) = 3 steps, or 150 ms.
            long steps = (long)Math.Ceiling(seconds * 1000 / StepMilliseconds);
            for (long i = 0; i < steps; i++)
            {
                calendar.Advance(StepMilliseconds / 1000f);
                Server.WorldImpl.Advance(StepMilliseconds);
                Flush();
                Client.WorldImpl.Advance(StepMilliseconds);
                Client.Events.RenderFrame(StepMilliseconds / 1000f);
                Flush();
            }
        }

        // ---- The player's actions ----

        public CollectibleObject FindCollectible(IWorldAccessor world, string code)
        {
            var location = new AssetLocation(code);
            return (CollectibleObject)world.GetItem(location) ?? world.GetBlock(location);
        }

        /// <summary>Gives the player a stack into the hotbar's active slot (or the next free one).</summary>
        public ItemStack Give(string code, int quantity = 1)
        {
            CollectibleObject collectible = FindCollectible(Server.World, code) ?? throw new ArgumentException("Unknown item or block: " + code);
            var stack = new ItemStack(collectible, quantity);
            ServerPlayer.InventoryManagerImpl.TryGiveItemstack(stack.Clone());
            Flush();
            return stack;
        }

        /// <summary>Gives the player a smelted crucible holding the units of the metal at the temperature, with the metal's silver grade if any.</summary>
        public ItemStack GiveCrucible(string metal, int units, float temperature, double silverGrade = 0)
        {
            var output = new ItemStack(FindCollectible(Server.World, metal) ?? throw new ArgumentException("Unknown item: " + metal));
            if (silverGrade > 0) output.Attributes.SetDouble("silverGrade", silverGrade);
            var crucible = new ItemStack(FindCollectible(Server.World, "game:crucible-smelted"));
            GameContent.BlockSmeltedContainer.SetContents(crucible, output, units);
            crucible.Collectible.SetTemperature(Server.World, crucible, temperature);
            ServerPlayer.InventoryManagerImpl.TryGiveItemstack(crucible.Clone());
            Flush();
            return crucible;
        }

        /// <summary>The crafting grid: the hotbar's first nine slots as 3×3; the grid recipe they hold takes one item of each and gives its output.</summary>
        public ItemStack Craft()
        {
            ItemSlot[] grid = ServerPlayer.InventoryManagerImpl.Hotbar.Take(9).ToArray();
            GridRecipe recipe = Server.ModLoader.GetModSystem<GameContent.RecipeLoader>().GridRecipes.FirstOrDefault(r => r.Matches(ServerPlayer, grid, 3));
            if (recipe == null) return null;
            // One item leaves each non-empty slot, whatever quantity the recipe's ingredient names
            // and even when the ingredient is a tool, whereas the game consumes by the recipe's
            // ingredients and damages tools instead.
            foreach (ItemSlot slot in grid.Where(s => !s.Empty)) slot.TakeOut(1);
            ServerPlayer.InventoryManagerImpl.TryGiveItemstack(recipe.Output.ResolvedItemstack.Clone());
            Flush();
            return recipe.Output.ResolvedItemstack;
        }

        public ItemSlot HeldSlot(bool client = false) => (client ? ClientPlayer : ServerPlayer).InventoryManager.ActiveHotbarSlot;

        public void Select(int hotbarSlot)
        {
            ServerPlayer.InventoryManagerImpl.ActiveHotbarSlotNumber = hotbarSlot;
            Flush();
        }

        /// <summary>Picks a tool mode of the held item as the game's tool mode dialog does (client, then server); returns the mode's name.</summary>
        public string SetToolMode(int mode)
        {
            foreach (HostPlayer player in new[] { ClientPlayer, ServerPlayer })
            {
                ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
                slot.Itemstack?.Collectible.SetToolMode(slot, player, player.CurrentBlockSelection, mode);
            }
            Flush();
            ItemSlot held = HeldSlot(true);
            return held.Itemstack?.Collectible.GetToolModes(held, ClientPlayer, ClientPlayer.CurrentBlockSelection)?[mode].Name;
        }

        public void SetControls(bool shift, bool ctrl)
        {
            foreach (HostPlayer player in new[] { ServerPlayer, ClientPlayer })
            {
                player.Entity.Controls.ShiftKey = shift;
                player.Entity.Controls.CtrlKey = ctrl;
            }
        }

        public void Teleport(double x, double y, double z)
        {
            foreach (HostPlayer player in new[] { ServerPlayer, ClientPlayer }) player.Entity.TeleportToDouble(x, y, z);
        }

        /// <summary>Points the player's view at a block face, turning the player towards it.</summary>
        public BlockSelection Look(BlockPos pos, BlockFacing face = null, int selectionBoxIndex = 0)
        {
            face ??= BlockFacing.UP;
            var hit = new Vec3d(0.5 + face.Normali.X * 0.5, 0.5 + face.Normali.Y * 0.5, 0.5 + face.Normali.Z * 0.5);
            foreach (HostPlayer player in new[] { ServerPlayer, ClientPlayer })
            {
                player.CurrentBlockSelection = new BlockSelection { Position = pos.Copy(), Face = face, HitPosition = hit, SelectionBoxIndex = selectionBoxIndex };
                double dx = pos.X + 0.5 - player.Entity.Pos.X, dz = pos.Z + 0.5 - player.Entity.Pos.Z;
                if (dx != 0 || dz != 0)
                {
                    player.Entity.Pos.Yaw = player.Entity.ServerPos.Yaw = (float)Math.Atan2(dx, dz) + GameMath.PI;
                }
            }
            return ServerPlayer.CurrentBlockSelection;
        }

        /// <summary>Places a block of the code at the position as the player would, against the given face; returns null or the failure code.</summary>
        public string Place(string code, BlockPos pos, BlockFacing face = null)
        {
            Block block = Server.World.GetBlock(new AssetLocation(code)) ?? throw new ArgumentException("Unknown block: " + code);
            BlockSelection selection = Look(pos, face ?? BlockFacing.UP);
            selection.DidOffset = true;
            string failure = "";
            // The block is placed from a new stack, so nothing leaves the player's hand, unlike a
            // placement by a player in the game.
            bool placed = block.TryPlaceBlock(Server.World, ServerPlayer, new ItemStack(block), selection, ref failure);
            Flush();
            return placed ? null : (string.IsNullOrEmpty(failure) ? "refused" : failure);
        }

        /// <summary>Right-clicks a block with what is in hand: first on the client, then on the server, as the game does; holds for the given seconds.</summary>
        public bool Use(BlockPos pos, BlockFacing face = null, bool shift = false, bool ctrl = false, float seconds = 0, int selectionBoxIndex = 0)
        {
            Look(pos, face, selectionBoxIndex);
            SetControls(shift, ctrl);
            bool result = false;
            var started = new List<(GameSide side, HostPlayer player, bool block)>();
            foreach (var (side, player) in new (GameSide, HostPlayer)[] { (Client, ClientPlayer), (Server, ServerPlayer) })
            {
                BlockSelection selection = player.CurrentBlockSelection.Clone();
                ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
                var handling = EnumHandHandling.NotHandled;
                slot.Itemstack?.Collectible.OnHeldInteractStart(slot, player.Entity, selection, null, true, ref handling);
                if (handling == EnumHandHandling.PreventDefault || handling == EnumHandHandling.PreventDefaultAction)
                {
                    started.Add((side, player, false));
                    result = true;
                }
                else
                {
                    Block block = side.World.BlockAccessor.GetBlock(selection.Position);
                    bool handled = block.OnBlockInteractStart(side.World, player, selection);
                    if (handled) started.Add((side, player, true));
                    if (side == Server) result = handled;
                }
                if (side == Client) Flush();
            }
            Flush();
            float used = 0;
            while (used < seconds && started.Count > 0)
            {
                Wait(0.1);
                used += 0.1f;
                foreach (var entry in started.ToList())
                {
                    BlockSelection selection = entry.player.CurrentBlockSelection.Clone();
                    ItemSlot slot = entry.player.InventoryManager.ActiveHotbarSlot;
                    bool goOn = entry.block
                        ? entry.side.World.BlockAccessor.GetBlock(selection.Position).OnBlockInteractStep(used, entry.side.World, entry.player, selection)
                        : slot.Itemstack?.Collectible.OnHeldInteractStep(used, slot, entry.player.Entity, selection, null) == true;
                    if (!goOn) { Stop(entry, used); started.Remove(entry); }
                }
                Flush();
            }
            foreach (var entry in started) Stop(entry, used);
            SetControls(false, false);
            Flush();
            return result;
        }

        private void Stop((GameSide side, HostPlayer player, bool block) entry, float used)
        {
            BlockSelection selection = entry.player.CurrentBlockSelection.Clone();
            ItemSlot slot = entry.player.InventoryManager.ActiveHotbarSlot;
            if (entry.block) entry.side.World.BlockAccessor.GetBlock(selection.Position).OnBlockInteractStop(used, entry.side.World, entry.player, selection);
            else slot.Itemstack?.Collectible.OnHeldInteractStop(used, slot, entry.player.Entity, selection, null);
        }

        /// <summary>Holds a firestarter against the block until it catches (the game's ignite protocol), from a free hotbar slot.</summary>
        public bool Ignite(BlockPos pos, BlockFacing face = null, float seconds = 5)
        {
            HostInventoryManager inventory = ServerPlayer.InventoryManagerImpl;
            int before = inventory.ActiveHotbarSlotNumber;
            ItemSlot slot = inventory.Hotbar.FirstOrDefault(s => s.Empty) ?? throw new ArgumentException("No free hotbar slot for a firestarter");
            slot.Itemstack = new ItemStack(FindCollectible(Server.World, "game:firestarter"));
            inventory.ActiveHotbarSlotNumber = inventory.Hotbar.GetSlotId(slot);
            Flush();
            bool result = Use(pos, face, seconds: seconds);
            slot.Itemstack = null;
            inventory.ActiveHotbarSlotNumber = before;
            Flush();
            return result;
        }

        /// <summary>Throws items from the hand so that they land in the block at the position, as dropped item entities.</summary>
        public Entity Drop(BlockPos pos, int quantity)
        {
            ItemStack stack = HeldSlot().TakeOut(quantity);
            HeldSlot().MarkDirty();
            // The stack appears at the position itself rather than being thrown from the player as
            // in the game.
            Entity entity = Server.World.SpawnItemEntity(stack, pos);
            Flush();
            return entity;
        }

        /// <summary>Blows a bellows' air into the block at the position from the face, as a bellows does to the block (or its entity) that takes air.</summary>
        public bool Bellows(BlockPos pos, BlockFacing face, float amount)
        {
            IBlockAccessor blocks = Server.World.BlockAccessor;
            var receiver = blocks.GetBlock(pos) as GameContent.IBellowsAirReceiver ?? blocks.GetBlockEntity(pos) as GameContent.IBellowsAirReceiver;
            receiver?.BlowAirInto(Server.World, pos, amount, face);
            Flush();
            return receiver != null;
        }

        /// <summary>Breaks the block as the player would: the client's prediction, then the server.</summary>
        public void Break(BlockPos pos)
        {
            Look(pos);
            Block clientBlock = Client.World.BlockAccessor.GetBlock(pos);
            if (clientBlock.Id != 0) clientBlock.OnBlockBroken(Client.World, pos.Copy(), ClientPlayer);
            Flush();
            Server.World.BlockAccessor.BreakBlock(pos, ServerPlayer);
            Flush();
        }

        /// <summary>The block's info text as the server and the client would show it.</summary>
        public (string server, string client) Info(BlockPos pos)
        {
            Block serverBlock = Server.World.BlockAccessor.GetBlock(pos);
            Block clientBlock = Client.World.BlockAccessor.GetBlock(pos);
            string server = serverBlock.Code + "\n" + serverBlock.GetPlacedBlockInfo(Server.World, pos, ServerPlayer);
            string client = clientBlock.Code + "\n" + clientBlock.GetPlacedBlockInfo(Client.World, pos, ClientPlayer);
            return (server.TrimEnd(), client.TrimEnd());
        }

        /// <summary>Runs a chat line as the player, on the server (or the client, for a client command).</summary>
        public TextCommandResult Command(string line)
        {
            TextCommandResult result = Server.Commands.ExecuteLine(line, ServerPlayer);
            if (result.Status == EnumCommandStatus.NoSuchCommand) result = Client.Commands.ExecuteLine(line, ClientPlayer);
            Flush();
            return result;
        }

        public void Dispose()
        {
            foreach (ModSystem system in Client.ModLoaderImpl.SystemList) system.Dispose();
            Server.Events.TriggerRunPhase(EnumServerRunPhase.Shutdown);
            foreach (ModSystem system in Server.ModLoaderImpl.SystemList) system.Dispose();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
