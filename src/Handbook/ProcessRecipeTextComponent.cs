/*
 * Draws a device recipe inline in handbook text: input entries in a left column, output entries in
 * a right column, and one arrow between them at mid height. Build first turns every entry into a
 * Cell and then lays out the columns. Inputs are placed before outputs because the output column's
 * x depends on the widest input cell, including a gas name's text width. The resulting width and
 * height become the single BoundsPerLine entry, which CalcBounds positions in the flow.
 * ComposeElements paints backgrounds and the arrow, RenderInteractiveElements draws stacks, gas
 * labels and tooltips, and OnMouseDown reports clicks. Gas cells own text textures that Dispose
 * releases.
 */
using Cairo;
using System;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory;
/// <summary>
/// 是添加装置后的JEI，目前能处理一种气体加一种物品输入和输出的样式
/// </summary>
public class ProcessRecipeTextComponent : ItemstackComponentBase
{
    #region 单格：一个方块 + 其渲染模式
    /// <summary>
    /// A cell with a null slot still takes a row and a background, but gets no stack, tooltip or
    /// click.
    /// </summary>
    private sealed class Cell
    {
        public double dx, dy;       // 相对本组件原点的位置
        public DummySlot? slot;          // 物品方块：该物品；气体方块：气体对应的手册物品
        public bool isGas;          // true = 气体
        public LoadedTexture? gasName;  // 气体方块：名称纹理
        public LoadedTexture? gasUnits; // 气体方块：数量（L）纹理
    }
    #endregion

    private readonly Action<ItemStack>? onStackClicked;
    /// <summary>
    /// Filled by LayoutColumns, inputs first and then outputs; CellsRightExtent reads only the
    /// cells added so far.
    /// </summary>
    private readonly List<Cell> cells = new();                          // 所有方块
    private readonly List<(double x, double y)> arrows = new();  // 所有箭头

    private readonly double size;
    private readonly double pad;
    private readonly double arrowLen;
    private readonly double nameGap;
    private readonly float itemRenderSize;

    public ProcessRecipeTextComponent(ICoreClientAPI capi, IReadOnlyList<ProcessRecipeEntry> inputs, IReadOnlyList<ProcessRecipeEntry> outputs, double unscaledSize, Action<ItemStack>? onStackClicked) : base(capi)
    {
        this.onStackClicked = onStackClicked;
        Float = EnumFloat.Inline;

        size = GuiElement.scaled(unscaledSize);
        pad = GuiElement.scaled(6);
        arrowLen = GuiElement.scaled(24);
        nameGap = GuiElement.scaled(4);                                      // 气体方块与其名称之间的间距
        // With a scaled size of 40, stacks and the amount font are sized from 23.2.
        itemRenderSize = (float)size * 0.58f;

        Build(capi, inputs, outputs, out var width, out var height);
        // One extra pad is added to the right of the widest cell or gas name.
        BoundsPerLine = new[] { new LineRectangled(0, 0, width + pad, height) };
    }

    // 布局：左侧输入，右侧输出
    private void Build(ICoreClientAPI capi, IReadOnlyList<ProcessRecipeEntry> inputEntries, IReadOnlyList<ProcessRecipeEntry> outputEntries, out double width, out double height)
    {
        // 1) 预先创建所有方块（名称/数量/物品）
        var inputs = new List<Cell>(inputEntries.Count);
        // Cells are all created before layout, because layout needs the measured width of each gas
        // name texture.
        foreach (var entry in inputEntries) inputs.Add(CreateCell(capi, entry));

        var outputs = new List<Cell>(outputEntries.Count);
        foreach (var entry in outputEntries) outputs.Add(CreateCell(capi, entry));

        // 输入列与输出列布局
        LayoutColumns(inputs, outputs, out height);

        // Runs after both columns are placed, so an output gas name can also widen the component.
        width = CellsRightExtent();            // 整个布局的"右缘"用于布局父类的BoundsPerLine
    }

    // 把一个条目建为方块（气体额外显示名称/数量）
    private Cell CreateCell(ICoreClientAPI capi, ProcessRecipeEntry entry)
    {
        // 气体条目
        if (entry.Gas != null) return GasCell(capi, entry.Gas);

        // 物品条目；解析不到则为空方块
        if (entry.Item?.ResolvedItemstack is { } item)
            return new Cell { slot = new DummySlot(item.Clone()) };

        // An entry with no gas and no resolved item becomes an empty cell.
        return new Cell();
    }

