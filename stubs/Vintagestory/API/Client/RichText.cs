// Stand-in for the Vintage Story API (Vintagestory.API.Client): rich text components (as the handbook pages are made of),
// written from the mod's callers. Nothing is drawn: each component keeps its text or item stacks.
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumFloat { Left, Inline }
    public enum EnumCalcBoundsResult { Continue, Nextline }

    public class LineRectangled
    {
        public double X, Y, Width, Height;
        public LineRectangled() { }
        public LineRectangled(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public bool PointInside(double x, double y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
    }

    /// <summary>A horizontal band of the text area that text flows through.</summary>
    public class TextFlowPath
    {
        public double Y1, X2, Y2;
    }

    public abstract class RichTextComponentBase
    {
        public double PaddingLeft;
        public EnumFloat Float = EnumFloat.Inline;

        protected RichTextComponentBase(ICoreClientAPI api) { }

        public virtual LineRectangled[] BoundsPerLine { get; protected set; } = System.Array.Empty<LineRectangled>();

        public virtual EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            nextOffsetX = offsetX;
            return EnumCalcBoundsResult.Continue;
        }

        public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ) { }
        public virtual void OnMouseDown(MouseEvent args) { }
        public virtual void Dispose() { }

        protected TextFlowPath GetCurrentFlowPathSection(TextFlowPath[] flowPath, double posY)
            => flowPath.FirstOrDefault(path => path.Y1 <= posY && path.Y2 >= posY);
    }

    public class RichTextComponent : RichTextComponentBase
    {
        protected string displayText;
        public RichTextComponent(ICoreClientAPI api, string displayText, CairoFont font) : base(api) { this.displayText = displayText; }
        public string DisplayText => displayText;
    }

    /// <summary>Ends the current line (and any floating elements).</summary>
    public class ClearFloatTextComponent : RichTextComponentBase
    {
        public ClearFloatTextComponent(ICoreClientAPI api, float unScaleMarginTop = 0) : base(api) { }
    }

    public abstract class ItemstackComponentBase : RichTextComponentBase
    {
        protected ICoreClientAPI capi;
        public double offY;
        protected ItemstackComponentBase(ICoreClientAPI capi) : base(capi) { this.capi = capi; }
        public virtual void RenderItemstackTooltip(ItemSlot slot, double renderX, double renderY, float dt) { }
    }

    public class ItemstackTextComponent : ItemstackComponentBase
    {
        public DummySlot slot;
        public bool ShowStacksize;

        /// <summary>
        /// This stub keeps only the stack, its float and a square box; rightSidePadding and
        /// onStackClicked are ignored, so clicking the stack calls nothing, unlike the game's
        /// component, which invokes the callback.
        /// </summary>
        public ItemstackTextComponent(ICoreClientAPI capi, ItemStack itemstack, double size, double rightSidePadding = 0, EnumFloat floatType = EnumFloat.Left, Action<ItemStack> onStackClicked = null) : base(capi)
        {
            slot = new DummySlot(itemstack);
            Float = floatType;
            BoundsPerLine = new[] { new LineRectangled(0, 0, GuiElement.scaled(size), GuiElement.scaled(size)) };
        }
    }

    /// <summary>Shows its stacks one after the other.</summary>
    public class SlideshowItemstackTextComponent : ItemstackComponentBase
    {
        public ItemStack[] Itemstacks;
        public bool ShowStackSize;

        /// <summary>
        /// Here onStackClicked is ignored and nothing ever renders or changes which stack is shown,
        /// unlike the game's component, which cycles through Itemstacks over time and invokes the
        /// callback on a click.
        /// </summary>
        public SlideshowItemstackTextComponent(ICoreClientAPI capi, ItemStack[] itemstacks, double unscaledSize, EnumFloat floatType, Action<ItemStack> onStackClicked = null) : base(capi)
        {
            Itemstacks = itemstacks;
            Float = floatType;
            BoundsPerLine = new[] { new LineRectangled(0, 0, GuiElement.scaled(unscaledSize), GuiElement.scaled(unscaledSize)) };
        }
    }
}
