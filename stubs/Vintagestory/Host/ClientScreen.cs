// Stand-in for the Vintage Story game's client screen: rendering, textures, tesselation, input and GUI with nothing drawn.
// Blocks are tesselated into recorded meshes; open dialogs and handbook pages are read back as text for the console.
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public class HostRender : IRenderAPI
    {
        private readonly Dictionary<AssetLocation, int> textures = new();
        /// <summary>When set, the item stacks and texts drawn into a GUI are added to it.</summary>
        public List<object> DrawnStacks;
        /// <summary>The text of each text texture, by texture id.</summary>
        public readonly Dictionary<int, string> Texts = new();
        public IStandardShaderProgram StandardShader { get; } = new HostShader();

        /// <summary>
        /// No file is loaded here: each new location just gets the next number, 1, 2, 3 and so on,
        /// where the game loads the texture and returns its own texture id.
        /// </summary>
        public int GetOrLoadTexture(AssetLocation name) => textures.TryGetValue(name, out int id) ? id : textures[name] = textures.Count + 1;

        /// <summary>
        /// Nothing is drawn, unlike the game, which renders the stack into the GUI; the stack is
        /// only recorded, and only while DrawnStacks is set.
        /// </summary>
        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true)
        {
            if (inSlot.Itemstack != null) DrawnStacks?.Add(inSlot.Itemstack);
        }

        /// <summary>
        /// Nothing is drawn; while DrawnStacks is set, the text of a known text texture is recorded
        /// in its place.
        /// </summary>
        public void Render2DTexturePremultipliedAlpha(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
        {
            if (Texts.TryGetValue(textureid, out string text)) DrawnStacks?.Add(text);
        }

        public void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50) => Render2DTexturePremultipliedAlpha(textTexture.TextureId, posX, posY, textTexture.Width, textTexture.Height, z);

        /// <summary>Keeps the last model matrix and glow drawn with, the one place a drawing can be read back.</summary>
        public class HostShader : IStandardShaderProgram { public float[] ModelMatrix { get; set; } public int ExtraGlow { get; set; } }
    }

    public class HostInput : IInputAPI { }

    public class HostGui : IGuiAPI
    {
        private readonly ICoreClientAPI capi;
        public HostGui(ICoreClientAPI capi) { this.capi = capi; TextTexture = new HostTextTexture(capi); }
        public TextTextureUtil TextTexture { get; }
        public List<GuiDialog> OpenedGuis { get; } = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, bounds, dialogName);

        /// <summary>Text textures get their own (negative) ids, and the renderer keeps their text.</summary>
        private class HostTextTexture(ICoreClientAPI capi) : TextTextureUtil(capi)
        {
            public override LoadedTexture GenTextTexture(string text, CairoFont font)
            {
                LoadedTexture texture = base.GenTextTexture(text, font);
                Dictionary<int, string> texts = ((HostRender)capi.Render).Texts;
                // Text textures are numbered -1, -2 and so on from the count of texts so far, so
                // they cannot clash with the positive ids from GetOrLoadTexture.
                texts[texture.TextureId = -texts.Count - 1] = text;
                return texture;
            }
        }
    }

    /// <summary>An atlas where each texture gets its own id and covers the whole atlas.</summary>
    public class HostTextureAtlas : ITextureAtlasAPI
    {
        private readonly Dictionary<AssetLocation, (int subId, TextureAtlasPosition position)> textures = new();
        public Size2i Size { get; } = new Size2i();
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();

        public TextureAtlasPosition this[AssetLocation textureLocation]
        {
            get { GetOrInsertTexture(textureLocation, out _, out TextureAtlasPosition position); return position; }
        }

        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<object> onCreate = null, float alphaTest = 0)
        {
            if (!textures.TryGetValue(path, out var entry)) textures[path] = entry = (textures.Count + 1, new TextureAtlasPosition());
            (textureSubId, texPos) = entry;
            return true;
        }

        /// <summary>
        /// Always white in this stub, where the game gives the average color of the texture.
        /// </summary>
        public int GetAverageColor(int textureSubId) => ColorUtil.WhiteArgb;
    }

    public class HostMeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new();
        public void AddMeshData(MeshData data, int lodLevel = 1) => Meshes.Add(data);
    }

    /// <summary>Turns shapes into meshes: a box per element, children inside their parent, scaled and rotated about the element's origin.</summary>
    public class HostTesselator : ITesselatorAPI
    {
        private readonly ClientApi capi;
        public HostTesselator(ClientApi capi) { this.capi = capi; }

        /// <summary>The block's shape file (a full cube when it has none), turned by the block's shape rotation.</summary>
        public void TesselateBlock(Block block, out MeshData modeldata)
        {
            AssetLocation shapeBase = block.Shape?.Base;
            Shape shape = shapeBase == null ? null : Shape.TryGet(capi, new AssetLocation(shapeBase.Domain, "shapes/" + shapeBase.Path + ".json"));
            if (shape != null) TesselateShape(block, shape, out modeldata);
            else modeldata = CubeMeshUtil.Box(new Vec3f(), new Vec3f(1, 1, 1), face => new float[] { 0, 0, 1, 1 });
            if (block.Shape != null) modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), block.Shape.rotateX * GameMath.DEG2RAD, block.Shape.rotateY * GameMath.DEG2RAD, block.Shape.rotateZ * GameMath.DEG2RAD);
        }

        /// <summary>
        /// In this stub quantityElements and selectiveElements are ignored and every element is
        /// tesselated, where the game can limit the mesh to the selected elements.
        /// </summary>
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null)
            => TesselateShape(collObj.Code.ToString(), shape, out modeldata, new CollectibleTextures(capi, collObj, shape), meshRotationDeg);

        /// <summary>
        /// In this stub generalGlowLevel, climateColorMapId and seasonColorMapId are ignored, so
        /// the mesh carries no glow or color map data.
        /// </summary>
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
        {
            modeldata = new MeshData();
            foreach (ShapeElement element in shapeBase.Elements) modeldata.AddMeshData(Element(element, texSource, shapeBase));
            if (meshRotationDeg != null) modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), meshRotationDeg.X * GameMath.DEG2RAD, meshRotationDeg.Y * GameMath.DEG2RAD, meshRotationDeg.Z * GameMath.DEG2RAD);
        }

        private static MeshData Element(ShapeElement element, ITexPositionSource texSource, Shape shape)
        {
            Vec3f from = Sixteenths(element.From), origin = Sixteenths(element.RotationOrigin ?? new double[3]);
            MeshData mesh = CubeMeshUtil.Box(from, Sixteenths(element.To), face => element.FacesResolved[face] is ShapeElementFace f ? AtlasUv(f, texSource, shape) : null);
            foreach (ShapeElement child in element.Children ?? System.Array.Empty<ShapeElement>()) mesh.AddMeshData(Element(child, texSource, shape).Translate(from));
            return mesh.Scale(origin, (float)element.ScaleX, (float)element.ScaleY, (float)element.ScaleZ).Rotate(origin, (float)element.RotationX * GameMath.DEG2RAD, (float)element.RotationY * GameMath.DEG2RAD, (float)element.RotationZ * GameMath.DEG2RAD);
        }

        private static Vec3f Sixteenths(double[] v) => new Vec3f((float)v[0] / 16, (float)v[1] / 16, (float)v[2] / 16);

        /// <summary>The face's uv (in texture pixels) placed inside its texture's atlas position.</summary>
        private static float[] AtlasUv(ShapeElementFace face, ITexPositionSource texSource, Shape shape)
        {
            TextureAtlasPosition pos = texSource[face.Texture] ?? new TextureAtlasPosition();
            float[] uv = face.Uv ?? new float[] { 0, 0, shape.TextureWidth, shape.TextureHeight };
            return uv.Select((value, i) => i % 2 == 0 ? pos.x1 + (pos.x2 - pos.x1) * value / shape.TextureWidth : pos.y1 + (pos.y2 - pos.y1) * value / shape.TextureHeight).ToArray();
        }

        /// <summary>A collectible's own textures (or its "all" texture) before the shape's.</summary>
        private class CollectibleTextures(ClientApi capi, CollectibleObject collObj, Shape shape) : ITexPositionSource
        {
            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
            public TextureAtlasPosition this[string textureCode]
                => ((collObj.Textures.GetValueOrDefault(textureCode) ?? collObj.Textures.GetValueOrDefault("all"))?.Baked.BakedName ?? shape.Textures?.GetValueOrDefault(textureCode)) is AssetLocation location
                    ? capi.BlockTextureAtlas[location] : capi.BlockTextureAtlas.UnknownTexturePosition;
        }
    }

    /// <summary>Moves items between the player's held slot and a slot of a block entity's inventory, on the server.</summary>
    public class HostSlotMovePacket : HostInventoryPacket
    {
        public int SlotId, Quantity;
        public bool Put;

        public override void ApplyOnServer(GameHost host, BlockPos pos, IServerPlayer player)
        {
            if (host.Server.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer container) return;
            ItemSlot held = player.InventoryManager.ActiveHotbarSlot, slot = container.Inventory[SlotId];
            if (Put) held.TryPutInto(host.Server.World, slot, Quantity);
            else slot.TryPutInto(host.Server.World, held, Quantity);
            container.MarkDirty();
        }
    }

    /// <summary>What the player sees of dialogs and the handbook, as text lines for the console.</summary>
    public static class ClientScreen
    {
        /// <summary>The client's handbook page of a collectible.</summary>
        public static string Handbook(GameHost host, string code)
        {
            ClientApi capi = host.Client;
            CollectibleObject collectible = host.FindCollectible(capi.World, code) ?? throw new ArgumentException("Unknown item or block: " + code);
            ItemStack[] allStacks = capi.World.Collectibles.SelectMany(c => c.GetHandBookStacks(capi) ?? new List<ItemStack>()).ToArray();
            var page = new CollectibleBehaviorHandbookTextAndExtraInfo(collectible).GetHandbookInfo(new DummySlot(new ItemStack(collectible)), capi, allStacks, pageCode => true);
            return Text(capi, page);
        }

        /// <summary>The interaction help the client shows while looking at the block: button, action and the stacks it takes.</summary>
        public static string BlockHelp(GameHost host, BlockPos pos)
        {
            BlockSelection selection = host.Look(pos);
            WorldInteraction[] help = host.Client.World.BlockAccessor.GetBlock(pos).GetPlacedBlockInteractionHelp(host.Client.World, selection, host.ClientPlayer) ?? [];
            return help.Length == 0 ? "No help" : string.Join("\n", help.Select(wi => $"{string.Concat((wi.HotKeyCodes ?? [wi.HotKeyCode]).Where(k => k != null).Select(k => k + " + "))}{wi.MouseButton} click: {Lang.Get(wi.ActionLangCode)}"
                + ((wi.GetMatchingStacks?.Invoke(wi, selection, null) ?? wi.Itemstacks) is { Length: > 0 } stacks ? " [" + string.Join(" / ", stacks.Select(Name)) + "]" : "")));
        }

        /// <summary>Each open dialog: its title, its texts and its slots.</summary>
        public static string Dialogs(GameHost host)
        {
            var lines = new List<string>();
            foreach (GuiDialog dialog in host.Client.Gui.OpenedGuis)
            {
                lines.Add("== " + ((dialog as GuiDialogGeneric)?.DialogTitle ?? dialog.GetType().Name));
                foreach (GuiElement element in dialog.SingleComposer?.Elements ?? new List<GuiElement>())
                {
                    if (element is GuiElementDynamicText text) lines.AddRange(text.Text.Split('\n'));
                    if (element is GuiElementItemSlotGrid grid) lines.AddRange(grid.SelectiveSlots.Select(i => $"slot {i}: {grid.Inventory[i].Itemstack?.ToString() ?? "empty"}"));
                    if (element is GuiElementSkillItemGrid choices) lines.AddRange(choices.SkillItems.Select((item, i) => $"choice {i}: {item.Name} ({item.Code})"));
                }
            }
            return lines.Count == 0 ? "No dialog open" : string.Join("\n", lines);
        }

        /// <summary>Clicks a slot of the open block entity dialog: puts from or takes into the held slot.</summary>
        public static string MoveSlot(GameHost host, int slotId, bool put, int quantity)
        {
            GuiElementItemSlotGrid grid = host.Client.Gui.OpenedGuis.OfType<GuiDialogBlockEntity>().LastOrDefault()?.SingleComposer?.Elements
                .OfType<GuiElementItemSlotGrid>().FirstOrDefault(g => g.SelectiveSlots.Contains(slotId));
            if (grid == null) return "No open block entity dialog has slot " + slotId;
            grid.SendPacketHandler(new HostSlotMovePacket { SlotId = slotId, Put = put, Quantity = quantity });
            host.Flush();
            return $"slot {slotId}: {grid.Inventory[slotId].Itemstack?.ToString() ?? "empty"}, in hand: {host.HeldSlot().Itemstack?.ToString() ?? "nothing"}";
        }

        /// <summary>Clicks a choice (by its number or its code) of the last open dialog that offers choices.</summary>
        public static string Pick(GameHost host, string choice)
        {
            GuiElementSkillItemGrid grid = host.Client.Gui.OpenedGuis.Select(d => d.SingleComposer?.Elements.OfType<GuiElementSkillItemGrid>().FirstOrDefault()).LastOrDefault(g => g != null);
            if (grid == null) return "No open dialog offers choices";
            int index = int.TryParse(choice, out int n) ? n : grid.SkillItems.FindIndex(item => item.Code?.ToString() == choice || item.Code?.Path == choice);
            if (index < 0 || index >= grid.SkillItems.Count) return "No choice " + choice;
            grid.OnSlotClick(index);
            host.Flush();
            return "Picked " + grid.SkillItems[index].Name;
        }

        public static string CloseDialogs(GameHost host)
        {
            List<GuiDialog> open = host.Client.Gui.OpenedGuis.ToList();
            foreach (GuiDialog dialog in open) dialog.TryClose();
            host.Flush();
            return $"Closed {open.Count} dialog(s)";
        }

        /// <summary>Components as text: rich text as written, item stacks by name in brackets, other components by the stacks they draw.</summary>
        public static string Text(ClientApi capi, IEnumerable<RichTextComponentBase> components)
        {
            var text = new StringBuilder();
            foreach (RichTextComponentBase component in components)
            {
                text.Append(component switch
                {
                    RichTextComponent rich => rich.DisplayText,
                    ClearFloatTextComponent => "\n",
                    ItemstackTextComponent item => "[" + Name(item.slot.Itemstack) + "] ",
                    SlideshowItemstackTextComponent slideshow => "[" + string.Join(" / ", slideshow.Itemstacks.Select(Name)) + "] ",
                    _ => "[" + string.Join(", ", Drawn(capi, component).Select(drawn => drawn as string ?? Name((ItemStack)drawn))) + "] ",
                });
            }
            return string.Join("\n", text.ToString().Split('\n').Select(line => line.TrimEnd()).Where(line => line.Length > 0));
        }

        private static string Name(ItemStack stack) => (stack.StackSize > 1 ? stack.StackSize + "x " : "") + stack.GetName();

        private static List<object> Drawn(ClientApi capi, RichTextComponentBase component)
        {
            var render = (HostRender)capi.Render;
            render.DrawnStacks = new List<object>();
            component.RenderInteractiveElements(0, 0, 0, 0);
            List<object> drawn = render.DrawnStacks;
            render.DrawnStacks = null;
            return drawn;
        }
    }
}
