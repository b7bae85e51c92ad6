// Stand-in for the Vintage Story API (Vintagestory.API.Client): dialogs, composers, GUI elements and bounds, written from the
// mod's callers. Nothing is drawn: composers keep their elements so that the texts and slots of an open dialog can be read.
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftMiddle, RightMiddle }
    public enum ElementSizing { Percentual, FitToChildren }
    [Flags] public enum EnumPosFlag { RightMid = 1, RightTop = 2, RightBot = 4, LeftMid = 8, LeftTop = 16, LeftBot = 32 }

    public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20, DialogToScreenPadding = 10;
        public static double SmallFontSize = 12, SmallishFontSize = 14, DetailFontSize = 14;
    }

    public class CairoFont
    {
        public double UnscaledFontsize = GuiStyle.SmallFontSize;
        public FontWeight FontWeight;
        public double[] Color = { 1, 1, 1, 1 }, StrokeColor;
        public double StrokeWidth;

        public static CairoFont WhiteSmallText() => new CairoFont();
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = GuiStyle.DetailFontSize };
        public CairoFont WithFontSize(float fontSize) { UnscaledFontsize = fontSize; return this; }
        public CairoFont WithWeight(FontWeight weight) { FontWeight = weight; return this; }
        /// <summary>
        /// The slant is ignored here, whereas the game's CairoFont sets it on the font.
        /// </summary>
        public CairoFont WithSlant(FontSlant slant) => this;
    }

    public class MouseEvent
    {
        public int X { get; }
        public int Y { get; }
        public bool Handled { get; set; }
    }

    /// <summary>Where an element sits in its dialog (unscaled sizes); placement is not computed.</summary>
    public class ElementBounds
    {
        public double fixedWidth, fixedHeight;
        public ElementSizing BothSizing;
        public List<ElementBounds> ChildBounds = new();

        public double InnerWidth => GuiElement.scaled(fixedWidth);
        public double InnerHeight => GuiElement.scaled(fixedHeight);

        /// <summary>
        /// The x and y given are dropped, so no element keeps a position, whereas the game's Fixed
        /// stores them as the element's fixed position.
        /// </summary>
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        public static ElementBounds Fill => new ElementBounds { BothSizing = ElementSizing.Percentual };
        /// <summary>
        /// Padding, alignment offset and alignment are ignored and the bounds come back unchanged,
        /// whereas the game's versions set them on the bounds.
        /// </summary>
        public ElementBounds WithFixedPadding(double padding) => this;
        public ElementBounds WithFixedAlignmentOffset(double x, double y) => this;
        public ElementBounds WithAlignment(EnumDialogArea alignment) => this;
        public ElementBounds WithChildren(params ElementBounds[] bounds) { ChildBounds.AddRange(bounds); return this; }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { BothSizing = ElementSizing.FitToChildren };
        public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int cols, int rows)
            => ElementBounds.Fixed(x, y, cols * 51, rows * 51).WithAlignment(alignment);
    }

    public abstract class GuiElement : IDisposable
    {
        public ElementBounds Bounds;
        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { Bounds = bounds; }
        public static double scaled(double value) => value * RuntimeEnv.GUIScale;
        public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
        public virtual void Dispose() { }
    }

    public class GuiElementDynamicText : GuiElement
    {
        public string Text;
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; }
        /// <summary>
        /// Only the text is stored and the height, redraw and async flags are ignored, whereas the
        /// game's version also lays out and redraws the text.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    public class GuiElementCustomDraw : GuiElement
    {
        private readonly DrawDelegateWithBounds onDraw;
        public GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds onDraw) : base(capi, bounds) { this.onDraw = onDraw; }
        public void Redraw() => onDraw(new Context(), new ImageSurface(), Bounds);
        public override void ComposeElements(Context ctx, ImageSurface surface) => Redraw();
    }

    /// <summary>Slots of an inventory; a click on a slot sends its move through the dialog's packet handler.</summary>
    public class GuiElementItemSlotGrid : GuiElement
    {
        public readonly IInventory Inventory;
        public readonly Action<object> SendPacketHandler;
        public readonly int[] SelectiveSlots;
        public GuiElementItemSlotGrid(ICoreClientAPI capi, IInventory inventory, Action<object> sendPacket, int cols, int[] selectiveSlots, ElementBounds bounds) : base(capi, bounds)
        {
            Inventory = inventory;
            SendPacketHandler = sendPacket;
            SelectiveSlots = selectiveSlots ?? Enumerable.Range(0, inventory.Count).ToArray();
        }
        public void OnGuiClosed(ICoreClientAPI api) { }
    }

    /// <summary>Builds a dialog's elements; the elements are kept in order, the keyed ones by key.</summary>
    public class GuiComposer : IDisposable
    {
        public readonly ICoreClientAPI Api;
        public readonly List<GuiElement> Elements = new();
        private readonly Dictionary<string, GuiElement> keyed = new();

        public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName) { Api = api; }

        public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
        {
            Elements.Add(element);
            if (key != null) keyed[key] = element;
            return this;
        }

        public GuiElement GetElement(string key) => keyed.GetValueOrDefault(key);
        /// <summary>
        /// Background, title bar and child grouping add no element and change nothing here. In the
        /// game, the first two each add an element to the dialog, and the grouping nests the
        /// elements added between Begin and End inside the given bounds.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null) => this;
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null)
            => AddInteractiveElement(new GuiElementItemSlotGrid(Api, inventory, sendPacket, columns, selectiveSlots, bounds), key);
        public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null)
            => AddInteractiveElement(new GuiElementCustomDraw(Api, bounds, onDraw), key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddInteractiveElement(new GuiElementDynamicText(Api, text, font, bounds), key);
        public GuiElementItemSlotGrid GetSlotGrid(string key) => GetElement(key) as GuiElementItemSlotGrid;
        public GuiElementCustomDraw GetCustomDraw(string key) => GetElement(key) as GuiElementCustomDraw;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            foreach (GuiElement element in Elements) element.ComposeElements(new Context(), new ImageSurface());
            return this;
        }

        public void Dispose() { foreach (GuiElement element in Elements) element.Dispose(); }
    }

    /// <summary>A window; an open one is in the client's list of opened dialogs.</summary>
    public abstract class GuiDialog : IDisposable
    {
        private static readonly Dictionary<string, EnumPosFlag> occupiedPositions = new();
        protected ICoreClientAPI capi;
        protected bool opened;
        public event Action OnClosed;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public virtual GuiComposer SingleComposer { get; set; }
        public virtual double DrawOrder => 0.1;
        protected virtual double FloatyDialogPosition => 0.5;
        protected virtual double FloatyDialogAlign => 0.75;

        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void Dispose() => SingleComposer?.Dispose();

        protected EnumPosFlag GetFreePos(string code) => Enum.GetValues<EnumPosFlag>().FirstOrDefault(flag => (occupiedPositions.GetValueOrDefault(code) & flag) == 0);
        protected void OccupyPos(string code, EnumPosFlag pos) => occupiedPositions[code] = occupiedPositions.GetValueOrDefault(code) | pos;
        protected void FreePos(string code, EnumPosFlag pos) => occupiedPositions[code] = occupiedPositions.GetValueOrDefault(code) & ~pos;
        protected bool IsRight(EnumPosFlag flag) => (flag & (EnumPosFlag.RightMid | EnumPosFlag.RightTop | EnumPosFlag.RightBot)) != 0;
    }

    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;
        public ITreeAttribute Attributes;
        protected GuiDialogGeneric(string DialogTitle, ICoreClientAPI capi) : base(capi) { this.DialogTitle = DialogTitle; }
    }

    /// <summary>The dialog of a block entity; a second one for the same position is a duplicate and does not open.</summary>
    public abstract class GuiDialogBlockEntity : GuiDialogGeneric
    {
        public GuiDialogBlockEntity(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, capi)
        {
            IsDuplicate = capi.Gui.OpenedGuis.Any(dialog => (dialog as GuiDialogBlockEntity)?.BlockEntityPosition.Equals(blockEntityPos) == true);
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
        }

        public bool IsDuplicate { get; }
        public InventoryBase Inventory { get; protected set; }
        public BlockPos BlockEntityPosition { get; protected set; }

        public override bool TryOpen() => !IsDuplicate && base.TryOpen();

        /// <summary>Tells the block entity on the server that the dialog closed.</summary>
        public override void OnGuiClosed() => capi.Network.SendBlockEntityPacket(BlockEntityPosition, 1001);

        protected void DoSendPacket(object packet) => capi.Network.SendBlockEntityPacket(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, packet);
    }
}