    // 输入输出集合布局：输入列 | 输出列
    private void LayoutColumns(List<Cell> inputs, List<Cell> outputs, out double height)
    {
        // Rows are size + pad apart: with size 40 and pad 6, input rows sit at dy 0, 46 and 92.
        // Inputs are added to cells at once so the next line measures only them.
        for (int i = 0; i < inputs.Count; i++) { inputs[i].dx = 0; inputs[i].dy = i * (size + pad); cells.Add(inputs[i]); }
        // Math.Max keeps at least one square's width when there are no inputs.
        double inRight = Math.Max(size, CellsRightExtent());  // 输入列右缘（含气体名称）
        // With size 40, pad 6 and arrow 24, plain item inputs give outX 76; an input gas name 50
        // wide gives inRight 40 + 4 + 50 = 94 and outX 130.
        double outX = inRight + pad + arrowLen + pad;
        for (int i = 0; i < outputs.Count; i++) { outputs[i].dx = outX; outputs[i].dy = i * (size + pad); cells.Add(outputs[i]); }

        // The taller column sets the height, with at least one row and no trailing pad: 2 inputs
        // and 3 outputs give 3 * 46 - 6 = 132, and empty lists give 40.
        double rowHeight = Math.Max(Math.Max(inputs.Count, outputs.Count), 1) * (size + pad) - pad;
        // The arrow starts one pad after the input column and ends one pad before outX, at half
        // the height.
        arrows.Add((inRight + pad, rowHeight / 2));   // 位于垂直中央的横向箭头
        height = rowHeight;
    }

    // 方块集合整体的"右缘"用于父类BoundsPerLine
    private double CellsRightExtent()
    {
        double right = 0;
        foreach (var c in cells)
        {
            double cellRight = c.dx + size;
            // A gas cell's name is drawn to the right of its square, so the cell reaches nameGap
            // plus the name width further.
            if (c.isGas && c.gasName != null) cellRight = c.dx + size + nameGap + c.gasName.Width;
            right = Math.Max(right, cellRight);
        }
        return right;
    }

    // 气体方块：用气体的手册物品显示，无则只显示名称
    private Cell GasCell(ICoreClientAPI capi, GasStack gas)
    {
        // If the gas does not resolve or has no handbook item, the cell has no slot and shows only
        // its name and amount.
        var item = gas.ResolvedGas?.HandbookItem;
        var stack = item == null ? null : new ItemStack(item, 1);
        var name = stack?.GetName() ?? gas.Code;   // 物品名优先，否则用代码

        var gasCell = new Cell { isGas = true };

        gasCell.slot = stack == null ? null : new DummySlot(stack);

        gasCell.gasName = capi.Gui.TextTexture.GenTextTexture(name, CairoFont.WhiteDetailText());
        // 数量（L = 总量/100）
        double litres = gas.Quantity / 100.0;

        // Invariant culture keeps a dot as separator and 0.## drops trailing zeros: Quantity 250
        // gives "2.5L" and 100 gives "1L".
        string units = litres.ToString("0.##", CultureInfo.InvariantCulture) + "L";
        // Both textures belong to this cell and are freed in Dispose.
        gasCell.gasUnits = capi.Gui.TextTexture.GenTextTexture(units, StackSizeFont());

        return gasCell;

    }

    // 数量文字字体（按物品渲染尺寸缩放）
    private CairoFont StackSizeFont()
    {
        var unscaled = CairoFont.WhiteSmallText()
            .WithFontSize((float)GuiStyle.SmallishFontSize);

        unscaled.FontWeight = FontWeight.Bold;
        unscaled.Color = new double[] { 1, 1, 1, 1 };
        unscaled.StrokeColor = new double[] { 0, 0, 0, 1 };
        unscaled.StrokeWidth = RuntimeEnv.GUIScale + 0.25;

        // The font size is multiplied by the same ratio as renderScale in
        // RenderInteractiveElements, so the amount label grows and shrinks with the drawn stack.
        unscaled.UnscaledFontsize
            *= itemRenderSize / GuiElement.scaled(25.6);

        return unscaled;
    }

