/*
 * Draws one roasting recipe inline in handbook text as a single row: an input square, an arrow,
 * then an output square. CalcBounds places that row in the text flow. ComposeElements paints the
 * square backgrounds and the arrow. Each frame, RenderInteractiveElements draws the two stacks and
 * a hover tooltip, and OnMouseDown passes a clicked stack to the optional callback. All of them
 * read the one BoundsPerLine entry, whose X and Y are set by CalcBounds.
 */
using Cairo;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

public sealed class HighTemperatureRoastRecipeTextComponent : ItemstackComponentBase
{
    /// <summary>
    /// May be null, in which case clicks on either square do nothing.
    /// </summary>
    private readonly Action<ItemStack>? onStackClicked;
    private readonly DummySlot inputSlot;
    private readonly DummySlot outputSlot;
    private readonly double size;
    private readonly double pad;
    private readonly double arrowLen;
    private readonly float itemRenderSize;

    public HighTemperatureRoastRecipeTextComponent(ICoreClientAPI capi, HighTemperatureRoastHandbookRecipe recipe, double unscaledSize, Action<ItemStack>? onStackClicked) : base(capi)
    {
        this.onStackClicked = onStackClicked;
        Float = EnumFloat.Inline;

        size = GuiElement.scaled(unscaledSize);
        pad = GuiElement.scaled(6);
        arrowLen = GuiElement.scaled(24);
        // Stacks are drawn smaller than their square: with a scaled size of 40, itemRenderSize is
        // 23.2.
        itemRenderSize = (float)size * 0.58f;

        // The input is cloned before StackSize is set to the recipe's ratio, so the square shows
        // the ratio as its count and the recipe's own stack is left unchanged.
        var input = recipe.Input.Clone();
        input.StackSize = recipe.Properties.Ratio;
        inputSlot = new DummySlot(input);

        var output = recipe.Properties.Output.Clone();
        output.StackSize = 1;
        outputSlot = new DummySlot(output);

        // The row is two squares plus the arrow with a pad on each side: size 40, pad 6 and arrow
        // 24 give 40 * 2 + 12 + 24 = 116.
        BoundsPerLine = new[] { new LineRectangled(0, 0, size * 2 + pad * 2 + arrowLen, size) };
    }

    /// <summary>
    /// Left edge of the output square relative to the row's origin; with the same numbers, 40 + 12
    /// + 24 = 76.
    /// </summary>
    private double OutputX => size + pad * 2 + arrowLen;

    public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
    {
        var section = GetCurrentFlowPathSection(flowPath, lineY);
        offsetX += GuiElement.scaled(PaddingLeft);
        // If the row would pass the right edge of the current flow section, it moves to x 0 one
        // line height lower and Nextline is returned.
        var wrap = offsetX + BoundsPerLine[0].Width > section.X2;
        BoundsPerLine[0].X = wrap ? 0 : offsetX;
        BoundsPerLine[0].Y = lineY + (wrap ? currentLineHeight : 0);
        nextOffsetX = BoundsPerLine[0].X + BoundsPerLine[0].Width;

        return wrap ? EnumCalcBoundsResult.Nextline : EnumCalcBoundsResult.Continue;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        var x = BoundsPerLine[0].X;
        var y = BoundsPerLine[0].Y;

        ctx.SetSourceRGBA(1, 1, 1, 0.2);
        ctx.Rectangle(x, y, size, size);
        ctx.Fill();
        ctx.Rectangle(x + OutputX, y, size, size);
        ctx.Fill();

        ctx.SetSourceRGBA(1, 1, 1, 0.5);
        ctx.LineWidth = GuiElement.scaled(2);
        var ax = x + size + pad;
        var ay = y + size / 2;
        ctx.MoveTo(ax, ay);
        ctx.LineTo(ax + arrowLen, ay);
        ctx.Stroke();

        // The arrowhead is a filled triangle whose tip is the shaft's end, with its base 2 * head
        // back and head above and below the shaft.
        var head = GuiElement.scaled(4);
        ctx.MoveTo(ax + arrowLen, ay);
        ctx.LineTo(ax + arrowLen - 2 * head, ay - head);
        ctx.LineTo(ax + arrowLen - 2 * head, ay + head);
        ctx.ClosePath();
        ctx.Fill();
    }

    public override void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ)
    {
        var bounds = BoundsPerLine[0];
        RenderStack(inputSlot, renderX + bounds.X, renderY + bounds.Y);
        RenderStack(outputSlot, renderX + bounds.X + OutputX, renderY + bounds.Y);

        // The mouse is made relative to renderX and renderY, the space BoundsPerLine uses, so
        // PointInside can compare them.
        int mouseX = (int)(capi.Input.MouseX - renderX);
        int mouseY = (int)(capi.Input.MouseY - renderY);

        if (InputBounds(bounds).PointInside(mouseX, mouseY))
        {
            this.RenderItemstackTooltip(inputSlot, renderX + mouseX, renderY + mouseY, deltaTime);
        }
        else if (OutputBounds(bounds).PointInside(mouseX, mouseY))
        {
            this.RenderItemstackTooltip(outputSlot, renderX + mouseX, renderY + mouseY, deltaTime);
        }
    }

    private void RenderStack(DummySlot slot, double x, double y)
    {
        capi.Render.RenderItemstackToGui(slot, x + size / 2, y + size / 2, GuiElement.scaled(100), itemRenderSize, ColorUtil.WhiteArgb, true, false, true);
    }

    public override void OnMouseDown(MouseEvent args)
    {
        var bounds = BoundsPerLine[0];
        if (InputBounds(bounds).PointInside(args.X, args.Y))
        {
            onStackClicked?.Invoke(inputSlot.Itemstack);
        }
        else if (OutputBounds(bounds).PointInside(args.X, args.Y))
        {
            onStackClicked?.Invoke(outputSlot.Itemstack);
        }
    }

    private LineRectangled InputBounds(LineRectangled bounds) => new(bounds.X, bounds.Y, size, size);
    private LineRectangled OutputBounds(LineRectangled bounds) => new(bounds.X + OutputX, bounds.Y, size, size);
}