    #region 布局和繪製（仿 glassmaking）
    // 把自己作为文本的流式行的一部分，自动流
    public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
    {
        var section = GetCurrentFlowPathSection(flowPath, lineY);

        offsetX += GuiElement.scaled(PaddingLeft);
        // Same wrap rule as the roasting component: past the section's right edge, the block moves
        // to x 0 one line height lower and returns Nextline.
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

        // 所有方块的半透明底色
        ctx.SetSourceRGBA(1, 1, 1, 0.2);
        // Every cell gets a background, empty ones included; the gas name area to the right does
        // not.
        foreach (var c in cells) { ctx.Rectangle(x + c.dx, y + c.dy, size, size); ctx.Fill(); }

        ctx.SetSourceRGBA(1, 1, 1, 0.5);
        ctx.LineWidth = GuiElement.scaled(2);
        foreach (var a in arrows)
        {
            double ax = x + a.x, ay = y + a.y;     // 箭头起点
            ctx.MoveTo(ax, ay);
            ctx.LineTo(ax + arrowLen, ay);
            ctx.Stroke();
            // 箭头头部
            var head = GuiElement.scaled(4);
            ctx.MoveTo(ax + arrowLen, ay);
            ctx.LineTo(ax + arrowLen - 2 * head, ay - head);
            ctx.LineTo(ax + arrowLen - 2 * head, ay + head);
            ctx.ClosePath();
            ctx.Fill();
        }
    }
    public override void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ)
    {
        // 渲染方块内容（气体方块另有名称和数量）
        var b = BoundsPerLine[0];
        foreach (var cell in cells)
        {
            double cellX = renderX + b.X + cell.dx, cellY = renderY + b.Y + cell.dy;
            // A gas cell draws its handbook item if it has one, then its name and then its amount;
            // an item cell only draws its stack.
            if (cell.isGas)
            {
                if (cell.slot?.Itemstack != null)
                    capi.Render.RenderItemstackToGui(cell.slot, cellX + size * 0.5, cellY + size * 0.5, GuiElement.scaled(100), itemRenderSize, ColorUtil.WhiteArgb, false, false, true);
                if (cell.gasName != null)
                {
                    // The name starts nameGap right of the square and is centered vertically:
                    // square 40 and text height 20 give an offset of 10.
                    float tx = (float)(cellX + size + nameGap), ty = (float)(cellY + (size - cell.gasName.Height) * 0.5);
                    capi.Render.Render2DTexturePremultipliedAlpha(cell.gasName.TextureId, tx, ty, (float)cell.gasName.Width, (float)cell.gasName.Height, 50);
                }
                if (cell.gasUnits != null)
                {
                    var center = new Vec2d(cellX + size * 0.5, cellY + size * 0.5);
                    float renderScale = itemRenderSize / (float)GuiElement.scaled(25.6);
                    // The amount is right-aligned so its right edge lies itemRenderSize + 1 right
                    // of the square's center; the int casts snap it to whole pixels.
                    float x = (int)(center.X + itemRenderSize + 1 - cell.gasUnits.Width);
                    float y = (int)(center.Y + renderScale * GuiElement.scaled(3) - GuiElement.scaled(4));
                    // Premultiplied blending is switched on only for this label and set back to
                    // Standard at once, so later drawing keeps standard blending.
                    capi.Render.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);
                    capi.Render.Render2DLoadedTexture(cell.gasUnits, x, y, (int)GuiElement.scaled(100) + 100);
                    capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
                }
            }
            else if (cell.slot != null)
            {
                capi.Render.RenderItemstackToGui(cell.slot, cellX + size * 0.5, cellY + size * 0.5, GuiElement.scaled(100), itemRenderSize, ColorUtil.WhiteArgb, true, false, true);
            }
        }

        // 悬停时渲染工具提示
        int mouseX = (int)(capi.Input.MouseX - renderX);
        int mouseY = (int)(capi.Input.MouseY - renderY);
        foreach (var c in cells)
        {
            // Only cells with a stack are hit-tested; cells never overlap, so at most one tooltip
            // shows per frame.
            if (c.slot?.Itemstack == null) continue;
            var r = new LineRectangled(b.X + c.dx, b.Y + c.dy, size, size);
            if (r.PointInside(mouseX, mouseY))
            {
                this.RenderItemstackTooltip(c.slot, renderX + mouseX, renderY + mouseY, deltaTime);
            }
        }
    }
    #endregion
    public override void OnMouseDown(MouseEvent args)
    {
        var b = BoundsPerLine[0];
        foreach (var c in cells)
        {
            if (c.slot?.Itemstack == null) continue;
            var r = new LineRectangled(b.X + c.dx, b.Y + c.dy, size, size);
            // The first cell hit gets the click, and the event is marked handled so later handlers
            // can skip it.
            if (r.PointInside(args.X, args.Y))
            {
                onStackClicked?.Invoke(c.slot.Itemstack);
                args.Handled = true; return;
            }
        }
    }

    // 释放气体方块纹理
    public override void Dispose()
    {
        base.Dispose();
        // The base is disposed first, then each cell's name and amount textures; item cells have
        // none, hence the null checks.
        foreach (var c in cells)
        {
            c.gasName?.Dispose();
            c.gasUnits?.Dispose();
        }
    }
}
